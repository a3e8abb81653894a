namespace VoxLocal.Core;
using VoxLocal.Models;

/// <summary>Comment le texte d'une session a été remis (§6.8).</summary>
public enum TextDelivery
{
    None,
    Inserted,
    ClipboardOnly,
    ClipboardAvailable,
    NoTarget,
    Undelivered,
}

/// <summary>
/// La session de dictée telle que la voit le <see cref="DictationBroker"/> : démarrer, suivre par
/// identifiant, annuler seulement la sienne.
/// </summary>
public interface IDictationSession
{
    bool IsActive { get; }
    long CurrentSessionId { get; }
    event Action<SessionResult>? SessionEnded;

    bool TryStart(IntPtr targetWindow, bool clipboardFallbackIfNoTarget, out string? error,
                  int? initialSilenceTimeoutMs = null, bool forceAutoStop = false,
                  TranscriptionMode? mode = null, Task<bool>? targetHasTextInput = null,
                  bool addToHistory = true, bool continuous = false);

    void CancelSession(long sessionId, string notice = "");
}
