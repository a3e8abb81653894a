/*
 * Runs the trial dictation on screen ④ through three host-supplied delegates: start, stop and
 * cancel. Geste maps the application state to the button's action and Basculer carries it out.
 * Starting always uses the fixed Arguments, with no target window, no clipboard fallback and no
 * focus probe. TerminerSiVivante is for leaving the screen: it cancels only when a session is
 * still active.
 */
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>Les arguments immuables d’un essai.</summary>
public readonly record struct ArgumentsDEssai(nint Cible, bool RepliPressePapiers, bool SondeDeFocus);

/// <summary>
/// L’essai de la dictée : démarre, arrête ou annule une dictée d’essai
/// par les actions fournies par l’hôte.
/// </summary>
public sealed class OnboardingDictee
{
    /// <summary>
    /// The delegates are stored as given; this class never checks or replaces them.
    /// </summary>
    private readonly Logger _log;
    private readonly DemarrageDEssai _demarrer;
    private readonly Action _arreter;
    private readonly Action _annuler;

    public OnboardingDictee(Logger log, DemarrageDEssai demarrer, Action arreter, Action annuler)
    {
        _log = log;
        _demarrer = demarrer;
        _arreter = arreter;
        _annuler = annuler;
    }

    /// <summary>Les arguments de l’essai : aucune cible imposée, ni repli par le
    /// presse-papiers, ni sonde de focus.</summary>
    public static ArgumentsDEssai Arguments() => new(nint.Zero, false, false);

    /// <summary>Le geste <i>J’essaie</i> / <i>Arrêter l’essai</i>.</summary>
    public static GesteDEssai Geste(AppState etat) => etat switch
    {
        AppState.Idle => GesteDEssai.Demarrer,
        AppState.Listening or AppState.Speaking or AppState.Processing => GesteDEssai.Arreter,
        _ => GesteDEssai.Rien,
    };

    /// <summary>Le geste <i>J’essaie</i> / <i>Arrêter l’essai</i>. Retourne le message
    /// d’échec du démarrage, ou <c>null</c>.</summary>
    public string? Basculer(AppState etat)
    {
        switch (Geste(etat))
        {
            case GesteDEssai.Demarrer:
                // The start delegate reports failure through its out message; success returns
                // null, so the caller shows nothing.
                if (_demarrer(Arguments(), out var echec))
                    return null;
                _log.Info("Parcours, écran ④ : la dictée d'essai n'a pas pu démarrer.");
                // The host's failure text is passed on to the caller; only a fixed line goes to
                // the log.
                return echec;
            case GesteDEssai.Arreter:
                // Stopping during Processing is passed on to the host as well; it reports no
                // failure.
                _arreter();
                return null;
            default:
                return null;
        }
    }

    /// <summary>L'écran est quitté pendant une dictée d'essai : l'orchestrateur l'annule.</summary>
    public void TerminerSiVivante(bool sessionActive)
    {
        // No active session means nothing to cancel, so the cancel delegate is not called.
        if (!sessionActive)
            return;

        _log.Info("Parcours, écran ④ quitté pendant une dictée : annulation par l'orchestrateur.");
        _annuler();
    }
}
