/*
 * Tracks the microphone check of onboarding. Level readings passed to Mesurer fill a fixed ring
 * buffer of FenetreMesures values. The verdict, the failure screen and the permission to continue
 * are recomputed from that buffer through MicCheck each time they are read. OuvertureReussie,
 * OuvertureRatee and CaptureInterrompue reset the buffer, so readings from an earlier capture
 * never feed a later verdict. Retenir writes the chosen device into the settings and puts the
 * in-memory values back if the save fails.
 */
using VoxLocal.Services;

namespace VoxLocal.Core;

/// <summary>
/// L'étape « Votre micro » de l'accueil: on écoute le niveau du micro sur une fenêtre de mesures,
/// <see cref="MicCheck"/> en tire un verdict, et le périphérique choisi est retenu dans les réglages.
/// </summary>
public sealed class OnboardingMicro
{
    /// <summary>Le rythme attendu des mesures de niveau.</summary>
    public const int MesuresParSeconde = 15;

    /// <summary>45 mesures, soit 3&nbsp;s à <see cref="MesuresParSeconde"/>: la fenêtre jugée.</summary>
    public const int FenetreMesures = 45;

    private readonly Logger _log;
    private readonly SettingsService _reglages;
    private readonly Action _ouvrirLesReglages;

    /// <summary>
    /// _prochaine is the next write index in the ring; _remplies counts the filled slots and stops
    /// growing at FenetreMesures.
    /// </summary>
    private int _prochaine;
    private int _remplies;
    /// <summary>
    /// The last verdict written to the log; Mesurer compares each new verdict against it so only
    /// changes are logged.
    /// </summary>
    private MicVerdict _journalise = MicVerdict.Silencieux;
    private readonly float[] _mesures = new float[FenetreMesures];

    /// <param name="reglages">Où retenir le périphérique choisi.</param>
    /// <param name="log">Le journal de l'accueil; aucun échantillon audio n'y est écrit.</param>
    /// <param name="ouvrirLesReglages">
    /// L'ouverture des réglages de confidentialité du micro de Windows.
    /// </param>
    public OnboardingMicro(SettingsService reglages, Logger log, Action ouvrirLesReglages)
    {
        _reglages = reglages;
        _log = log;
        _ouvrirLesReglages = ouvrirLesReglages;
        // Starts from the device already in the settings, so the previous choice is known before
        // any Retenir.
        PeripheriqueRetenu = reglages.Current.Audio.DeviceId;
    }

    /// <summary>Les mesures accumulées dans la fenêtre, au plus <see cref="FenetreMesures"/>.</summary>
    public IReadOnlyList<float> Mesures => new ArraySegment<float>(_mesures, 0, _remplies);

    /// <summary>Vrai si l'écran doit montrer la panne, sauf si l'utilisatrice a choisi de continuer.</summary>
    public bool EcranDePanne => !ContinuerQuandMemeDemande && MicCheck.PanneAAfficher(CaptureOuverte, Verdict, FenetreComplete);

    /// <summary>
    /// Le verdict porté par les mesures accumulées.
    /// </summary>
    public MicVerdict Verdict => MicCheck.Verdict(Mesures);

    /// <summary>Vrai si le micro a été entendu ou si l'utilisatrice a choisi de continuer quand même.</summary>
    public bool PeutContinuer => ContinuerQuandMemeDemande || Verdict == MicVerdict.Entendu;

    /// <summary>La fenêtre de mesures est pleine.</summary>
    public bool FenetreComplete => _remplies >= FenetreMesures;

    /// <summary>Vrai tant que la capture n'a ni échoué à s'ouvrir ni été interrompue.</summary>
    public bool CaptureOuverte { get; private set; } = true;

    /// <summary>Vrai une fois «&nbsp;Continuer quand même&nbsp;» demandé.</summary>
    public bool ContinuerQuandMemeDemande { get; private set; }

    /// <summary>Le périphérique retenu; <c>null</c> pour le défaut de Windows.</summary>
    public string? PeripheriqueRetenu { get; private set; }

    /// <summary>
    /// Le résultat de la dernière écriture des réglages tentée par <see cref="Retenir"/>.
    /// </summary>
    public PersistResult DerniereEcriture { get; private set; } = PersistResult.Ok;

    /// <summary>
    /// L'ouverture de la capture a réussi: les mesures prises auparavant sont effacées.
    /// </summary>
    public void OuvertureReussie()
    {
        CaptureOuverte = true;
        Reinitialiser();
    }

    /// <summary>
    /// Intègre une mesure de niveau et journalise chaque changement de verdict.
    /// </summary>
    public void Mesurer(float rms)
    {
        // Un NaN ou une valeur négative compte pour zéro.
        _mesures[_prochaine] = float.IsNaN(rms) || rms < 0f ? 0f : rms;
        // The index wraps after 45 readings, so the 46th overwrites the first slot. For example,
        // after 50 readings _prochaine is 5 and _remplies stays at 45; Mesures then returns the
        // slots in buffer order, not arrival order.
        _prochaine = (_prochaine + 1) % FenetreMesures;
        if (_remplies < FenetreMesures)
            _remplies++;

        // Seul un changement de verdict est journalisé.
        var actuel = Verdict;
        // At 15 readings per second, a steady verdict would flood the log, so an unchanged verdict
        // returns here without writing anything.
        if (actuel == _journalise)
            return;

        _journalise = actuel;
        _log.Info($"Parcours, écran ② : verdict du micro « {actuel} » sur {_remplies} mesures.");
    }

    // ───────── Micro, etc.

    /// <summary>
    /// Aucune capture n'a pu s'ouvrir: les mesures sont effacées, et la cause, s'il y en a une, est journalisée.
    /// </summary>
    public void OuvertureRatee(Exception? cause = null)
    {
        CaptureOuverte = false;

        // Aucune mesure d'avant la panne ne doit annoncer un micro qui marche.
        Reinitialiser();

        // Sans cause, aucun micro n'a été trouvé: un avertissement suffit.
        if (cause == null)
        {
            _log.Warn("Parcours, écran ② : aucun micro à ouvrir.");
            return;
        }
        // With a cause, the exception is handed to the log as an error rather than a warning.
        _log.Error("Parcours, écran ② : ouverture du micro impossible", cause);
    }

    /// <summary>
    /// La capture s'est arrêtée seule, par exemple parce que le périphérique a été retiré: les mesures
    /// sont invalidées. Sans effet si la capture n'était pas ouverte.
    /// </summary>
    public void CaptureInterrompue()
    {
        // This guard makes a second interruption, or one after a failed open, do nothing, so the
        // warning and the reset happen once.
        if (!CaptureOuverte)
            return;

        CaptureOuverte = false;
        Reinitialiser();
        _log.Warn("Parcours, écran ② : la capture s'est arrêtée seule — mesures invalidées.");
    }

    /// <summary>
    /// Revient au point d'avant toute mesure: fenêtre vide et verdict journalisé remis à zéro.
    /// </summary>
    public void Reinitialiser()
    {
        Array.Clear(_mesures);
        _prochaine = 0;
        _remplies = 0;
        // Setting the logged verdict back to its start value means the first verdict change after
        // a restart is logged again.
        _journalise = MicVerdict.Silencieux;
    }

    // ───────── Conséquences, dans le même appareil

    /// <summary>
    /// Retient le périphérique — ou le défaut de Windows (<c>null</c>) — dans les réglages.
    /// </summary>
    /// <returns>Le résultat de l'écriture.</returns>
    public PersistResult Retenir(string? identifiant, string? nom)
    {
        var audio = _reglages.Current.Audio;
        // The previous id and name are kept as a pair so that both are restored together if the
        // save fails.
        var ancien = (audio.DeviceId, audio.DeviceName);

        audio.DeviceId = identifiant;
        audio.DeviceName = nom;

        var ecriture = _reglages.Save();
        DerniereEcriture = ecriture;
        if (!ecriture.Succeeded)
        {
            // L'écriture a échoué: on rétablit le périphérique précédent.
            (audio.DeviceId, audio.DeviceName) = ancien;
            _log.Info($"Parcours, écran ② : périphérique NON retenu — {PersistResult.Describe(ecriture.Issue)}.");
            return ecriture;
        }

        // PeripheriqueRetenu changes only after a successful save. A null identifiant stands for
        // the Windows default, and the log names that instead of the device name.
        PeripheriqueRetenu = identifiant;
        _log.Info("Parcours, écran ② : périphérique retenu — " +
                  (identifiant == null ? "défaut de Windows" : $"« {nom} »") + ".");
        return ecriture;
    }

    // ───────── Navigation

    /// <summary>«&nbsp;Continuer quand même&nbsp;»: le micro non vérifié ne bloque rien.</summary>
    public void ContinuerQuandMeme()
    {
        // Once set, this flag hides the failure screen and makes PeutContinuer true whatever the
        // verdict; Reinitialiser does not clear it.
        ContinuerQuandMemeDemande = true;
        _log.Info("Parcours, écran ② : « Continuer quand même » — micro non vérifié.");
    }

    /// <summary>
    /// Ouvre les réglages de confidentialité du micro de Windows.
    /// </summary>
    public void OuvrirLesReglagesDeConfidentialite()
    {
        _log.Info("Parcours, écran ② : ouverture de ms-settings:privacy-microphone.");
        _ouvrirLesReglages.Invoke();
    }
}
