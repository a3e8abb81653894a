/*
 * Lists active capture endpoints through NAudio, picks the microphone to record with from saved
 * audio settings, and turns Core Audio endpoint notifications into plain .NET events. The
 * constructor registers a nested notification client on the shared enumerator. Dispose unregisters
 * that client before it releases the enumerator. Resolve tries the saved id, then the saved
 * friendly name (rewriting the id in the settings), then the system default, and reports which
 * path it took. Every MMDevice it returns belongs to the caller, who must dispose it.
 */
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using VoxLocal.Models;
using VoxLocal.Resources;
using VoxLocal.Services;

namespace VoxLocal.Core
{
    /// <summary>
    /// Énumère les périphériques de capture audio et suit les changements de matériel
    /// via IMMNotificationClient. Jamais de redémarrage de l'application sur changement de
    /// matériel : uniquement des événements internes.
    /// </summary>
    public sealed class AudioDeviceManager : IDisposable
    {
        /// <summary>
        /// One enumerator serves every query and also carries the notification registration. It is
        /// released only in Dispose.
        /// </summary>
        private readonly MMDeviceEnumerator _enumerator = new();
        private readonly Logger _log;
        /// <summary>
        /// Kept in a field so that Dispose can pass this same instance to
        /// UnregisterEndpointNotificationCallback.
        /// </summary>
        private readonly NotificationClient _notification;
        private bool _disposed;

        public AudioDeviceManager(Logger log)
        {
            _log = log;
            _notification = new NotificationClient(this);
            // Handlers can start firing as soon as this call returns, before the constructor
            // finishes.
            _enumerator.RegisterEndpointNotificationCallback(_notification);
        }

        /// <summary>La liste des périphériques de capture a changé (ajout, retrait, état).</summary>
        public event EventHandler? DevicesChanged;

        /// <summary>Le périphérique de capture par défaut du système a changé.</summary>
        public event EventHandler? DefaultCaptureChanged;

        /// <summary>Le périphérique a disparu du système (déconnecté, etc.).</summary>
        public event EventHandler<string>? DeviceRemoved;

        /// <summary>Liste les périphériques de capture actifs. Le périphérique par défaut est indiqué.</summary>
        public List<AudioDeviceInfo> EnumerateCaptureDevices()
        {
            var list = new List<AudioDeviceInfo>();
            // Stays null when the system has no default capture device, so no entry in the list is
            // flagged as default.
            string? defaultId = null;
            try
            {
                // Role.Console is also the role used by GetDefaultCaptureDevice and by the filter
                // in OnDefaultDeviceChanged, so "default" means the same device everywhere.
                using var def = _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
                defaultId = def.ID;
            }
            catch { /* aucun périphérique par défaut */ }

            // If enumeration fails partway, the devices already added are kept, so the result can
            // be a partial list instead of an empty one.
            try
            {
                var devices = _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
                foreach (var d in devices)
                {
                    // Each endpoint is disposed once its id and name are copied, so the returned
                    // infos hold no COM objects.
                    using var dev = d;
                    // The last argument is always true because only Active endpoints are
                    // enumerated.
                    list.Add(new AudioDeviceInfo(dev.ID, dev.FriendlyName, dev.ID == defaultId, true));
                }
            }
            catch (Exception ex)
            {
                _log.Error("Échec d'énumération des périphériques de capture", ex);
            }
            return list;
        }

        /// <summary>
        /// Résout le périphérique à utiliser.
        /// </summary>
        /// <remarks>
        /// Sans identifiant, le micro par défaut du système est re-résolu à chaque appel.
        /// Avec un identifiant, la recherche se fait par identifiant, puis par nom (l'identifiant
        /// est alors mis à jour) ; à défaut, on suit le micro par défaut du système.
        /// </remarks>
        public DeviceResolution Resolve(AudioSettings audio)
        {
            // 1) Aucun identifiant : on SUIT le micro par défaut du système, en le re-résolvant à
            //    chaque appel. C'est ce qui fait fonctionner « Microphone par défaut du système ».
            if (string.IsNullOrEmpty(audio.DeviceId))
            {
                // Nothing is cached here: if the default changes between two calls, the second
                // call gets the new device.
                var live = GetDefaultCaptureDevice();
                return live != null
                    ? new DeviceResolution(live, DeviceResolutionKind.DefaultTracking, null)
                    : new DeviceResolution(null, DeviceResolutionKind.NoDevice, Loc.T("Audio_AucunMicro"));
            }

            // 2) Identifiant fixé → recherche directe par identifiant.
            var byId = GetDeviceById(audio.DeviceId);
            if (byId != null)
                return new DeviceResolution(byId, DeviceResolutionKind.ById, null);

            // 3) L'identifiant est périmé : on cherche le périphérique par son NOM, et s'il est
            //    trouvé, l'identifiant est mis à jour et ce périphérique est utilisé.
            try
            {
                // Names are compared exactly, and the first match wins. With two identical
                // microphones, the one listed first is chosen.
                foreach (var d in _enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
                {
                    if (d.FriendlyName == audio.DeviceName)
                    {
                        _log.Info("Périphérique retrouvé par nom, deviceId mis à jour : « " + d.FriendlyName + " »");
                        // Only the in-memory settings object is changed here. The next call then
                        // finds the device by id.
                        audio.DeviceId = d.ID;
                        // The matching endpoint is returned without being disposed, and the caller
                        // owns it.
                        return new DeviceResolution(d, DeviceResolutionKind.ByNameIdUpdated, null);
                    }
                    // Endpoints that do not match are released at once.
                    d.Dispose();
                }
            }
            catch (Exception ex)
            {
                _log.Error("Échec de la résolution par nom", ex);
            }

            // 4) Périphérique introuvable : on SUIT le micro par défaut du système, avec un
            //    avertissement.
            var def = GetDefaultCaptureDevice();
            if (def == null)
                return new DeviceResolution(null, DeviceResolutionKind.NoDevice, Loc.T("Audio_AucunMicro"));

            // Falls back to the raw id when no name was saved, so the warning shows the id
            // instead.
            var name = audio.DeviceName ?? audio.DeviceId;
            _log.Warn("Micro « " + name + " » introuvable, utilisation du périphérique par défaut");
            return new DeviceResolution(def, DeviceResolutionKind.FallbackToDefault,
                Loc.F("Audio_MicroIntrouvable_Format", name));
        }

        /// <summary>Obtient le périphérique de capture par défaut du système (Console).</summary>
        public MMDevice? GetDefaultCaptureDevice()
        {
            try
            {
                // Throws when no default capture endpoint exists, and that case becomes null.
                return _enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Obtient un périphérique de capture par son identifiant. <c>null</c> s'il est absent ou
        /// désactivé. Le périphérique doit être libéré par l'appelant.
        /// </summary>
        public MMDevice? GetDeviceById(string id)
        {
            try
            {
                var device = _enumerator.GetDevice(id);
                // An unplugged or disabled endpoint can still be returned, but in another state.
                // It is released and treated as absent.
                if (device != null && device.State == DeviceState.Active)
                    return device;
                // Périphérique introuvable ou désactivé : on le relâche (pas de fuite COM)
                device?.Dispose();
                return null;
            }
            catch
            {
                // An unknown id makes GetDevice throw, and null covers that case too.
                return null;
            }
        }

        public void Dispose()
        {
            // Makes a second Dispose call do nothing.
            if (_disposed) return;
            _disposed = true;
            // An unregister failure is swallowed so that the enumerator is still disposed.
            try { _enumerator.UnregisterEndpointNotificationCallback(_notification); } catch { }
            _enumerator.Dispose();
        }

        /// <summary>Relaie les événements IMMNotificationClient vers l'extérieur de façon sûre.</summary>
        private sealed class NotificationClient : IMMNotificationClient
        {
            /// <summary>
            /// A back-reference used to log and to raise the owner's events.
            /// </summary>
            private readonly AudioDeviceManager _owner;

            public NotificationClient(AudioDeviceManager owner) => _owner = owner;

            /// <summary>
            /// Any state change raises DevicesChanged. Any new state other than Active also raises
            /// DeviceRemoved with the id.
            /// </summary>
            public void OnDeviceStateChanged(string deviceId, DeviceState newState)
            {
                // Exceptions thrown by subscribers are swallowed here, so they never propagate
                // back into the Core Audio callback.
                try
                {
                    _owner._log.Info($"Périphérique {deviceId} : état {newState}");
                    _owner.DevicesChanged?.Invoke(_owner, EventArgs.Empty);
                    if (newState != DeviceState.Active)
                        _owner.DeviceRemoved?.Invoke(_owner, deviceId);
                }
                catch { }
            }

            public void OnDeviceAdded(string pwstrDeviceId)
            {
                // An added device only signals a list refresh and passes no id.
                try { _owner.DevicesChanged?.Invoke(_owner, EventArgs.Empty); } catch { }
            }

            public void OnDeviceRemoved(string deviceId)
            {
                try
                {
                    // DevicesChanged is raised before DeviceRemoved, the same order as in
                    // OnDeviceStateChanged.
                    _owner.DevicesChanged?.Invoke(_owner, EventArgs.Empty);
                    _owner.DeviceRemoved?.Invoke(_owner, deviceId);
                }
                catch { }
            }

            public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
            {
                try
                {
                    // Only console-role capture changes matter. Render flows and other roles are
                    // ignored.
                    if (flow == DataFlow.Capture && role == Role.Console)
                        _owner.DefaultCaptureChanged?.Invoke(_owner, EventArgs.Empty);
                }
                catch { }
            }

            /// <summary>
            /// Property changes, such as a rename, raise no event at all.
            /// </summary>
            public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
        }
    }
}
