/*
 * A lock-guarded application state machine. TryTransition accepts a target only if it is Error or
 * is listed in the Allowed table for the current state, logs every accepted or refused move, and
 * raises StateChanged. Entering Error arms a one-shot three-second timer that moves back to Idle.
 */
using VoxLocal.Services;

namespace VoxLocal.Core;

public sealed class AppStateChangedEventArgs : EventArgs
{
    public AppStateChangedEventArgs(AppState from, AppState to, string reason)
    {
        From = from;
        To = to;
        Reason = reason;
    }

    public AppState From { get; }
    public AppState To { get; }
    public string Reason { get; }
}

public sealed class StateMachine : IDisposable
{
    /// <summary>
    /// Transition table keyed by the current state. For example, Listening may go to Speaking or
    /// Idle but not straight to Processing, and Speaking may re-enter itself. Error is not listed
    /// as a target because TryTransition admits it from any state.
    /// </summary>
    private static readonly Dictionary<AppState, AppState[]> Allowed = new()
    {
        [AppState.Loading] = new[] { AppState.Idle },
        [AppState.Idle] = new[] { AppState.Listening, AppState.Loading },
        [AppState.Listening] = new[] { AppState.Speaking, AppState.Idle },
        [AppState.Speaking] = new[] { AppState.Speaking, AppState.Processing, AppState.Idle },
        [AppState.Processing] = new[] { AppState.Injecting, AppState.Idle },
        [AppState.Injecting] = new[] { AppState.Idle },
        [AppState.Error] = new[] { AppState.Idle },
    };

    private readonly Logger _log;
    private readonly object _gate = new();
    private Timer? _errorTimer;

    public StateMachine(Logger log) => _log = log;

    public AppState State { get; private set; } = AppState.Loading;

    public event EventHandler<AppStateChangedEventArgs>? StateChanged;

    /// <summary>Seules les transitions autorisées changent l'état ; sinon : ignorée + journalisée.</summary>
    public bool TryTransition(AppState to, string reason = "")
    {
        lock (_gate)
        {
            bool allowed = to == AppState.Error
                           || Allowed[State].Contains(to);
            if (!allowed)
            {
                _log.Warn($"Transition refusée : {State} → {to}"
                          + (reason.Length > 0 ? $" ({reason})" : ""));
                return false;
            }

            AppState from = State;
            State = to;

            // Every accepted move cancels any pending error timer. A manual Error → Idle therefore
            // gets no later, refused Idle → Idle attempt, and a repeated Error restarts the
            // three-second count.
            _errorTimer?.Dispose();
            _errorTimer = null;
            if (to == AppState.Error)
            {
                // A callback already queued when a later move disposed its timer finds another
                // timer, or none, in _errorTimer and does nothing.
                Timer? arme = null;
                arme = _errorTimer = new Timer(_ =>
                {
                    lock (_gate)
                        if (ReferenceEquals(_errorTimer, arme))
                            TryTransition(AppState.Idle, "retour automatique après erreur (3 s)");
                }, null, TimeSpan.FromSeconds(3), Timeout.InfiniteTimeSpan);
            }

            _log.Info($"État : {from} → {to}" + (reason.Length > 0 ? $" ({reason})" : ""));
            // The event is raised while the lock is held, so handlers run inside it on the calling
            // thread. For the automatic return to Idle, that is the timer's thread-pool thread.
            StateChanged?.Invoke(this, new AppStateChangedEventArgs(from, to, reason));
            return true;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _errorTimer?.Dispose();
            _errorTimer = null;
        }
    }
}

/// <summary>The states of the dictation cycle, as the badge, tray icon and onboarding read them.</summary>
public enum AppState
{
    Idle,
    Loading,
    Listening,
    Speaking,
    Processing,
    Injecting,
    Error,
}
