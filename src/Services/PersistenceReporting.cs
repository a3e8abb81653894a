namespace VoxLocal.Services;

/// Dernière opération d'enregistrement du RÉGLAGE, avec sa cause s'il a échoué.
///
/// Un réglage non écrit sur le disque disparaîtrait au redémarrage sans le
/// moindre signe : le résultat et sa cause sont donc rendus à l'appelant.
public readonly record struct PersistResult(bool Succeeded, PersistIssue Issue)
{
    /// Succès : enregistré.
    public static PersistResult Ok => new(true, PersistIssue.None);

    /// Échec, avec une cause. Un échec sans cause serait le mensonge inverse.
    public static PersistResult Failed(PersistIssue issue) =>
        new(false, issue == PersistIssue.None ? PersistIssue.Unknown : issue);

    /// Libellé court, sans formatage : repli des fenêtres quand le panneau
    /// d'état est inaccessible, et texte des journaux.
    public static string Describe(PersistIssue issue) => issue switch
    {
        PersistIssue.None => "enregistré",
        PersistIssue.DestinationUnavailable => "dossier de destination inaccessible",
        PersistIssue.DiskFull => "disque plein",
        PersistIssue.AccessDenied => "accès au fichier refusé",
        PersistIssue.Serialization => "données non sérialisables",
        _ => "cause inconnue",
    };

    /// Libellé court, sans formatage : repli des fenêtres quand le panneau
    /// d'état est inaccessible, et texte des journaux.
    public string Label => Describe(Issue);
}

/// Texte ANNONCÉ après un enregistrement. Isolé ici pour que le choix entre
/// CONFIRMER et SIGNALER soit testable sans avoir à construire un réglage.
public static class PersistAnnouncement
{
    /// Texte rendu en cas de succès.
    public const string Saved = "Modifications enregistrées";

    /// Toujours non vide : un retour VIDE, c'est être retombé sur le silence.
    public static string For(PersistResult result) =>
        result.Succeeded ? Saved : "Non enregistré (" + result.Label + ") — réglage actif jusqu'à la fermeture";

    /// Vrai si le repli peut s'effacer de lui-même. Un message d'échec
    /// qui s'efface comme un succès n'avertirait de rien.
    public static bool FadesAway(PersistResult result) => result.Succeeded;
}
