/*
 * Drives a topmost, non-activating dictation badge from state-machine and transcription-session
 * events, each marshalled onto the window's dispatcher before it touches any control. HandleState
 * maps each AppState to a dot colour, aura palette, pulse, level meter, caret and text. Session
 * events feed SetLiveText, which keeps only the tail of the transcript and lets UpdateTextWidth
 * grow the pill in 20-pixel steps. Background activity messages share PartialRun and are held in
 * _activityLabel during dictation, then rendered when the state returns to Idle. Timers handle
 * meter sampling, waiting dots, debounced position saving, delayed hiding after a dictation and
 * the expiry of flash messages.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VoxLocal.Core;
using VoxLocal.Models;
using VoxLocal.Native;
using VoxLocal.Resources;
using VoxLocal.Services;
using VoxLocal.UI.Glass;

namespace VoxLocal.UI;

/// <summary>
/// Le badge : une petite pillule de verre, ancrée en bas au centre de l'écran. Il
/// n'existe pas tant qu'on ne dicte pas ; il affirme son état sans jamais le déclarer — le point qui
/// palpite à l'écoute, un galon « Veille » discret en veille continue, le transcript qui pousse les
/// mots. Glissable, conscient du mouvement réduit : chaque animation a son équivalent statique.
/// </summary>
public partial class BadgeWindow : Window
{
    private readonly Logger _log;
    private readonly SettingsService _settings;
    private readonly StateMachine _state;
    private readonly AudioCapture _capture;
    private readonly TranscriptionSession _session;
    private readonly DispatcherTimer _meterTimer;    // ~15 Hz — la jauge ne sert qu'à la dictée
    private readonly DispatcherTimer _dotsTimer;     // les « ... » d'attente
    private readonly DispatcherTimer _saveTimer;     // déplacement glissé — débounce
    private readonly DispatcherTimer _hideTimer;     // Injecting → Idle : un bref temps puis s'efface
    private readonly DispatcherTimer _flashTimer;    // message d'information, le temps qu'il se lise
    /// <summary>
    /// Optional; when it is null or unavailable, the Ctrl+Alt+wheel shortcut does nothing.
    /// </summary>
    private readonly AiPowerController? _power;
    /// <summary>
    /// Wheel delta left over from earlier events, handed back to WheelNotch.Accumulate on the next
    /// event.
    /// </summary>
    private int _powerWheelResidu;
    /// <summary>
    /// Timestamp in milliseconds of the last wheel event, used to detect a pause of more than 500
    /// ms.
    /// </summary>
    private int _powerWheelTimestamp;
    /// <summary>
    /// Tick counter for the waiting dots; modulo 3 gives one to three dots.
    /// </summary>
    private int _dotsPhase;
    /// <summary>
    /// Set on first placement so the badge is placed once; ResetPosition clears it to force a new
    /// placement.
    /// </summary>
    private bool _positionApplied;
    /// <summary>
    /// State handled last, so HandleState can tell an Idle reached after Injecting or Processing
    /// from any other Idle.
    /// </summary>
    private AppState _lastState;
    /// <summary>
    /// Grab and Release bracket the DragMove loop in OnDragStart.
    /// </summary>
    private readonly DragLift _lift;

    // Activité hors dictée (retraitement, mise à niveau) : galon en attente + étiquette d'état.
    private string? _activityLabel;
    /// <summary>
    /// Theme key for the activity dot; it is compared with ErrorToken to decide whether the
    /// provider brand replaces the dot.
    /// </summary>
    private string _activityColorKey = "Glass.State.Processing";

    // Largeur animée de la zone de texte : des paliers de 20 px, bornée entre 96 et 268 px. Le texte
    // occupe ce qu'il occupe : cette plage n'est que la pilule qui s'accorde au texte.
    private const double RestWidth = 96, MaxTextWidth = 268, WidthStep = 20;
    /// <summary>
    /// True only between BeginLiveWidth and EndLiveWidth; UpdateTextWidth does nothing while it is
    /// false, which leaves the text area at auto width.
    /// </summary>
    private bool _liveWidth;
    /// <summary>
    /// Last applied width, or -1 for none; real targets are at least 96, so -1 makes the next
    /// UpdateTextWidth call apply.
    /// </summary>
    private double _widthTarget = -1;

    // « ... » le plus larges : la pilule reste assez large pour les recevoir, en tout état.
    private const string DotsWidest = " ...";
    /// <summary>
    /// Colour key of the error state; it also marks an activity as an error so that no brand mark
    /// is shown.
    /// </summary>
    private const string ErrorToken = "Glass.State.Error";

    public BadgeWindow(Logger log, SettingsService settings, StateMachine state,
                       AudioCapture capture, TranscriptionSession session,
                       AiPowerController? power = null)
    {
        // Named elements exist only after InitializeComponent, so the labels and the drag helper
        // must come after it.
        InitializeComponent();
        AppliquerLesLibelles();
        _log = log;
        _settings = settings;
        _state = state;
        _capture = capture;
        _session = session;
        _power = power;
        _lift = new DragLift(this, Plane, PlaneScale, Root, Aura);

        // Reads _settings, so it must follow the field assignments.
        ApplyAppearanceSettings();

        _meterTimer = new DispatcherTimer(DispatcherPriority.Background);
        // 1000/15 ms is about 66.7 ms per sample.
        _meterTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / 15);
        _meterTimer.Tick += (_, _) =>
        {
            // RMS is amplified three times and capped at 1, so 0.2 gives 0.6 and 0.4 gives 1.0.
            var level = Math.Min(1.0, _capture.RmsLevel * 3);
            Meter.Level = level;
            Aura.Level = level;   // l'halo respire avec ta voix
        };
        _dotsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Phases 0, 1 and 2 give one, two and three dots after a space, and the cycle then repeats
        // every 1050 ms.
        _dotsTimer.Tick += (_, _) => DotsRun.Text = " " + new string('.', (_dotsPhase++ % 3) + 1);

        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _saveTimer.Tick += (_, _) =>
        {
            // Stopping first makes each drag produce a single save, 500 ms after the last drop.
            _saveTimer.Stop();
            _settings.Current.Badge.Left = Left;
            _settings.Current.Badge.Top = Top;
            _settings.Save();
        };

        // Keeps the final text and the success colour on screen for 900 ms before the fade;
        // ShowBadge, Listening, Speaking and RenderActivity stop it.
        _hideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
        _hideTimer.Tick += (_, _) => HideBadge();
        // The interval is set by FlashActivity for each message.
        _flashTimer = new DispatcherTimer();
        // A flash posted during dictation is shown at Idle, so the timer clears it only from then.
        _flashTimer.Tick += (_, _) => { if (!IsDictationLive) ClearActivity(); };

        // These four handlers are removed again in OnClosed.
        _state.StateChanged += OnStateChanged;
        _session.PartialTextChanged += OnPartialText;
        _session.AccumulatedTextChanged += OnAccumulatedText;
        _session.SessionEnded += OnSessionEnded;

        // Loaded, jamais le constructeur : la position est validée contre l'écran.
        Loaded += (_, _) => ApplyPositionOnce();
    }

    /// <summary>Libellés localisés du badge.</summary>
    internal void AppliquerLesLibelles()
    {
        Title = Loc.T("Badge_Titre");
        AttachButton.Content = Loc.T("Badge_Image_Joindre_Bouton");
        AttachButton.ToolTip = Loc.T("Badge_Image_Joindre_Infobulle");
        RemoveButton.ToolTip = Loc.T("Badge_Image_Retirer_Infobulle");
        StandbyClose.ToolTip = Loc.T("Badge_Continue_Arreter_Infobulle");
    }

    /// <summary>Appelé une fois la fenêtre réellement créée : outil, non posant.</summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        // The native handle exists only from this point, so the tool-window styles cannot be
        // applied in the constructor.
        base.OnSourceInitialized(e);
        // Outil (jamais dans la barre des tâches), non activable : le badge ne vole pas le focus.
        Win32.MakeNoActivateToolWindow(new WindowInteropHelper(this).Handle);
    }

    /// <summary>La page d'apparence appelle ceci après avoir sauvegardé.</summary>
    public void RefreshAppearance()
    {
        // A disabled badge that is on screen fades out at once, and ShowBadge keeps it hidden
        // afterward.
        ApplyAppearanceSettings();
        if (!_settings.Current.Badge.Enabled && IsVisible)
            HideBadge();
    }

    /// <summary>« Réinitialiser la position » ; le badge revient au bas-centre.</summary>
    public void ResetPosition()
    {
        // Null coordinates make ApplyPositionOnce fall back to the default spot.
        _settings.Current.Badge.Left = null;
        _settings.Current.Badge.Top = null;
        _settings.Save();
        // Clearing the flag lets placement run again; if the window is not loaded yet, the Loaded
        // handler does it.
        _positionApplied = false;
        if (IsLoaded) ApplyPositionOnce();
    }

    void ApplyAppearanceSettings()
    {
        var badge = _settings.Current.Badge;
        // Opacity outside 0.6–1.0 is clamped, so 0.3 becomes 0.6.
        Root.MaterialOpacity = Math.Clamp(badge.Opacity, 0.6, 1.0);
        BadgeText.FontSize = SettingsBounds.BadgeFontSize(badge.TextSize);
    }

    /// <summary>Mémorise la position du badge sur l'écran où il apparaît réellement ;
    /// retombe au bas-centre de l'écran principal si elle sort de tout écran (par ex. seul un
    /// portable restant, l'écran de bureau débranché).</summary>
    void ApplyPositionOnce()
    {
        if (_positionApplied) return;
        _positionApplied = true;
        // Before the first layout, ActualWidth and ActualHeight are zero, so MinWidth and the
        // 66-unit window height are used as the size.
        var w = ActualWidth > 0 ? ActualWidth : MinWidth;
        var h = ActualHeight > 0 ? ActualHeight : 66;
        var badge = _settings.Current.Badge;
        if (badge.Left is { } left && badge.Top is { } top)
        {
            // Left and Top are device-independent units while MonitorInfo.IsVisible is given
            // device pixels; scaling by the DPI converts them, so a Left of 500 at 150 % becomes
            // 750.
            var dpi = VisualTreeHelper.GetDpi(this);
            if (MonitorInfo.IsVisible(left * dpi.DpiScaleX, top * dpi.DpiScaleY,
                                      w * dpi.DpiScaleX, h * dpi.DpiScaleY))
            {
                Left = left;
                Top = top;
                return;
            }
            _log.Info("Position du badge hors de tout écran — repositionnement par défaut.");
        }
        // The default spot is centred in the primary work area and 120 units above its bottom; a
        // 1920×1040 work area and a 204×66 badge give Left 858 and Top 854.
        var wa = SystemParameters.WorkArea;
        Left = wa.Left + (wa.Width - w) / 2;
        Top = wa.Bottom - h - 120;
    }

    void OnDragStart(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is held, so other button states are ignored.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // La surface prend un point de lumière face au curseur et se soulève le temps du glissement.
        Root.Illuminate(e.GetPosition(Root));
        _lift.Grab(e.GetPosition(Plane));
        // DragMove returns only when the button is released, so the save and Release below run
        // after the drop.
        try { DragMove(); }
        catch (InvalidOperationException) { }   // relâché avant que ne parte le glissement
        // Sauvegarde débouncée — Left/Top sont en unités indépendantes du périphérique.
        _saveTimer.Stop();
        _saveTimer.Start();
        _lift.Release();
    }

    /// <summary>
    /// BeginInvoke runs HandleState on the window's dispatcher, in arrival order, whatever thread
    /// raises StateChanged.
    /// </summary>
    void OnStateChanged(object? sender, AppStateChangedEventArgs e) =>
        Dispatcher.BeginInvoke(() => HandleState(e.To, e.Reason));

    /// <summary>
    /// Standby takes priority over instruction mode when both are set.
    /// </summary>
    string ListeningLabel => _session.IsContinuous ? "Veille"
                           : _session.IsInstruction ? "Dites l'instruction…"
                           : "À l'écoute…";

    void HandleState(AppState state, string reason)
    {
        // Standby is continuous-mode Listening; live means Listening or Speaking outside standby.
        var standby = state == AppState.Listening && _session.IsContinuous;
        var live = state is AppState.Listening or AppState.Speaking && !standby;
        // The liquid effect is switched off for every non-live state, so the cases below only need
        // to turn it on.
        if (!live) Root.SetLiquid(false, 1.5);
        SetCaret(live);
        ApplyStandbyLook(standby);
        switch (state)
        {
            case AppState.Loading:
            case AppState.Idle:
                StopListeningPulse();
                // Juste après l'injection, l'or de la réussite s'éteint de lui-même.
                if (state != AppState.Idle || _lastState != AppState.Injecting) StopAura();
                _meterTimer.Stop();
                Meter.Visibility = Visibility.Collapsed;
                StopWaiting();
                EndLiveWidth();      // La pilule se tarit comme elle était venue
                // Idle after Injecting or Processing keeps the badge up for 900 ms through
                // _hideTimer; Loading, or Idle from any other state, hides it at once.
                if (state == AppState.Idle && _lastState is AppState.Injecting or AppState.Processing)
                {
                    _hideTimer.Stop();
                    _hideTimer.Start();
                    break;
                }
                HideBadge();
                break;
            case AppState.Listening:
                _hideTimer.Stop();
                SetDot("Glass.State.Listening");
                if (standby) { StopListeningPulse(); StopAura(); }   // la veille s'installe, sereine
                else
                {
                    Root.SetLiquid(true, 1.3);               // ce qu'on écoute fait vivre la matière
                    SetAura(_session.IsInstruction
                        ? GlassTheme.AuraActionListening : GlassTheme.AuraListening);
                    StartListeningPulse();
                }
                _meterTimer.Stop();
                Meter.Visibility = Visibility.Collapsed;
                StopWaiting();
                HeadRun.Text = "";
                AccumRun.Text = "";
                // The label sits in PartialRun so the first partial text replaces it.
                PartialRun.Text = ListeningLabel;
                // Standby uses auto width, while live listening starts width tracking with the
                // label as the first measure.
                if (standby) EndLiveWidth();
                else { BeginLiveWidth(); UpdateTextWidth(ListeningLabel); }
                ShowBadge();
                break;
            case AppState.Speaking:
                _hideTimer.Stop();
                StopListeningPulse();
                SetDot("Glass.State.Speaking");
                Root.SetLiquid(true, 1.8);
                SetAura(_session.IsInstruction
                    ? GlassTheme.AuraActionSpeaking : GlassTheme.AuraSpeaking);
                // Clears the listening label only if nothing else has replaced it, so text already
                // shown stays.
                if (PartialRun.Text == ListeningLabel) PartialRun.Text = "";
                Meter.Visibility = Visibility.Visible;
                _meterTimer.Start();
                ShowBadge();
                break;
            case AppState.Processing:
                StopListeningPulse();
                SetDot("Glass.State.Processing");
                SetAura(_session.IsInstruction ? GlassTheme.AuraAction : GlassTheme.AuraThinking);
                // The meter that feeds the aura level stops here, so the level is zeroed.
                Aura.Level = 0;
                _meterTimer.Stop();
                Meter.Visibility = Visibility.Collapsed;
                // Passes the text on screen so the width also fits the waiting dots.
                StartWaiting(HeadRun.Text + AccumRun.Text + PartialRun.Text);
                ShowBadge();
                break;
            case AppState.Injecting:
                // Injecting leaves the badge up; the Idle that follows starts the delayed hide.
                SetDot("Glass.State.Success");
                BurstAura(GlassTheme.AuraSuccess, 900);    // l'or se raconte une fois, puis s'éteint
                StopWaiting();
                break;
            case AppState.Error:
                StopListeningPulse();
                SetDot(ErrorToken);                   // État "Error"
                SetAura(GlassTheme.AuraError);
                _meterTimer.Stop();
                Meter.Visibility = Visibility.Collapsed;
                StopWaiting();
                EndLiveWidth();
                HeadRun.Text = "";
                AccumRun.Text = "";
                // An empty reason shows a generic word instead.
                PartialRun.Text = reason.Length > 0 ? reason : "Erreur";
                ShowBadge();
                break;
        }
        // Updated after the switch so the cases above still see the previous state.
        _lastState = state;
        // A pending activity takes over from the Idle hide, and RenderActivity also stops the hide
        // timer started above, so a message posted during dictation appears when the dictation
        // ends.
        if (state == AppState.Idle && _activityLabel != null) RenderActivity();   // l'activité survit à l'état Idle
    }

    // ----- La Veille continue se tient au bord, elle ne réclame pas la page --------------

    /// <summary>La pilule de veille continue, hors du chemin des mots : plus basse, plus douce,
    /// teintée d'ambre, un halo au bord.</summary>
    void ApplyStandbyLook(bool standby)
    {
        // MinWidth 0 lets the standby pill shrink to its label.
        MinWidth = standby ? 0 : 204;
        Root.Padding = standby ? new Thickness(14, 7, 14, 7) : new Thickness(18, 11, 18, 11);
        // The size comes from settings, as in ApplyAppearanceSettings, and standby shows it 1.5
        // smaller, so each state change keeps the chosen text size.
        BadgeText.FontSize = SettingsBounds.BadgeFontSize(_settings.Current.Badge.TextSize) - (standby ? 1.5 : 0);   // galon en retrait, mots en avant
        Root.Tint = standby ? Color.FromArgb(22, 0xF5, 0xA6, 0x24) : Colors.Transparent;
        // A running animation would override the local Glow value, so any glow animation is
        // removed before the assignment.
        Root.BeginAnimation(GlassSurface.GlowProperty, null);
        Root.Glow = standby ? 0.45 : 0;
        Root.GlowOrigin = standby ? new Point(22, 8) : new Point(double.NaN, double.NaN);
        StandbyClose.Visibility = standby ? Visibility.Visible : Visibility.Collapsed;
        // Reset to the dim opacity each time, because a mouse-enter may have left it at 1.
        StandbyClose.Opacity = 0.35;
    }

    /// <summary>Demande l'arrêt du mode (câblé par VoxApp, qui possède le cycle).</summary>
    public event Action? StandbyCloseRequested;

    void OnStandbyCloseClick(object sender, RoutedEventArgs e) => StandbyCloseRequested?.Invoke();

    void OnPillMouseEnter(object sender, MouseEventArgs e)
    {
        // The close button is visible only in standby, so only the standby pill brightens it.
        if (StandbyClose.Visibility == Visibility.Visible) StandbyClose.Opacity = 1;
    }

    void OnPillMouseLeave(object sender, MouseEventArgs e)
    {
        if (StandbyClose.Visibility == Visibility.Visible) StandbyClose.Opacity = 0.35;
    }

    /// <summary>Ctrl+Alt+molette sur le badge : un cran de puissance de l'IA (AiPowerController),
    /// jamais pendant une dictée.</summary>
    void OnRootWheel(object sender, MouseWheelEventArgs e)
    {
        // Without a controller, or with one that is unavailable, the event is left unhandled.
        if (_power is null || !_power.IsAvailable) return;
        // Both Ctrl and Alt must be down; another modifier such as Shift held with them still
        // passes.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt)) != (ModifierKeys.Control | ModifierKeys.Alt)) return;
        // Marked handled before the dictation check, so a refused wheel event is still consumed.
        e.Handled = true;
        if (IsDictationLive)
        {
            // Le bon moment est entre deux dictées.
            _log.Info("Réglage de puissance refusé — dictée en cours.");
            return;
        }
        // Timestamps are in milliseconds; a gap of more than 500 ms since the last wheel event
        // asks Accumulate to start afresh.
        var reset = e.Timestamp - _powerWheelTimestamp > 500;   // pause : repartir à zéro
        _powerWheelTimestamp = e.Timestamp;
        var (steps, residu) = WheelNotch.Accumulate(_powerWheelResidu, e.Delta, reset);
        // The leftover is kept for the next event, and zero steps change nothing.
        _powerWheelResidu = residu;
        if (steps == 0) return;
        if (_power.TryStep(steps, "badge", out var rung))
        {
            PowerHudWindow.Display(rung);
            // If the post-dictation hide is pending, it restarts so the badge stays 900 ms after
            // the last successful step.
            if (_hideTimer.IsEnabled)
            {
                _hideTimer.Stop();      // une pause pendant qu'on manipule la puissance
                _hideTimer.Start();
            }
        }
    }

    /// <summary>
    /// Injecting counts as dictation, so activity display and power changes wait until Idle.
    /// </summary>
    bool IsDictationLive => _state.State is AppState.Listening or AppState.Speaking
                                         or AppState.Processing or AppState.Injecting;

    /// <summary>Galon d'état hors dictée : affiché aussitôt hors dictée, sinon repris
    /// au retour à l'état Idle.</summary>
    public void ShowActivity(string label, string colorKey = "Glass.State.Processing")
    {
        // Label and colour are stored even during dictation; HandleState renders them when Idle
        // arrives.
        _activityLabel = label;
        _activityColorKey = colorKey;
        if (IsDictationLive) return;
        RenderActivity();
    }

    /// <summary>Nouveau libellé de l'activité en cours, au fil de l'avancement.
    /// N'agit pas si l'activité a déjà été effacée.</summary>
    public void UpdateActivity(string label)
    {
        // A null label means ClearActivity has already run.
        if (_activityLabel == null) return;
        _activityLabel = label;
        if (IsDictationLive) return;
        PartialRun.Text = label;
        // Width is re-measured only while the waiting dots run, which is the only time the
        // RenderActivity path leaves live width on.
        if (_dotsTimer.IsEnabled) UpdateTextWidth(label + DotsWidest);
    }

    /// <summary>Un message d'information qui se lit, puis s'efface.</summary>
    public void FlashActivity(string label, string colorKey = "Glass.State.Error", int milliseconds = 2200)
    {
        ShowActivity(label, colorKey);
        // Stops the dots and aura pulsing that RenderActivity started, so the message stays still
        // while it is read; during dictation those belong to the dictation and stay.
        if (!IsDictationLive) StopWaiting();
        // Restarting gives each message its full duration, even when it replaces another.
        _flashTimer.Stop();
        _flashTimer.Interval = TimeSpan.FromMilliseconds(milliseconds);
        _flashTimer.Start();
    }

    /// <summary>Fin de l'activité : effacement immédiat ; hors dictée, le badge se retire.</summary>
    public void ClearActivity()
    {
        // RefreshBrand runs after the label is cleared, so the brand gives way to the dot.
        _activityLabel = null;
        _flashTimer.Stop();
        StopWaiting();
        RefreshBrand();
        // During dictation only the stored label goes, and the dictation display is left as it is.
        if (IsDictationLive) return;
        HideBadge();
    }

    internal bool IsFlashTimerRunning => _flashTimer.IsEnabled;

    void RenderActivity()
    {
        if (_activityLabel == null) return;
        // Stops a pending post-dictation hide so the activity stays up until it is cleared.
        _hideTimer.Stop();
        StopListeningPulse();
        _meterTimer.Stop();
        Meter.Visibility = Visibility.Collapsed;
        // The text area returns to auto width; StartWaiting turns width tracking back on only when
        // it shows dots.
        EndLiveWidth();
        HeadRun.Text = "";
        AccumRun.Text = "";
        PartialRun.Text = _activityLabel;
        SetDot(_activityColorKey);
        SetAura(GlassTheme.AuraAction);
        Aura.Level = 0;
        StartWaiting(_activityLabel);
        ShowBadge();
    }

    void OnPartialText(string accumulated, string partial) =>
        Dispatcher.BeginInvoke(() =>
        {
            if (!_session.IsActive) return;      // événement déjà en vol au moment du STOP
            // A space separates the committed words from the partial, so "hello" and "wor" give
            // "hello wor".
            SetLiveText(accumulated.Length > 0 ? accumulated + " " : "", partial);
        });

    /// <summary>
    /// Shows the committed text only and clears any partial.
    /// </summary>
    void OnAccumulatedText(string accumulated) =>
        Dispatcher.BeginInvoke(() => SetLiveText(accumulated, ""));

    /// <summary>Texte en direct sur deux lignes maximum : s'il est trop long, on montre la
    /// queue, coupée à un début de mot.</summary>
    void SetLiveText(string accumulated, string partial)
    {
        // 38 characters is the budget, and over is how many leading characters must go; 12
        // committed plus 30 partial gives 4.
        var over = accumulated.Length + partial.Length - 38;   // ~38 lettres sur deux lignes
        if (over <= 0)
        {
            HeadRun.Text = "";
            AccumRun.Text = accumulated;
            PartialRun.Text = partial;
            UpdateTextWidth(accumulated + partial + DotsRun.Text);
            return;
        }
        string accPart, rest;
        // When the overflow swallows all the committed text, the cut moves into the partial text.
        if (over >= accumulated.Length)
        {
            accPart = "";
            // Min keeps the start index inside partial.
            rest = partial[Math.Min(partial.Length, over - accumulated.Length)..];
            var cut = rest.IndexOf(' ');
            // Drops the broken first word when a space falls within the first 12 characters; a
            // longer first word is kept, cut.
            if (cut >= 0 && cut < 12) rest = rest[(cut + 1)..];
        }
        else
        {
            // With "hello world " and 30 partial characters, over is 4 and accPart is "o world ";
            // trimming at the space at index 1 leaves "world ".
            accPart = accumulated[over..];
            var cut = accPart.IndexOf(' ');
            if (cut >= 0 && cut < 12) accPart = accPart[(cut + 1)..];
            rest = partial;
        }
        // The leading ellipsis marks that earlier words are hidden.
        HeadRun.Text = "… ";
        AccumRun.Text = accPart;
        PartialRun.Text = rest;
        UpdateTextWidth("… " + accPart + rest + DotsRun.Text);
    }

    void OnSessionEnded(SessionResult result) =>
        Dispatcher.BeginInvoke(() =>
        {
            // A cancelled or empty result leaves whatever the badge already shows.
            if (result.Cancelled || result.Text.Length == 0) return;
            SetLiveText(result.Text, "");
            // Dots are cleared after SetLiveText, so the width was measured with the old dots text
            // still included.
            DotsRun.Text = "";
            // Rebond doux du texte final.
            var rebond = new DoubleAnimation(
                0.55, 1, TimeSpan.FromMilliseconds(180)) { EasingFunction = SpringEase.Morph(0.18) };
            // Opacity animates from 0.55 to 1 over 180 ms with a spring ease.
            BadgeText.BeginAnimation(OpacityProperty, rebond);
        });

    void ShowBadge()
    {
        if (!_settings.Current.Badge.Enabled) return;   // Le badge peut être désactivé — jamais montré
        _hideTimer.Stop();
        // Surge covers both a hidden window and one still fading out, so the entrance replays when
        // a fade is cut short.
        var surge = !IsVisible || Opacity < 0.05;
        if (!IsVisible) Show();
        if (surge)
        {
            // Mesure, position et flou AVANT le fondu : le flou pose dès le premier cadre de la montée.
            UpdateLayout();                 // mesurer AVANT la montée
            Root.RefreshBackdrop();
        }
        // Without a From value the animation starts at the current opacity, so a fade-out in
        // progress turns back smoothly.
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(110)));  // 110 ms
        if (!surge) return;                 // déjà visible : on ne rejoue pas chaque transition d'état
        Root.Materialize(380);                         // La pillule monte en se faisant givrée
        Root.Ripple(2.0, 1400);                        // Le clin de la pillule en arrivant
        GlassScale.Animate(RootScale, 0.94, 1, 380);   // La mousse de la pillule en arrivant
    }

    void HideBadge()
    {
        _hideTimer.Stop();
        StopAura();
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));    // 220 ms
        fade.Completed += (_, _) =>
        {
            // Checking opacity first keeps the window visible if ShowBadge raised it again during
            // the fade.
            if (Opacity < 0.05) Visibility = Visibility.Hidden;
        };
        BeginAnimation(OpacityProperty, fade);
        // Fondu 220 ms avec une pointe de retrait : on referme le verre, on ne disparaît pas.
        GlassScale.Animate(RootScale, null, 0.97, 220);
    }

    /// <summary>La pillule s'adapte au texte qui grandit : mesurée par le rendu, arrondie
    /// par paliers de 20 px, bornée entre 96 et 268 px.</summary>
    void UpdateTextWidth(string text)
    {
        // Width follows the text only during live listening or waiting.
        if (!_liveWidth) return;
        var typeface = new Typeface(BadgeText.FontFamily, BadgeText.FontStyle,
                                    BadgeText.FontWeight, BadgeText.FontStretch);
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var formatted = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, typeface, BadgeText.FontSize, Brushes.Black, pixelsPerDip);
        // Rounded up to 20-pixel steps with 8 pixels of slack, then clamped: a width of 130 gives
        // 140, 10 gives 96, and 300 gives 268.
        var target = Math.Clamp(Math.Ceiling((formatted.Width + 8) / WidthStep) * WidthStep,
                                RestWidth, MaxTextWidth);
        // When the step is the same as last time, the method returns without restarting the
        // animation, so small text changes cause no jitter.
        if (Math.Abs(target - _widthTarget) < 0.5) return;
        _widthTarget = target;
        if (!GlassEnvironment.AllowMotion)
        {
            // Removing the animation lets the local Width take effect.
            TextArea.BeginAnimation(WidthProperty, null);
            TextArea.Width = target;
            return;
        }
        // Width is NaN while the area is auto-sized, so the animation then starts from the
        // rendered width.
        var from = double.IsNaN(TextArea.Width) ? TextArea.ActualWidth : TextArea.Width;
        TextArea.BeginAnimation(WidthProperty, new DoubleAnimation(from, target,
            TimeSpan.FromMilliseconds(240)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    void BeginLiveWidth()
    {
        _liveWidth = true;
        // -1 forces the next measure to apply.
        _widthTarget = -1;
    }

    void EndLiveWidth()
    {
        _liveWidth = false;
        _widthTarget = -1;
        TextArea.BeginAnimation(WidthProperty, null);
        // NaN returns the text area to auto width.
        TextArea.Width = double.NaN;
    }

    /// <summary>Le verre nappe sa matière d'une autre couleur selon l'état.</summary>
    void SetAura(GlassTheme.AuraPalette palette)
    {
        // The aura layer and the glass surface both take the palette, each over 520 ms.
        Aura.SetPalette(palette.Colors);
        Aura.Speed = palette.Speed;
        Aura.SetPulsing(palette.Waiting);
        Aura.Glow(palette.Energy, 520);
        Root.SetAura(palette.Primary, palette.Secondary, palette.Energy, palette.Speed, 520);
    }

    /// <summary>Transition rapide vers la couleur de l'état, puis repli vers le calme.</summary>
    void BurstAura(GlassTheme.AuraPalette palette, double milliseconds = 1400)
    {
        Aura.SetPalette(palette.Colors);
        Aura.Speed = palette.Speed;
        // Zeroing the level makes the burst start from rest rather than from the voice level.
        Aura.Level = 0;
        Aura.Burst(palette.Energy, milliseconds);
        Root.BurstAura(palette.Primary, palette.Secondary, palette.Energy, milliseconds, palette.Speed);
    }

    void StopAura()
    {
        // Fades both layers over 520 ms.
        Aura.Level = 0;
        Aura.Glow(0, 520);
        Root.FadeAura(520);
    }

    void StartWaiting(string baseText)
    {
        _dotsTimer.Stop();
        DotsRun.Text = "";
        // Dots run only when motion is allowed and the aura is off; otherwise DotsRun stays empty
        // and live width is left as it was.
        if (GlassEnvironment.AllowAura || !GlassEnvironment.AllowMotion) return;
        _dotsPhase = 0;
        // Starting at the widest frame means the first measure fits all three dots.
        DotsRun.Text = DotsWidest;
        BeginLiveWidth();
        UpdateTextWidth(baseText + DotsWidest);
        _dotsTimer.Start();
    }

    void StopWaiting()
    {
        _dotsTimer.Stop();
        DotsRun.Text = "";
        // Also stops the aura pulsing that SetAura may have started.
        Aura.SetPulsing(false);
    }

    void StartListeningPulse()
    {
        // 500 ms each way with AutoReverse makes a one-second cycle between full and 35 % opacity.
        var pulse = new DoubleAnimation(1, 0.35, TimeSpan.FromMilliseconds(500))  // 1 s/cycle
        {
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever,
        };
        Dot.BeginAnimation(OpacityProperty, pulse);
        SetEqualizer(active: true);
    }

    void StopListeningPulse()
    {
        Dot.BeginAnimation(OpacityProperty, null);
        // After the animation is removed, the dot is set back to full opacity.
        Dot.Opacity = 1;
        SetEqualizer(active: false);
    }

    /// <summary>Barres décalées (0/160/340/500 ms) qui montent et descendent — en mouvement réduit,
    /// barres immobiles à 70 % pendant l'écoute et effacées sinon.</summary>
    void SetEqualizer(bool active)
    {
        var bars = new[] { Bar0, Bar1, Bar2, Bar3 };
        var delays = new double[] { 0, 160, 340, 500 };
        // When inactive, or active with reduced motion, the animations are removed; the bars stay
        // still at 70 % while active and are collapsed otherwise.
        if (!active || !GlassEnvironment.AllowMotion)
        {
            foreach (var bar in bars)
                bar.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Equalizer.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            if (active)
                foreach (var bar in bars) bar.ScaleY = 0.70;
            return;
        }
        Equalizer.Visibility = Visibility.Visible;
        for (var i = 0; i < bars.Length; i++)
        {
            // 525 ms up and back gives a 1.05 s cycle, and BeginTime staggers the bars at 0, 160,
            // 340 and 500 ms.
            var anim = new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(525))  // 1 s/cycle, décalé
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromMilliseconds(delays[i]),
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            };
            bars[i].BeginAnimation(ScaleTransform.ScaleYProperty, anim);
        }
    }

    void SetCaret(bool visible)
    {
        if (!visible)
        {
            Caret.BeginAnimation(OpacityProperty, null);
            Caret.Visibility = Visibility.Collapsed;
            return;
        }
        Caret.Visibility = Visibility.Visible;
        // Reduced motion shows a steady caret.
        if (!GlassEnvironment.AllowMotion) { Caret.Opacity = 1; return; }
        // Clignote à 1,06 s : allumé, éteint un cycle, allumé ; le dernier pas ouvre le cycle
        // suivant, reboucle sans à-coup.
        var blink = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        // The animation lasts as long as its last keyframe time, 1060 ms, so each repeat begins
        // right after the caret turns back on.
        blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(530))));
        blink.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(1060))));
        Caret.BeginAnimation(OpacityProperty, blink);
    }

    /// <summary>La marque du fournisseur : une instruction en cours de dictée, ou une activité hors
    /// dictée qui n'est pas une erreur.</summary>
    bool MarqueDue => IsDictationLive ? _session.IsInstruction
                                      : _activityLabel != null && _activityColorKey != ErrorToken;

    void RefreshBrand()
    {
        // Quand la marque est due, elle prend la place du point ; ailleurs, le point.
        var brand = MarqueDue ? ProviderBrand.Of(_settings.Current) : null;
        // When ProviderBrand.Of returns null, the dot is shown instead of the brand.
        BrandMark.Brand = brand;
        BrandMark.Visibility = brand is null ? Visibility.Collapsed : Visibility.Visible;
        Dot.Visibility = brand is null ? Visibility.Visible : Visibility.Collapsed;
    }

    void SetDot(string colorKey)
    {
        // Each colour change rechecks whether the brand should replace the dot.
        RefreshBrand();
        var target = GlassTheme.ColorOf(colorKey);
        if (!GlassEnvironment.AllowMotion)
        {
            DotBrush.Color = target;
            return;
        }
        // Without a From value the colour animation starts from the current colour, so successive
        // states blend.
        DotBrush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(target,
            TimeSpan.FromMilliseconds(240)) { EasingFunction = SpringEase.Morph(0.24) });
    }

    protected override void OnClosed(EventArgs e)
    {
        // Timers are stopped and handlers removed so that later state or session events no longer
        // reach a closed window.
        _meterTimer.Stop();
        _dotsTimer.Stop();
        _saveTimer.Stop();
        _hideTimer.Stop();
        _flashTimer.Stop();
        _state.StateChanged -= OnStateChanged;
        _session.PartialTextChanged -= OnPartialText;
        _session.AccumulatedTextChanged -= OnAccumulatedText;
        _session.SessionEnded -= OnSessionEnded;
        base.OnClosed(e);
    }

    /// <summary>
    /// Accessed only through IsAttachmentAttached, which takes the lock.
    /// </summary>
    bool _attachmentAttached;
    readonly object _attachmentGate = new();

    /// <summary>L'image jointe accompagne-t-elle la prochaine requête ? Lue hors du fil de
    /// l'interface, d'où le verrou.</summary>
    internal bool IsAttachmentAttached
    {
        get { lock (_attachmentGate) return _attachmentAttached; }
        private set { lock (_attachmentGate) _attachmentAttached = value; }
    }
    /// <summary>
    /// True while a thumbnail is shown; it decides whether the attach and remove buttons can
    /// appear.
    /// </summary>
    bool _attachmentShowsPixels;

    /// <summary>Montre l'aperçu de l'image : la miniature sauf en simple avertissement,
    /// pleine si elle est jointe, atténuée sinon, et l'avertissement éventuel.</summary>
    internal void ShowAttachment(BitmapSource? thumbnail, AttachmentPreviewMode mode, string? warning)
    {
        // Warning-only mode shows no pixels, so the frame is collapsed and no buttons appear.
        var hasPixels = mode != AttachmentPreviewMode.Avertissement;
        // Set before ApplyAttachment, which reads it to choose the buttons.
        _attachmentShowsPixels = hasPixels;
        ThumbFrame.Visibility = hasPixels ? Visibility.Visible : Visibility.Collapsed;
        Thumb.Source = hasPixels ? thumbnail : null;
        ApplyAttachment(mode == AttachmentPreviewMode.Jointe);      // le cadre, la poignée, le retrait
        AttachmentWarning.Text = warning ?? string.Empty;
        AttachmentWarning.Visibility = string.IsNullOrEmpty(warning) ? Visibility.Collapsed : Visibility.Visible;
        // The slot is made visible last, after its parts are set.
        AttachmentSlot.Visibility = Visibility.Visible;
    }

    /// <summary>Retire l'aperçu : plus d'image, plus d'avertissement, rien de joint.</summary>
    internal void ClearAttachment()
    {
        AttachmentSlot.Visibility = Visibility.Collapsed;
        Thumb.Source = null;
        AttachmentWarning.Text = string.Empty;
        AttachmentWarning.Visibility = Visibility.Collapsed;
        _attachmentShowsPixels = false;
        // Clearing also detaches the image, so the next request goes without it.
        IsAttachmentAttached = false;
    }

    /// <summary>Cadre plein tant que l'image est jointe, atténué sinon ; les boutons joindre/retirer
    /// ne paraissent que lorsqu'une miniature est montrée.</summary>
    void ApplyAttachment(bool attached)
    {
        IsAttachmentAttached = attached;
        // A thumbnail that is not attached is shown at 45 % opacity.
        ThumbFrame.Opacity = attached ? 1.0 : 0.45;
        // Attach appears only for a shown but detached thumbnail and remove only for an attached
        // one; both stay hidden in warning-only mode.
        AttachButton.Visibility = _attachmentShowsPixels && !attached ? Visibility.Visible : Visibility.Collapsed;
        RemoveButton.Visibility = _attachmentShowsPixels && attached ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Joint l'image ; le clic est marqué traité pour ne pas atteindre la pilule.</summary>
    void OnAttachClick(object sender, RoutedEventArgs e)
    {
        ApplyAttachment(attached: true);
        e.Handled = true;
    }

    /// <summary>Le croisillon : l'image n'accompagne pas ce tour-ci.</summary>
    void OnRemoveClick(object sender, RoutedEventArgs e)
    {
        // Removal clears the whole preview rather than just detaching, so the thumbnail cannot be
        // attached again from the badge.
        ClearAttachment();
        e.Handled = true;
    }
}
