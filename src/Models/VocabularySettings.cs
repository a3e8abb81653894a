/*
 * Holds replacement rules that map a From text to a To text, plus a list of technical terms.
 */
namespace VoxLocal.Models;

public sealed class VocabularySettings
{
    public List<VocabularyRule> Rules { get; set; } = new();
    public List<string> TechnicalTerms { get; set; } = new();
}

public sealed class VocabularyRule
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
}
