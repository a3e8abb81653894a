/*
 * Registers a message window for suspend and resume notifications in the constructor and
 * unregisters it in Dispose. A zero handle from registration is logged as a warning and leaves the
 * object inert, so Dispose then does nothing.
 */
using VoxLocal.Services;
using static VoxLocal.Native.Win32;

namespace VoxLocal.Core;

/// <summary>
/// S'inscrit, via <c>RegisterSuspendResumeNotification</c>, aux notifications de veille et de reprise
/// adressées à la fenêtre de messages donnée; l'inscription est retirée à la libération.
/// </summary>
public sealed class PowerMonitor : IDisposable
{
    private readonly Logger _log;
    private nint _registration;

    public PowerMonitor(Logger log, IntPtr messageWindow)
    {
        _log = log;
        // The flags value 0 tells Win32 that messageWindow is a window handle.
        _registration = RegisterSuspendResumeNotification(messageWindow, 0u);
        if (_registration == IntPtr.Zero)
        {
            _log.Warn("RegisterSuspendResumeNotification a échoué — la reprise après veille ne sera pas détectée.");
            return;
        }

        _log.Info("Surveillance de la veille active (RegisterSuspendResumeNotification).");
    }

    public void Dispose()
    {
        if (_registration == IntPtr.Zero)
            return;

        UnregisterSuspendResumeNotification(_registration);
        // Zeroing the handle makes any later Dispose a no-op.
        _registration = IntPtr.Zero;
    }
}
