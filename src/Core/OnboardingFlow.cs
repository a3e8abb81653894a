/*
 * Pure decision logic for the first-run guide: from the current screen and a snapshot of app
 * state, it computes the next screen, the Skip target, the screen to reopen from a saved step, the
 * step number to save and the active progress dot. The main path is Bonjour, Micro, Touche or
 * ConflitTouche, then Dictee or Attente, Ia, Gestes and Pret. Attente and ConflitTouche appear
 * only when the state calls for them. Callers save a step with EtapeAPersister and reopen with the
 * two-argument Reprendre, which derives the conditional screen again from fresh state. It also
 * picks the startup route and allows update checks only after onboarding is completed.
 */
using VoxLocal.Models;

namespace VoxLocal.Core;

/// <summary>
/// Le <b>cheminement</b> du premier lancement, en clair : déterministe, sans <c>async</c> ni
/// interface graphique.
/// </summary>
public static class OnboardingFlow
{
    /// <summary>Le nombre de points du parcours.</summary>
    public const int NombreDePoints = 6;

    /// <summary>
    /// L'écran auquel on passe depuis <paramref name="courant"/>.
    /// </summary>
    public static OnboardingScreen NextStep(OnboardingScreen courant, OnboardingState etat) => courant switch
    {
        OnboardingScreen.Bonjour => OnboardingScreen.Micro,

        OnboardingScreen.Micro => ApresLeMicro(etat),

        OnboardingScreen.Touche or OnboardingScreen.ConflitTouche => ApresLaTouche(etat),

        OnboardingScreen.Attente => ApresLAttente(etat),

        OnboardingScreen.Dictee => OnboardingScreen.Ia,
        OnboardingScreen.Ia => OnboardingScreen.Gestes,
        OnboardingScreen.Gestes => OnboardingScreen.Pret,
        OnboardingScreen.Pret => OnboardingScreen.Pret,
        _ => OnboardingScreen.Bonjour,
    };

    /// <summary>L'écran où mène <i>Passer</i> : <c>Pret</c>, ou l'écran courant si <i>Passer</i> n'est pas offert.</summary>
    public static OnboardingScreen Passer(OnboardingScreen courant)
        => PasserDisponible(courant) ? OnboardingScreen.Pret : courant;

    /// <summary><i>Passer</i> est offert sur tout écran sauf <c>Pret</c>.</summary>
    public static bool PasserDisponible(OnboardingScreen ecran) => ecran != OnboardingScreen.Pret;

    /// <summary>
    /// L'écran d'une étape persistée, bornée par la persistance.
    /// </summary>
    public static OnboardingScreen Reprendre(int etape) => (OnboardingScreen)SettingsBounds.ClampOnboardingStep(etape);

    /// <summary>
    /// Où se <b>rouvre</b> le parcours : l'étape persistée, redirigée vers l'écran de conflit si le
    /// raccourci est en conflit, ou vers l'attente si le modèle n'est pas encore là.
    /// </summary>
    public static OnboardingScreen Reprendre(int etape, OnboardingState etat)
    {
        // The saved value goes through the same clamp the persistence uses before the cast, so an
        // out-of-range step still lands in the clamped range before the redirection below.
        var gravee = Reprendre(etape);
        // Conditional screens are saved under fixed steps rather than as themselves, so the
        // redirection is decided from the current state, not from what was stored. A Touche step
        // reopens on ConflitTouche only while the shortcut is still in conflict, and a Dictee step
        // falls back to Attente while the model is missing. Any other step opens as saved, and so
        // does Dictee once the model is ready.
        return gravee switch
        {
            OnboardingScreen.Touche when etat.RaccourciEnConflit => OnboardingScreen.ConflitTouche,

            OnboardingScreen.Dictee when !etat.ModelePret => OnboardingScreen.Attente,

            _ => gravee,
        };
    }

    /// <summary>
    /// Vrai s'il faut rattraper un premier départ manqué : reprise ailleurs qu'à <c>Bonjour</c>,
    /// modèle absent et rien encore démarré.
    /// </summary>
    public static bool DepartARattraper(OnboardingScreen ecranDeReprise, bool modelePret, bool dejaDemarre)
        => ecranDeReprise != OnboardingScreen.Bonjour && !modelePret && !dejaDemarre;

    /// <summary>
    /// L'ordinal à <b>persister</b> pour un écran.
    /// </summary>
    /// <remarks>
    /// <c>Attente</c> se persiste comme l'étape 3 et <c>ConflitTouche</c> comme l'étape 2 ; les
    /// autres écrans gardent leur ordinal, borné.
    /// </remarks>
    public static int EtapeAPersister(OnboardingScreen ecran) => ecran switch
    {
        OnboardingScreen.Attente => 3,

        OnboardingScreen.ConflitTouche => 2,

        _ => SettingsBounds.ClampOnboardingStep((int)ecran),
    };

    /// <summary>
    /// Vrai pour les écrans conditionnels, <c>Attente</c> et <c>ConflitTouche</c>.
    /// </summary>
    public static bool EstConditionnel(OnboardingScreen ecran)
        => ecran is OnboardingScreen.Attente or OnboardingScreen.ConflitTouche;

    /// <summary>
    /// Le point actif de la progression, borné entre 0 et 5 ; <c>-1</c> sur <c>Pret</c>.
    /// </summary>
    public static int PointActif(OnboardingScreen ecran)
        => ecran == OnboardingScreen.Pret ? -1 : Math.Clamp(EtapeAPersister(ecran), 0, 5);

    /// <summary>
    /// Les gestes que le parcours <b>énumère</b> : <c>Dicter</c>, et <c>Retoucher</c> quand l'IA est
    /// configurée et la retouche active.
    /// </summary>
    public static IReadOnlyList<OnboardingGesture> Gestes(OnboardingState etat)
        => etat.IaConfiguree && etat.RetoucheActive
            ? [OnboardingGesture.Dicter, OnboardingGesture.Retoucher]
            : [OnboardingGesture.Dicter];

    /// <summary>
    /// Les clés de chaîne des trois lignes d'un écran du cheminement — titre, sous-titre et bouton.
    /// </summary>
    public static (string Titre, string SousTitre, string Continuer) Libelles(OnboardingScreen ecran)
        => ecran switch
        {
            OnboardingScreen.Bonjour => (
                "Parcours_Bonjour_Titre",
                "Parcours_Bonjour_SousTitre",
                "Parcours_Continuer"),
            OnboardingScreen.Micro => (
                "Parcours_Micro_Titre",
                "Parcours_Micro_SousTitre",
                "Parcours_Continuer"),
            OnboardingScreen.Touche => (
                "Parcours_Touche_Titre",
                "Parcours_Touche_SousTitre",
                "Parcours_Continuer"),
            OnboardingScreen.Attente => (
                "Parcours_Attente_Titre",
                "Parcours_Attente_SousTitre",
                "Parcours_Continuer"),
            OnboardingScreen.ConflitTouche => (
                "Parcours_Conflit_Titre",
                "Parcours_Conflit_SousTitre",
                "Parcours_Continuer"),
            OnboardingScreen.Dictee => (
                "Parcours_Dictee_Titre_Format",
                "Parcours_Dictee_SousTitre",
                "Parcours_Continuer"),
            OnboardingScreen.Ia => (
                "Parcours_Ia_Titre",
                "Parcours_Ia_SousTitre",
                "Parcours_Continuer"),
            OnboardingScreen.Gestes => (
                "Parcours_Gestes_Titre",
                "Parcours_Gestes_SousTitre",
                "Parcours_Continuer"),

            OnboardingScreen.Pret => (
                "Parcours_Pret_Titre",
                "Parcours_Pret_SousTitre_Format",
                "Parcours_Commencer"),

            _ => Libelles(OnboardingScreen.Bonjour),
        };

    /// <summary>
    /// Le parcours où un départ s'ouvre : le parcours tant que l'onboarding n'est pas terminé, puis
    /// le téléchargement si le modèle manque, sinon le démarrage normal.
    /// </summary>
    public static StartupRouteKind StartupRoute(OnboardingSettings onboarding, bool modelePresent)
    {
        // Unlike VerificationDeMajAutorisee, which answers false for a null settings object, this
        // method throws, so callers must pass loaded onboarding settings.
        ArgumentNullException.ThrowIfNull(onboarding);

        // An unfinished onboarding takes priority even when the model is missing, because the
        // guide then handles the missing model itself through its Attente screen.
        if (!onboarding.Completed)
            return StartupRouteKind.Parcours;

        // Model presence matters only after completion: a present model gives Normal and a missing
        // one gives Telechargement, so a finished user whose model is gone is sent to the download
        // and not back into the guide.
        return modelePresent ? StartupRouteKind.Normal : StartupRouteKind.Telechargement;
    }

    /// <summary>
    /// La vérification de mises à jour n'est autorisée que si le réglage est actif et
    /// l'onboarding terminé.
    /// </summary>
    public static bool VerificationDeMajAutorisee(
        bool reglageActif,
        OnboardingSettings onboarding)
        => reglageActif && onboarding is not null && onboarding.Completed;

    /// <summary>
    /// The conflict screen takes the place of Touche rather than following it, and NextStep sends
    /// both screens through ApresLaTouche, so they reach the same next step.
    /// </summary>
    private static OnboardingScreen ApresLeMicro(OnboardingState etat)
        => etat.RaccourciEnConflit ? OnboardingScreen.ConflitTouche : OnboardingScreen.Touche;

    /// <summary>
    /// Leaving the shortcut screen goes straight to the dictation trial when the model is ready;
    /// otherwise the Attente wait screen comes first.
    /// </summary>
    private static OnboardingScreen ApresLaTouche(OnboardingState etat)
        => etat.ModelePret ? OnboardingScreen.Dictee : OnboardingScreen.Attente;

    /// <summary>
    /// From Attente, a ready model leads to the trial on Dictee; a model that is still missing
    /// skips the trial and moves on to Ia, so continuing from the wait screen does not require the
    /// download. For example, ModelePret false on Attente gives Ia, then Gestes, then Pret.
    /// </summary>
    private static OnboardingScreen ApresLAttente(OnboardingState etat)
        => etat.ModelePret ? OnboardingScreen.Dictee : OnboardingScreen.Ia;
}
