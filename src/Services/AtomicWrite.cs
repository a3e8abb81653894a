/*
 * Writes a settings text so that a crash cannot leave the target file half-written, and turns any
 * failure into a PersistResult that carries a cause. Write serializes the text, writes it to a
 * sibling .tmp file through the store, and then swaps that file over the target. Any exception
 * along the way is mapped by Classify to a PersistIssue and logged before being returned.
 */
using System.IO;
using System.Text.Json;

namespace VoxLocal.Services;

/// <summary>
/// Écriture ATOMIQUE d'un texte : écriture dans un fichier temporaire, puis remplacement
/// ou renommage. Un crash pendant l'écriture ne laisse ainsi pas de fichier vide, qui serait
/// lu ensuite comme les réglages par défaut.
/// </summary>
internal static class AtomicWrite
{
    /// <summary>
    /// Produit le texte, l'écrit dans <c>path + ".tmp"</c>, puis le met en place.
    /// </summary>
    /// <returns>Le résultat, avec sa cause s'il y en a une — plus un <c>bool</c> muet.</returns>
    public static PersistResult Write(IPersistentStore store, string path,
        Func<string> serialize, Logger log, string quoi)
    {
        try
        {
            // Serialization runs inside the try, so a JsonException it throws is reported as
            // Serialization instead of escaping to the caller.
            var contents = serialize();
            var tmp = path + ".tmp";
            store.WriteAllText(tmp, contents);
            // Replace needs an existing destination and Move fails if one exists, so this check
            // picks whichever fits. The very first save of a file takes the Move branch.
            if (store.Exists(path)) store.Replace(tmp, path);
            else store.Move(tmp, path);
            return PersistResult.Ok;
        }
        catch (Exception ex)
        {
            // Classify relies on the order of its arms. The specific IOException subtypes and the
            // disk-full check come before the catch-all IOException arm, which would otherwise
            // absorb them. For example, an IOException with HResult 0x80070070 yields DiskFull.
            var issue = Classify(ex);
            // La cause détaillée va au journal avec l'exception.
            log.Error($"Échec d'écriture de {quoi} — {PersistResult.Describe(issue)}", ex);
            // Classify never returns None, so Failed keeps the cause unchanged, and the cause in
            // the log matches the one returned.
            return PersistResult.Failed(issue);
        }
    }

    /// Cause d'un échec. Seul ce que l'on sait contrôler est distingué — le reste est INCONNU, et
    /// un inconnu honnête vaut mieux qu'une étiquette fausse.
    public static PersistIssue Classify(Exception ex) => ex switch
    {
        UnauthorizedAccessException => PersistIssue.AccessDenied,
        // Dossier supprimé ou renommé PENDANT l'opération : classé droit d'accès,
        // l'utilisateur chercherait du côté des permissions — côté faux.
        DirectoryNotFoundException or FileNotFoundException or PathTooLongException =>
            PersistIssue.DestinationUnavailable,
        IOException io when IsDiskFull(io) => PersistIssue.DiskFull,
        // Tout le reste des IOException — partage de lecteur réseau parti, périphérique retiré,
        // fichier verrouillé — est un accès de cible indisponible.
        IOException => PersistIssue.DestinationUnavailable,
        JsonException or NotSupportedException => PersistIssue.Serialization,
        _ => PersistIssue.Unknown,
    };

    /// Disque plein — ERROR_DISK_FULL (0x80070070) ou ERROR_HANDLE_DISK_FULL (0x80070027).
    /// Constante locale : encadrer Win32Exception obligerait à le marquer UNIQUEMENT-WINDOWS,
    /// alors que les codes HRESULT sont les mêmes sur tous les systèmes.
    private static bool IsDiskFull(IOException ex) =>
        ex.HResult == unchecked((int)0x80070070) || ex.HResult == unchecked((int)0x80070027);
}
