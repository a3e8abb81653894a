/*
 * Table tests for two pure clipboard rules: freshness, judged from the clipboard sequence number
 * and tick ages, and the target size of an image.
 */
using VoxLocal.Core;
using Xunit;

namespace VoxLocal.Tests;

public class ClipboardRulesTests
{
    /// <summary>
    /// With an unchanged sequence, an age of 59,999 ms is Fraiche and 60,000 ms is Ancienne. A
    /// changed sequence, or a now earlier than the seen tick, gives Inconnue.
    /// </summary>
    [Theory]
    [InlineData(7u, 7u, 1000L, 60_999L, ClipboardFreshness.Fraiche)]
    [InlineData(7u, 7u, 1000L, 61_000L, ClipboardFreshness.Ancienne)]
    [InlineData(8u, 7u, 1000L, 2000L, ClipboardFreshness.Inconnue)]   // the clipboard changed since
    [InlineData(7u, 7u, 5000L, 1000L, ClipboardFreshness.Inconnue)]   // a clock that went back
    public void FreshnessComesFromTheSequenceAndTheAge(uint current, uint seen, long seenTick, long now, ClipboardFreshness expected)
        => Assert.Equal(expected, ClipboardFreshnessRule.Evaluate(current, seen, seenTick, now));

    /// <summary>
    /// 3136 by 2000 becomes 1568 by 1000 in either orientation, while 8000 by 6000 and a zero side
    /// give empty targets.
    /// </summary>
    [Theory]
    [InlineData(800, 600, ClipboardImageSizing.Inchangee, 800, 600)]
    [InlineData(3136, 2000, ClipboardImageSizing.Reduite, 1568, 1000)]
    [InlineData(2000, 3136, ClipboardImageSizing.Reduite, 1000, 1568)]
    [InlineData(8000, 6000, ClipboardImageSizing.Demesuree, 0, 0)]
    [InlineData(0, 10, ClipboardImageSizing.Invalide, 0, 0)]
    public void ImagesAreKeptShrunkOrRefusedBySize(int w, int h, ClipboardImageSizing verdict, int tw, int th)
        => Assert.Equal(new ClipboardImageTarget(verdict, tw, th), ClipboardImageSizingRule.Compute(w, h));
}
