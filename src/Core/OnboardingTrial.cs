/*
 * Watches a dictation session during onboarding without injecting any text. Ecouter subscribes to
 * the source's accumulated-text and session-end events, and both handlers funnel into Retenir.
 * Retenir updates Texte only on an ordinal change and then raises TexteChange. The verdict and the
 * screen step are pure functions of the text, plus, for the step, the engine and session flags.
 * Quitter unsubscribes, and Dispose calls it before marking the object disposed, after which
 * Ecouter does nothing.
 */
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// L'étape «&nbsp;Dictez une phrase&nbsp;» de l'accueil: on écoute la session <b>sans rien injecter</b>,
/// pour que la réussite de l'utilisatrice puisse être <i>dite</i> à l'écran.
/// </summary>
/// <remarks>
/// Le texte dicté ne passe jamais par le journal: seuls sa longueur et le verdict y sont écrits.
/// </remarks>
public sealed class OnboardingTrial : IDisposable
{
    private readonly Logger _log;
    private readonly IEcouteDeDictee _source;
    /// <summary>
    /// Set by Dispose; from then on Ecouter returns without subscribing.
    /// </summary>
    private bool _jete;

    /// <param name="source">La source des événements de dictée écoutés.</param>
    public OnboardingTrial(Logger log, IEcouteDeDictee source)
    {
        _log = log;
        _source = source;
    }

    /// <summary>Le texte de l'aperçu ou la phrase finale, tel que la source le fournit.</summary>
    public string Texte { get; private set; } = "";

    /// <summary>Vrai tant que l'écoute est ouverte.</summary>
    public bool Ecoute { get; private set; }

    /// <summary>Le verdict lu sur <see cref="Texte"/>.</summary>
    public EssaiVerdict Verdict => TrialVerdict(Texte);

    /// <summary>
    /// Prévient que <see cref="Texte"/> a changé — seulement sur un vrai changement.
    /// </summary>
    public event EventHandler? TexteChange;

    /// <summary>
    /// Le verdict lu sur un texte: un texte vide ou fait uniquement d'espaces ne vaut pas dictée.
    /// </summary>
    public static EssaiVerdict TrialVerdict(string? texte)
        => string.IsNullOrWhiteSpace(texte) ? EssaiVerdict.EnAttente : EssaiVerdict.Concluant;

    /// <summary>La clé de libellé de l'indication pour un verdict.</summary>
    public static string CleDeLIndication(EssaiVerdict verdict)
        => verdict == EssaiVerdict.Concluant ? "Parcours_Dictee_Reussi" : "Parcours_Dictee_Ecoute";

    /// <summary>L'étape de l'écran: résultat, chargement du moteur, attente de l'appui ou écoute.</summary>
    public static EssaiEtape Etape(bool moteurPret, bool sessionActive, string? texte) => (moteurPret, sessionActive, texte) switch
    {
        _ when !string.IsNullOrWhiteSpace(texte) => EssaiEtape.Resultat,
        (false, _, _) => EssaiEtape.MoteurEnChargement,
        (_, false, _) => EssaiEtape.PretAAppuyer,
        (_, true, _) => EssaiEtape.Ecoute,
    };

    /// <summary>La clé de libellé de l'indication pour une étape.</summary>
    public static string CleDeLIndication(EssaiEtape etape) => etape switch
    {
        EssaiEtape.Resultat => "Parcours_Dictee_Reussi",
        EssaiEtape.Ecoute => "Parcours_Dictee_Ecoute",
        EssaiEtape.MoteurEnChargement => "Parcours_Dictee_Chargement",
        _ => "Parcours_Dictee_Appuyer",
    };

    /// <summary>
    /// S'abonne <i>sans</i> démarrer la session. Sans effet si l'écoute est déjà ouverte ou l'objet jeté.
    /// </summary>
    public void Ecouter()
    {
        // Guarding on Ecoute keeps the handlers from being attached twice, which would make every
        // event reach Retenir twice.
        if (Ecoute || _jete)
            return;

        _source.AccumulatedTextChanged += OnTexteAccumule;
        _source.SessionEnded += OnSessionTerminee;
        Ecoute = true;
        _log.Info("Parcours, écran ④ : écoute de la session — aucune injection.");
    }

    /// <summary>Retire l'abonnement — idempotent.</summary>
    public void Quitter()
    {
        if (!Ecoute)
            return;

        _source.AccumulatedTextChanged -= OnTexteAccumule;
        _source.SessionEnded -= OnSessionTerminee;
        Ecoute = false;
        _log.Info($"Parcours, écran ④ : écoute retirée — verdict {Verdict}.");
    }

    public void Dispose()
    {
        if (_jete)
            return;

        // Quitter runs before _jete is set, so a disposed object leaves no handlers on the source;
        // a second Dispose stops at the guard above.
        Quitter();
        _jete = true;
    }

    private void OnTexteAccumule(string texte) => Retenir(texte, "aperçu");

    private void OnSessionTerminee(SessionResult resultat)
    {
        // Une dictée annulée ne change rien: l'écran garde ce qu'il montrait.
        if (resultat.Cancelled)
        {
            _log.Info("Parcours, écran ④ : dictée annulée — l'écran garde ce qu'il montrait.");
            return;
        }

        // The final text replaces the preview. If it is identical to the last preview, nothing is
        // logged or raised.
        Retenir(resultat.Text, "définitif");
    }

    private void Retenir(string? texte, string origine)
    {
        // A null text is stored as empty, which reads as the EnAttente verdict.
        var lu = texte ?? "";
        // The comparison is ordinal, so any difference, even in case alone, counts as a change,
        // while identical text is ignored.
        if (string.Equals(lu, Texte, StringComparison.Ordinal))
            return;

        Texte = lu;
        _log.Info($"Parcours, écran ④ : texte {origine} de {lu.Length} caractères, verdict {Verdict}.");
        // The event fires after Texte is set, so handlers read the new value and the new verdict.
        TexteChange?.Invoke(this, EventArgs.Empty);
    }
}
