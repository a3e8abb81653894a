namespace VoxLocal.Core;

/// <summary>The outcome of a dictation session.</summary>
/// <param name="Text">Transcribed text (empty when cancelled or when the recording had nothing).</param>
/// <param name="AudioSeconds">Length of the captured audio in seconds.</param>
/// <param name="Cancelled">True when the user cancelled; nothing was transcribed or inserted.</param>
/// <param name="Notice">Optional user-facing note, e.g. clipboard-only fallback.</param>
/// <param name="Delivery">Whether the text reached a text cursor (<see cref="TextDelivery.Inserted"/>)
/// or only the clipboard (<see cref="TextDelivery.ClipboardOnly"/>).</param>
/// <param name="SessionId">The audio-history session this result came from. 0 when unknown.</param>
/// <param name="AiCorrected">The text was re-transcribed by the AI layer.</param>
/// <param name="Partial">True when only the head of a longer recording was transcribed.</param>
public sealed record SessionResult(
    string Text,
    double AudioSeconds,
    bool Cancelled,
    string Notice,
    TextDelivery Delivery = TextDelivery.None,
    bool AiCorrected = false,
    long SessionId = 0,
    bool Partial = false);
