namespace VoxLocal.Core;
using VoxLocal.Models;

/// <summary>Comment le texte d'une session a été remis.</summary>
public enum TextDelivery
{
    None,
    Inserted,
    ClipboardOnly,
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

/// <summary>Ce que l'essai du parcours écoute d'une session de dictée.</summary>
public interface IEcouteDeDictee
{
    event Action<string>? AccumulatedTextChanged;
    event Action<SessionResult>? SessionEnded;
}

/// <summary>Le décodage de la parole tel que la session l'utilise : 16 kHz mono.</summary>
public interface ISpeechDecoder
{
    string DecodeFinal(float[] samples);
    /// <summary>Null when no partial recognizer is loaded.</summary>
    string? DecodePartial(float[] samples);
}

/// <summary>Le micro de l'écran ② du parcours : lister, ouvrir, suivre le niveau, fermer.</summary>
public interface IMicroDuParcours
{
    event EventHandler? ListeChangee;
    event EventHandler? Arretee;
    bool EnCours { get; }
    float Niveau { get; }
    IReadOnlyList<AudioDeviceInfo> Lister();
    bool Ouvrir(string? identifiant);
    void Fermer();
}

/// <summary>Un périphérique de capture tel que l'énumère <see cref="AudioDeviceManager"/>.</summary>
public sealed record AudioDeviceInfo(string Id, string FriendlyName, bool IsDefault, bool IsActive);

/// <summary>Une image du presse-papiers, lue sans dépendre de WPF.</summary>
public interface IClipboardImageSource
{
    int PixelWidth { get; }
    int PixelHeight { get; }
    /// <summary>Null when the image cannot be encoded.</summary>
    byte[]? EncodeJpeg(int width, int height);
}
