namespace VoxLocal.Core;

/// <summary>Le résultat du geste de capture de la sélection comme contexte.</summary>
///
/// <remarks>
/// <c>Image</c> porte l'image lue avec la sélection; elle reste interne à l'assemblée.
/// </remarks>
public sealed record SelectionCaptureResult(
    SelectionCaptureStatus Status,
    string? Text = null,
    string? Message = null)
{
    /// <summary>
    /// Vrai seulement si Text porte une sélection utilisable.
    /// </summary>
    public bool IsOk => Status == SelectionCaptureStatus.Ok && !string.IsNullOrWhiteSpace(Text);

    /// <summary>L'image lue avec la sélection, s'il y en a une.</summary>
    internal ClipboardImageAttachment? Image { get; init; }

    /// <summary>
    /// Vrai si, faute de sélection, il faut demander plutôt qu'échouer en silence.
    /// </summary>
    public static bool ShouldAskInstead(SelectionCaptureStatus status, bool askWhenNoSelection)
        => askWhenNoSelection && status == SelectionCaptureStatus.NothingSelected;
}
