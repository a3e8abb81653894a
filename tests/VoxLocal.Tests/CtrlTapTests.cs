/*
 * Feeds timed key events through the CtrlTap state machine, using 0x11 as the Ctrl key code, and
 * checks that only a second clean tap fires.
 */
using VoxLocal.Core;
using Xunit;

namespace VoxLocal.Tests;

public class CtrlTapTests
{
    /// <summary>
    /// One tap is a key-down followed by a key-up; only the key-up's state and fired flag are
    /// returned.
    /// </summary>
    private static (CtrlTapState, bool) Tap(CtrlTapState s, long down, long up)
    {
        (s, _) = CtrlTap.Feed(s, 0x11, false, down);
        return CtrlTap.Feed(s, 0x11, true, up);
    }

    [Fact]
    public void TwoCleanTapsWithinTheWindowFire()
    {
        var (s, fired) = Tap(default, 1000, 1100);
        Assert.False(fired);
        (_, fired) = Tap(s, 1300, 1400);
        Assert.True(fired);
    }

    [Fact]
    public void AnotherKeyBetweenTapsOrALongHoldOrALateTapDoesNotFire()
    {
        var (s, _) = Tap(default, 1000, 1100);
        (s, _) = CtrlTap.Feed(s, 0x43, false, 1150); // C pressed: Ctrl+C is no tap
        Assert.False(Tap(s, 1200, 1300).Item2);

        (s, _) = Tap(default, 1000, 1100);
        // The second tap is held one millisecond past MaxHoldMs.
        Assert.False(Tap(s, 1200, 1200 + CtrlTap.MaxHoldMs + 1).Item2);

        (s, _) = Tap(default, 1000, 1100);
        // The second release comes one millisecond past WindowMs after the first release at 1100.
        Assert.False(Tap(s, 1450, 1100 + CtrlTap.WindowMs + 1).Item2);
    }
}
