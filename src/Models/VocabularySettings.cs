/*
 * Holds replacement rules that map a From text to a To text, plus a list of technical terms.
 */
namespace VoxLocal.Models;

public sealed class VocabularySettings
{
    public List<VocabularyRule> Rules { get; set; } = new();
    public List<string> TechnicalTerms { get; set; } = new();

    /// <summary>
    /// The rules as the settings window edits them, one « from → to » a line ("->" is read as the
    /// arrow too). A line without an arrow or with nothing before it is left out.
    /// </summary>
    public static List<VocabularyRule> ParseRules(string text)
        => text.Split('\n')
            .Select(line => line.Split(["→", "->"], 2, StringSplitOptions.TrimEntries))
            .Where(parts => parts.Length == 2 && parts[0].Length > 0)
            .Select(parts => new VocabularyRule { From = parts[0], To = parts[1] })
            .ToList();

    public static string FormatRules(IEnumerable<VocabularyRule> rules)
        => string.Join("\n", rules.Select(r => r.From + " → " + r.To));
}

public sealed class VocabularyRule
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
}
