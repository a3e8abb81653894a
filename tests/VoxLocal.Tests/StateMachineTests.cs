/*
 * Checks StateMachine.TryTransition against its table of allowed moves and counts the StateChanged
 * events it raises. A refused move returns false and leaves State unchanged, while Error can be
 * reached from Listening and left again for Idle.
 */
using VoxLocal.Core;
using VoxLocal.Services;
using Xunit;

namespace VoxLocal.Tests;

public class StateMachineTests
{
    [Fact]
    public void ADictationCycleRunsAndACancelReturnsToIdle()
    {
        using var dir = new TempDir();
        using var state = new StateMachine(new Logger(dir.File("logs")));
        var seen = new List<AppState>();
        state.StateChanged += (_, e) => seen.Add(e.To);
        // The machine starts in Loading, so the first move is to Idle; these six moves plus the
        // three below give the nine events counted.
        foreach (var to in new[] { AppState.Idle, AppState.Listening, AppState.Speaking, AppState.Processing, AppState.Injecting, AppState.Idle })
            Assert.True(state.TryTransition(to));
        Assert.True(state.TryTransition(AppState.Listening));
        Assert.True(state.TryTransition(AppState.Speaking));
        // A cancel from Speaking goes straight back to Idle; the string is passed as the reason
        // for the move.
        Assert.True(state.TryTransition(AppState.Idle, "annulation"));
        Assert.Equal(AppState.Idle, state.State);
        Assert.Equal(9, seen.Count);
    }

    [Fact]
    public void AMoveOutsideTheTableIsRefusedButErrorIsAlwaysAccepted()
    {
        using var dir = new TempDir();
        using var state = new StateMachine(new Logger(dir.File("logs")));
        Assert.False(state.TryTransition(AppState.Listening)); // Loading → Listening
        Assert.True(state.TryTransition(AppState.Idle));
        Assert.True(state.TryTransition(AppState.Listening));
        // Listening to Processing is not in the table, so it is refused and State stays Listening.
        Assert.False(state.TryTransition(AppState.Processing));
        Assert.Equal(AppState.Listening, state.State);
        // Error is accepted from Listening, and Idle is reachable again from Error.
        Assert.True(state.TryTransition(AppState.Error));
        Assert.True(state.TryTransition(AppState.Idle));
    }
}
