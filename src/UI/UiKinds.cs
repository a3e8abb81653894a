/*
 * The brand a glyph or badge shows, and how the badge previews an image attachment.
 */
namespace VoxLocal.UI;

public enum BrandKind { Neutre, Claude, OpenAi }

public enum AttachmentPreviewMode { Jointe, Avertissement }
