/*
 * The post-processing of a final transcript: hesitations removed, then the user's vocabulary
 * rules (whole words, case-insensitive), then technical terms restored by fuzzy matching. The
 * report counts each kind of change for the log; the text itself is never logged.
 */
using System.Text.RegularExpressions;
using VoxLocal.Models;
using VoxLocal.Services;

namespace VoxLocal.Core;

public sealed record PostProcessReport(TranscriptionMode Mode, int Hesitations, int Rules, int Terms)
{
    public bool HasChanges => Hesitations + Rules + Terms > 0;

    public override string ToString() => $"{Hesitations} hésitation(s), {Rules} règle(s), {Terms} terme(s) technique(s)";
}

public static class TranscriptPostProcessor
{
    public static string Process(string text, TranscriptionMode mode, Settings settings, out PostProcessReport report)
    {
        text = HesitationFilter.Apply(text, out var hesitations);
        var rules = 0;
        foreach (var rule in settings.Vocabulary.Rules)
        {
            if (string.IsNullOrWhiteSpace(rule.From)) continue;
            text = Regex.Replace(text, $@"(?<!\w){Regex.Escape(rule.From)}(?!\w)", _ => { rules++; return rule.To; },
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
        text = FuzzyVocabularyService.Apply(text, settings.Vocabulary.TechnicalTerms, out var terms);
        report = new PostProcessReport(mode, hesitations, rules, terms);
        return text;
    }
}
