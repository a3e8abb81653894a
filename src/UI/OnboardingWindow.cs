/*
 * Runs a fixed sequence of first-run screens inside one borderless window, rebuilding the central
 * Contenu area from code whenever the screen changes. Afficher shows a screen: it sets the title,
 * subtitle and buttons from OnboardingFlow, builds the content, starts or stops the microphone
 * capture and the trial dictation, and lights a progress dot. Before leaving a screen, Avancer and
 * the skip button call Quitter on it. The caller assigns the step objects and callbacks through
 * internal properties, and feeds hotkey presses, engine readiness and session state back in
 * through the Signaler methods. Events from the download, the trial and the device watcher are
 * queued onto the dispatcher before any control is touched, and the microphone, download and trial
 * update methods return early unless their screen is the current one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using VoxLocal.Core;
using VoxLocal.Models;
using VoxLocal.Resources;
using VoxLocal.Services;
using VoxLocal.UI.Controls;
using VoxLocal.UI.Glass;

namespace VoxLocal.UI
{
    /// <summary>
    /// Premier lancement : l'utilisateur choisit d'abord la langue des interfaces, puis le
    /// raccourci par lequel il donnera ses ordres à l'application.
    /// </summary>
    public partial class OnboardingWindow : Window
    {
        // Toutes les extrémités voient des cartes de la même largeur, pour que les
        // lignes se centrent les unes sur les autres. Ces chiffres doivent suivre la
        // feuille de style.
        private const double LargeurDeCarte = 430.0;
        /// <summary>
        /// Sets the width of the scrolling trial-dictation area. LargeurDeLigne is the width given
        /// to the AI cards, the key field, the gesture rows and several alert texts, so all of them
        /// stack in one shared column.
        /// </summary>
        private const double LargeurDeLaDictee = 560.0;
        private const double LargeurDeLigne = 430.0;

        /// <summary>
        /// Polls the capture level while the microphone screen is shown, at an interval of 1000/15
        /// ≈ 66.7 ms, which is about fifteen ticks a second. Background priority keeps this polling
        /// behind input and rendering work on the dispatcher.
        /// </summary>
        private readonly DispatcherTimer _horlogeMicro;
        /// <summary>
        /// Holds the screen currently displayed. Only Afficher writes it, and every queued handler
        /// reads it to check that an event still concerns the visible screen.
        /// </summary>
        private OnboardingScreen _ecran;
        private TextBlock? _alerte;
        /// <summary>
        /// Both the normal and the failure microphone layouts reassign _vumetre and _verdictTexte,
        /// so the timer always drives the meter and verdict text of the layout that was built last.
        /// </summary>
        private OndeDuMicro? _vumetre;
        private TextBlock? _verdictTexte;
        /// <summary>
        /// Holds the Id of the device the user picked, or null to follow the system default. It is
        /// seeded once from Micro.PeripheriqueRetenu, and RafraichirLesMicros resets it to null
        /// when that device is no longer listed.
        /// </summary>
        private string? _microChoisi;
        /// <summary>
        /// Records the failure state last rendered on the microphone screen. AppliquerLEtatDuMicro
        /// compares Micro.EcranDePanne with it, so the periodic ticks rebuild the content only when
        /// that state flips.
        /// </summary>
        private bool _panneMicro;
        /// <summary>
        /// Stops a second subscription to the watcher's ListeChangee and Arretee events when
        /// EcouterLeMicro runs again before ArreterDEcouter has detached them.
        /// </summary>
        private bool _abonneAuMicro;
        /// <summary>
        /// Is true only after Micros.Ouvrir succeeded for this window. ArreterDEcouter and a device
        /// switch call Fermer only while it is set, so a capture that never opened is not closed.
        /// </summary>
        private bool _captureDuTest;
        /// <summary>
        /// Is armed when the dictation screen is shown. TerminerLaDicteeUneSeuleFois clears it, so
        /// TerminerLEssaiEnCours runs once per visit whether the user leaves by Continue, by Skip
        /// or by closing the window.
        /// </summary>
        private bool _dicteeAConclure;
        private TextBlock? _alerteMicro;
        /// <summary>
        /// Is true while the hotkey screen shows the capture field instead of the Change button.
        /// SignalerAppui ignores presses while it is set, and Quitter clears it when leaving either
        /// hotkey screen.
        /// </summary>
        private bool _changerLaTouche;
        private TextBlock? _alerteTouche;
        private TextBlock? _pourcentageTexte;
        private TextBlock? _phaseTexte;
        /// <summary>
        /// Records the failure state last rendered on the waiting screen. It plays the same role
        /// for the download that _panneMicro plays for the microphone.
        /// </summary>
        private bool _panneReseau;
        private TextBlock? _essaiTexte;
        private TextBlock? _essaiIndication;
        private TextBlock? _essaiAlerte;
        private ScrollViewer? _essaiDefilement;
        /// <summary>
        /// Stores the last values pushed by SignalerLeMoteur and SignalerLaSession. Together with
        /// the trial text, they decide which hint is shown under the dictation.
        /// </summary>
        private bool _moteurPret;
        private bool _sessionActive;
        /// <summary>
        /// Holds the AI card currently highlighted. It keeps the enum's default value until a card
        /// is clicked, and ConstruireLEcranDeLIa and ValiderLIa both read it.
        /// </summary>
        private ChoixIa _choixIa;
        private PasswordBox? _iaCleBox;
        private TextBlock? _iaMessage;
        private TextBlock? _finMessage;
        /// <summary>
        /// Holds the six progress dots, created once in the constructor. AllumerLePoint restyles
        /// these dots and never recreates them.
        /// </summary>
        private readonly List<Rectangle> _points = new();

        /// <summary>Libellé du raccourci de la dictée, pour celui que l'utilisateur choisit ici.</summary>
        internal string LibelleRaccourciDicter { get; set; } = HotkeySettings.CreateDefault().Display;
        /// <summary>
        /// Is the label of the second shortcut, used only on the gestures screen. Unlike
        /// LibelleRaccourciDicter, no code in this class reassigns it.
        /// </summary>
        internal string LibelleRaccourciRetoucher { get; set; } = HotkeySettings.CreateSelectionDefault().Display;

        /// <summary>
        /// etapeDeReprise is mapped to the starting screen by OnboardingFlow.Reprendre. The dots
        /// are built before Afficher because AllumerLePoint indexes existing dots. All step
        /// properties are still null at this point, so this first Afficher relies on each builder's
        /// fallback, such as the current UI culture on the language screen.
        /// </summary>
        public OnboardingWindow(int etapeDeReprise)
        {
            InitializeComponent();

            _horlogeMicro = new DispatcherTimer(DispatcherPriority.Background)
                { Interval = TimeSpan.FromMilliseconds(1000.0 / 15.0) };
            _horlogeMicro.Tick += OnMesureDuMicro;

            ConstruireLesPoints();
            AnimerLAura();
            Afficher(OnboardingFlow.Reprendre(etapeDeReprise));
        }

        // ---------------------------------------------------------------------------------------
        // Ce que MainWindow demande à ce parcours.
        // ---------------------------------------------------------------------------------------

        /// <summary>L'écran affiché ; <c>MainWindow</c> y lit la confirmation du premier raccourci.</summary>
        internal OnboardingScreen EcranCourant => _ecran;

        /// <summary>État réel du parcours ; <c>MainWindow</c> y recopie ce qu'il aura décidé.</summary>
        internal OnboardingState Etat { get; set; }

        /// <summary>La dictée continue est déjà activée : l'aide-mémoire des gestes en tient compte.</summary>
        internal bool DicteeContinueActive { get; set; }
        /// <summary>
        /// PaletteDeFavorisActive is read together with DicteeContinueActive only to pick the
        /// closing note on the gestures screen.
        /// </summary>
        internal bool PaletteDeFavorisActive { get; set; }

        /// <summary>
        /// Is invoked as the last step of Afficher, after content, buttons and dots are in place.
        /// It also fires when the same screen is shown again, for example after a language change
        /// or a shortcut replacement.
        /// </summary>
        internal Action<OnboardingScreen>? SurChangementDEcran { get; set; }

        /// <summary>Démarre ou arrête la dictée d'essai. Renvoie le message d'erreur, ou <c>null</c>.</summary>
        internal Func<string?>? BasculerLEssai { get; set; }

        /// <summary>Envoie toute dictée encore en cours au brouillon avant que le parcours ne se ferme.</summary>
        internal Action? TerminerLEssaiEnCours { get; set; }

        /// <summary>
        /// These are the step objects assigned by the caller. Every use in this class goes through
        /// a null check or a null-conditional call, and the screens fall back to defaults while a
        /// step is missing.
        /// </summary>
        internal OnboardingWelcome? Accueil { get; set; }
        internal OnboardingMicro? Micro { get; set; }
        internal OnboardingHotkey? Touche { get; set; }

        /// <summary>
        /// This backing field lets the setter move the Avance and Fini handlers from the old source
        /// to the new one. Assigning null only detaches the old handlers.
        /// </summary>
        private OnboardingDownload? _telechargement;

        /// <summary>Source du téléchargement du moteur choisi ; vide si c'est déjà fait.</summary>
        internal OnboardingDownload? Telechargement
        {
            get => _telechargement;
            set
            {
                // Detaching before replacing means two sources never drive the waiting screen at
                // once. OnClosed relies on this when it assigns null to release the last source.
                if (_telechargement is not null)
                {
                    _telechargement.Avance -= OnTelechargementAvance;
                    _telechargement.Fini -= OnTelechargementFini;
                }

                _telechargement = value;
                if (value is not null)
                {
                    value.Avance += OnTelechargementAvance;
                    value.Fini += OnTelechargementFini;
                }
            }
        }

        /// <summary>
        /// This backing field lets the setter detach from, and silence, the previous trial when
        /// another one, or null, is assigned.
        /// </summary>
        private OnboardingTrial? _essai;

        internal OnboardingTrial? Essai
        {
            get => _essai;
            set
            {
                if (_essai is not null)
                {
                    _essai.TexteChange -= OnEssaiTexteChange;
                    // The outgoing trial is told to stop listening as well as being unsubscribed,
                    // so replacing it never leaves its microphone open.
                    _essai.Quitter();
                }

                _essai = value;
                if (value is null) return;

                value.TexteChange += OnEssaiTexteChange;
                // A trial assigned while another screen is shown only gets subscribed. Afficher
                // calls Ecouter on it when the dictation screen appears.
                if (_ecran != OnboardingScreen.Dictee) return;

                value.Ecouter();
                // The dictation screen is already built in this case, so its text and hint are
                // refreshed at once from the new trial.
                AppliquerLEtatDeLEssai();
            }
        }

        internal OnboardingIa? Ia { get; set; }
        internal OnboardingFin? Fin { get; set; }
        internal IMicroDuParcours? Micros { get; set; }

        // ---------------------------------------------------------------------------------------
        // L'écran en cours : on le construit, on met les termes, on partage les points.
        // ---------------------------------------------------------------------------------------

        internal void Afficher(OnboardingScreen ecran)
        {
            _ecran = ecran;

            // Keys ending in _Format get the current dictation shortcut inserted by Composer. The
            // button key is translated as it is.
            var (titre, sousTitre, bouton) = OnboardingFlow.Libelles(ecran);
            TitreTexte.Text = Composer(titre);
            SousTitreTexte.Text = Composer(sousTitre);
            BoutonPrincipal.Content = Loc.T(bouton);
            // These texts are set on every call, so showing the same screen again after a language
            // change retranslates them.
            PasserBouton.Content = Loc.T("Parcours_Passer");
            Title = Loc.T("Parcours_Titre");

            // Each builder also stores the controls it creates in fields for later updates. A
            // screen without a case leaves the content area empty.
            Contenu.Content = ecran switch
            {
                OnboardingScreen.Bonjour => ConstruireLeChoixDeLangue(),
                OnboardingScreen.Micro => ConstruireLEcranDuMicro(),
                OnboardingScreen.Touche => ConstruireLEcranDeLaTouche(),
                OnboardingScreen.ConflitTouche => ConstruireLEcranDeConflit(),
                OnboardingScreen.Attente => ConstruireLEcranDAttente(),
                OnboardingScreen.Dictee => ConstruireLEcranDeLEssai(),
                OnboardingScreen.Ia => ConstruireLEcranDeLIa(),
                OnboardingScreen.Gestes => ConstruireLEcranDesGestes(),
                OnboardingScreen.Pret => ConstruireLEcranDeLaFin(),
                _ => null
            };

            // The end header depends on the verdict, not only on the screen, so it overrides the
            // titles and button set above. FinVerdict.EnAttente is used when there is no Fin step.
            if (ecran == OnboardingScreen.Pret)
                AppliquerLEnteteDeLaFin(Fin?.Verdict ?? FinVerdict.EnAttente);

            // Continue is enabled on every screen here. On the microphone screen, EcouterLeMicro
            // runs next and may disable it again through Micro.PeutContinuer, so this order
            // matters.
            BoutonPrincipal.IsEnabled = true;

            // Le micro n'écoute que pendant son propre écran : sur les autres, un vumètre qui
            // tournerait dans le vide serait fatigant à lire, et le micro serait ouvert pour rien.
            if (ecran == OnboardingScreen.Micro)
            {
                EcouterLeMicro();
            }
            else
            {
                ArreterDEcouter();
            }

            // Le micro du test de dictée n'est ouvert que pendant son propre écran : une étape
            // avant ou après laisserait un signal inutile derrière l'utilisateur.
            if (ecran == OnboardingScreen.Dictee)
            {
                Essai?.Ecouter();
                // The flag is armed after listening starts, so that Quitter or OnClosed later ends
                // this visit's dictation exactly once.
                _dicteeAConclure = true;
            }
            else
            {
                Essai?.Quitter();
            }

            // Cet écran se met à jour tout seul : on y est peut-être déjà, si le téléchargement
            // a fini pendant qu'on lisait l'écran d'avant.
            if (ecran == OnboardingScreen.Attente) AppliquerLEtatDuTelechargement(reconstruire: true);

            // Le nom exact du moteur local ne se montre que dans le cadre qui l'explique.
            FrontiereTexte.Visibility = ecran == OnboardingScreen.Ia ? Visibility.Visible : Visibility.Collapsed;
            // OnboardingFlow decides which screens offer Skip, and the button is collapsed on the
            // others.
            PasserBouton.Visibility = OnboardingFlow.PasserDisponible(ecran)
                ? Visibility.Visible : Visibility.Collapsed;

            // A negative index from PointActif hides the whole row of dots, as AllumerLePoint
            // shows.
            AllumerLePoint(OnboardingFlow.PointActif(ecran));
            SurChangementDEcran?.Invoke(ecran);
        }

        /// <summary>
        /// Complète les phrases qui donnent à l'utilisateur le raccourci qu'il vient de choisir.
        /// Il perdrait son chemin, sur le seul écran où tout se passe à la main, si elles
        /// nommaient une touche qu'il vient justement de remplacer.
        /// </summary>
        private string Composer(string cle)
        {
            // The key's suffix alone decides whether formatting happens, and only the dictation
            // shortcut label is ever inserted. A _Format key therefore always names the shortcut
            // the user currently has, including one just chosen on the hotkey screen.
            return cle.EndsWith("_Format", StringComparison.Ordinal)
                ? Loc.F(cle, LibelleRaccourciDicter)
                : Loc.T(cle);
        }

        // ---------------------------------------------------------------------------------------
        // Passer ou Continuer : l'écran en cours le laisse se défaire, puis on va plus loin.
        // ---------------------------------------------------------------------------------------

        private void OnSuivantClick(object sender, RoutedEventArgs e) => Avancer();

        /// <summary>
        /// Continue on the last screen closes the window only when TerminerLeParcours reports no
        /// failure. Otherwise the window stays open, and the verdict message and header refreshed
        /// by that call remain readable.
        /// </summary>
        private void Avancer()
        {
            if (_ecran == OnboardingScreen.Pret)
            {
                if (!TerminerLeParcours()) return;
                Close();
                return;
            }

            // Un échec de clé bloque le passage : l'utilisateur corrige au lieu d'apprendre
            // plus tard, au détour d'une dictée, que l'IA ne répond pas.
            if (_ecran == OnboardingScreen.Ia && !ValiderLIa()) return;

            // Quitter runs before NextStep, so the outgoing screen releases its trial dictation or
            // capture mode first. NextStep also sees any Etat change that ValiderLIa has just
            // made.
            Quitter(_ecran);
            Afficher(OnboardingFlow.NextStep(_ecran, Etat));
        }

        private void OnPasserClick(object sender, RoutedEventArgs e)
        {
            // Quitter runs first in both outcomes, so the screen being skipped always releases
            // what it holds.
            Quitter(_ecran);

            // Skip tries to finish the whole flow at once. With no Fin step, TerminerLeParcours
            // returns true and the window closes. When Fin reports a failure, the flow moves
            // instead to the screen OnboardingFlow.Passer gives for the current one.
            if (!TerminerLeParcours())
            {
                Afficher(OnboardingFlow.Passer(_ecran));
                return;
            }

            Close();
        }

        /// <summary>Ce que l'écran quitté doit défaire avant qu'on passe au suivant.</summary>
        private void Quitter(OnboardingScreen ecran)
        {
            // Only the language, dictation and hotkey screens have anything to undo here. The
            // microphone capture is stopped by the next Afficher through ArreterDEcouter.
            if (ecran == OnboardingScreen.Bonjour) Accueil?.Quitter();
            if (ecran == OnboardingScreen.Dictee) TerminerLaDicteeUneSeuleFois();
            if (ecran is OnboardingScreen.Touche or OnboardingScreen.ConflitTouche) _changerLaTouche = false;
        }

        // ---------------------------------------------------------------------------------------
        // Le micro.
        // ---------------------------------------------------------------------------------------

        private void EcouterLeMicro()
        {
            // The method does nothing until the Micro step is assigned, so the constructor's first
            // Afficher opens no capture.
            if (Micro is null) return;

            // ??= keeps the user's pick across visits and takes the remembered device only while
            // nothing has been chosen yet.
            _microChoisi ??= Micro.PeripheriqueRetenu;

            if (Micros is not null && !_abonneAuMicro)
            {
                Micros.ListeChangee += OnListeDesMicrosChangee;
                Micros.Arretee += OnCaptureInterrompue;
                _abonneAuMicro = true;
            }

            // The capture opens before the timer starts, so the first tick already reads it. The
            // full rebuild then shows the normal or the failure layout, depending on how the
            // opening went.
            OuvrirLaCapture(_microChoisi);
            _horlogeMicro.Start();
            AppliquerLEtatDuMicro(reconstruire: true);
        }

        private void OnListeDesMicrosChangee(object? sender, EventArgs e)
        {
            // BeginInvoke queues the refresh on the window's dispatcher, so controls are only
            // touched on the UI thread, whichever thread raised the event.
            Dispatcher.BeginInvoke(RafraichirLesMicros);
        }

        private void OnCaptureInterrompue(object? sender, EventArgs e)
        {
            // This handler is queued the same way as OnListeDesMicrosChangee, for the same reason.
            Dispatcher.BeginInvoke(TraiterLaCaptureInterrompue);
        }

        /// <summary>
        /// Le matériel du micro choisi a disparu (surveillance des périphériques) : on
        /// retombe sur le microphone par défaut, ou — s'il n'y en a plus — sur le parcours
        /// à l'aveugle, qui nomme le problème et offre « Continuer quand même ».
        /// </summary>
        private void RafraichirLesMicros()
        {
            // A queued call can run after the user has left the microphone screen, so it is
            // dropped in that case.
            if (_ecran != OnboardingScreen.Micro || Micro is null) return;

            // A capture that is still running is left untouched. Only a stopped capture is
            // reopened, on the default device if the chosen Id has disappeared from the list.
            if (Micros is not { EnCours: true })
            {
                if (_microChoisi is not null
                    && !Micros.Lister().Any(m => m.Id == _microChoisi))
                {
                    // Le micro retenu n'existe plus : retour au microphone par défaut.
                    _microChoisi = null;
                }

                OuvrirLaCapture(_microChoisi);
            }

            // The rebuild runs in every case, so the selector shows the current device list even
            // when the capture was not reopened.
            AppliquerLEtatDuMicro(reconstruire: true);
        }

        /// <summary>
        /// La capture s'est arrêtée toute seule (le micro a disparu pendant l'écran) :
        /// fini, vumètre à zéro, retour à l'état neutre sans crash visible.
        /// </summary>
        private void TraiterLaCaptureInterrompue()
        {
            // This is also called from the timer when Micros.EnCours turns false, so both paths
            // share the same screen check.
            if (_ecran != OnboardingScreen.Micro || Micro is null) return;

            // Micro is told first, and the rebuild below reads the verdict and failure state that
            // Micro reports afterwards.
            Micro.CaptureInterrompue();
            // The capture stopped by itself, so only the flag is cleared and Fermer is not called.
            _captureDuTest = false;
            if (_vumetre is not null) _vumetre.Level = 0;
            AppliquerLEtatDuMicro(reconstruire: true);
        }

        private void ArreterDEcouter()
        {
            // Afficher calls this for every non-microphone screen, and OnClosed calls it too, so
            // each step is guarded by its own flag and does nothing when there is nothing to undo.
            _horlogeMicro.Stop();
            if (_vumetre is not null) _vumetre.Level = 0;

            if (Micros is not null && _abonneAuMicro)
            {
                Micros.ListeChangee -= OnListeDesMicrosChangee;
                Micros.Arretee -= OnCaptureInterrompue;
                _abonneAuMicro = false;
            }

            // Fermer is called only for a capture this window opened successfully.
            if (!_captureDuTest) return;
            _captureDuTest = false;
            Micros?.Fermer();
        }

        /// <summary>Ouvre la capture du test, et décide si l'écran est en panne ou non.</summary>
        private void OuvrirLaCapture(string? identifiant)
        {
            if (Micro is null || Micros is null) return;

            // The boolean result of Micros.Ouvrir is reported to Micro, whose EcranDePanne and
            // CaptureOuverte then pick the layout. A null identifier is how this class asks for
            // the system default.
            if (Micros.Ouvrir(identifiant))
            {
                _captureDuTest = true;
                Micro.OuvertureReussie();
            }
            else
            {
                // No cause is passed to Micro when the opening fails.
                Micro.OuvertureRatee(null);
            }
        }

        private void OnMesureDuMicro(object? sender, EventArgs e)
        {
            if (Micro is null || Micros is null) return;
            // A capture of this window's test that stopped between ticks is handled exactly like the
            // watcher's Arretee event; one that never opened, or was already handled, is left alone.
            if (!Micros.EnCours) { if (_captureDuTest) TraiterLaCaptureInterrompue(); return; }

            var niveau = Micros.Niveau;
            Micro.Mesurer(niveau);
            // Micro.Mesurer receives the raw level. The meter shows it multiplied by 3 and capped
            // at 1, so 0.1 shows as 0.3 and anything above 1/3 fills the meter.
            if (_vumetre is not null) _vumetre.Level = Math.Min(1.0, niveau * 3.0);

            // No rebuild is forced here. Content changes only when the failure state flips, while
            // the verdict text is refreshed on every tick.
            AppliquerLEtatDuMicro(reconstruire: false);
        }

        private void AppliquerLEtatDuMicro(bool reconstruire)
        {
            if (_ecran != OnboardingScreen.Micro || Micro is null) return;

            // Continue stays disabled for as long as Micro does not allow moving on.
            BoutonPrincipal.IsEnabled = Micro.PeutContinuer;

            // L'écran change de visage d'un coup : la capture s'ouvre, ou bien elle échoue
            // et laisse place à ce qui permet d'avancer malgré tout.
            var panne = Micro.EcranDePanne;
            // For example, on a tick where EcranDePanne becomes true while _panneMicro is still
            // false, the titles switch to the failure keys chosen from CaptureOuverte and Verdict,
            // and the failure layout replaces the normal one. Later ticks with the same state only
            // update the verdict text.
            if (reconstruire || panne != _panneMicro)
            {
                _panneMicro = panne;
                TitreTexte.Text = Loc.T(panne
                    ? MicCheck.CleDuTitreDePanne(Micro.CaptureOuverte, Micro.Verdict)
                    : "Parcours_Micro_Titre");
                SousTitreTexte.Text = Loc.T(panne
                    ? MicCheck.CleDuSousTitreDePanne(Micro.CaptureOuverte, Micro.Verdict)
                    : "Parcours_Micro_SousTitre");
                Contenu.Content = panne ? ConstruireLaPanneMicro() : ConstruireLEcranDuMicro();
            }

            // _verdictTexte belongs to whichever layout was built last, so after a rebuild this
            // line writes into the new layout.
            if (_verdictTexte is not null)
                _verdictTexte.Text = Loc.T(CleDuVerdict(Micro.Verdict));
        }

        /// <summary>
        /// A new meter is created for each rebuild. The old one leaves with the previous content,
        /// and _vumetre is reassigned by the caller.
        /// </summary>
        private static OndeDuMicro ConstruireLOnde() => new()
        {
            Width = 440,
            Height = 96,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        /// <summary>
        /// Any verdict other than the two named ones is shown with the silent message.
        /// </summary>
        private static string CleDuVerdict(MicVerdict verdict) => verdict switch
        {
            MicVerdict.TropFaible => "Parcours_Micro_Verdict_TropFaible",
            MicVerdict.Entendu => "Parcours_Micro_Verdict_Entendu",
            _ => "Parcours_Micro_Verdict_Silencieux"
        };

        /// <summary>L'écran normal : la gerbe de vagues et le choix du micro — voir <see cref="OndeDuMicro"/>.</summary>
        private StackPanel ConstruireLEcranDuMicro()
        {
            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            _vumetre = ConstruireLOnde();
            panneau.Children.Add(_vumetre);

            // Without a Micro step, the verdict text starts on the silent message.
            _verdictTexte = new TextBlock
            {
                Style = (Style)FindResource("Parcours.Indication"),
                Text = Loc.T(CleDuVerdict(Micro?.Verdict ?? MicVerdict.Silencieux))
            };
            panneau.Children.Add(_verdictTexte);
            panneau.Children.Add(ConstruireLeSelecteurDeMicro());
            panneau.Children.Add(ConstruireLAlerteDuMicro());
            return panneau;
        }

        private TextBlock ConstruireLAlerteDuMicro()
        {
            // _alerteMicro is reassigned on each build, so OnMicroChoisi writes into the alert
            // that is on screen.
            return _alerteMicro = new TextBlock
            {
                Style = (Style)FindResource("Parcours.Alerte"),
                Visibility = Visibility.Collapsed
            };
        }

        /// <summary>Quand l'écran ne peut pas fonctionner — voir <see cref="MicCheck.CleDuTitreDePanne"/>.</summary>
        private StackPanel ConstruireLaPanneMicro()
        {
            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            _vumetre = ConstruireLOnde();
            panneau.Children.Add(_vumetre);

            _verdictTexte = new TextBlock
            {
                Style = (Style)FindResource("Parcours.Indication"),
                Text = Loc.T(CleDuVerdict(Micro?.Verdict ?? MicVerdict.Silencieux))
            };
            panneau.Children.Add(_verdictTexte);

            // The opening-failure line appears only when the capture did not open. When the
            // capture is open, this layout adds no alert line, and the failure is named only by
            // the title and subtitle.
            if (Micro is { CaptureOuverte: false })
            {
                panneau.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("Parcours.Alerte"),
                    Text = Loc.T("Parcours_Micro_Echec")
                });
            }

            panneau.Children.Add(ConstruireLeSelecteurDeMicro());
            panneau.Children.Add(ConstruireLAlerteDuMicro());

            var confidentialite = new Button
            {
                Style = (Style)FindResource("Parcours.Secondaire"),
                Content = Loc.T("Parcours_Micro_Confidentialite")
            };
            confidentialite.Click += OnConfidentialiteClick;
            panneau.Children.Add(confidentialite);

            // This link gives a way forward from the failure layout. Its handler tells Micro first
            // and then advances like Continue.
            var passer = new Button
            {
                Style = (Style)FindResource("Parcours.Lien"),
                Content = Loc.T("Parcours_Micro_ContinuerSansTester"),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0)
            };
            passer.Click += OnContinuerSansTesterClick;
            panneau.Children.Add(passer);

            return panneau;
        }

        /// <summary>
        /// Le choix du micro : « par défaut » suit Windows ; les autres disent quel
        /// appareil ils sont, avec leur nom complet.
        /// </summary>
        private FrameworkElement ConstruireLeSelecteurDeMicro()
        {
            // A missing device source is treated as an empty list.
            var microsDisponibles = Micros?.Lister() ?? Array.Empty<AudioDeviceInfo>();
            // With no device, the selector is replaced by a plain note, so there is no ComboBox
            // for OnMicroChoisi to listen to.
            if (microsDisponibles.Count == 0)
            {
                return new TextBlock
                {
                    Style = (Style)FindResource("Parcours.Indication"),
                    Text = Loc.T("Parcours_Micro_AucunMicro")
                };
            }

            var liste = new ComboBox
            {
                Width = 300,
                Margin = new Thickness(0, 18, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = Loc.T("Parcours_Micro_Peripherique")
            };

            foreach (var micro in microsDisponibles)
            {
                var item = new ComboBoxItem { Content = micro.FriendlyName, Tag = micro };
                liste.Items.Add(item);

                // With no explicit pick, the item flagged IsDefault is selected. Otherwise the
                // item whose Id equals _microChoisi is selected. If that Id is not in the list, no
                // item is selected.
                if (_microChoisi is null ? micro.IsDefault : micro.Id == _microChoisi)
                    liste.SelectedItem = item;
            }

            // The handler is attached after the initial selection, so filling the list does not
            // count as a user choice.
            liste.SelectionChanged += OnMicroChoisi;

            return liste;
        }

        private void OnMicroChoisi(object sender, SelectionChangedEventArgs e)
        {
            if (sender is not ComboBox liste) return;
            if (liste.SelectedItem is not ComboBoxItem { Tag: AudioDeviceInfo micro }) return;
            // An ordinal comparison against the current pick drops a re-selection of the same
            // device.
            if (string.Equals(micro.Id, _microChoisi, StringComparison.Ordinal)) return;

            _microChoisi = micro.Id;
            // The choice is persisted before the capture is reopened. A missing Micro step counts
            // as a successful save.
            var persistance = Micro?.Retenir(micro.Id, micro.FriendlyName) ?? PersistResult.Ok;

            // On change de micro en plein test : l'ancienne capture s'arrête, la nouvelle
            // démarre. Le vumètre repart quelques millisecondes à zéro, sans plus.
            if (_captureDuTest)
            {
                _captureDuTest = false;
                Micros?.Fermer();
            }
            // The capture reopens on the new device, and the rebuild reflects whether that opening
            // succeeded.
            OuvrirLaCapture(_microChoisi);
            AppliquerLEtatDuMicro(reconstruire: true);

            // The forced rebuild above created a new alert block, so the persistence message goes
            // to the one now on screen.
            if (_alerteMicro is null) return;
            _alerteMicro.Text = Loc.T("Parcours_Micro_NonRetenu");
            // The alert stays collapsed when the choice was saved, and is shown when saving
            // failed.
            _alerteMicro.Visibility = persistance.Succeeded ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnConfidentialiteClick(object sender, RoutedEventArgs e)
            => Micro?.OuvrirLesReglagesDeConfidentialite();

        private void OnContinuerSansTesterClick(object sender, RoutedEventArgs e)
        {
            // Micro is told the user chose to go on before the normal Continue path runs.
            Micro?.ContinuerQuandMeme();
            OnSuivantClick(sender, e);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing the window on the dictation screen hands any unfinished dictation to
            // TerminerLEssaiEnCours, as Continue would. The once-only flag prevents a second call.
            if (_ecran == OnboardingScreen.Dictee) TerminerLaDicteeUneSeuleFois();
            // Stops the timer, detaches the watcher events and closes this window's test capture
            // if one is open.
            ArreterDEcouter();
            // Si l'utilisateur ferme sans aller au bout, plus personne n'écoute :
            // on détache le dernier abonné pour ne pas laisser de fuite.
            Telechargement = null;
            // Through the property setter, this also tells the current trial to stop listening.
            Essai = null;
            base.OnClosed(e);
        }

        // ---------------------------------------------------------------------------------------
        // Le téléchargement de moteur (écran « Préparation »).
        // ---------------------------------------------------------------------------------------

        private void OnTelechargementAvance(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(() => AppliquerLEtatDuTelechargement(false));

        /// <summary>
        /// The end of the download is queued onto the dispatcher like progress updates. Progress
        /// calls AppliquerLEtatDuTelechargement(false), so it only rebuilds when the failure state
        /// flips.
        /// </summary>
        private void OnTelechargementFini(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(TraiterLaFinDuTelechargement);

        private void TraiterLaFinDuTelechargement()
        {
            if (_telechargement is null) return;

            // Etat records that the model is ready whichever screen is showing, so NextStep and
            // the end header see it even when the download ends on another screen.
            if (_telechargement.ModelePret)
                Etat = Etat with { ModelePret = true };

            if (_ecran != OnboardingScreen.Attente) return;

            // A successful download on the waiting screen advances automatically. Any other ending
            // forces a rebuild, which shows the failure layout whenever EcranDePanne says so.
            if (_telechargement.Etat == TelechargementEtat.Reussi)
            {
                // Le moteur est là : on passe à la suite comme le bouton « Continuer ».
                Avancer();
                return;
            }

            AppliquerLEtatDuTelechargement(reconstruire: true);
        }

        private void AppliquerLEtatDuTelechargement(bool reconstruire)
        {
            if (_ecran != OnboardingScreen.Attente || _telechargement is null) return;

            // This follows the same rule as the microphone screen: the layout is swapped only on a
            // forced rebuild or when the failure state changes.
            var panne = _telechargement.EcranDePanne;

            if (reconstruire || panne != _panneReseau)
            {
                _panneReseau = panne;
                TitreTexte.Text = Loc.T(panne
                    ? OnboardingDownload.CleDuTitre(_telechargement.Cause)
                    : "Parcours_Attente_Titre");
                // The failure subtitle goes through SousTitreDePanne, because its key may need the
                // percentage.
                SousTitreTexte.Text = panne ? SousTitreDePanne() : Loc.T("Parcours_Attente_SousTitre");
                Contenu.Content = panne ? ConstruireLaPanneReseau() : ConstruireLEcranDAttente();
            }

            // The failure layout has no percentage or phase controls, so the updates below are
            // skipped.
            if (panne) return;

            if (_pourcentageTexte is not null)
            {
                var pourcentage = _telechargement.Pourcentage;
                // A negative percentage means the progress is unknown: the number is hidden and
                // only the phase is shown. A value of 42.7 is shown as 42 through the int cast.
                _pourcentageTexte.Visibility = pourcentage >= 0 ? Visibility.Visible : Visibility.Collapsed;
                if (pourcentage >= 0)
                    _pourcentageTexte.Text = Loc.F("Parcours_Attente_Pourcent_Format", (int)pourcentage);
            }

            if (_phaseTexte is not null) _phaseTexte.Text = _telechargement.Phase;
        }

        private string SousTitreDePanne()
        {
            // A missing download is passed on as -1. CleDuSousTitre picks the key from the
            // percentage, and only _Format keys receive the truncated value.
            var pourcentage = _telechargement?.Pourcentage ?? -1;
            var cle = OnboardingDownload.CleDuSousTitre(pourcentage);
            return cle.EndsWith("_Format", StringComparison.Ordinal)
                ? Loc.F(cle, (int)pourcentage)
                : Loc.T(cle);
        }

        /// <summary>L'écran normal : ce qui se passe, et l'avancement pendant le téléchargement initial.</summary>
        private StackPanel ConstruireLEcranDAttente()
        {
            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // The percentage starts hidden. The next progress update reveals it once a value of 0
            // or more is known.
            _pourcentageTexte = new TextBlock
            {
                Style = (Style)FindResource("Parcours.Pourcentage"),
                Visibility = Visibility.Collapsed
            };
            panneau.Children.Add(_pourcentageTexte);

            _phaseTexte = new TextBlock
            {
                Style = (Style)FindResource("Parcours.Indication"),
                Text = _telechargement?.Phase ?? ""
            };
            panneau.Children.Add(_phaseTexte);

            return panneau;
        }

        /// <summary>L'écran de panne : le message exact du chargeur et ce qu'il y a à faire.</summary>
        private StackPanel ConstruireLaPanneReseau()
        {
            // Clearing these fields keeps the shared fields from pointing at controls of the
            // replaced normal layout.
            _pourcentageTexte = null;
            _phaseTexte = null;

            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // This shows the download's own message as it is, without a translation key.
            panneau.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Parcours.Alerte"),
                Text = _telechargement?.Message ?? ""
            });

            // The retry button exists only when the download says a retry is possible.
            if (_telechargement?.PeutReessayer == true)
            {
                var reessayer = new Button
                {
                    Style = (Style)FindResource("Parcours.Secondaire"),
                    Content = Loc.T("Parcours_Attente_Reessayer")
                };
                reessayer.Click += OnReessayerClick;
                panneau.Children.Add(reessayer);
            }

            return panneau;
        }

        private void OnReessayerClick(object sender, RoutedEventArgs e)
        {
            // The screen is rebuilt only when Reessayer reports a restart. Otherwise the failure
            // layout stays as it is.
            if (_telechargement?.Reessayer() == true) AppliquerLEtatDuTelechargement(true);
        }
        private StackPanel ConstruireLEcranDeLEssai()
        {
            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            _essaiTexte = new TextBlock
            {
                Style = (Style)FindResource("Parcours.Dictee"),
                Text = _essai?.Texte ?? ""
            };
            // The scroller limits the transcript to 230 units of height and disables horizontal
            // scrolling, so the text is measured at the dictation width.
            _essaiDefilement = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                MaxHeight = 230,
                Width = LargeurDeLaDictee,
                Content = _essaiTexte
            };
            panneau.Children.Add(_essaiDefilement);
            _essaiIndication = new TextBlock { Style = (Style)FindResource("Parcours.Indication") };
            panneau.Children.Add(_essaiIndication);
            // The alert is hidden until BasculerLaDicteeDEssai receives an error.
            _essaiAlerte = new TextBlock
            {
                Style = (Style)FindResource("Parcours.Alerte"),
                MaxWidth = LargeurDeLigne,
                Visibility = Visibility.Collapsed
            };
            panneau.Children.Add(_essaiAlerte);

            // The text and hint are filled immediately, without waiting for the first trial event.
            AppliquerLEtatDeLEssai();
            return panneau;
        }

        private void TerminerLaDicteeUneSeuleFois()
        {
            // Only the first call after the dictation screen was shown reaches the callback.
            if (!_dicteeAConclure) return;
            _dicteeAConclure = false;
            TerminerLEssaiEnCours?.Invoke();
        }

        private void BasculerLaDicteeDEssai()
        {
            // The callback returns an error message or null. A null result hides the alert, so a
            // successful toggle also clears an earlier error.
            var erreur = BasculerLEssai?.Invoke();
            if (_essaiAlerte is null) return;

            _essaiAlerte.Text = erreur ?? "";
            _essaiAlerte.Visibility = erreur is null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Le premier essai peut attendre le moteur et se réimprimer avant le micro : l'ordre
        /// d'arrivée des états ne doit donc jamais remplacer la consigne par du texte éphémère.
        /// </summary>
        internal void SignalerLeMoteur(bool pret)
        {
            // Repeated identical signals are ignored and trigger no refresh.
            if (_moteurPret == pret) return;
            _moteurPret = pret;
            AppliquerLEtatDeLEssai();
        }

        internal void SignalerLaSession(bool active)
        {
            // This follows the same rule as SignalerLeMoteur: only a change of value refreshes the
            // trial screen.
            if (_sessionActive == active) return;
            _sessionActive = active;
            AppliquerLEtatDeLEssai();
        }

        private void OnEssaiTexteChange(object? sender, EventArgs e) =>
            Dispatcher.BeginInvoke(AppliquerLEtatDeLEssai);

        private void AppliquerLEtatDeLEssai()
        {
            if (_ecran != OnboardingScreen.Dictee) return;

            var texte = _essai?.Texte ?? "";
            if (_essaiTexte is not null) _essaiTexte.Text = texte;
            // Scrolling comes after the text update, so the newest words stay in view once the
            // transcript is taller than 230.
            _essaiDefilement?.ScrollToBottom();
            if (_essaiIndication is not null)
            {
                // The hint is recomputed from engine readiness, session state and text together,
                // so only the latest values count, whatever order they arrived in.
                var etape = OnboardingTrial.Etape(_moteurPret, _sessionActive, texte);
                _essaiIndication.Text = Loc.T(OnboardingTrial.CleDeLIndication(etape));
            }
        }

        // ---------------------------------------------------------------------------------------
        // L'IA : une carte par choix, avec la clé du fournisseur derrière s'il en faut une.
        // ---------------------------------------------------------------------------------------

        private StackPanel ConstruireLEcranDeLIa()
        {
            // The whole list is rebuilt on each card click, which recreates the key box as well.
            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            foreach (var carte in OnboardingIa.Cartes)
            {
                var ligne = new Button { Style = (Style)FindResource("Parcours.Langue"), Width = LargeurDeLigne, Height = 58 };
                ligne.Content = ContenuDeLaCarte(carte);
                ligne.Tag = carte.Choix;
                // Only the card matching _choixIa is drawn as selected.
                Marquer(ligne, carte.Choix == _choixIa);
                ligne.Click += OnCarteIaClick;
                panneau.Children.Add(ligne);

                // La case de la clé reste à la place de la carte choisie : rien ne saute.
                if (carte.Choix == _choixIa && OnboardingIa.DemandeUneCle(carte.Choix))
                    panneau.Children.Add(ConstruireLeChampDeCle());
            }

            // _iaMessage must exist before AppliquerLEtatDeLIa runs, because that method returns
            // early while it is null. Without an Ia step, the PlusTard message is shown.
            _iaMessage = new TextBlock();
            AppliquerLEtatDeLIa(Ia is null
                ? IaVerdict.PlusTard
                : OnboardingIa.VerdictAAfficher(Ia.DernierVerdict, Ia.ChoixRetenu, _choixIa));
            panneau.Children.Add(_iaMessage);

            return panneau;
        }

        private static StackPanel ContenuDeLaCarte(CarteIa carte)
        {
            var ligne = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            ligne.Children.Add(Pastille(carte));

            var colonne = new StackPanel { Margin = new Thickness(13, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            colonne.Children.Add(new TextBlock
            {
                Text = Loc.T(carte.CleDuNom), FontSize = 14.5, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xF7, 0xF9, 0xFC))
            });
            colonne.Children.Add(new TextBlock
            {
                Text = Loc.T(carte.CleDeLaDescription), FontSize = 12, Margin = new Thickness(0, 1, 0, 0),
                Foreground = new SolidColorBrush(Color.FromArgb(0x6B, 0xF7, 0xF9, 0xFC))
            });

            ligne.Children.Add(colonne);
            return ligne;
        }

        /// <summary>Le petit porte-clés que chaque fournisseur a sur sa page ; un tiret pour le local.</summary>
        private static FrameworkElement Pastille(CarteIa carte)
        {
            // An empty Provider marks the card that needs no provider. It gets a short dash in
            // place of a brand badge.
            var encre = new SolidColorBrush(Color.FromArgb(0xD6, 0xF7, 0xF9, 0xFC));
            if (carte.Provider.Length == 0)
            {
                var tiret = new Rectangle { Width = 13, Height = 1.6, Fill = new SolidColorBrush(Color.FromArgb(0x9E, 0xF7, 0xF9, 0xFC)) };
                tiret.VerticalAlignment = VerticalAlignment.Center;
                tiret.Margin = new Thickness(1.5, 0, 1.5, 0);
                return tiret;
            }

            // Any other card shows the badge that ProviderBrand resolves from its provider and
            // preset.
            return new BrandBadge
            {
                Brand = ProviderBrand.Of(carte.Provider, carte.Preset),
                Ink = encre,
                Size = 16,
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        private StackPanel ConstruireLeChampDeCle()
        {
            var colonne = new StackPanel { Width = LargeurDeLigne, HorizontalAlignment = HorizontalAlignment.Center };
            colonne.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Parcours.Libelle"),
                Text = Loc.T("Parcours_Ia_Cle_Libelle")
            });

            // ValiderLIa reads the key from this box, so it must be the box shown under the
            // selected card.
            _iaCleBox = new PasswordBox { Style = (Style)FindResource("Parcours.Secret") };
            var ligne = new Grid { Margin = new Thickness(0, 0, 0, 0) };
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            ligne.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(_iaCleBox, 0);
            ligne.Children.Add(_iaCleBox);

            var enregistrer = new Button
            {
                Style = (Style)FindResource("Parcours.Secondaire"),
                Content = Loc.T("Parcours_Ia_Cle_Enregistrer"),
                Margin = new Thickness(10, 6, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Save runs the same validation as Continue but ignores the result, so the verdict
            // message is the only feedback and the screen stays.
            enregistrer.Click += OnEnregistrerLaCleClick;
            Grid.SetColumn(enregistrer, 1);
            ligne.Children.Add(enregistrer);
            colonne.Children.Add(ligne);

            colonne.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Parcours.Libelle"),
                Text = Loc.T("Parcours_Ia_Cle_Invite"),
                Margin = new Thickness(2, 6, 0, 0)
            });
            return colonne;
        }

        private void OnEnregistrerLaCleClick(object sender, RoutedEventArgs e) => ValiderLIa();

        private void OnCarteIaClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button ligne || ligne.Tag is not ChoixIa choix) return;
            // Clicking the already selected card does nothing, so a key being typed is not cleared
            // by a rebuild.
            if (choix == _choixIa) return;

            _choixIa = choix;
            Contenu.Content = ConstruireLEcranDeLIa();

            // Tout de suite dans la case, pour poursuivre la phrase commencée au même endroit.
            if (OnboardingIa.DemandeUneCle(choix)) _iaCleBox?.Focus();
        }

        /// <summary>Reporte dans l'état du parcours ce que l'IA a retenu, confirmé ou non.</summary>
        private void ReporterLEtatDeLIa()
        {
            if (Ia is null) return;
            // Etat keeps the previous values for every other field and takes these two from the Ia
            // step.
            Etat = Etat with { IaConfiguree = Ia.IaConfiguree, RetoucheActive = Ia.RetoucheActive };
        }

        /// <summary>Renvoie <c>false</c> quand la clé a été refusée : l'écran reste et l'explique.</summary>
        private bool ValiderLIa()
        {
            // Without an Ia step, the user is let through.
            if (Ia is null) return true;

            // A choice already accepted earlier is not submitted again. Etat is only refreshed
            // from the step.
            if (OnboardingIa.DejaRetenue(Ia.DernierVerdict, Ia.ChoixRetenu, _choixIa))
            {
                ReporterLEtatDeLIa();
                return true;
            }

            // The verdict is shown and copied into Etat even when it is a failure. Only a failure
            // blocks Continue.
            var verdict = Ia.Retenir(_choixIa, _iaCleBox?.Password);
            AppliquerLEtatDeLIa(verdict);
            ReporterLEtatDeLIa();
            return !OnboardingIa.EstUnEchec(verdict);
        }

        private void AppliquerLEtatDeLIa(IaVerdict verdict)
        {
            if (_iaMessage is null) return;

            // Failures use the alert style and other verdicts use the hint style, so the same
            // block serves both.
            _iaMessage.Style = (Style)FindResource(OnboardingIa.EstUnEchec(verdict) ? "Parcours.Alerte" : "Parcours.Indication");
            _iaMessage.Text = Loc.T(OnboardingIa.CleDuMessage(verdict));
        }

        // ---------------------------------------------------------------------------------------
        // L'aide-mémoire des gestes : ce que fait chaque raccourci, pour ne pas avoir à deviner.
        // ---------------------------------------------------------------------------------------

        private StackPanel ConstruireLEcranDesGestes()
        {
            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // The rows depend on Etat and on both shortcut labels, including a dictation shortcut
            // the user just replaced.
            var lignes = OnboardingGestes.Lignes(Etat, LibelleRaccourciDicter, LibelleRaccourciRetoucher);

            foreach (var ligne in lignes)
                panneau.Children.Add(ConstruireLaLigneDeGeste(ligne));

            // The subtitle key is chosen from the number of rows, and it overrides the subtitle
            // Afficher set a moment earlier.
            SousTitreTexte.Text = Loc.T(OnboardingGestes.CleDuSousTitre(lignes.Count));

            // The closing note is picked from the two flags the caller sets before this screen is
            // shown.
            panneau.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Parcours.Indication"),
                Text = Loc.T(OnboardingGestes.CleDeLaMention(DicteeContinueActive, PaletteDeFavorisActive)),
                MaxWidth = LargeurDeLigne,
                Margin = new Thickness(0, 24, 0, 0)
            });
            return panneau;
        }

        private StackPanel ConstruireLaLigneDeGeste(LigneDeGeste ligne)
        {
            // A fixed row width with left alignment puts the key caps of every row in one column
            // on the left.
            var rangee = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = LargeurDeLigne,
                Margin = new Thickness(0, 0, 0, 18)
            };

            rangee.Children.Add(ConstruireLesPetitsCapuchons(ligne.Capuchons));

            var colonne = new StackPanel { Margin = new Thickness(18, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            colonne.Children.Add(new TextBlock
            {
                Text = Loc.T(ligne.CleDuNom), FontSize = 14.5, FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromArgb(0xFF, 0xF7, 0xF9, 0xFC))
            });
            colonne.Children.Add(new TextBlock
            {
                Text = Loc.T(ligne.CleDeLaDescription), FontSize = 12, Margin = new Thickness(0, 1, 0, 0),
                Foreground = new SolidColorBrush(Color.FromArgb(0x6B, 0xF7, 0xF9, 0xFC))
            });
            rangee.Children.Add(colonne);

            return rangee;
        }

        private StackPanel ConstruireLesPetitsCapuchons(IReadOnlyList<string> capuchons)
        {
            var panneau = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Caps are joined by a "+" text. For example, the caps Ctrl and Space produce the
            // children Ctrl, "+", Space.
            for (var i = 0; i < capuchons.Count; i++)
            {
                if (i > 0)
                {
                    panneau.Children.Add(new TextBlock
                    {
                        Text = "+",
                        FontSize = 12,
                        Margin = new Thickness(3, 0, 3, 0),
                        Foreground = new SolidColorBrush(Color.FromArgb(0x66, 0xF7, 0xF9, 0xFC)),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }

                panneau.Children.Add(new ContentControl
                {
                    Style = (Style)FindResource("Parcours.PetitCapuchon"),
                    Content = capuchons[i]
                });
            }

            return panneau;
        }

        // ---------------------------------------------------------------------------------------
        // L'écran de fin : ce qui a été vérifié, ou — réglage par réglage — ce qui ne l'a pas été,
        // pour ne jamais annoncer du vert quand il y a un rouge ou un orange.
        // ---------------------------------------------------------------------------------------

        private StackPanel ConstruireLEcranDeLaFin()
        {
            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // The capsule appears only when Etat says the model is ready.
            if (Etat.ModelePret) panneau.Children.Add(ConstruireLaCapsuleDeFin());

            // The message block is always added, but AppliquerLEtatDeLaFin makes it visible only
            // for a failing verdict.
            _finMessage = new TextBlock
            {
                Style = (Style)FindResource("Parcours.Alerte"),
                MaxWidth = LargeurDeLigne,
                Margin = new Thickness(0, 0, 0, 0)
            };
            panneau.Children.Add(_finMessage);

            // Without a Fin step, the message follows the EnAttente verdict.
            AppliquerLEtatDeLaFin(Fin?.Verdict ?? FinVerdict.EnAttente);
            return panneau;
        }

        private static SquircleBorder ConstruireLaCapsuleDeFin()
        {
            var ligne = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            ligne.Children.Add(new Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = new SolidColorBrush(Color.FromRgb(0x3F, 0xC1, 0x76)),
                VerticalAlignment = VerticalAlignment.Center
            });
            ligne.Children.Add(new TextBlock
            {
                Text = Loc.T("Parcours_Pret_Capsule"),
                Margin = new Thickness(11, 0, 0, 0),
                FontSize = 13.5,
                Foreground = new SolidColorBrush(Color.FromRgb(0x15, 0x17, 0x1C)),
                VerticalAlignment = VerticalAlignment.Center
            });

            return new SquircleBorder
            {
                CornerRadius = 22,
                Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF6, 0xFA)),
                Padding = new Thickness(18, 11, 18, 11),
                Margin = new Thickness(0, 0, 0, 26),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = ligne
            };
        }

        /// <summary>
        /// Termine le parcours.
        /// Rapporte un échec plutôt que de le masquer, faute de quoi l'utilisateur quitterait
        /// le parcours en croyant son premier raccourci vérifié.
        /// </summary>
        private bool TerminerLeParcours()
        {
            // Both Continue on the last screen and Skip on any screen call this. Fin.Terminer runs
            // each time, and the message and header are refreshed from its verdict before the
            // caller decides whether to close.
            if (Fin is null) return true;

            var verdict = Fin.Terminer();
            AppliquerLEtatDeLaFin(verdict);
            AppliquerLEnteteDeLaFin(verdict);
            return !OnboardingFin.EstUnEchec(verdict);
        }

        /// <summary>L'entête : le vert annonce le succès, le rouge et l'orange nomment l'anomalie d'abord.</summary>
        private void AppliquerLEnteteDeLaFin(FinVerdict verdict)
        {
            // The header keys depend on both the verdict and Etat.ModelePret. The subtitle goes
            // through Composer so it can name the chosen shortcut.
            var (titre, sousTitre) = OnboardingFin.Entete(verdict, Etat.ModelePret);
            TitreTexte.Text = Loc.T(titre);
            SousTitreTexte.Text = Composer(sousTitre);
            BoutonPrincipal.Content = Loc.T(OnboardingFin.CleDuBouton(verdict));
        }

        private void AppliquerLEtatDeLaFin(FinVerdict verdict)
        {
            if (_finMessage is null) return;

            // The text is set even when the block stays hidden, so the next visible verdict needs
            // no extra step.
            _finMessage.Text = Loc.T(OnboardingFin.CleDuMessage(verdict));
            _finMessage.Visibility = OnboardingFin.EstUnEchec(verdict) ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---------------------------------------------------------------------------------------
        // Le choix de la langue.
        // ---------------------------------------------------------------------------------------

        private StackPanel ConstruireLeChoixDeLangue()
        {
            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            // The highlighted language is the one Accueil retained, or else the two-letter code of
            // the current UI culture.
            var choisie = Accueil?.LangueRetenue ?? Loc.Culture.TwoLetterISOLanguageName;

            foreach (var code in OnboardingWelcome.LanguesOffertes)
            {
                // Each option's label key is built from its code, and the code travels in Tag to
                // the click handler.
                var ligne = new Button { Style = (Style)FindResource("Parcours.Langue"), Content = Loc.T($"Parcours_Langue_{code}"), Tag = code };

                // The comparison ignores case, so a retained "FR" still highlights the "fr"
                // option.
                Marquer(ligne, string.Equals(code, choisie, StringComparison.OrdinalIgnoreCase));
                ligne.Click += OnLangueClick;
                panneau.Children.Add(ligne);
            }

            _alerte = new TextBlock { Style = (Style)FindResource("Parcours.Alerte"), Visibility = Visibility.Collapsed };
            panneau.Children.Add(_alerte);

            return panneau;
        }

        private void OnLangueClick(object sender, RoutedEventArgs e)
        {
            if (sender is not Button ligne || ligne.Tag is not string code) return;

            // Without an Accueil step, the choice counts as saved.
            var persistance = Accueil?.Choisir(code) ?? PersistResult.Ok;

            if (persistance.Succeeded)
            {
                // L'interface entière se traduit sur place : l'utilisateur voit tout de suite
                // s'il avait fait le bon choix.
                Afficher(_ecran);
                return;
            }

            // When saving fails, nothing is re-displayed: the old highlight stays and the alert
            // explains it.
            if (_alerte is null) return;
            _alerte.Text = Loc.T("Parcours_Bonjour_NonRetenue");
            _alerte.Visibility = Visibility.Visible;
        }

        private static void Marquer(Button ligne, bool retenue)
        {
            // Selected and unselected rows differ in background, border, text colour and weight,
            // and each call creates new brushes.
            ligne.Background = new SolidColorBrush(retenue
                ? Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x0B, 0xFF, 0xFF, 0xFF));
            ligne.BorderBrush = new SolidColorBrush(retenue
                ? Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF) : System.Windows.Media.Colors.Transparent);
            ligne.Foreground = new SolidColorBrush(retenue
                ? Color.FromArgb(0xFF, 0xF7, 0xF9, 0xFC) : Color.FromArgb(0x99, 0xF7, 0xF9, 0xFC));
            ligne.FontWeight = retenue ? FontWeights.SemiBold : FontWeights.Normal;
        }

        private void OnFondPresse(object sender, MouseButtonEventArgs e)
        {
            // Pressing the background drags the borderless window. DragMove is called only while
            // the left button is down, which DragMove requires.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Raccourci reçu de <see cref="OverlayWindow"/>. La dictée d'essai y donne
        /// un deuxième sens : il ne vaut que pendant l'écran de dictée et
        /// ne valide pas le parcours.
        /// </summary>
        internal void SignalerAppui(int identifiant)
        {
            // On the dictation screen, only the press accepted by EstLAppuiAttendu toggles the
            // trial. Every press returns here, so none can confirm the hotkey step from this
            // screen.
            if (_ecran == OnboardingScreen.Dictee)
            {
                if (OnboardingHotkey.EstLAppuiAttendu(identifiant)) BasculerLaDicteeDEssai();
                return;
            }

            // Elsewhere, presses count only on the hotkey screen and only while the capture field
            // is closed.
            if (_ecran != OnboardingScreen.Touche || _changerLaTouche) return;
            // Touche.Appuyer decides whether the press confirms the shortcut. Only a true result
            // advances.
            if (Touche?.Appuyer(identifiant) != true) return;

            // Le raccourci est confirmé tout de suite : inutile de demander un autre clic.
            Avancer();
        }

        /// <summary>
        /// L'écran du raccourci : il le nomme en capuchons, et propose de le changer
        /// sans quitter le parcours.
        /// </summary>
        private StackPanel ConstruireLEcranDeLaTouche()
        {
            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            panneau.Children.Add(ConstruireLesCapuchons());

            // In change mode, the capture field and its alert take the place of the Change button.
            if (_changerLaTouche)
            {
                panneau.Children.Add(ConstruireLeChampDeCapture());
                panneau.Children.Add(ConstruireLAlerteDeTouche());
                return panneau;
            }

            var changer = new Button
            {
                Style = (Style)FindResource("Parcours.Secondaire"),
                Content = Loc.T("Parcours_Touche_Changer")
            };
            changer.Click += OnChangerLaToucheClick;
            panneau.Children.Add(changer);
            return panneau;
        }

        /// <summary>
        /// L'écran du conflit : le raccourci conseillé n'a pas tout de suite fonctionné.
        /// Il nomme la cause quand elle est connue, et offre d'en saisir un autre.
        /// </summary>
        private StackPanel ConstruireLEcranDeConflit()
        {
            var panneau = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            panneau.Children.Add(ConstruireLesCapuchons());

            var alerte = Touche?.MessageDErreur;
            // The cause line appears only when Touche provides a non-blank message.
            if (!string.IsNullOrWhiteSpace(alerte))
            {
                panneau.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("Parcours.Alerte"),
                    Text = alerte
                });
            }

            // The conflict screen always shows the capture field, so another shortcut can be
            // entered without pressing Change first.
            panneau.Children.Add(ConstruireLeChampDeCapture());
            panneau.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("Parcours.Indication"),
                Text = Loc.T("Parcours_Conflit_Indication")
            });
            panneau.Children.Add(ConstruireLAlerteDeTouche());
            return panneau;
        }

        private StackPanel ConstruireLesCapuchons()
        {
            var panneau = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // The caps come from the step's current label, or from the stored dictation label when
            // there is no Touche step. Each cap gets its minimum width from LargeurDuCapuchon.
            var capuchons = OnboardingHotkey.Capuchons(Touche?.Libelle ?? LibelleRaccourciDicter);
            for (var i = 0; i < capuchons.Count; i++)
            {
                if (i > 0)
                {
                    panneau.Children.Add(new TextBlock
                    {
                        Text = "+",
                        FontSize = 22,
                        Foreground = new SolidColorBrush(Color.FromArgb(0x66, 0xF7, 0xF9, 0xFC)),
                        VerticalAlignment = VerticalAlignment.Center
                    });
                }

                panneau.Children.Add(new ContentControl
                {
                    Style = (Style)FindResource("Parcours.Capuchon"),
                    Content = capuchons[i],
                    MinWidth = OnboardingHotkey.LargeurDuCapuchon(capuchons[i])
                });
            }

            return panneau;
        }

        private HotkeyRecorder ConstruireLeChampDeCapture()
        {
            var champ = new HotkeyRecorder
            {
                Style = (Style)FindResource("Parcours.Capture"),
                Text = Touche?.Libelle ?? LibelleRaccourciDicter
            };
            champ.HotkeyCaptured += OnRaccourciCapture;
            // Focus is given once the field is loaded, so the next keys go to it without a click.
            champ.Loaded += (_, _) => champ.Focus();
            return champ;
        }

        private TextBlock ConstruireLAlerteDeTouche()
        {
            return _alerteTouche = new TextBlock { Style = (Style)FindResource("Parcours.Alerte"), Visibility = Visibility.Collapsed };
        }

        private void OnChangerLaToucheClick(object sender, RoutedEventArgs e)
        {
            _changerLaTouche = true;
            // Only the content is rebuilt. The titles and the Continue button stay as Afficher set
            // them.
            Contenu.Content = ConstruireLEcranDeLaTouche();
        }

        internal void OnRaccourciCapture(uint modificateurs, uint toucheVirtuelle, string libelle)
        {
            if (Touche is null) return;

            // The step decides whether the new shortcut is kept. Its result says whether it was
            // kept, saved and consistent.
            var remplacement = Touche.Remplacer(modificateurs, toucheVirtuelle, libelle);

            // On success, the new label feeds Composer, the conflict flag in Etat is cleared and
            // change mode ends. The hotkey screen is then shown fresh, even if the conflict screen
            // was up.
            if (remplacement.Retenu)
            {
                // Les phrases qui disent « appuie sur X » reprennent le libellé du
                // raccourci choisi, pour ne pas continuer de citer l'ancien jusqu'à la fin.
                LibelleRaccourciDicter = Touche.Libelle;
                Etat = Etat with { RaccourciEnConflit = false };
                _changerLaTouche = false;
                Afficher(OnboardingScreen.Touche);
                return;
            }

            if (_alerteTouche is null) return;
            // Hors l'écran des consignes (le conflit), il faut d'abord lui rendre son aspect
            // initial : sans ça, remplacer l'alerte dans ses propres descendants le laisserait
            // affiche telle quelle, et l'alerte suivante collée dessus.
            Contenu.Content = _ecran == OnboardingScreen.ConflitTouche
                ? ConstruireLEcranDeConflit()
                : ConstruireLEcranDeLaTouche();

            // _alerteTouche now refers to the alert inside the content just built.
            if (_alerteTouche is null) return;
            // When the shortcut was not saved and Remplacer gave a non-blank error, that error is
            // shown as it is. Otherwise the NonRetenu key is used when SystemeCoherent holds, and
            // the Temporaire key when it does not. For example, Enregistre true with an error text
            // still shows a translated key.
            _alerteTouche.Text = !remplacement.Enregistre && !string.IsNullOrWhiteSpace(remplacement.Erreur)
                ? remplacement.Erreur
                : Loc.T(remplacement.SystemeCoherent ? "Parcours_Touche_NonRetenu" : "Parcours_Touche_Temporaire");
            _alerteTouche.Visibility = Visibility.Visible;
        }

        // ---------------------------------------------------------------------------------------
        // Les points, en bas : un par écran.
        // ---------------------------------------------------------------------------------------

        private void ConstruireLesPoints()
        {
            // Six dots are created. A PointActif from 0 to 5 lights one of them, while 6 or more
            // lights none and keeps the row visible.
            for (var i = 0; i < 6; i++)
            {
                var point = new Rectangle
                {
                    Height = 4,
                    Width = 4,
                    RadiusX = 2,
                    RadiusY = 2,
                    Margin = new Thickness(3.5, 0, 3.5, 0),
                    Fill = new SolidColorBrush(Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF))
                };

                _points.Add(point);
                Points.Children.Add(point);
            }
        }

        private void AllumerLePoint(int actif)
        {
            // A negative index collapses the whole row.
            Points.Visibility = actif < 0 ? Visibility.Collapsed : Visibility.Visible;

            for (var i = 0; i < _points.Count; i++)
            {
                var allume = i == actif;

                // Le point allumé s'élargit en pilule : c'est ce qui fait sentir l'avancée.
                _points[i].Width = allume ? 18 : 4;
                // A new brush is assigned on every call, for the lit dot and the unlit ones alike.
                _points[i].Fill = new SolidColorBrush(allume
                    ? Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)
                    : Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF));
            }
        }

        // ---------------------------------------------------------------------------------------
        // La lueur de fond : quatre halos qui respirent, chacun à son rythme.
        // ---------------------------------------------------------------------------------------

        private void AnimerLAura()
        {
            // Each halo has its own period (21, 26, 24 and 19 s) and its own offset, so the four
            // drift out of phase. The last two shrink from a larger start instead of growing.
            Respirer(Aura1Decalage, Aura1Echelle, dx: 110, dy: 64, de: 1.0, vers: 1.16, secondes: 21);
            Respirer(Aura2Decalage, Aura2Echelle, dx: 70, dy: -56, de: 1.0, vers: 1.18, secondes: 26);
            Respirer(Aura3Decalage, Aura3Echelle, dx: -88, dy: 50, de: 1.12, vers: 0.94, secondes: 24);
            Respirer(Aura4Decalage, Aura4Echelle, dx: -68, dy: -40, de: 1.06, vers: 0.9, secondes: 19);
        }

        /// <summary>
        /// The translation runs from 0 to (dx, dy) and the scale from de to vers on both axes, with
        /// the same duration and easing, so a halo moves and swells in one motion.
        /// </summary>
        private static void Respirer(TranslateTransform decalage, ScaleTransform echelle,
            double dx, double dy, double de, double vers, double secondes)
        {
            var duree = new Duration(TimeSpan.FromSeconds(secondes));
            var douceur = new SineEase { EasingMode = EasingMode.EaseInOut };

            Animer(decalage, TranslateTransform.XProperty, 0, dx, duree, douceur);
            Animer(decalage, TranslateTransform.YProperty, 0, dy, duree, douceur);
            Animer(echelle, ScaleTransform.ScaleXProperty, de, vers, duree, douceur);
            Animer(echelle, ScaleTransform.ScaleYProperty, de, vers, duree, douceur);
        }

        /// <summary>
        /// AutoReverse with RepeatBehavior.Forever makes each cycle twice the given duration, so
        /// the 21 s halo goes out and back every 42 s. BeginAnimation replaces any animation
        /// already running on that property.
        /// </summary>
        private static void Animer(Transform cible, DependencyProperty propriete,
            double de, double vers, Duration duree, IEasingFunction douceur)
        {
            cible.BeginAnimation(propriete, new DoubleAnimation(de, vers, duree)
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = douceur
            });
        }
    }
}
