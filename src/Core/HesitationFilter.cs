/*
 * Strips hesitation markers ("euh", "heu", "hum" and drawn-out forms such as "heuuu") from
 * dictated text and reports how many were removed. It counts first, returns the text untouched
 * when there are none, then removes the markers and tidies the spacing and any punctuation left at
 * the start.
 */
using System.Text.RegularExpressions;

namespace VoxLocal.Core;

/// <summary>Retrait des hésitations.</summary>
public static class HesitationFilter
{
    // Regex pré-compilées ; « hum+ » couvre le hum prolongé.
    private static readonly Regex HesitationRegex = new(
        @"\s*\b(?:euh+|heu+|hum+)\b",                  // l’hésitation et les espaces qu’elle emporte
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CountRegex = new(
        @"\b(?:euh+|heu+|hum+)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex MultiSpaceRegex = new(
        @"[ \t]{2,}",
        RegexOptions.Compiled);
    private static readonly Regex LeadingPunctRegex = new(
        @"^[\s,;:.]+",
        RegexOptions.Compiled);

    /// <summary>
    /// Filtre les hésitations isolées ("euh", "heu", "hum", avec prolongations "heuuu").
    /// Retire l'euh et la ponctuation restée orpheline en tête, nettoie les espaces doubles.
    /// Retourne le texte filtré et le nombre de marqueurs retirés.
    /// </summary>
    public static string Apply(string text, out int removed)
    {
        // Counting uses a pattern without the leading whitespace, so each marker counts once; "Euh
        // heuuu ok" gives 2.
        removed = CountRegex.Count(text);
        // Text with no marker comes back exactly as given, spacing included.
        if (removed == 0) return text;
        // Each marker goes with the whitespace before it: "Bon euh, on y va" becomes "Bon, on y
        // va".
        string result = HesitationRegex.Replace(text, "");
        result = MultiSpaceRegex.Replace(result, " ");
        // A leading marker can leave punctuation at the start: "Euh, bonjour" becomes ", bonjour"
        // and then "bonjour".
        result = LeadingPunctRegex.Replace(result, "");
        return result.Trim();
    }
}
