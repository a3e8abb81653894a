/*
 * The brand a glyph or badge shows, and how the badge previews an image attachment.
 */
namespace VoxLocal.UI;

public enum BrandKind { Neutre, Claude, OpenAi }

public enum AttachmentPreviewMode { Jointe, Avertissement }

public static class AttachmentPreview
{
    /// <summary>How the badge previews an attachment plan; null when there is nothing to show.</summary>
    public static AttachmentPreviewMode? ModeOf(VoxLocal.Core.AttachmentPlanKind kind) => kind switch
    {
        VoxLocal.Core.AttachmentPlanKind.Utilise or VoxLocal.Core.AttachmentPlanKind.UtiliseAvecAvertissement => AttachmentPreviewMode.Jointe,
        VoxLocal.Core.AttachmentPlanKind.Avertissement => AttachmentPreviewMode.Avertissement,
        _ => null,
    };
}
