/*
 * Holds the outcome of the last update check with its attempt time and the version concerned, and
 * turns it into one French status sentence. Describe picks the sentence by Outcome and fills in
 * ReadyVersion and the time text from Quand; an outcome outside the listed values falls back to an
 * unknown-state sentence.
 */
using VoxLocal.Models;

namespace VoxLocal.Services;

public sealed record UpdateCheckState(
    UpdateCheckOutcome Outcome,
    DateTimeOffset? LastAttempt,
    string? ReadyVersion)
{
    /// <summary>
    /// Starting state before any check: no attempt time and no version.
    /// </summary>
    public static readonly UpdateCheckState Never = new(UpdateCheckOutcome.NeverChecked, null, null);
}

/// <summary>
/// Formatage public d'UpdateCheckState en une seule phrase d'état.
/// </summary>
public static class UpdateStatusPresenter
{
    /// <summary>
    /// Retourne la phrase d'état correspondant au résultat de la dernière vérification.
    /// </summary>
    public static string Describe(UpdateCheckState state, IFormatProvider formats)
    {
        // Only state is checked; formats is passed on to ToString.
        ArgumentNullException.ThrowIfNull(state);

        // The time text is built for every outcome, even those whose sentence does not use it.
        var quand = Quand(state, formats);
        // ReadyVersion is inserted as it stands; a null value becomes empty text.
        return state.Outcome switch
        {
            UpdateCheckOutcome.NeverChecked => "Mises à jour : pas encore vérifiées.",
            UpdateCheckOutcome.NotConfigured => "Mises à jour : aucun flux configuré pour cette version — VoxLocal fonctionne normalement.",
            UpdateCheckOutcome.NotApplicable => "Mises à jour : gérées hors de l'application pour cette installation.",
            UpdateCheckOutcome.UpToDate => $"VoxLocal est à jour — vérifié le {quand}.",
            UpdateCheckOutcome.UpdateAvailable => $"Version {state.ReadyVersion} disponible — en attente de votre choix.",
            UpdateCheckOutcome.Downloading => $"Téléchargement de la version {state.ReadyVersion} en cours…",
            UpdateCheckOutcome.UpdateReady => $"Version {state.ReadyVersion} prête : elle s'installera à la fermeture (vérifié le {quand}).",
            UpdateCheckOutcome.PackageRejected => $"Version {state.ReadyVersion} annoncée, mais son paquet n'a pas pu être préparé ({quand}) — VoxLocal fonctionne normalement.",
            UpdateCheckOutcome.Unavailable => $"Vérification impossible ({quand}) — VoxLocal fonctionne normalement.",
            _ => "Mises à jour : état inconnu.",
        };
    }

    /// <summary>
    /// LastAttempt is converted to local time and written with the short date-and-time pattern "g"
    /// of formats, so the same instant reads differently per culture; without a time the text is
    /// "date inconnue".
    /// </summary>
    private static string Quand(UpdateCheckState state, IFormatProvider formats) =>
        state.LastAttempt is { } at ? at.ToLocalTime().ToString("g", formats) : "date inconnue";
}
