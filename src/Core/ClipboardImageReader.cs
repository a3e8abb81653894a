/*
 * Turns the clipboard image into a JPEG attachment and reports a status and localized message for
 * each way this can fail. Read checks the clipboard sequence, opens the image through a delegate,
 * and sizes it with ClipboardImageSizingRule. It then encodes the image through the source, checks
 * the sequence again, and enforces a byte limit. A probe separates "no image" from "could not
 * read".
 */
using VoxLocal.Resources;

namespace VoxLocal.Core
{
    /// <summary>Image jointe à une dictée.</summary>
    internal sealed record ClipboardImageAttachment(
        ClipboardImageStatus Status,
        byte[]? Jpeg = null,
        int Width = 0,
        int Height = 0,
        string? Message = null)
    {
        /// <summary>
        /// A Jointe status alone is not enough; the bytes must also be present and non-empty.
        /// </summary>
        internal bool IsUsable => Status == ClipboardImageStatus.Jointe && Jpeg is { Length: > 0 };
    }

    /// <summary>
    /// Une lecture est <b>Illisible</b> (jamais <c>Aucune</c>) : un refus de la lecture n'est pas une
    /// absence, et un trouble passager ne se prend pas pour une image qui n'existe pas.
    /// </summary>
    internal readonly record struct ClipboardImageProbe(IClipboardImageSource? Source, bool Readable)
    {
        /// <summary>
        /// Readable but with no source: the clipboard truly holds no image.
        /// </summary>
        internal static ClipboardImageProbe Aucune() => new(null, true);
        /// <summary>
        /// Not readable and no source, which Read reports as Illisible rather than Aucune.
        /// </summary>
        internal static ClipboardImageProbe Illisible() => new(null, false);
        internal static ClipboardImageProbe Trouvee(IClipboardImageSource source) => new(source, true);
    }

    /// <summary>
    /// Lecture de l'image du presse-papiers : vérifie la séquence, ouvre l'image via <c>open</c>,
    /// la redimensionne et l'encode en JPEG.
    /// </summary>
    internal static class ClipboardImageReader
    {
        internal const int JpegQuality = 80;

        /// <summary>Taille maximale en octets du JPEG produit.</summary>
        internal const int MaxBytes = 3 * 1024 * 1024;

        internal static ClipboardImageAttachment Read(
            uint expectedSequence,
            Func<uint> currentSequence,
            Func<ClipboardImageProbe> open,
            int longSideMax = ClipboardImageSizingRule.LongSideMax,
            long inputPixelMax = ClipboardImageSizingRule.InputPixelMax,
            int maxBytes = MaxBytes)
        {
            ArgumentNullException.ThrowIfNull(currentSequence);
            ArgumentNullException.ThrowIfNull(open);

            // If the clipboard changed since the caller recorded expectedSequence, nothing is
            // opened.
            if (currentSequence() != expectedSequence)
                return Instable();

            var probe = open();
            if (!probe.Readable)
                return new ClipboardImageAttachment(ClipboardImageStatus.Illisible, Message: Loc.T("Image_Illisible"));

            var source = probe.Source;
            if (source == null)
                return new ClipboardImageAttachment(ClipboardImageStatus.Aucune);

            var target = ClipboardImageSizingRule.Compute(source.PixelWidth, source.PixelHeight, longSideMax, inputPixelMax);
            // Reports the original dimensions so that the message can show them.
            if (target.Verdict == ClipboardImageSizing.Demesuree)
                return new ClipboardImageAttachment(ClipboardImageStatus.Demesuree,
                    Width: source.PixelWidth, Height: source.PixelHeight,
                    Message: Loc.F("Image_Demesuree_Format", source.PixelWidth, source.PixelHeight));

            // After Demesuree, the only verdict left that is not usable is Invalide (a side of
            // zero or less).
            if (!target.IsUsable)
                return new ClipboardImageAttachment(ClipboardImageStatus.Illisible,
                    Message: Loc.T("Image_IllisibleApresCalcul"));

            // The clipboard may change while this runs, which is why the sequence is checked again
            // below. If it changed, even a valid JPEG is discarded.
            var jpeg = source.EncodeJpeg(target.Width, target.Height);

            // La séquence est revérifiée après l'encodage.
            if (currentSequence() != expectedSequence)
                return Instable();

            // A null or empty encoding is treated as unreadable, not as having no image.
            if (jpeg == null || jpeg.Length <= 0)
                return new ClipboardImageAttachment(ClipboardImageStatus.Illisible,
                    Message: Loc.T("Image_NonPreparee"));

            // The limit is 3 × 1024 × 1024 = 3,145,728 bytes. An oversized JPEG is rejected with
            // its target dimensions, and the image is not encoded again.
            if (jpeg.Length > maxBytes)
                return new ClipboardImageAttachment(ClipboardImageStatus.TropLourde,
                    Width: target.Width, Height: target.Height,
                    Message: Loc.T("Image_TropLourde"));

            return new ClipboardImageAttachment(ClipboardImageStatus.Jointe, jpeg,
                target.Width, target.Height);
        }

        /// <summary>
        /// Shared by both sequence checks, so a change before or after encoding gives the same
        /// result.
        /// </summary>
        private static ClipboardImageAttachment Instable() =>
            new(ClipboardImageStatus.Instable, Message: Loc.T("Image_Instable"));
    }

    /// <summary>
    /// Plan d'affichage d'un texte et de son image.
    ///
    /// Sans image, le plan est exactement le texte seul ; un aperçu n'est montré que si une
    /// image est présente.
    /// </summary>
    internal readonly record struct AttachmentPlan(AttachmentPlanKind Kind, string? Warning)
    {
        /// <summary>
        /// Every kind except Absente shows a preview.
        /// </summary>
        internal bool ShowsPreview => Kind != AttachmentPlanKind.Aucun;
    }
}
