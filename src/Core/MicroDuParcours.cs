/*
 * Lists the microphones for screen ② and runs the test capture on the chosen one, over a shared
 * device manager and capture. The _notre flag records whether the running capture was opened here.
 * Fermer and the capture-stopped handler act only when it is set, and each clears it before doing
 * anything else. The constructor subscribes to device and capture events; Dispose removes those
 * subscriptions but leaves the capture running.
 */
using VoxLocal.Models;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// Les gestes de l’écran ② : liste des micros et essai de la source
/// choisie. L’essai n’est refermé que s’il a été ouvert ici.
/// </summary>
public sealed class MicroDuParcours : IMicroDuParcours, IDisposable
{
    /// <summary>
    /// Shared with the host and not disposed here; Dispose only unsubscribes.
    /// </summary>
    private readonly AudioDeviceManager _appareils;
    private readonly AudioCapture _capture;
    private readonly Logger _log;

    /// <summary>La capture en cours a été ouverte par l’écran ②.</summary>
    private bool _notre;

    /// <summary>
    /// Makes Dispose run once, so handlers are never removed twice.
    /// </summary>
    private bool _jete;

    public MicroDuParcours(AudioDeviceManager appareils, AudioCapture capture, Logger log)
    {
        _appareils = appareils;
        _capture = capture;
        _log = log;
        _appareils.DevicesChanged += OnListeChangee;
        _capture.CaptureStopped += OnCaptureArretee;
    }

    /// <summary>La liste des micros a changé : l’écran recharge la liste.</summary>
    public event EventHandler? ListeChangee;

    /// <summary>L’essai s’est interrompu de lui-même.</summary>
    public event EventHandler? Arretee;

    /// <summary>
    /// A capture running but opened elsewhere does not count as this screen's test.
    /// </summary>
    public bool EnCours => _notre && _capture.IsCapturing;

    /// <summary>La dernière mesure de niveau de la capture.</summary>
    public float Niveau => _capture.RmsLevel;

    public IReadOnlyList<AudioDeviceInfo> Lister() => _appareils.EnumerateCaptureDevices();

    /// <summary>
    /// Ouvre le micro choisi, ou celui par défaut si <paramref name="identifiant"/> est
    /// <c>null</c>. <c>false</c> si l’ouverture a échoué : la panne s’annonce.
    /// </summary>
    public bool Ouvrir(string? identifiant)
    {
        try
        {
            // A null identifier selects the default device; any other value is looked up by id.
            var peripherique = identifiant is null
                ? _appareils.GetDefaultCaptureDevice()
                : _appareils.GetDeviceById(identifiant);
            // An id that no longer resolves gives false without touching the capture.
            if (peripherique is null)
                return false;

            _capture.Start(peripherique);
            // Set only after Start returns, so a Start that throws leaves the flag clear and goes
            // to the catch.
            _notre = true;
            return true;
        }
        catch (Exception ex)
        {
            _log.Error("Parcours, écran ② : ouverture du micro impossible", ex);
            return false;
        }
    }

    /// <summary>Referme l’essai seulement si la capture a été ouverte ici.</summary>
    public void Fermer()
    {
        if (!_notre)
            return;
        // Cleared before Stop, so a CaptureStopped raised by this stop reaches OnCaptureArretee
        // with the flag already false and raises no Arretee.
        _notre = false;
        if (_capture.IsCapturing)
            _capture.Stop();
    }

    public void Dispose()
    {
        if (_jete)
            return;
        _jete = true;

        _appareils.DevicesChanged -= OnListeChangee;
        _capture.CaptureStopped -= OnCaptureArretee;
        GC.SuppressFinalize(this);
    }

    private void OnListeChangee(object? sender, EventArgs e) => ListeChangee?.Invoke(this, EventArgs.Empty);

    // La panne ne s’annonce que si l’essai est encore le nôtre.
    private void OnCaptureArretee(Exception? cause)
    {
        // Stops of a capture not opened here, or already closed by Fermer, are not reported.
        if (!_notre)
            return;
        _notre = false;
        Arretee?.Invoke(this, EventArgs.Empty);
    }
}
