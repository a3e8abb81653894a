/*
 * Writes plain text to the clipboard with three named formats that ask clipboard history and
 * monitoring tools not to keep it. BuildExcludedData builds the data object. SetText places it on
 * the clipboard with the copy flag set, so the data stays after the process exits.
 */
using System.IO;
using System.Windows;

namespace VoxLocal.Core;

/// <summary>
/// Formats d'exclusion du presse-papier.
///
/// On accompagne chacune de nos écritures dans le presse-papier de ces formats : des gestionnaires
/// d'historique bien élevés savent alors qu'il ne faut pas conserver le contenu. La garantie est partielle :
/// un gestionnaire peut ignorer ces formats.
/// </summary>
internal static class ClipboardPrivacy
{
    /// <summary>
    /// Les trois formats d'exclusion reconnus par les gestionnaires d'historique. Leur contenu est sans
    /// importance : seule leur présence est lue.
    /// </summary>
    internal static readonly string[] ExclusionFormats =
    [
        "ExcludeClipboardContentFromMonitorProcessing",
        "CanIncludeInClipboardHistory",
        "CanUploadToCloudClipboard"
    ];

    /// <summary>Construit un <see cref="DataObject"/> de texte brut accompagné des trois formats d'exclusion.</summary>
    internal static DataObject BuildExcludedData(string text)
    {
        var data = new DataObject();
        // A null text is stored as an empty string rather than passed on.
        data.SetText(text ?? string.Empty);
        foreach (var format in ExclusionFormats)
        {
            // Each format gets its own new stream, so no stream instance is shared between
            // entries.
            data.SetData(format, new MemoryStream(new byte[4]));
        }
        return data;
    }

    /// <summary>Écrit le texte dans le presse-papier avec les formats d'exclusion.</summary>
    internal static void SetText(string text) => Clipboard.SetDataObject(BuildExcludedData(text), true);
}
