/*
 * Records that onboarding is finished for screen ⑦ and picks the screen's text keys from the
 * result. Terminer sets the completed flag in the shared settings and saves; on a failed save it
 * puts the old value back in memory, so memory and disk agree. The static helpers turn a verdict,
 * and whether the model is ready, into title, subtitle, message and button keys.
 */
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// L’écran ⑦ « Vous êtes prêt » : l’enregistrement de la fin du parcours,
/// son verdict et les clés de textes de l’écran. Logique pure et testable ; la fenêtre
/// n’y est pas.
/// </summary>
public sealed class OnboardingFin
{
    /// <summary>
    /// Shared settings object; Terminer changes its Onboarding section in place.
    /// </summary>
    private readonly SettingsService _reglages;
    private readonly Logger _log;

    public OnboardingFin(SettingsService reglages, Logger log)
    {
        _reglages = reglages;
        _log = log;
    }

    /// <summary>Le résultat de la dernière écriture de <c>completed</c>.</summary>
    public PersistResult DerniereEcriture { get; private set; } = PersistResult.Ok;

    /// <summary>Le verdict de l’écran de terminaison.</summary>
    public FinVerdict Verdict { get; private set; }

    /// <summary>
    /// La clé du message de l’échec, vide hors échec d’écriture.
    /// </summary>
    public static string CleDuMessage(FinVerdict verdict)
        => verdict == FinVerdict.EchecDEcriture ? "Parcours_Pret_EchecEcriture" : "";

    /// <summary>
    /// Same test as CleDuMessage: only a failed write counts as a failure here.
    /// </summary>
    public static bool EstUnEchec(FinVerdict verdict) => verdict == FinVerdict.EchecDEcriture;

    /// <summary>
    /// L’en-tête et le sous-titre, par verdict et selon que le modèle est prêt.
    /// </summary>
    public static (string Titre, string SousTitre) Entete(FinVerdict verdict, bool modelePret) => verdict switch
    {
        FinVerdict.Termine => ("Parcours_Pret_Titre", "Parcours_Pret_SousTitre_Format"),
        FinVerdict.EchecDEcriture => ("Parcours_Pret_Echec_Titre", "Parcours_Pret_Echec_SousTitre"),
        _ when !modelePret => ("Parcours_Pret_SansModele_Titre", "Parcours_Pret_SansModele_SousTitre"),
        _ => ("Parcours_Pret_Avant_Titre", "Parcours_Pret_SousTitre_Format"),
    };

    /// <summary>Le bouton : <b>Commencer à dicter</b>, ou <i>Réessayer</i> après un échec.</summary>
    public static string CleDuBouton(FinVerdict verdict) => verdict switch
    {
        FinVerdict.EchecDEcriture => "Commun_Reessayer",
        _ => "Parcours_Commencer",
    };

    /// <summary>
    /// Écrit <c>onboarding.completed = true</c> et sauvegarde. Si la sauvegarde
    /// échoue, la valeur précédente est rétablie en mémoire et le verdict le dit.
    /// </summary>
    public FinVerdict Terminer()
    {
        // Reads through Current each call, so a retry after a failure works on the settings as
        // they stand at that moment.
        var onboarding = _reglages.Current.Onboarding;
        var etait = onboarding.Completed;
        onboarding.Completed = true;
        var ecriture = _reglages.Save();
        // Kept even on failure so the screen can describe the issue; a later successful call
        // replaces it.
        DerniereEcriture = ecriture;

        if (!ecriture.Succeeded)
        {
            // Restoring the earlier value keeps memory in line with the file that failed to save;
            // the button then offers Réessayer, which calls Terminer again.
            onboarding.Completed = etait;
            _log.Warn($"Parcours, écran ⑦ : fin NON enregistrée — {PersistResult.Describe(ecriture.Issue)} ; " +
                      "le parcours se rejouera au prochain démarrage.");
            return Verdict = FinVerdict.EchecDEcriture;
        }

        _log.Info("Parcours, écran ⑦ : terminé — onboarding.completed enregistré.");
        // The verdict is stored as well as returned, so the screen can read it again later.
        return Verdict = FinVerdict.Termine;
    }
}
