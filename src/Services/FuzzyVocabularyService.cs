/*
 * Rewrites words in dictated text toward a user's list of canonical technical terms. Apply first
 * filters the terms and drops duplicates by their normalised form. It then runs a regex
 * replacement over each word. An exact normalised match yields the canonical spelling; otherwise
 * BoundedLevenshtein picks the closest term within a length-dependent bound. Normalize is applied
 * to both words and terms, MatchCase carries a leading capital onto the replacement, and the class
 * holds no state.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace VoxLocal.Services;

/// <summary>
/// Rattrapage du vocabulaire technique par distance d'édition : normalisation sans casse
/// ni accents (RAZINHA ≘ RAZINHÀ) + Levenshtein borné.
/// </summary>
public static class FuzzyVocabularyService
{
    /// <summary>
    /// Termes dont la forme normalisée fait moins de 4 caractères exclus du rattrapage :
    /// un mot court ressemble trop facilement à un autre.
    /// </summary>
    private const int MinLength = 4;

    /// <summary>Mots : suites de lettres et de chiffres Unicode.</summary>
    private static readonly Regex WordRegex = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);

    /// <summary>
    /// Pour chaque mot du texte, comparé sous forme normalisée (sans casse ni accents) :
    /// correspondance exacte avec un terme de <paramref name="technicalTerms"/> → forme canonique
    /// de l'utilisateur ; sinon distance d'édition ≤ 1 (mot normalisé ≤ 6 caractères) ou ≤ 2 (7+),
    /// le terme le plus proche l'emporte (le premier à égalité). Une capitale initiale du mot
    /// d'origine est reportée sur un canon commençant en minuscule (MatchCase).
    /// Termes exclus : contenant une espace ou une tabulation, forme normalisée &lt; MinLength.
    /// </summary>
    /// <param name="corrections">Nombre de substitutions posées (statistiques).</param>
    public static string Apply(string text, IReadOnlyList<string> technicalTerms, out int corrections)
    {
        // Termes retenus (forme canonique, forme normalisée), sans doublon normalisé.
        var targets = new List<(string Term, string Norm)>();
        // Besides removing duplicates, this set serves as the exact-match lookup inside the
        // replacement callback.
        var normSet = new HashSet<string>(StringComparer.Ordinal);

        foreach (var raw in technicalTerms)
        {
            var term = raw?.Trim();
            // WordRegex never yields a word containing a space or tab, so such a term could never
            // be matched and is skipped.
            if (string.IsNullOrEmpty(term) || term.AsSpan().IndexOfAny(' ', '\t') >= 0) continue;
            var norm = Normalize(term);
            if (norm.Length < MinLength) continue;
            // The first term with a given normalised form becomes the canon; a later "kubernetes"
            // after "Kubernetes" is ignored.
            if (normSet.Add(norm)) targets.Add((term, norm));
        }

        // With no usable term, the text comes back unchanged with zero corrections.
        if (targets.Count == 0)
        {
            corrections = 0;
            return text;
        }

        var count = 0;
        var result = WordRegex.Replace(text, match =>
        {
            var src = match.Value;
            var nsrc = Normalize(src);
            // Short words are never corrected, matching the MinLength rule applied to terms.
            if (nsrc.Length < MinLength) return src;

            if (normSet.Contains(nsrc)) // exact (insensible à la casse / sans accents)
            {
                // An exact normalised match counts as a correction only when the spelling differs;
                // "razinha" against the canon "Razinhà" is replaced and counted.
                var canon = targets.First(t => t.Norm == nsrc).Term;
                if (!string.Equals(src, canon, StringComparison.Ordinal)) { count++; return MatchCase(src, canon); }
                return src;
            }

            // Example: "kubernets" normalises to 9 characters and allows 2 edits; "dockr" has 5
            // and allows 1.
            var max = nsrc.Length <= 6 ? 1 : 2;
            string? best = null;
            var bestDist = int.MaxValue;
            foreach ((string Term, string Norm) t in targets)
            {
                var (_, tn) = t;
                // A length gap above the bound already rules the term out, so the distance is not
                // computed.
                if (Math.Abs(tn.Length - nsrc.Length) > max) continue;
                var d = BoundedLevenshtein(nsrc, tn, max);
                // The strict comparison keeps the earliest term in list order when two terms are
                // equally close.
                if (d <= max && d < bestDist) { bestDist = d; best = t.Term; }
            }

            if (best is not null && bestDist >= 1) { count++; return MatchCase(src, best); }
            return src;
        });

        corrections = count;
        return result;
    }

    /// <summary>
    /// Suppression des diacritiques + minuscules : NFD → suppression des marques combinées
    /// → NFC (RAZINHÀ ≡ razinha).
    /// </summary>
    public static string Normalize(string s)
    {
        // Lowercasing and then NFD split "À" into "a" plus a combining grave; the mark is dropped
        // and NFC recomposes what is left, so "RAZINHÀ" gives "razinha".
        var decomposed = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Première lettre capitale reportée quand le mot source l'est et que le canon commence
    /// en minuscule ; le reste du canon inchangé.</summary>
    private static string MatchCase(string src, string canon)
    {
        // Example: source "Dockr" with canon "docker" gives "Docker"; a canon that already starts
        // with a capital is returned as is.
        if (src.Length > 0 && canon.Length > 0 && char.IsUpper(src[0]) && char.IsLower(canon[0]))
            return char.ToUpperInvariant(canon[0]) + canon[1..];
        return canon;
    }

    /// <summary>Distance de Levenshtein avec abandon : retourne max+1 dès que le minimum de la
    /// rangée courante dépasse <paramref name="max"/>.</summary>
    private static int BoundedLevenshtein(string a, string b, int max)
    {
        var n = a.Length; var m = b.Length;
        if (Math.Abs(n - m) > max) return max + 1;

        // Two rolling rows replace the full matrix; prev starts as the distance from an empty
        // prefix of a to each prefix of b.
        var prev = new int[m + 1]; var cur = new int[m + 1];
        for (var j = 0; j <= m; j++) prev[j] = j;

        for (var i = 1; i <= n; i++)
        {
            cur[0] = i;
            var rowMin = cur[0];
            var ai = a[i - 1];
            for (var j = 1; j <= m; j++)
            {
                var cost = ai == b[j - 1] ? 0 : 1;
                // The three terms are deletion, insertion and substitution, the last free when the
                // characters are equal.
                cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                if (cur[j] < rowMin) rowMin = cur[j];
            }

            // The smallest value in a row cannot decrease in later rows, so once it exceeds max
            // the final distance will too.
            if (rowMin > max) return max + 1;
            (prev, cur) = (cur, prev);
        }

        // After the last swap, prev holds the final row, whose last cell is the full distance.
        return prev[m];
    }
}
