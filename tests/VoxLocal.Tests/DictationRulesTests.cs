/*
 * Unit tests for dictation helpers: the hesitation filter, the audio ring buffer, the microphone
 * check and the text format of vocabulary rules.
 */
using VoxLocal.Core;
using VoxLocal.Models;
using Xunit;

namespace VoxLocal.Tests;

public class DictationRulesTests
{
    [Fact]
    public void HesitationsAreRemovedAndCounted()
    {
        // Both fillers go, along with the separators that would otherwise leave a gap, and removed
        // counts 2.
        Assert.Equal("bonjour, on y va", HesitationFilter.Apply("Euh, bonjour heuuu, on y va", out var removed));
        Assert.Equal(2, removed);
        // Text with no filler comes back unchanged, its double space included, and removed is
        // reset to 0.
        Assert.Equal("Bon  rien", HesitationFilter.Apply("Bon  rien", out removed));
        Assert.Equal(0, removed);
    }

    [Fact]
    public void RingBufferKeepsTheTailAndAbsolutePositions()
    {
        // Capacity 4: after nine samples only 6 to 9 are held, while TotalWritten keeps counting
        // all nine. ReadLast asks for more than is held and gets the four. ReadFrom takes an
        // absolute position, so 7 yields 8 and 9.
        var ring = new AudioRingBuffer(4);
        ring.Write(new float[] { 1, 2, 3 });
        ring.Write(new float[] { 4, 5, 6, 7, 8, 9 }); // larger than the buffer
        Assert.Equal(9, ring.TotalWritten);
        Assert.Equal(new float[] { 6, 7, 8, 9 }, ring.ReadLast(10));
        Assert.Equal(new float[] { 8, 9 }, ring.ReadFrom(7));
        ring.Write(new float[] { 10 });
        // Position 0 has been overwritten, so ReadFrom starts at the oldest sample still held.
        Assert.Equal(new float[] { 7, 8, 9, 10 }, ring.ReadFrom(0));
    }

    [Fact]
    public void MicrophoneVerdicts()
    {
        // A 0.005 sample with a NaN gives Silencieux, a 0.09 peak gives TropFaible, and samples of
        // 0.1 and 0.2 give Entendu.
        Assert.Equal(MicVerdict.Silencieux, MicCheck.Verdict(new float[] { 0.005f, float.NaN }));
        Assert.Equal(MicVerdict.TropFaible, MicCheck.Verdict(new float[] { 0.005f, 0.09f, 0.02f }));
        Assert.Equal(MicVerdict.Entendu, MicCheck.Verdict(new float[] { 0.1f, 0.2f }));
        Assert.True(MicCheck.PanneAAfficher(false, MicVerdict.Entendu, false));
        Assert.False(MicCheck.PanneAAfficher(true, MicVerdict.TropFaible, false));
        Assert.Equal("Parcours_Micro_Faible_Titre", MicCheck.CleDuTitreDePanne(true, MicVerdict.TropFaible));
    }

    /// <summary>The settings window's vocabulary rules: one « from → to » a line.</summary>
    [Fact]
    public void VocabularyRulesAreReadOneALineAroundTheArrow()
    {
        // Both → and -> separate a rule. A line without an arrow and one with nothing before the
        // arrow are dropped, and FormatRules writes text that parses back to two rules.
        var rules = VocabularySettings.ParseRules("pitonne → Python\r\nvé esse code -> VS Code\r\nsans flèche\r\n → rien\r\n");
        Assert.Equal(new[] { ("pitonne", "Python"), ("vé esse code", "VS Code") }, rules.Select(r => (r.From, r.To)));
        Assert.Equal(2, VocabularySettings.ParseRules(VocabularySettings.FormatRules(rules)).Count);
    }
}
