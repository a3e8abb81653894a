/*
 * Records the user's AI choice during onboarding. Each choice resolves to a card in the static
 * Cartes list, and Retenir turns that card and a pasted key into a verdict. For a real provider,
 * Retenir first saves the trimmed key through the credential store. It then snapshots the AI and
 * selection-rewrite settings, switches both on and saves. A failed save restores the snapshot in
 * memory but leaves the stored key in place. The verdict, chosen card and write result stay in
 * properties, and the static helpers map verdicts to label keys and decide which card shows which
 * message.
 */
using VoxLocal.Models;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// L'étape « Intelligence artificielle » de l'accueil: l'utilisatrice choisit Claude, ChatGPT ou
/// «&nbsp;plus tard&nbsp;». La clé saisie est d'abord chiffrée, puis les réglages de l'IA et de la
/// retouche sont écrits.
/// </summary>
public sealed class OnboardingIa
{
    /// <summary>Le préréglage du prestataire «&nbsp;compatible&nbsp;» qui désigne ChatGPT.</summary>
    private const string PrereglageOpenAi = "openai";

    /// <summary>
    /// Optional callback, run only after a successful settings save; its return value becomes
    /// RetoucheActive, and a null callback yields false.
    /// </summary>
    private readonly Func<bool>? _activerLaRetouche;
    private readonly SettingsService _reglages;
    private readonly CredentialStore _cles;
    private readonly Logger _log;

    /// <summary>Le résultat de la dernière écriture des réglages tentée par <see cref="Retenir"/>.</summary>
    public PersistResult DerniereEcriture { get; private set; } = PersistResult.Ok;

    /// <param name="activerLaRetouche">
    /// L'action qui active le raccourci de retouche; laissée <c>null</c>, la retouche est tenue pour inactive.
    /// </param>
    public OnboardingIa(SettingsService reglages, CredentialStore cles, Logger log, Func<bool>? activerLaRetouche = null)
    {
        _reglages = reglages;
        _cles = cles;
        _log = log;
        _activerLaRetouche = activerLaRetouche;
    }

    /// <summary>Vrai si <see cref="Retenir"/> a activé le raccourci de retouche.</summary>
    public bool RetoucheActive { get; private set; }

    /// <summary>Le choix retenu à la dernière saisie; «&nbsp;plus tard&nbsp;» tant que rien n'a été saisi.</summary>
    public ChoixIa ChoixRetenu { get; private set; } = ChoixIa.PlusTard;

    /// <summary>Vrai uniquement si une clé a été chiffrée <i>et</i> que les réglages ont suivi.</summary>
    public bool IaConfiguree { get; private set; }

    /// <summary>Le verdict de la dernière saisie.</summary>
    public IaVerdict DernierVerdict { get; private set; } = IaVerdict.PlusTard;

    /// <summary>
    /// La carte du choix demandé; à défaut, la dernière carte («&nbsp;plus tard&nbsp;»).
    /// </summary>
    public static CarteIa CartePour(ChoixIa choix)
    {
        // Linear scan over the cards; the first card whose Choix matches wins.
        foreach (var carte in Cartes)
        {
            if (carte.Choix == choix)
                return carte;
        }

        // Fallback for a value that matches no card, such as an out-of-range enum cast: the last
        // entry is the "later" card. For example, CartePour((ChoixIa)99) returns "later", so
        // Retenir then writes nothing and returns PlusTard.
        var cartes = Cartes;
        return cartes[cartes.Count - 1];
    }

    /// <summary>
    /// Vrai si le choix demande une clé — tout sauf «&nbsp;plus tard&nbsp;».
    /// </summary>
    public static bool DemandeUneCle(ChoixIa choix) => choix != ChoixIa.PlusTard;

    /// <summary>
    /// Vrai quand le dernier verdict a retenu une clé et que le prestataire qui l'a produit est
    /// celui qu'on demande à nouveau.
    /// </summary>
    /// <param name="produitPar">Le prestataire qui a produit <paramref name="dernier"/>.</param>
    public static bool DejaRetenue(IaVerdict dernier, ChoixIa produitPar, ChoixIa demande)
        => dernier == IaVerdict.CleRetenue && produitPar == demande;

    /// <summary>
    /// La clé de libellé du message qui correspond à un verdict.
    /// </summary>
    /// <remarks>
    /// Chaîne vide pour <see cref="IaVerdict.PlusTard"/>: «&nbsp;plus tard&nbsp;» n'a pas de message.
    /// </remarks>
    public static string CleDuMessage(IaVerdict verdict) => verdict switch
    {
        IaVerdict.CleRetenue => "Parcours_Ia_Cle_Retenue",
        IaVerdict.CleVide => "Parcours_Ia_Cle_Vide",
        IaVerdict.EchecDuSecret => "Parcours_Ia_Cle_EchecSecret",
        IaVerdict.EchecDEcriture => "Parcours_Ia_Cle_EchecEcriture",
        _ => "",
    };

    /// <summary>
    /// Vrai si le verdict est un échec: clé vide, secret non enregistré ou écriture des réglages ratée.
    /// </summary>
    public static bool EstUnEchec(IaVerdict verdict) => verdict switch
    {
        IaVerdict.CleVide => true,
        IaVerdict.EchecDuSecret => true,
        IaVerdict.EchecDEcriture => true,
        _ => false,
    };

    /// <summary>
    /// Le verdict à afficher pour la carte montrée: celui de la dernière saisie s'il a été produit par
    /// cette carte, «&nbsp;plus tard&nbsp;» (aucun message) sinon.
    /// </summary>
    public static IaVerdict VerdictAAfficher(IaVerdict dernier, ChoixIa produitPar, ChoixIa affichee)
        => produitPar == affichee ? dernier : IaVerdict.PlusTard;

    /// <summary>
    /// Retient la décision de l'utilisatrice. La clé est d'abord chiffrée, puis les réglages sont
    /// écrits; si l'écriture échoue, les réglages touchés sont rétablis.
    /// </summary>
    /// <param name="choix">Le prestataire retenu; «&nbsp;plus tard&nbsp;» n'enregistre rien.</param>
    /// <param name="cle">La clé collée par l'utilisatrice.</param>
    public IaVerdict Retenir(ChoixIa choix, string? cle)
    {
        // Going through the card rather than using choix directly means an unknown value lands on
        // "later", and every later step reads the provider and preset from the card.
        var carte = CartePour(choix);

        // « Plus tard » n'enregistre rien: dire oui reste possible dans les réglages.
        if (!DemandeUneCle(carte.Choix))
        {
            ChoixRetenu = ChoixIa.PlusTard;
            var sansReponse = IaVerdict.PlusTard;
            DernierVerdict = sansReponse;
            _log.Info("Parcours, écran ⑤ : « plus tard » — aucune IA configurée, rien écrit.");
            return sansReponse;
        }

        // A null key becomes empty, and surrounding whitespace is dropped. A key of only spaces
        // therefore gives CleVide, and the trimmed value is what gets encrypted.
        var valeur = (cle ?? "").Trim();

        // Rien n'est saisi: on ne touche ni à la clé ni aux réglages.
        if (valeur.Length == 0)
        {
            // ChoixRetenu records the card even on failure verdicts, so each verdict can be paired
            // with the card that produced it.
            ChoixRetenu = carte.Choix;
            var vide = IaVerdict.CleVide;
            DernierVerdict = vide;
            _log.Info($"Parcours, écran ⑤ : aucune clé saisie pour {carte.Provider} — rien écrit.");
            return vide;
        }

        // La clé passe EN PREMIER: si elle ne peut pas être chiffrée, le fichier garde son
        // ancien prestataire, son modèle et l'interrupteur d'IA — aucune IA ne se réveille sur une clé absente.
        if (!_cles.Save(carte.Provider, valeur))
        {
            ChoixRetenu = carte.Choix;
            var secretEnEchec = IaVerdict.EchecDuSecret;
            DernierVerdict = secretEnEchec;
            // Only the key's length goes to the log, never its characters.
            _log.Warn($"Parcours, écran ⑤ : clé de {carte.Provider} NON enregistrée " +
                      $"({valeur.Length} caractères) — réglages laissés intacts.");
            return secretEnEchec;
        }

        // The eight values captured in the tuple below are exactly the ones changed afterwards, so
        // the rollback after a failed save restores all of them and nothing else.
        var ai = _reglages.Current.Ai;
        var retouche = _reglages.Current.SelectionRewrite;
        (bool aiActive, string provider, string preset, string url, string modele, string rapide, string effort, bool retoucheActive) = (
            ai.Enabled, ai.Provider, ai.Compat.Preset, ai.Compat.BaseUrl,
            ai.Compat.Model, ai.Compat.FastModel, ai.Compat.Effort, retouche.Enabled);

        // For Claude the card's preset is empty, so only the provider changes. For ChatGPT the
        // "openai" preset also sets the compatible provider's URL, models and effort.
        ai.Provider = carte.Provider;
        if (carte.Preset.Length > 0)
            AppliquerLePrereglage(ai.Compat, carte.Preset);

        // The AI switch and the selection-rewrite switch are turned on together, and both are part
        // of the rollback tuple.
        ai.Enabled = true;
        retouche.Enabled = true;

        // The save result is kept in DerniereEcriture whatever the outcome, so the caller can
        // describe a failure.
        var ecriture = _reglages.Save();
        DerniereEcriture = ecriture;
        if (!ecriture.Succeeded)
        {
            // La clé reste chiffrée, mais les réglages en mémoire reviennent à ce qu'ils étaient.
            (ai.Enabled, ai.Provider, ai.Compat.Preset, ai.Compat.BaseUrl,
             ai.Compat.Model, ai.Compat.FastModel, ai.Compat.Effort, retouche.Enabled) = (
                aiActive, provider, preset, url, modele, rapide, effort, retoucheActive);
            // On this path IaConfiguree stays false and the verdict is EchecDEcriture, while the
            // key encrypted above stays stored.
            ChoixRetenu = carte.Choix;
            _log.Warn("Parcours, écran ⑤ : réglages NON enregistrés — " +
                      $"{PersistResult.Describe(ecriture.Issue)} ; IA laissée désactivée.");
            var echec = IaVerdict.EchecDEcriture;
            DernierVerdict = echec;
            return echec;
        }

        ChoixRetenu = carte.Choix;
        IaConfiguree = true;
        // The rewrite shortcut is activated only once the settings are on disk. If the callback
        // returns false or is absent, the AI still counts as configured, and only a warning is
        // logged.
        RetoucheActive = _activerLaRetouche?.Invoke() ?? false;
        if (!RetoucheActive)
            _log.Warn("Parcours, écran ⑤ : le raccourci de retouche n'a pas été enregistré — " +
                      "le geste ne sera pas enseigné à l'écran ⑥.");
        _log.Info($"Parcours, écran ⑤ : IA configurée — prestataire {carte.Provider}, " +
                  $"clé de {valeur.Length} caractères chiffrée.");
        var ok = IaVerdict.CleRetenue;
        DernierVerdict = ok;
        return ok;
    }

    /// <summary>
    /// Applique un préréglage du prestataire « compatible »: l'URL du préréglage, s'il en a une, et ses
    /// modèles par défaut, s'il en a, avec l'effort <c>medium</c>.
    /// </summary>
    internal static void AppliquerLePrereglage(CompatProviderSettings compat, string preset)
    {
        // The preset name is stored even when the lookups below find no URL or models for it.
        compat.Preset = preset;

        // A null URL leaves the existing BaseUrl untouched.
        string? url = SettingsBounds.CompatPresetBaseUrl(preset);
        if (url != null)
            compat.BaseUrl = url;

        var (modele, rapide) = SettingsBounds.CompatPresetDefaultModels(preset);
        // An empty default model leaves Model, FastModel and Effort as they were. Only when a
        // model exists are all three overwritten, with Effort set to "medium".
        if (modele.Length == 0)
            return;

        compat.Model = modele;
        compat.FastModel = rapide;
        compat.Effort = "medium";
    }

    /// <summary>
    /// Les cartes de l'écran: Claude, ChatGPT et «&nbsp;plus tard&nbsp;», la dernière servant de repli.
    /// </summary>
    public static IReadOnlyList<CarteIa> Cartes { get; } =
    [
        new(ChoixIa.Claude, "anthropic", "", "Parcours_Ia_Claude_Nom", "Parcours_Ia_Claude_Description"),

        // Un prestataire compatible, désigné par son préréglage: les clés sont stockées par
        // fournisseur, pas par modèle.
        new(ChoixIa.ChatGpt, "openai-compat", PrereglageOpenAi,
            "Parcours_Ia_ChatGpt_Nom", "Parcours_Ia_ChatGpt_Description"),

        new(ChoixIa.PlusTard, "", "", "Parcours_Ia_PlusTard_Nom", "Parcours_Ia_PlusTard_Description"),
    ];
}
