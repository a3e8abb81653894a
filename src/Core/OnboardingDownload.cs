/*
 * Drives the model-download screen: it starts one install attempt, exposes its progress and
 * outcome as properties, and lets the user retry after a failure or cancel. Demarrer or Reessayer
 * calls Lancer, which sets EnCours and starts ExecuterAsync on a fresh or reused cancellation
 * source. ExecuterAsync updates Phase and Pourcentage through two reporters and raises Avance on
 * the reporting thread. It then sets Cause and Etat before raising Fini. The static decisions
 * (ready, retry allowed, title and subtitle keys) are pure, so the screen can be rendered from
 * Etat, Cause and Pourcentage alone.
 */
using System.Threading;
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// L’écran d’attente du parcours : lance l’installation du modèle,
/// publie son avancement et son issue, et permet de réessayer ou d’annuler.
///
/// <para>L’avancement est publié depuis le fil de fond ; l’hôte doit l’afficher sur le
/// fil UI.</para>
/// </summary>
public sealed class OnboardingDownload : IDisposable
{
    private readonly Logger _log;
    private readonly InstallationDuModele _installer;
    /// <summary>
    /// When true, no attempt is ever started and ModelePret is true whatever Etat holds.
    /// </summary>
    private readonly bool _dejaInstalle;
    private bool _jete;
    /// <summary>
    /// Replaced by Lancer on every relaunch; Annuler only cancels the current one.
    /// </summary>
    private CancellationTokenSource _annulation = new();

    /// <summary>
    /// <paramref name="modeleDejaInstalle"/> : le modèle est déjà en place.
    /// </summary>
    public OnboardingDownload(Logger log, InstallationDuModele installer, bool modeleDejaInstalle = false)
    {
        _log = log;
        _installer = installer;
        _dejaInstalle = modeleDejaInstalle;
    }

    /// <summary>L’avancement a changé — levé sur le fil de fond : l’hôte l’affiche sur le
    /// fil UI.</summary>
    public event EventHandler? Avance;

    /// <summary>La tentative est terminée, réussie ou non.</summary>
    public event EventHandler? Fini;

    /// <summary>État visible.</summary>
    public TelechargementEtat Etat { get; private set; }

    /// <summary>L’avancement en pourcentage — <c>-1</c> tant qu’il est inconnu.</summary>
    public double Pourcentage { get; private set; } = -1;

    /// <summary>
    /// The last phase text reported by the installer; emptied again on retry.
    /// </summary>
    public string Phase { get; private set; } = "";

    /// <summary>Cause de l’échec — <see cref="ModelInstallIssue.None"/> tant qu’il n’y en a pas.</summary>
    public ModelInstallIssue Cause { get; private set; }

    /// <summary>La tentative en cours, <c>null</c> tant qu’aucune n’a été lancée.</summary>
    internal Task? Tentative { get; private set; }

    // ── les décisions pures du rendu ─────────────────────────────────────────

    /// <summary>Le modèle est en place : déjà installé, ou installé par cette tentative.</summary>
    public bool ModelePret => ModeleEstPret(Etat, _dejaInstalle);

    /// <summary>L’écran de panne.</summary>
    public bool EcranDePanne => Etat == TelechargementEtat.Echoue;

    /// <summary>Le message de l’écran de panne.</summary>
    public string Message => ModelDownloader.Describe(Cause);

    /// <summary>L’action <i>Réessayer</i> est permise.</summary>
    public bool PeutReessayer => RelanceAutorisee(Etat, Cause);

    /// <summary>« Le modèle est en place ».</summary>
    public static bool ModeleEstPret(TelechargementEtat etat, bool dejaInstalle)
        => dejaInstalle || etat == TelechargementEtat.Reussi;

    /// <summary>
    /// « Réessayer » est permis après un échec, sauf quand un autre téléchargement est
    /// déjà en cours (<see cref="ModelInstallIssue.AlreadyRunning"/>).
    /// </summary>
    public static bool RelanceAutorisee(TelechargementEtat etat, ModelInstallIssue cause)
        => etat == TelechargementEtat.Echoue && cause != ModelInstallIssue.AlreadyRunning;

    /// <summary>
    /// Titre de l’écran de panne : « Pas de connexion internet » pour
    /// <see cref="ModelInstallIssue.TimedOut"/> et <see cref="ModelInstallIssue.Network"/>.
    /// </summary>
    public static string CleDuTitre(ModelInstallIssue cause) => cause switch
    {
        ModelInstallIssue.TimedOut or ModelInstallIssue.Network => "Parcours_Reseau_Titre",
        _ => "Parcours_Attente_Panne_Titre",
    };

    /// <summary>
    /// Sous-titre de l’écran : le moule avec pourcentage quand il est connu.
    /// </summary>
    public static string CleDuSousTitre(double pourcentage)
        => pourcentage >= 0 ? "Parcours_Attente_Panne_SousTitre_Format"
                            : "Parcours_Attente_Panne_SousTitre";

    // ── l’action des écrans ────────────────────────────────────────────────────

    /// <summary>Lance la première tentative. <c>false</c> sans tentative si le modèle est
    /// déjà installé ou si une tentative a déjà été lancée.</summary>
    public bool Demarrer()
    {
        if (_dejaInstalle)
        {
            _log.Info("Parcours, ⟳ : modèle déjà installé — aucune tentative.");
            return false;
        }
        // Only the first call can start an attempt; later calls, running or finished, return
        // false.
        if (Etat != TelechargementEtat.EnAttente)
            return false;

        Lancer("départ");
        return true;
    }

    /// <summary>Relance après un échec. <c>false</c> : la relance n’est pas
    /// permise et rien n’a été fait.</summary>
    public bool Reessayer()
    {
        if (!PeutReessayer)
        {
            _log.Info("Parcours, ⟳ : relance refusée — état " + Etat + ", cause " + Cause + ".");
            return false;
        }
        // Clears the previous attempt's outcome and progress so the screen does not show them
        // while the relaunch runs.
        Cause = ModelInstallIssue.None;
        Pourcentage = -1;
        Phase = "";
        Lancer("relance");
        return true;
    }

    /// <summary>Annule la tentative en cours.</summary>
    public void Annuler()
    {
        // Cancelling outside EnCours does nothing, so a finished attempt keeps its outcome.
        if (Etat != TelechargementEtat.EnCours)
            return;
        _log.Info("Parcours, ⟳ : tentative annulée.");
        // Annuler may run after Dispose has released the source; that case is ignored.
        try { _annulation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        if (_jete) return;
        _jete = true;
        // Annuler avant de libérer le jeton : l’écran quitté n’attend pas la fin
        // d’un téléchargement abandonné.
        Annuler();
        // Annuler is called first, so the cancellation is requested before the source is released.
        _annulation.Dispose();
        GC.SuppressFinalize(this);
    }

    // ── le départ ──────────────────────────────────────────────────────────

    private void Lancer(string raison)
    {
        // Une tentative précédente a utilisé le jeton : une relance en prend un neuf.
        if (Etat != TelechargementEtat.EnAttente)
        {
            // The first launch uses the source created with the field; every later launch disposes
            // the spent one and takes a new token.
            _annulation.Dispose();
            _annulation = new CancellationTokenSource();
        }
        Etat = TelechargementEtat.EnCours;
        _log.Info("Parcours, ⟳ : installation du modèle — " + raison + ".");
        // The task is kept but not awaited here; ExecuterAsync catches installer failures, so the
        // attempt ends with Fini rather than a fault.
        Tentative = ExecuterAsync(_annulation.Token);
    }

    /// <summary>
    /// Exécute l’installation, publie l’avancement, puis fixe l’état et la cause avant de
    /// lever <see cref="Fini"/>. Ne lève jamais : une faute est classée en cause.
    /// </summary>
    private async Task ExecuterAsync(CancellationToken jeton)
    {
        // Each report first updates the property and then raises Avance, so a handler reading
        // Phase or Pourcentage sees the new value.
        var phases = new Rapporteur<string>(texte =>
        {
            Phase = texte;
            Avance?.Invoke(this, EventArgs.Empty);
        });
        var octets = new Rapporteur<double>(valeur =>
        {
            Pourcentage = valeur;
            Avance?.Invoke(this, EventArgs.Empty);
        });

        ModelInstallResult resultat;
        try
        {
            // ConfigureAwait(false) means the code after the await, including Fini, may run on a
            // thread-pool thread and not on the UI thread.
            resultat = await _installer(phases, octets, jeton).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Frontière la plus externe : la faute devient une cause classée.
            var cause = ModelDownloader.Classify(ex, jeton.IsCancellationRequested);
            // The cause is chosen knowing whether cancellation was requested, so a user cancel can
            // be told apart from a network failure.
            _log.Error($"Parcours, ⟳ : installation interrompue — {cause}", ex);
            resultat = new(cause, ModelDownloader.Describe(cause));
        }

        // L’état et la cause sont fixés avant le signal Fini.
        Cause = resultat.Issue;
        // Etat follows the result's Succeeded flag; Cause keeps whatever issue the result carries.
        Etat = resultat.Succeeded ? TelechargementEtat.Reussi : TelechargementEtat.Echoue;
        // On success the bar shows 100 even if the last reported value was lower or none was
        // reported.
        if (resultat.Succeeded)
            Pourcentage = 100;
        _log.Info("Parcours, ⟳ : installation terminée — " + Cause + ".");
        // Raised after Etat and Cause are final, so handlers can read EcranDePanne, Message and
        // PeutReessayer directly.
        Fini?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Un <see cref="IProgress{T}"/> qui exécute son action sur le fil émetteur.</summary>
    private sealed class Rapporteur<T>(Action<T> quoiFaire) : IProgress<T>
    {
        /// <summary>
        /// Unlike Progress&lt;T&gt;, which posts to the captured synchronization context, this runs
        /// the action at once on the installer's thread.
        /// </summary>
        public void Report(T value) => quoiFaire(value);
    }
}
