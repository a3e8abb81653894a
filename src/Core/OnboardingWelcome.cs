/*
 * Handles the welcome step: the interface language and the start of the model download. Choisir
 * matches the requested language against the catalogue's admitted list and writes it into the
 * settings. It applies the language to the interface only if the save succeeded, and restores the
 * previous in-memory value otherwise. Quitter runs the download callback once, guarded by
 * TelechargementDemarre.
 */
using VoxLocal.Resources;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// L'étape «&nbsp;Bienvenue&nbsp;» de l'accueil: le choix de langue de l'interface, et le déclenchement
/// du téléchargement du modèle quand l'utilisatrice quitte l'écran.
/// </summary>
public sealed class OnboardingWelcome
{
    private readonly SettingsService _reglages;
    private readonly Logger _log;
    private readonly Action<string> _appliquerLaLangue;
    private readonly Action _demarrerLeTelechargement;

    /// <param name="reglages">Les réglages de l'application, où la langue choisie est écrite.</param>
    /// <param name="log">Le journal.</param>
    /// <param name="appliquerLaLangue">L'application de la langue à l'interface.</param>
    /// <param name="demarrerLeTelechargement">Le déclenchement du téléchargement du modèle.</param>
    public OnboardingWelcome(SettingsService reglages, Logger log, Action<string> appliquerLaLangue, Action demarrerLeTelechargement)
    {
        _reglages = reglages;
        _log = log;
        _appliquerLaLangue = appliquerLaLangue;
        _demarrerLeTelechargement = demarrerLeTelechargement;
        // LangueRetenue starts from the settings, so an unmatched request in Choisir falls back to
        // the language already in use.
        LangueRetenue = reglages.Current.Appearance.Language;
    }

    /// <summary>
    /// Le résultat de l'écriture des réglages tentée par le dernier <see cref="Choisir"/>.
    /// </summary>
    public PersistResult DerniereEcriture { get; private set; } = PersistResult.Ok;

    /// <summary>Les langues proposées: celles qu'admet le catalogue de libellés.</summary>
    public static IReadOnlyList<string> LanguesOffertes => LocalizationCatalog.LanguesAdmises;

    /// <summary>La langue retenue — celle des réglages au départ, puis la dernière écrite avec succès.</summary>
    public string LangueRetenue { get; private set; }

    /// <summary>Vrai une fois le téléchargement du modèle déclenché; il ne l'est qu'une seule fois.</summary>
    public bool TelechargementDemarre { get; private set; }

    /// <summary>
    /// La langue admise qui correspond à <paramref name="demande"/>, comparée sans égard à la casse et
    /// sans les espaces autour; à défaut, <paramref name="courante"/>.
    /// </summary>
    public static string LangueAEcrire(string? demande, string courante)
    {
        // For example, " FR " trims to "FR" and, if "fr" is admitted, matches it ignoring case and
        // returns the catalogue's spelling "fr". A null or unknown request returns courante
        // unchanged.
        if (demande != null)
        {
            var propre = demande.Trim();
            foreach (var admise in LocalizationCatalog.LanguesAdmises)
            {
                if (string.Equals(propre, admise, StringComparison.OrdinalIgnoreCase))
                    return admise;
            }
        }

        return courante;
    }

    /// <summary>
    /// Écrit la langue dans les réglages puis, si l'écriture a réussi, l'applique <i>tout de suite</i>.
    /// </summary>
    /// <returns>Le résultat de l'écriture des réglages.</returns>
    public PersistResult Choisir(string? langue)
    {
        // An unmatched request resolves to LangueRetenue, so the save still runs and rewrites the
        // current language.
        var demandee = LangueAEcrire(langue, LangueRetenue);

        // Si l'écriture échoue, la langue précédente est remise dans les réglages en mémoire.
        var ancienne = _reglages.Current.Appearance.Language;
        // The new value is placed in the live settings before Save so the save writes it; the old
        // value taken just above is what a failure restores.
        _reglages.Current.Appearance.Language = demandee;

        var ecriture = _reglages.Save();
        DerniereEcriture = ecriture;
        if (!ecriture.Succeeded)
        {
            _reglages.Current.Appearance.Language = ancienne;
            _log.Info($"Parcours, écran ① : langue « {demandee} » NON retenue — {PersistResult.Describe(ecriture.Issue)}.");
            return ecriture;
        }

        // The interface callback runs only after a successful write, so the screen does not switch
        // to a language the settings failed to record.
        LangueRetenue = demandee;
        _appliquerLaLangue(demandee);
        _log.Info($"Parcours, écran ① : langue de l'interface retenue — « {demandee} ».");
        return ecriture;
    }

    /// <summary>
    /// Déclenche le téléchargement du modèle — appelé quand l'utilisatrice <i>quitte</i> l'écran de
    /// bienvenue, une seule fois.
    /// </summary>
    public void Quitter()
    {
        if (TelechargementDemarre)
            return;

        // The flag is set before the callback runs, so even if the callback throws, a later
        // Quitter will not start a second download.
        TelechargementDemarre = true;
        _log.Info("Parcours, écran ① quitté : départ du téléchargement du modèle.");
        _demarrerLeTelechargement();
    }
}
