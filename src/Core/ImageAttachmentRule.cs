/*
 * Decides, from settings, model support and a clipboard read, whether a question goes out with a
 * clipboard image, without one, or with a warning, and hands back the JPEG bytes to send.
 * ImageAttachmentContext folds four flags into Wanted and ShouldRead. The caller uses ShouldRead
 * to decide whether to read the clipboard at all, then passes what it read to Plan for the kind
 * and message, and to Attachment for the payload.
 */
namespace VoxLocal.Core;

/// <summary>Décision pure de la règle du presse-papier vers l'image.</summary>
internal readonly record struct ImageAttachmentContext(
    bool AttachImages, bool ConsentGiven, bool AskWhenNoSelection, bool SupportsImages)
{
    /// <summary>Le réglage veut des images (avec consentement, <c>AskWhenNoSelection</c> fixé à vrai).</summary>
    internal bool Wanted => AttachImages && ConsentGiven && AskWhenNoSelection;

    /// <summary>Il faut lire l'image du presse-papier (l'action veut des images et le modèle en accepte).</summary>
    internal bool ShouldRead => Wanted && SupportsImages;
}

/// <summary>
/// Règle du presse-papier vers l'image.<br/>
/// Fonctions pures, sans aucun accès au presse-papier ni à l'interface.
/// </summary>
internal static class ImageAttachmentRule
{
    /// <summary>
    /// Prend la décision.
    /// <paramref name="image"/> est la lecture du presse-papier — ou <see langword="null"/> si le presse-papier
    /// ne contient pas d'image, <em>ou si on ne l'a délibérément pas lu</em>. Quand <paramref name="context"/>
    /// ne veut pas d'images, rendre <see cref="AttachmentPlanKind.Aucun"/>, sans message.
    /// </summary>
    internal static AttachmentPlan Plan(
        ImageAttachmentContext context, ClipboardImageAttachment? image,
        ClipboardFreshness freshness, string providerName)
    {
        if (!context.Wanted)
        {
            return new(AttachmentPlanKind.Aucun, null);
        }

        // This is checked before the image. A context that is wanted but unsupported has
        // ShouldRead false, so image would be null and the silent null branch below would
        // otherwise hide this warning.
        if (!context.SupportsImages)
        {
            return new(
                AttachmentPlanKind.Avertissement,
                $"« {providerName} » n'accepte pas les images — la question part sans image.");
        }

        if (image is null || image.Status == ClipboardImageStatus.Aucune)
        {
            return new(AttachmentPlanKind.Aucun, null);
        }

        if (!image.IsUsable)
        {
            return new(AttachmentPlanKind.Avertissement, image.Message);
        }

        // Any freshness other than Absent still attaches the image, but as the warning kind. The
        // message stays null in both cases, unlike the two earlier warning branches.
        return new(freshness == ClipboardFreshness.Absent
            ? AttachmentPlanKind.Utilise
            : AttachmentPlanKind.UtiliseAvecAvertissement, null);
    }

    /// <summary>
    /// La charge utile : l'image JPEG à joindre.
    /// Quand <paramref name="attached"/> est <see langword="false"/> ou que l'image n'est pas utilisable,
    /// elle vaut <see langword="null"/> : le texte seul, pas d'image.
    /// </summary>
    internal static byte[]? Attachment(ClipboardImageAttachment? image, bool attached)
        => attached && image is { IsUsable: true } usable ? usable.Jpeg : null;
}
