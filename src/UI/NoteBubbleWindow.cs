/*
 * Shows one dictated note in a floating, non-activating window. A single value, _text, is what
 * insertion, copying, pinning and the AI calls read, and the display is set from it. Three kinds
 * of work can change that value: AI rewrite, agent actions and manual editing. They keep out of
 * each other through IsBusy, _pendingProposal and _editing, which the guard at the top of each
 * handler checks. The async handlers share one cancellation source in _aiCts, so Dismiss can stop
 * a pending dictation or request, and each continuation checks _closing again before touching the
 * UI. The stage label, the aura and the actions row are refreshed as side effects of SetStatus,
 * SetStage and ShowStatus, and height changes are reported to the owning container through
 * LayoutChanged.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using VoxLocal.Core;
using VoxLocal.Native;
using VoxLocal.Resources;
using VoxLocal.Services;
using VoxLocal.UI.Glass;

namespace VoxLocal.UI;

/// <summary>
/// Fenêtre «bulle de note» qui affiche le texte d'une dictée instantanée (mode <i>note</i>).
/// Volontairement sans la capsule ni les écrans animés : c'est une petite
/// fenêtre flottante <i>non activable</i>.
/// </summary>
public partial class NoteBubbleWindow : Window
{
    // ── Action agentique ───────────────────────────────────
    // Une action agentique vit dans cette bulle, comme la retouche : proposition → confirmation
    // → exécution. Le texte source, lui, n'est jamais remplacé avant l'exécution confirmée.
    /// <summary>Proposition agentique en attente de confirmation, s'il y en a une.</summary>
    private ActionProposal? _pendingProposal;

    /// <summary>Session de l'agent de cette proposition.</summary>
    private string? _actionSessionId;

    /// <summary>Texte affiché avant la proposition — restauré si on refuse.</summary>
    private string? _textBeforeProposal;

    // ── Mode édition manuelle ─────────────────────────────
    // Un double-clic sur le texte transforme la bulle en zone éditable ; Ctrl+Entrée ou la perte
    // du focus valide, Échap annule (l'état d'avant est rendu tel quel). La bulle n'est PAS
    // activable hors édition, mais devient légitimement propriétaire du clavier pendant ce temps.

    /// <summary>true entre l'ouverture et la fermeture de l'édition.</summary>
    private bool _editing;

    /// <summary>Fenêtre au premier plan à l'ouverture — rendue à la fin (best-effort).</summary>
    private nint _editReturnTarget;

    /// <summary>Texte affiché avant l'édition — restauré intégralement si on annule.</summary>
    private string? _textBeforeEdit;

    /// <summary>Révision de l'animation du repli des actions. Un résultat tardif ne doit jamais
    /// rouvrir, masquer ou déplacer un état plus récent.</summary>
    private int _actionsGeneration;

    /// <summary>Timer de masquage différé des actions.</summary>
    private DispatcherTimer? _actionsTimer;

    /// <summary>true pendant un déplacement utilisateur.</summary>
    private bool _movingWindow;

    /// <summary>Limite d'affichage : au-delà, texte tronqué visuellement (le ToolTip a le complément).</summary>
    private const int DisplayMaxChars = 1500;

    // Marge réservée au halo autour du contenu visible.
    internal const double ShadowInset = 28;

    // État.
    private readonly Logger _log;
    /// <summary>
    /// The nullable services below turn features off when absent: RefreshAiButton hides the AI and
    /// Act buttons without a broker or their service, the pin button disappears without favourites,
    /// and the wheel handler returns at once without a power controller.
    /// </summary>
    private readonly SettingsService _settings;
    private readonly TextInjector _injector;
    private readonly DictationBroker? _broker;
    private readonly AiRewriteService? _ai;
    private readonly ActionService? _actions;
    private readonly AiPowerController? _power;
    private readonly FavoritesService? _favorites;
    /// <summary>
    /// Hides the toast 2200 ms after the latest ShowStatus; ShowStatus stops and restarts it, so a
    /// second message gets a full lifetime of its own.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _statusTimer;

    /// <summary>Ticks molette accumulés pas encore appliqués — progressif jusqu'au cran.</summary>
    private int _wheelResidu;

    /// <summary>Horodatage (<see cref="System.Windows.Input.InputEventArgs.Timestamp"/>) du dernier
    /// cran de molette — repart un geste à zéro après 500 ms.</summary>
    private int _wheelTimestamp;

    /// <summary>
    /// true une fois le refus «busy» journalisé pour le geste en cours — un seul refus par geste
    /// (trace bornée). Réinitialisé quand la bulle redevient libre.
    /// </summary>
    private bool _powerRefusalLogged;

    /// <summary>Texte courant de la bulle (affichage + insertion + copie) — point unique de vérité.</summary>
    private string _text;
    /// <summary>
    /// The text given to the constructor; Undo returns to it, which also drops any manual edits
    /// made after a rewrite.
    /// </summary>
    private readonly string _originalText;
    /// <summary>
    /// Set at the start of Dismiss and again in OnClosed; await continuations, timer ticks and
    /// animation callbacks check it so they do not redraw a bubble that is fading out or already
    /// closed.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Set by ApplyRewrite and cleared by Undo; it switches RestingLabel and RestingColorKey to the
    /// rewritten banner and gates OnUndoClick.
    /// </summary>
    private bool _rewritten;
    /// <summary>
    /// Tracks whether the actions row is shown or on its way to being shown; ApplyActionsRevealed
    /// compares against it to skip redundant transitions. The constructor resets it to false right
    /// after the row is built.
    /// </summary>
    private bool _actionsRevealed = true;
    /// <summary>
    /// Drives the lifted drag visuals and the backdrop reseat; its IsAlive delegate turns false
    /// once the bubble starts closing.
    /// </summary>
    private readonly DragLift _lift;
    /// <summary>Bandeau IA fourni à la création (null s'il n'y en a pas).</summary>
    private readonly string? _aiOrigin;
    /// <summary>
    /// Cached natural height of the actions row and the button-visibility key it was measured for;
    /// -1 means not measured yet (see NaturalActionsHeight).
    /// </summary>
    private double _naturalActions = -1;
    private int _naturalActionsKey = -1;

    /// <summary>Jeton d'annulation de l'opération IA en cours (dictée d'instruction, requête ou
    /// action) : fermer la bulle l'annule.</summary>
    private CancellationTokenSource? _aiCts;

    /// <summary>Horloge de l'étape de travail en cours.</summary>
    private DispatcherTimer? _stageClock;

    /// <summary>Début de l'étape de travail en cours.</summary>
    private DateTime _stageStarted;

    /// <summary>Énergie de l'aura d'une note au repos.</summary>
    private const double RestingAura = 0.44;

    /// <summary>true si la bulle est la plus récente — seule elle reste pleinement vivante. Posé par le conteneur.</summary>
    public bool IsNewest { get; set; } = true;

    // ── Éclairage ─────────────────────────────────────────────

    /// <summary>Vrai dès qu'un DragMove a eu lieu : la bulle a quitté son point d'ancrage.</summary>
    public bool IsDetached { get; private set; }

    /// <summary>Le libellé logique du bandeau au repos.</summary>
    private string RestingLabel => _rewritten ? Loc.T("Note_Bandeau_Retouche") : _aiOrigin ?? Loc.T("Note_Bandeau_Pret");

    /// <summary>Clé de la couleur d'accent du bandeau au repos (mêmes couleurs que la capsule).</summary>
    private string RestingColorKey =>
        !_rewritten && _aiOrigin == null ? "Glass.State.Success" : "Glass.State.Processing";

    /// <summary>
    /// Changement de hauteur : le conteneur flottant remet sa disposition à jour.
    /// </summary>
    public event Action<NoteBubbleWindow>? LayoutChanged;

    /// <summary>État d'activité de la note : le conteneur republie l'étiquette
    /// (<c>null</c> = repos).</summary>
    public event Action<string?>? ActivityChanged;

    /// <summary>
    /// Switches to a stage that has no running counter. Any elapsed-time clock left from a working
    /// stage is stopped first, so its next tick cannot overwrite the new label. The container
    /// receives badgeLabel, where null means resting.
    /// </summary>
    private void SetStage(string label, string colorKey, string? badgeLabel)
    {
        StopStageClock();
        SetStatus(label, colorKey);
        ActivityChanged?.Invoke(badgeLabel);
    }

    /// <summary>
    /// Like SetStage, but also starts a one-second clock that appends the elapsed seconds to the
    /// label and to the badge. SetStage runs first, so the previous clock is always stopped before
    /// this one is created.
    /// </summary>
    private void SetWorkingStage(string label, string colorKey, string? badgeLabel)
    {
        SetStage(label, colorKey, badgeLabel);
        _stageLabel = label;
        _stageBadge = badgeLabel;
        _stageStarted = DateTime.UtcNow;
        _stageClock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _stageClock.Tick += (_, _) =>
        {
            // Once the bubble is closing, the tick stops its own clock instead of writing to the
            // window.
            if (_closing)
            {
                StopStageClock();
                return;
            }

            // Aucun compteur avant 3 s ; ensuite l'utilisateur voit que le modèle travaille.
            int elapsed = (int)(DateTime.UtcNow - _stageStarted).TotalSeconds;
            // With label L and badge B, the ticks at 1 and 2 seconds leave the plain L set by
            // SetStage; at 5 seconds the status reads "L 5 s" and the container gets "B 5 s".
            if (elapsed < 3)
            {
                return;
            }

            StatusText.Text = $"{_stageLabel} {elapsed} s";
            ActivityChanged?.Invoke($"{_stageBadge} {elapsed} s");
        };
        _stageClock.Start();
    }

    /// <summary>
    /// Label and badge of the current working stage, kept so that each clock tick can rebuild both
    /// texts with the new elapsed count.
    /// </summary>
    private string _stageLabel = "", _stageBadge = "";

    /// <summary>
    /// Safe to call when no clock runs; clearing the field lets SetWorkingStage create a fresh
    /// timer next time.
    /// </summary>
    private void StopStageClock()
    {
        _stageClock?.Stop();
        _stageClock = null;
    }

    /// <summary>
    /// text becomes both the current and the original text. A non-blank aiBanner replaces the
    /// default resting banner and selects the processing colour. brand chooses between the provider
    /// badge and the plain status dot.
    /// </summary>
    public NoteBubbleWindow(Logger log, SettingsService settings, TextInjector injector,
        DictationBroker? broker, AiRewriteService? ai, ActionService? actions, string text,
        double audioSeconds = 0, string? aiBanner = null, AiPowerController? power = null,
        FavoritesService? favorites = null, ProviderBrand? brand = null)
    {
        InitializeComponent();

        _log = log;
        _settings = settings;
        _injector = injector;
        _broker = broker;
        _ai = ai;
        _actions = actions;
        _power = power;
        _favorites = favorites;
        _text = text;
        _originalText = text;
        _aiOrigin = string.IsNullOrWhiteSpace(aiBanner) ? null : aiBanner;
        // IsAlive is a delegate, so the lift reads _closing as it changes later rather than its
        // value at construction.
        _lift = new DragLift(this, Plane, PlaneScale, Root, Aura) { IsAlive = () => !_closing };

        SetText(text);
        RefreshAiButton();
        // The actions row starts folded and is revealed only through RefreshActions, on hover or
        // when some state forces it. The flag and the collapsed visibility are set together so
        // ApplyActionsRevealed starts from a consistent state.
        _actionsRevealed = false;
        ActionsRow.Visibility = Visibility.Collapsed;
        // Every size change, including those from the actions row animating, is forwarded so the
        // container can re-place its notes.
        SizeChanged += (_, _) => LayoutChanged?.Invoke(this);
        if (_aiOrigin != null)
        {
            SetStatus(_aiOrigin, RestingColorKey);
        }
        ShowBrand(brand);

        // For example, 12.34 s of audio shows "12.3 s"; zero or a negative length leaves the field
        // empty.
        DurationText.Text = audioSeconds > 0 ? $"{audioSeconds:0.0} s" : "";

        // Toast timer, created last; nothing earlier in the constructor shows a toast.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2200) };
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            HideToast();
        };
    }

    /// <summary>
    /// The native handle exists only from this point, so the tool-window and non-activating styles
    /// are applied here; SetWindowActivatable later flips the non-activating bit on the same
    /// handle.
    /// </summary>
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);

        // Outillage, pas documentaire : pas de bouton de la barre des tâches.
        Win32.MakeNoActivateToolWindow(new WindowInteropHelper(this).Handle);
    }

    /// <summary>Fondu d'apparition + matérialisation de la surface.</summary>
    public void FadeIn()
    {
        // The markup starts the window at opacity 0. This fades it in over 130 ms while the
        // surface materialises and ripples, and the scale grows from 0.92 to 1 over 420 ms. The
        // backdrop is refreshed before those animations start.
        Root.RefreshBackdrop();
        BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(130)));
        Root.Materialize(420);
        Root.Ripple(2.6, 1700);
        SetAura(GlassTheme.AuraNote.Energy, 260);
        Aura.Level = 0;
        GlassScale.Animate(RootScale, 0.92, 1, 420);
    }

    /// <summary>
    /// L'âme de la note : vivante pour la note la plus récente, assoupie sinon.
    /// </summary>
    public void SetLiving(bool living)
    {
        // A closing bubble keeps its dissolving aura; Dismiss has already sent it toward zero.
        if (_closing)
        {
            return;
        }

        // 0.44 for the newest note and 0.16 for the others; 0.16 is below MotionRestThreshold, so
        // an older note also goes still after the rest delay.
        SetAura(living ? RestingAura : 0.16, 520);
    }

    /// <summary>
    /// Âme au repos, avec la palette de note. Mouvement et lumière naissent ensemble.
    /// </summary>
    private void SetAura(double energy, double milliseconds)
    {
        // Motion is settled before the light: low energy on an older note arms the rest timer, and
        // any other value wakes motion at once.
        UpdateRestMotion(energy);
        var p = GlassTheme.AuraNote;
        Aura.SetPalette(p.Colors);
        Aura.Speed = p.Speed;
        Aura.SetPulsing(false);
        Aura.Glow(energy, milliseconds);
        Root.SetAura(p.Primary, p.Secondary, energy, p.Speed, milliseconds);
    }

    private DispatcherTimer? _restTimer;

    /// <summary>
    /// Seuil sous lequel l'âme n'a plus de raison d'animer les pixels : une note ancienne posée au
    /// fond devient un matériau immobile, remis en mouvement si elle remonte ou s'éclaire
    /// (aucune animation invisible hors interaction).
    /// </summary>
    private const double MotionRestThreshold = 0.3;

    /// <summary>Suspend ou relance le mouvement selon l'énergie demandée.</summary>
    private void UpdateRestMotion(double energy)
    {
        // For example, an older note at 0.16 arms the rest timer, while the same note hovered at
        // 0.78, or the newest note at any energy, wakes motion immediately.
        if (!IsNewest && energy < MotionRestThreshold)
        {
            ArmMotionRest();
            return;
        }

        WakeMotion();
    }

    /// <summary>
    /// Cancels any pending rest so that a note woken by hover is not frozen by a timer armed
    /// earlier.
    /// </summary>
    private void WakeMotion()
    {
        _restTimer?.Stop();
        Root.SetMotionSuspended(false);
        Aura.SetMotionSuspended(false);
    }

    /// <summary>Mise au repos différée : un hover bref ne fige pas la fenêtre.</summary>
    private void ArmMotionRest()
    {
        if (_closing || IsNewest)
        {
            return;
        }

        // Created once and reused. Stopping before starting restarts the 600 ms delay, so a quick
        // leave-enter-leave freezes the note only 600 ms after the last request.
        if (_restTimer == null)
        {
            _restTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _restTimer.Tick += (_, _) =>
            {
                _restTimer.Stop();
                // Checked again at the tick: during the delay the note may have become the newest
                // or started closing.
                if (_closing || IsNewest)
                {
                    return;
                }

                Root.SetMotionSuspended(true);
                Aura.SetMotionSuspended(true);
            };
        }

        _restTimer.Stop();
        _restTimer.Start();
    }

    /// <summary>
    /// Hover raises the aura to 0.78 and lets RefreshActions reveal the row; leaving returns to the
    /// resting energy and schedules the row to fold.
    /// </summary>
    private void OnSurfaceEnter(object sender, MouseEventArgs e)
    {
        SetAura(0.78, 320);
        RefreshActions();
    }

    private void OnSurfaceLeave(object sender, MouseEventArgs e)
    {
        SetAura(IsNewest ? RestingAura : 0.16, 620);
        RefreshActions();
    }

    // ── Contenu ────────────────────────────────────────────────────────────────

    private void SetText(string text)
    {
        // The full text stays in _text for insertion, copy, pin and AI calls; only the display is
        // capped. With 2000 characters the block shows the first 1500 followed by an ellipsis, and
        // the tooltip carries all 2000. At 1500 or fewer there is no tooltip.
        _text = text;
        NoteText.Text = text.Length > DisplayMaxChars
            ? text[..DisplayMaxChars] + "…"
            : text;
        NoteText.ToolTip = text.Length > DisplayMaxChars ? text : null;
    }

    /// <summary>Les boutons IA, Agir et Épingler n'apparaissent que si leur service existe.</summary>
    private void RefreshAiButton()
    {
        // AI and Act both start by dictating an instruction, so they need the broker as well as an
        // available service. These visibilities feed ActionsKey and, through it, the cached row
        // height.
        AiButton.Visibility = _ai?.IsAvailable == true && _broker != null
            ? Visibility.Visible : Visibility.Collapsed;
        ActButton.Visibility = _actions?.IsAvailable == true && _broker != null
            ? Visibility.Visible : Visibility.Collapsed;
        PinButton.Visibility = _favorites != null ? Visibility.Visible : Visibility.Collapsed;
    }

    // ── Molette de réglage de puissance ──

    /// <summary>
    /// Molette Ctrl+Alt sur la bulle : descend/monte d'un cran le curseur unique. Sans attente,
    /// sans bascule de scène — la bulle reste utilisable. Bulle occupée = un seul refus
    /// journalisé tant que le geste dure.
    /// </summary>
    private void OnSurfaceWheel(object sender, MouseWheelEventArgs e)
    {
        // Without a controller, or without the modifiers below, the handler returns before marking
        // the event handled.
        if (_power == null || !_power.IsAvailable)
        {
            return;
        }

        // Both Ctrl and Alt must be held; other modifiers such as Shift are not checked.
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt))
            != (ModifierKeys.Control | ModifierKeys.Alt))
        {
            return;
        }

        // Le geste appartient à la bulle — la fenêtre dessous n'en reçoit pas l'écho.
        e.Handled = true;

        // While the bubble is busy, editing or waiting for confirmation, the step is refused. The
        // event stays handled and a toast explains why. The log line is written once, until
        // SetBusy(false) clears _powerRefusalLogged.
        if (IsBusy || _closing || _editing || _pendingProposal != null)
        {
            if (_closing)
            {
                return;
            }

            if (!_powerRefusalLogged)
            {
                _powerRefusalLogged = true;
                _log.Info("Réglage de puissance refusé — la bulle est occupée.");
            }

            ShowStatus(Loc.T("Note_Statut_OperationEnCours"));
            return;
        }

        // A gap of more than 500 ms since the previous wheel event marks a fresh gesture for
        // WheelNotch.Accumulate. The remainder it returns is kept in _wheelResidu for the next
        // event.
        bool freshGesture = e.Timestamp - _wheelTimestamp > 500;
        _wheelTimestamp = e.Timestamp;
        (int notches, int residu) = WheelNotch.Accumulate(_wheelResidu, e.Delta, freshGesture);
        _wheelResidu = residu;
        // A partial rotation that has not yet reached a full notch changes nothing.
        if (notches == 0)
        {
            return;
        }

        // When TryStep refuses the step, no HUD is shown.
        if (!_power.TryStep(notches, "bulle", out var rung))
        {
            return;
        }

        PowerHudWindow.Display(rung);
    }

    /// <summary>
    /// Same as the energy-only overload, but with a chosen palette whose Waiting flag decides
    /// whether the aura pulses; the other overload always uses the note palette without pulsing.
    /// </summary>
    private void SetAura(GlassTheme.AuraPalette p, double energy, double milliseconds)
    {
        UpdateRestMotion(energy);
        Aura.SetPalette(p.Colors);
        Aura.Speed = p.Speed;
        Aura.SetPulsing(p.Waiting);
        Aura.Glow(energy, milliseconds);
        Root.SetAura(p.Primary, p.Secondary, energy, p.Speed, milliseconds);
    }

    /// <summary>Côté média vivant — avec ou sans logo.</summary>
    private void ShowBrand(ProviderBrand? brand)
    {
        // The badge and the status dot share the first grid column, so exactly one of them is
        // visible: the badge when a brand is given, the dot otherwise.
        BrandMark.Brand = brand;
        BrandMark.Visibility = brand == null ? Visibility.Collapsed : Visibility.Visible;
        StatusDot.Visibility = brand == null ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetStatus(string label, string colorKey)
    {
        StatusText.Text = label;
        // A key that does not resolve to a brush leaves the dot's previous colour. The
        // RefreshActions call keeps the row visible whenever the new state forces it.
        if (TryFindResource(colorKey) is System.Windows.Media.Brush b)
        {
            StatusDot.Fill = b;
        }

        RefreshActions();
    }

    /// <summary>
    /// IsBusy is written before RefreshActions so that ActionsForced sees the new value. Pin and
    /// Close stay enabled. Turning off NoteText hit testing blocks the double-click that opens
    /// editing.
    /// </summary>
    private void SetBusy(bool busy)
    {
        IsBusy = busy;
        RefreshActions();
        if (!busy)
        {
            // The end of busy work also closes a refused wheel gesture, so the next refusal is
            // logged again.
            _powerRefusalLogged = false;
        }

        // A pending proposal keeps both disabled, as ShowProposal left them, until EndProposal.
        AiButton.IsEnabled = !busy && _pendingProposal == null;
        ActButton.IsEnabled = !busy && _pendingProposal == null;
        ConfirmButton.IsEnabled = !busy;
        CancelActionButton.IsEnabled = !busy;
        UndoButton.IsEnabled = !busy;
        InsertButton.IsEnabled = !busy;
        CopyButton.IsEnabled = !busy;
        NoteText.IsHitTestVisible = !busy;
    }

    // ── Retouche IA ────────────────────────────────────────

    private async void OnAiClick(object sender, RoutedEventArgs e)
    {
        // The rewrite runs in two awaited steps, dictating the instruction and then sending the
        // request, both under one cancellation source stored in _aiCts so that Dismiss can cancel
        // either one.
        if (IsBusy || _closing || _broker == null || _ai == null)
        {
            return;
        }

        // Annulable : fermer la bulle coupe aussi l'attente.
        var cts = new CancellationTokenSource();
        // If another handler later replaces _aiCts, the finally block below clears the field only
        // while it still holds this source.
        _aiCts = cts;
        SetBusy(true);
        try
        {
            SetStatus(Loc.T("Note_Etape_DitesModification"), "Glass.State.Listening");
            SetAura(GlassTheme.AuraActionListening, 0.85, 260);
            var dictation = await _broker.DictateAsync("instruction de retouche IA",
                TimeSpan.FromSeconds(90), cts.Token, initialSilenceMs: 12000);
            // The bubble may have been dismissed during the await. Returning here skips UI
            // updates, and the finally block skips SetBusy because _closing is set.
            if (_closing || cts.IsCancellationRequested)
            {
                return;
            }

            // Only Ok continues. Cancelled returns to rest silently. Busy, timed out and every
            // other outcome return to rest with a toast, using the broker's own error text when it
            // provides one.
            switch (dictation.Kind)
            {
                case DictationOutcomeKind.Ok:
                    break;
                case DictationOutcomeKind.Cancelled:
                    RestoreAfterAi(null);
                    return;
                case DictationOutcomeKind.Busy:
                    RestoreAfterAi(Loc.T("Note_Statut_AutreDictee"));
                    return;
                case DictationOutcomeKind.TimedOut:
                    RestoreAfterAi(Loc.T("Note_Statut_AucuneInstruction"));
                    return;
                default:
                    RestoreAfterAi(dictation.Error ?? Loc.T("Note_Statut_DicteeImpossible"));
                    return;
            }

            // A null or whitespace-only transcript is treated like a timeout.
            string instruction = dictation.Text ?? "";
            if (string.IsNullOrWhiteSpace(instruction))
            {
                RestoreAfterAi(Loc.T("Note_Statut_AucuneInstruction"));
                return;
            }

            SetStatus(Loc.T("Note_Etape_RetoucheEnCours"), "Glass.State.Processing");
            SetAura(GlassTheme.AuraAction, 0.9, 220);
            // The rewrite starts from _text, so it applies to the current text, including manual
            // edits or an earlier rewrite.
            var result = await _ai.RewriteAsync(_text, instruction, cts.Token);
            if (_closing || cts.IsCancellationRequested)
            {
                return;
            }

            // On failure the note text is left untouched; only the stage returns to rest, with the
            // service's message or a generic one.
            if (!result.IsOk)
            {
                RestoreAfterAi(result.Message ?? Loc.T("Note_Statut_RetoucheImpossible"));
                return;
            }

            ApplyRewrite(result.Text!);
        }
        catch (Exception ex)
        {
            // Unexpected exceptions are logged and, unless the bubble is closing, shown as a
            // generic failure; an exception caused by the cancellation in Dismiss finds _closing
            // set and shows nothing.
            _log.Error("Retouche IA : échec inattendu", ex);
            if (!_closing)
            {
                RestoreAfterAi(Loc.T("Note_Statut_RetoucheImpossible"));
            }
        }
        finally
        {
            // Clears the shared field only while it still points at this source, then disposes the
            // source; busy ends only if the bubble is still open.
            if (ReferenceEquals(_aiCts, cts))
            {
                _aiCts = null;
            }

            cts.Dispose();
            if (!_closing)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Same dictation step as OnAiClick, followed by a request to the action service for a
    /// proposal. A proposal that needs confirmation is parked in the bubble; one that does not is
    /// shown at once as the answer.
    /// </summary>
    private async void OnActClick(object sender, RoutedEventArgs e)
    {
        if (IsBusy || _closing || _broker == null || _actions == null)
        {
            return;
        }

        // Une proposition en attente bloque volontairement toute nouvelle chaîne vocale : c'est la
        // confirmation qui accepte ou refuse.
        if (_pendingProposal != null)
        {
            return;
        }

        // Dictée de l'instruction + proposition forment UNE annulation continue : fermer la bulle
        // coupe aussi la requête.
        var cts = new CancellationTokenSource();
        _aiCts = cts;
        SetBusy(true);
        try
        {
            SetStatus(Loc.T("Note_Etape_DitesAction"), "Glass.State.Listening");
            SetAura(GlassTheme.AuraActionListening, 0.85, 260);
            var dictation = await _broker.DictateAsync("instruction d'action",
                TimeSpan.FromSeconds(90), cts.Token, initialSilenceMs: 12000);
            if (_closing || cts.IsCancellationRequested)
            {
                return;
            }

            switch (dictation.Kind)
            {
                case DictationOutcomeKind.Ok:
                    break;
                case DictationOutcomeKind.Cancelled:
                    RestoreAfterAi(null);
                    return;
                case DictationOutcomeKind.Busy:
                    RestoreAfterAi(Loc.T("Note_Statut_AutreDictee"));
                    return;
                case DictationOutcomeKind.TimedOut:
                    RestoreAfterAi(Loc.T("Note_Statut_AucuneInstruction"));
                    return;
                default:
                    RestoreAfterAi(dictation.Error ?? Loc.T("Note_Statut_DicteeImpossible"));
                    return;
            }

            string instruction = dictation.Text ?? "";
            if (string.IsNullOrWhiteSpace(instruction))
            {
                RestoreAfterAi(Loc.T("Note_Statut_AucuneInstruction"));
                return;
            }

            // From 3 s on, the preparation stage shows an elapsed-seconds counter. The GUID
            // created here is kept alongside the proposal, so ExecuteAsync later runs under the
            // same session id.
            SetWorkingStage(Loc.T("Note_Etape_Preparation"), "Glass.State.Processing", Loc.T("Note_Activite_Preparation"));
            SetAura(GlassTheme.AuraAction, 0.9, 220);
            string sessionId = Guid.NewGuid().ToString();
            var proposal = await _actions.ProposeAsync(instruction, _text, sessionId, cts.Token);
            if (_closing || cts.IsCancellationRequested)
            {
                return;
            }

            if (!proposal.IsOk)
            {
                RestoreAfterAi(proposal.Message ?? Loc.T("Note_Statut_ActionImpossible"));
                return;
            }

            if (proposal.Proposal!.NeedsConfirmation)
            {
                ShowProposal(proposal.Proposal!, sessionId);
            }
            else
            {
                // Lecture seule : pas de confirmation, résultat immédiat.
                ApplyActionResult(proposal.Proposal!.Summary, Loc.T("Note_Bandeau_Reponse"), proposal.Message);
            }
        }
        catch (Exception ex)
        {
            _log.Error("Action : échec inattendu de la préparation", ex);
            if (!_closing)
            {
                RestoreAfterAi(Loc.T("Note_Statut_ActionImpossible"));
            }
        }
        finally
        {
            // This also runs after ShowProposal, so busy ends while the proposal stays pending;
            // ActionsForced keeps the row open through _pendingProposal.
            if (ReferenceEquals(_aiCts, cts))
            {
                _aiCts = null;
            }

            cts.Dispose();
            if (!_closing)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Affiche la proposition dans la bulle elle-même (résumé + cible), et bascule ses
    /// boutons en Confirmer / Annuler. La bulle n'est volontairement PAS activable : la confirmation
    /// passe par les clics sur ces boutons — pas par la fenêtre elle-même.
    /// </summary>
    private void ShowProposal(ActionProposal proposal, string sessionId)
    {
        // The text shown before the proposal is saved so Cancel can restore it. From here _text
        // holds the proposal description, which is why Insert and Copy are hidden until the
        // proposal ends.
        _pendingProposal = proposal;
        _actionSessionId = sessionId;
        _textBeforeProposal = _text;

        // The displayed proposal has a header line, the summary, an arrow line for a non-empty
        // target, and, when arguments exist, a blank line followed by them; the blank line comes
        // from the leading newline plus the join separator.
        List<string> lines = [Loc.T("Note_Action_AConfirmer"), proposal.Summary];
        string? target = proposal.Target;
        if (target is { Length: > 0 })
        {
            lines.Add("→ " + target);
        }

        // Arguments de l'appel : le nom seul ne dit rien sur ce qui partirait.
        string? arguments = proposal.DescribeArguments();
        if (arguments is { Length: > 0 })
        {
            lines.Add("\n" + arguments);
        }

        SetText(string.Join('\n', lines));

        // La bascule des boutons est le point de décision : aura d'écoute.
        SetStage(Loc.F("Note_Etape_Confirmer_Format", ActionService.ShortName(proposal.Tool)), "Glass.State.Listening", Loc.T("Note_Activite_Confirmation"));
        // The aura stays in listening colours while the bubble waits for the decision.
        SetAura(GlassTheme.AuraActionListening, 0.9, 240);

        ConfirmButton.Visibility = Visibility.Visible;
        CancelActionButton.Visibility = Visibility.Visible;

        // Pas d'Insérer/Copier tant que la proposition n'est pas confirmée.
        InsertButton.Visibility = Visibility.Collapsed;
        CopyButton.Visibility = Visibility.Collapsed;
        AiButton.IsEnabled = ActButton.IsEnabled = false;

        _log.Info("Action : proposition en attente de confirmation.");
        // The text height changed, so the container re-places the bubble and the backdrop is
        // reseated.
        NotifyLayoutChanged();
    }

    /// <summary>
    /// Runs the parked proposal. A failed or throwing tool ends the proposal and shows the result
    /// with the error palette. A result that does not close the proposal keeps it pending, so the
    /// user can confirm again or cancel. Any other result ends it as executed.
    /// </summary>
    private async void OnConfirmActionClick(object sender, RoutedEventArgs e)
    {
        if (IsBusy || _closing || _actions == null)
        {
            return;
        }

        if (_pendingProposal == null || _actionSessionId == null)
        {
            return;
        }

        // Proposal and session are copied to locals before the await, so the pair that runs is the
        // one that was confirmed.
        var proposal = _pendingProposal;
        string sessionId = _actionSessionId;

        var cts = new CancellationTokenSource();
        _aiCts = cts;
        SetBusy(true);
        try
        {
            SetWorkingStage(Loc.T("Note_Etape_Execution"), "Glass.State.Processing", Loc.T("Note_Activite_Execution"));
            SetAura(GlassTheme.AuraAction, 0.95, 220);
            var result = await _actions.ExecuteAsync(proposal, sessionId, cts.Token);
            if (_closing || cts.IsCancellationRequested)
            {
                return;
            }

            // ToolFailed gets the not-executed banner and ToolThrew the indeterminate one; both
            // pass the error palette, which also selects the error status colour.
            if (result.Status is AgentStatus.ToolFailed or AgentStatus.ToolThrew)
            {
                EndProposal();
                ApplyActionResult(result.Text, result.Status == AgentStatus.ToolFailed
                    ? Loc.T("Note_Bandeau_NonExecutee") : Loc.T("Note_Bandeau_Indeterminee"),
                    result.Message, GlassTheme.AuraError);
            }
            else if (!result.ClosesProposal)
            {
                // RestoreAfterAi finds _pendingProposal still set and returns to the confirmation
                // stage rather than the resting one.
                RestoreAfterAi(result.Message ?? Loc.T("Note_Statut_ExecutionImpossible"));
            }
            else
            {
                EndProposal();
                ApplyActionResult(result.Text, Loc.T("Note_Bandeau_Executee"), result.Message);
            }
        }
        catch (Exception ex)
        {
            _log.Error("Action : échec inattendu de l'exécution", ex);
            if (!_closing)
            {
                RestoreAfterAi(Loc.T("Note_Statut_ExecutionImpossible"));
            }
        }
        finally
        {
            if (ReferenceEquals(_aiCts, cts))
            {
                _aiCts = null;
            }

            cts.Dispose();
            if (!_closing)
            {
                SetBusy(false);
            }
        }
    }

    /// <summary>
    /// Refusing restores the text from before the proposal and returns to the resting stage and
    /// aura; the action service is not called.
    /// </summary>
    private void OnCancelActionClick(object sender, RoutedEventArgs e)
    {
        if (IsBusy || _closing || _pendingProposal == null)
        {
            return;
        }

        // Read before EndProposal, which clears the saved text.
        string? restored = _textBeforeProposal;
        EndProposal();

        if (restored != null)
        {
            SetText(restored);
        }

        SetStage(RestingLabel, RestingColorKey, null);
        SetAura(GlassTheme.AuraNote, IsNewest ? RestingAura : 0.16, 520);
        ShowStatus(Loc.T("Note_Statut_ActionAbandonnee"));
        _log.Info("Action : proposition refusée par l'utilisateur.");
        NotifyLayoutChanged();
    }

    /// <summary>
    /// Clears the proposal state and restores the regular buttons; callers then set the text and
    /// the stage themselves.
    /// </summary>
    private void EndProposal()
    {
        _pendingProposal = null;
        _actionSessionId = null;
        _textBeforeProposal = null;

        ConfirmButton.Visibility = Visibility.Collapsed;
        CancelActionButton.Visibility = Visibility.Collapsed;
        InsertButton.Visibility = Visibility.Visible;
        CopyButton.Visibility = Visibility.Visible;
        AiButton.IsEnabled = ActButton.IsEnabled = true;
    }

    /// <summary>
    /// A non-null palette marks an error and selects the error status colour; otherwise the success
    /// palette is used. An empty result text leaves the displayed text in place. After 1100 ms the
    /// aura settles back to the note palette at resting energy.
    /// </summary>
    private void ApplyActionResult(string text, string label, string? notice, GlassTheme.AuraPalette? palette = null)
    {
        bool isError = palette != null;
        if (text.Length > 0)
        {
            SetText(text);
        }

        SetStage(label, isError ? "Glass.State.Error" : "Glass.State.Processing", null);
        SetAura(palette ?? GlassTheme.AuraSuccess, 0.95, 240);
        // Each call creates its own one-shot timer; its tick stops the timer and does nothing if
        // the bubble is closing.
        var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1100) };
        settle.Tick += (_, _) =>
        {
            settle.Stop();
            if (!_closing)
            {
                SetAura(GlassTheme.AuraNote, IsNewest ? RestingAura : 0.16, 900);
            }
        };
        settle.Start();
        if (notice != null)
        {
            ShowStatus(notice);
        }

        _log.Info($"Action : terminée ({text.Length} caractères rendus).");
        NotifyLayoutChanged();
    }

    /// <summary>
    /// Re-cadrage + notification du conteneur + recalage du fond en un seul geste.
    /// </summary>
    private void NotifyLayoutChanged()
    {
        // UpdateLayout runs first so that the size reported to the container, and the backdrop
        // reseat after it, reflect the content just changed.
        UpdateLayout();
        LayoutChanged?.Invoke(this);
        ReseatBackdrop();
    }

    /// <summary>
    /// Shared by the failure and cancellation paths. While a proposal is pending, the bubble goes
    /// back to the confirmation stage so that Confirm and Cancel still apply; otherwise it goes
    /// back to the resting banner. A null message shows no toast.
    /// </summary>
    private void RestoreAfterAi(string? message)
    {
        if (_pendingProposal != null)
        {
            SetStage(Loc.F("Note_Etape_Confirmer_Format", ActionService.ShortName(_pendingProposal.Tool)), "Glass.State.Listening", Loc.T("Note_Activite_Confirmation"));
            SetAura(GlassTheme.AuraNote, IsNewest ? RestingAura : 0.16, 520);
            if (message != null)
            {
                ShowStatus(message);
            }

            return;
        }

        SetStage(RestingLabel, RestingColorKey, null);
        SetAura(GlassTheme.AuraNote, IsNewest ? RestingAura : 0.16, 520);
        if (message != null)
        {
            ShowStatus(message);
        }
    }

    /// <summary>
    /// The rewritten text replaces _text, Undo becomes visible, and the brand from current settings
    /// replaces the dot. The aura flashes success and settles back to the note palette after 1100
    /// ms.
    /// </summary>
    private void ApplyRewrite(string rewritten)
    {
        SetText(rewritten);
        _rewritten = true;
        UndoButton.Visibility = Visibility.Visible;
        SetStatus(Loc.T("Note_Bandeau_Retouche"), "Glass.State.Processing");
        ShowBrand(ProviderBrand.Of(_settings.Current));
        // Réponse arrivée : aura de succès, puis retour à l'aura de note.
        SetAura(GlassTheme.AuraSuccess, 0.95, 240);
        var settle = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1100) };
        settle.Tick += (_, _) =>
        {
            settle.Stop();
            if (!_closing)
            {
                SetAura(GlassTheme.AuraNote, IsNewest ? RestingAura : 0.16, 900);
            }
        };
        settle.Start();
        _log.Info($"Retouche IA appliquée ({rewritten.Length} caractères).");
        NotifyLayoutChanged();
    }

    /// <summary>
    /// Restores the constructor's text, not the text before the last rewrite. With _rewritten now
    /// false, the banner falls back to the default or AI-origin label.
    /// </summary>
    private void OnUndoClick(object sender, RoutedEventArgs e)
    {
        if (IsBusy || _closing || !_rewritten)
        {
            return;
        }

        SetText(_originalText);
        _rewritten = false;
        UndoButton.Visibility = Visibility.Collapsed;
        SetStatus(RestingLabel, RestingColorKey);
        ShowStatus(Loc.T("Note_Statut_RetoucheAnnulee"));
        _log.Info("Retouche IA annulée — retour au texte dicté.");
        NotifyLayoutChanged();
    }

    // ── Interactions ───────────────────────────────────────────────────────────

    private void OnSurfaceMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press only lights the surface at the pointer and arms a possible move; the drag starts
        // in OnSurfaceMouseMove once the pointer has travelled far enough. The window position
        // serves the distance test, and the plane position becomes the grab point for the lift.
        if (e.ButtonState != MouseButtonState.Pressed)
        {
            return;
        }

        Root.Illuminate(e.GetPosition(Root));

        _moveOrigin = e.GetPosition(this);
        _movePlaneOrigin = e.GetPosition(Plane);
        _moveArmed = true;
    }

    /// <summary>
    /// Point d'origine du clic dans l'espace du plan : c'est ce point qui est saisi au déplacement.
    /// </summary>
    private Point _movePlaneOrigin;

    private Point _moveOrigin;
    private bool _moveArmed;

    private void OnSurfaceMouseMove(object sender, MouseEventArgs e)
    {
        if (!_moveArmed)
        {
            return;
        }

        // A release without enough travel disarms the move, so a later mouse move cannot start a
        // stale drag.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _moveArmed = false;
            return;
        }

        // On ne déclenche le déplacement qu'au-delà du seuil de glissement : un simple clic
        // qui bouge de quelques pixels ne doit pas détacher la bulle de son conteneur.
        Point now = e.GetPosition(this);
        // Reaching the system drag distance on either axis starts the move; a shift below both
        // minimums is still a click.
        if (Math.Abs(now.X - _moveOrigin.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(now.Y - _moveOrigin.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Disarmed before BeginMove, because DragMove runs until the button is released, so events
        // during and after it cannot start a second move.
        _moveArmed = false;
        BeginMove(_movePlaneOrigin);
    }

    /// <summary>
    /// Déplacement de la bulle : forme compacte, suivie par le pointeur.
    /// </summary>
    private void BeginMove(Point grabInPlane)
    {
        // IsDetached stays true for the rest of the bubble's life. The row folds and the lift
        // grabs before DragMove, and both are undone after it returns, whether the window moved or
        // the call threw.
        IsDetached = true;
        SetDragProxy(true);
        _lift.Grab(grabInPlane);

        try
        {
            // Window.DragMove throws InvalidOperationException when the left button is no longer
            // pressed.
            DragMove();
        }
        catch (InvalidOperationException)
        {
            // Relâchement trop bref pour ouvrir un déplacement système : sans conséquence.
        }

        SetDragProxy(false);
        _lift.Release();
        // After the drop, an older note rearms its rest delay so the drag does not leave it
        // animating.
        if (!IsNewest)
        {
            // Une note assoupie ne reprend l'âme qu'au contact du pointeur.
            ArmMotionRest();
        }
    }

    /// <summary>
    /// Forme compacte pendant le déplacement : la rangée d'actions est masquée immédiatement.
    /// </summary>
    private void SetDragProxy(bool compact)
    {
        // _movingWindow makes RefreshActions ignore hover and forced states during the drag.
        // Leaving compact mode marks the row as revealed, and RefreshActions then folds it again
        // if nothing keeps it open.
        _movingWindow = compact;
        _actionsRevealed = !compact;
        ActionsRow.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        UpdateLayout();
        if (!compact)
        {
            RefreshActions();
        }
    }

    /// <summary>Recale le fond à la dimension courante (appelé après un changement de
    /// hauteur du contenu).</summary>
    private void ReseatBackdrop()
    {
        _lift.Reseat();
    }

    private void OnTextMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Single clicks fall through to the surface for dragging; a double click opens editing and
        // disarms the move that the first press armed.
        if (e.ClickCount < 2)
        {
            return;
        }

        _moveArmed = false;
        e.Handled = true;
        BeginEdit(e.GetPosition(NoteText));
    }

    private void OnTextEnter(object sender, MouseEventArgs e)
    {
        FadeTextHover(1);
    }

    private void OnTextLeave(object sender, MouseEventArgs e)
    {
        FadeTextHover(0);
    }

    private void FadeTextHover(double to)
    {
        // En édition, la surlignure reste éteinte : le TextBox fournit déjà son retour visuel.
        if (_editing || _closing)
        {
            to = 0;
        }

        // Without motion the opacity is set directly. The running animation is removed first,
        // because a held animation value would override the local value.
        if (!GlassEnvironment.AllowMotion)
        {
            TextHover.BeginAnimation(OpacityProperty, null);
            TextHover.Opacity = to;
            return;
        }

        // Fades in over 130 ms and out over 200 ms.
        TextHover.BeginAnimation(OpacityProperty, new DoubleAnimation(to, TimeSpan.FromMilliseconds(to > 0 ? 130 : 200))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    /// <summary>
    /// Reads the foreground window before any await; because the bubble never takes activation,
    /// this is the window the user was working in. If it is the desktop or shell, the text goes to
    /// the clipboard instead, with a notice that there was no target.
    /// </summary>
    private async void OnInsertClick(object sender, RoutedEventArgs e)
    {
        // La bulle est non activable : la cible est déjà ce que l'utilisateur a sous les yeux.
        var target = Win32.GetForegroundWindow();
        if (Win32.IsShellWindow(target))
        {
            await _injector.CopyToClipboardAsync(_text);
            ShowStatus(Loc.T("Note_Statut_AucuneCible"));
            return;
        }

        // The clipboard-preservation setting is passed through and the target is reactivated. On
        // success the bubble either closes, when CloseAfterUse is set, or shows a confirmation;
        // any other outcome shows the injector's notice or a generic one.
        var report = await _injector.InjectAsync(_text, target,
            _settings.Current.Behavior.PreserveClipboard, ForegroundPolicy.Reactivate);

        if (report.Outcome == InjectionOutcome.Injected)
        {
            if (_settings.Current.Bubble.CloseAfterUse)
            {
                Dismiss();
            }
            else
            {
                ShowStatus(Loc.T("Note_Statut_TexteInsere"));
            }
        }
        else
        {
            ShowStatus(report.UserNotice ?? Loc.T("Note_Statut_InsertionImpossible"));
        }
    }

    /// <summary>
    /// The toast reports whether the clipboard accepted the text.
    /// </summary>
    private async void OnCopyClick(object sender, RoutedEventArgs e)
    {
        bool ok = await _injector.CopyToClipboardAsync(_text);
        ShowStatus(ok ? Loc.T("Note_Statut_TexteCopie") : Loc.T("Note_Statut_PressePapiersInaccessible"));
    }

    // ── Favoris ────────────────────────────────────────────────────

    /// <summary>
    /// Épingle le texte affiché dans les favoris.
    /// </summary>
    private void OnPinClick(object sender, RoutedEventArgs e)
    {
        if (_favorites == null)
        {
            return;
        }

        // Pins _text, the full text rather than the truncated display. The full-list message is
        // formatted with 200 as its figure, and unlisted outcomes report that there was nothing to
        // pin.
        string message = _favorites.Pin(_text) switch
        {
            PinOutcome.Pinned => Loc.T("Note_Statut_Epingle"),
            PinOutcome.PinnedNotSaved =>
                Loc.F("Favoris_Toast_EpingleSession_Format", _favorites.LastSave.Label),
            PinOutcome.AlreadyPinned => Loc.T("Favoris_Toast_DejaEpingle"),
            PinOutcome.Full => Loc.F("Favoris_Toast_Pleins_Format", FavoritesService.MaxEntries),
            _ => Loc.T("Note_Statut_RienAEpingler"),
        };

        ShowStatus(message);
    }

    /// <summary>
    /// The close button goes through the same fade as every other dismissal.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e) => Dismiss();

    // ── Message passager ───────────────────────────────────────────────────────

    private void ShowStatus(string message)
    {
        // While the toast is visible, ActionsForced keeps the actions row open; restarting the
        // timer gives each message the full 2200 ms.
        ToastText.Text = message;
        Toast.Visibility = Visibility.Visible;
        Toast.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));
        RefreshActions();
        _statusTimer.Stop();
        _statusTimer.Start();
    }

    private void HideToast()
    {
        // The completion handler checks opacity because ShowStatus may have started a new fade-in
        // meanwhile; only a toast that really faded out is collapsed, and RefreshActions then lets
        // the row fold.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
        fade.Completed += (_, _) =>
        {
            if (Toast.Opacity >= 0.05)
            {
                return;
            }

            Toast.Visibility = Visibility.Collapsed;
            RefreshActions();
        };
        Toast.BeginAnimation(OpacityProperty, fade);
    }

    // ── Mode édition manuelle ─────────────────────────────────────────

    /// <summary>
    /// Double-clic sur le texte : la bulle devient éditable. Le point du double-clic place le
    /// curseur. Garde-fou : on n'ouvre rien pendant une opération IA, une proposition en
    /// attente ou une fermeture.
    /// </summary>
    private void BeginEdit(Point clickPoint)
    {
        // Every refusal is logged unless the bubble is closing, so a double-click that does
        // nothing leaves a trace.
        if (_editing || IsBusy || _closing || _pendingProposal != null)
        {
            if (!_closing)
            {
                _log.Info("Édition refusée — la bulle est occupée.");
            }

            return;
        }

        // The foreground window is captured before this window becomes activatable, so EndEdit can
        // hand focus back to it. The current text is saved for cancellation.
        _editReturnTarget = Win32.GetForegroundWindow();
        _editing = true;
        _textBeforeEdit = _text;

        // Seule cette fenêtre-là prend le clavier pendant l'édition.
        SetWindowActivatable(true);

        NoteEditor.Text = _text;
        NoteEditor.Visibility = Visibility.Visible;
        NoteText.Visibility = Visibility.Collapsed;

        // Activation win32 explicite (SetForegroundWindow), sans laquelle le TextBox peut ne pas
        // prendre le focus selon l'état du premier plan.
        Activate();
        Win32.SetForegroundWindow(new WindowInteropHelper(this).Handle);
        NoteEditor.Focus();
        Keyboard.Focus(NoteEditor);

        // The click point is measured on the display text block and applied to the editor, which
        // holds the same text; a miss returns -1 and puts the caret at the end.
        int index = NoteEditor.GetCharacterIndexFromPoint(clickPoint, snapToText: true);
        NoteEditor.CaretIndex = index >= 0 ? index : NoteEditor.Text.Length;

        SetStatus(Loc.T("Note_Etape_Modification"), "Glass.State.Listening");
        _log.Info($"Édition ouverte ({_text.Length} caractères, " +
                  $"fenêtre active={IsActive}).");
        NotifyLayoutChanged();
    }

    /// <summary>
    /// Valide (Ctrl+Entrée, perte du focus) ou annule (Échap) l'édition. Le résultat remplace
    /// intégralement la valeur affichée.
    /// </summary>
    private void EndEdit(bool commit)
    {
        // Guards against re-entry: hiding the editor and handing focus back raise
        // LostKeyboardFocus, which calls EndEdit again, so _editing is cleared before any of that
        // happens.
        if (!_editing)
        {
            return;
        }

        _editing = false;
        // Commit takes the editor text; cancel takes the saved text, or _text if nothing was
        // saved.
        string edited = commit ? NoteEditor.Text : _textBeforeEdit ?? _text;
        _textBeforeEdit = null;

        NoteEditor.Visibility = Visibility.Collapsed;
        NoteText.Visibility = Visibility.Visible;
        SetWindowActivatable(false);

        int previous = _text.Length;
        // A whitespace-only or unchanged result keeps the current text, so committing an emptied
        // editor cannot blank the note. For example, "abc" edited to "abcd" logs 3 → 4 and shows
        // the saved toast; Escape without a change shows the cancelled toast; a commit without a
        // change only logs.
        if (!string.IsNullOrWhiteSpace(edited) && edited != _text)
        {
            SetText(edited);
            _log.Info($"Édition validée — {previous} → {edited.Length} caractères.");
            ShowStatus(Loc.T("Note_Statut_ModificationEnregistree"));
        }
        else if (!commit)
        {
            _log.Info("Édition annulée (Échap) — texte inchangé.");
            ShowStatus(Loc.T("Note_Statut_ModificationAnnulee"));
        }
        else
        {
            _log.Info("Édition fermée — texte inchangé.");
        }

        // Puts the banner back to rest, which also re-evaluates the actions row now that _editing
        // is false.
        SetStatus(RestingLabel, RestingColorKey);

        // Retour à la cible d'origine si la bulle est encore au premier plan et si
        // ce n'est pas le bureau.
        var self = new WindowInteropHelper(this).Handle;
        // Focus goes back only while the bubble still holds the foreground; if the user clicked
        // into another application, that application keeps focus.
        if (_editReturnTarget != IntPtr.Zero
            && !Win32.IsShellWindow(_editReturnTarget)
            && Win32.GetForegroundWindow() == self)
        {
            Win32.SetForegroundWindow(_editReturnTarget);
        }

        _editReturnTarget = IntPtr.Zero;
        NotifyLayoutChanged();
    }

    /// <summary>
    /// Retire l'état non activable pendant l'édition seulement : la bulle reste exclue de la
    /// barre des tâches, mais récupère le focus clavier.
    /// </summary>
    private void SetWindowActivatable(bool activatable)
    {
        // Before the native handle exists there is nothing to change. Only the WS_EX_NOACTIVATE
        // bit is flipped; the other extended styles are kept as read.
        nint hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero)
        {
            return;
        }

        long ex = Win32.GetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE).ToInt64();
        ex = activatable ? ex & ~Win32.WS_EX_NOACTIVATE : ex | Win32.WS_EX_NOACTIVATE;
        Win32.SetWindowLongPtr(hwnd, Win32.GWL_EXSTYLE, new IntPtr(ex));
    }

    private void OnEditorKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Plain Enter is left to the TextBox, which accepts returns and inserts a new line.
        if (e.Key == Key.Escape)
        {
            // Échap = annuler : le texte d'avant l'édition est rendu tel quel.
            EndEdit(commit: false);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // Ctrl+Entrée = valider explicitement — même résultat que la perte du focus.
            EndEdit(commit: true);
            e.Handled = true;
        }
    }

    private void OnEditorLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Clic ailleurs = valider.
        EndEdit(commit: true);
    }

    /// <summary>
    /// true tant que la rangée d'actions doit rester visible : travail en cours, édition,
    /// proposition en attente ou message affiché.
    /// </summary>
    private bool ActionsForced =>
        IsBusy || _editing || _pendingProposal != null || Toast.Visibility == Visibility.Visible;

    /// <summary>
    /// Affiche ou replie la rangée d'actions selon l'état de la bulle et le survol de la surface.
    /// </summary>
    private void RefreshActions()
    {
        // While the bubble is closing or being dragged the row is left alone; during a move
        // SetDragProxy controls it.
        if (_closing || _movingWindow)
        {
            return;
        }

        // Travail en cours, édition, confirmation ou message : la rangée reste lisible.
        if (ActionsForced || Root.IsMouseOver)
        {
            // A pending fold is cancelled before revealing, so an older timer cannot fold a row
            // that is needed again.
            _actionsTimer?.Stop();
            ApplyActionsRevealed(true);
            return;
        }

        // Déjà repliée : rien à programmer.
        if (!_actionsRevealed)
        {
            return;
        }

        // Folding waits 260 ms and checks the state again at the tick, so briefly leaving the
        // surface does not fold and reopen the row.
        if (_actionsTimer == null)
        {
            _actionsTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(260)
            };
            _actionsTimer.Tick += (_, _) =>
            {
                _actionsTimer.Stop();
                if (_closing || _movingWindow)
                {
                    return;
                }

                if (ActionsForced || Root.IsMouseOver)
                {
                    return;
                }

                ApplyActionsRevealed(false);
            };
        }

        _actionsTimer.Stop();
        _actionsTimer.Start();
    }

    /// <summary>
    /// Transition du repli : la hauteur de la rangée est animée et la fenêtre ancrée est recalée
    /// à la fin.
    /// </summary>
    private void ApplyActionsRevealed(bool revealed)
    {
        if (_actionsRevealed == revealed || _closing)
        {
            return;
        }

        // The flag changes before the animation starts, so later calls compare against the target
        // state rather than the one on screen.
        _actionsRevealed = revealed;
        if (!GlassEnvironment.AllowMotion)
        {
            ActionsRow.BeginAnimation(HeightProperty, null);
            ActionsRow.Height = double.NaN;
            ActionsRow.Opacity = 1;
            ActionsRow.Visibility = revealed ? Visibility.Visible : Visibility.Collapsed;
            NotifyLayoutChanged();
            return;
        }

        // The row stays visible in both directions so the height animation can be drawn; a fold
        // collapses it only at the end. The animation starts from the current actual height, so a
        // reversed transition continues from where the previous one stopped.
        ActionsRow.Visibility = Visibility.Visible;
        double target = revealed ? NaturalActionsHeight() : 0;
        double current = ActionsRow.ActualHeight;
        var durationMs = revealed ? 170 : 150;
        // Each transition increments the generation; a completion from an older, superseded
        // animation returns without resuming motion or changing visibility.
        int generation = ++_actionsGeneration;
        // Surface et aura s'arrêtent ensemble pendant l'animation de hauteur.
        Root.SetMotionSuspended(true);
        Aura.SetMotionSuspended(true);
        var openHeight = new DoubleAnimation(current, target, TimeSpan.FromMilliseconds(durationMs))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        openHeight.Completed += (_, _) =>
        {
            if (generation != _actionsGeneration)
            {
                return;
            }

            Root.SetMotionSuspended(false);
            Aura.SetMotionSuspended(false);
            if (_closing)
            {
                return;
            }

            if (_actionsRevealed != revealed)
            {
                return;
            }

            // Once open, the animation is removed and Height goes back to auto, so later button
            // changes resize the row; once folded, the row is collapsed.
            if (revealed)
            {
                ActionsRow.BeginAnimation(HeightProperty, null);
                ActionsRow.Height = double.NaN;
            }
            else
            {
                ActionsRow.Visibility = Visibility.Collapsed;
            }

            ReseatBackdrop();
        };
        ActionsRow.BeginAnimation(HeightProperty, openHeight);
        // When opening, the fade starts 70 ms after the height animation; when folding, it starts
        // immediately.
        var fade = new DoubleAnimation(revealed ? 1 : 0,
            TimeSpan.FromMilliseconds(revealed ? 150 : 120))
        {
            BeginTime = TimeSpan.FromMilliseconds(revealed ? 70 : 0),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        ActionsRow.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>
    /// Packs the visibility of the seven buttons that can change into a bit mask, with AiButton as
    /// the highest bit. For example, AI, Act, Insert and Copy visible with the rest collapsed give
    /// binary 1100011, which is 99.
    /// </summary>
    private int ActionsKey()
    {
        int key = 0;
        foreach (var button in new[]
        {
            AiButton, ActButton, ConfirmButton, CancelActionButton,
            UndoButton, InsertButton, CopyButton,
        })
        {
            key = key << 1 | (button.Visibility == Visibility.Visible ? 1 : 0);
        }

        return key;
    }

    /// <summary>
    /// Measures by briefly removing the height animation, laying out at auto height, reading the
    /// result and putting the previous height back. A zero result is stored but never reused, so a
    /// row measured while empty is measured again.
    /// </summary>
    private double NaturalActionsHeight()
    {
        int key = ActionsKey();
        if (key == _naturalActionsKey && _naturalActions > 0)
        {
            return _naturalActions;
        }

        double current = ActionsRow.ActualHeight;
        ActionsRow.BeginAnimation(HeightProperty, null);
        ActionsRow.Height = double.NaN;
        UpdateLayout();
        double natural = ActionsRow.ActualHeight;
        ActionsRow.Height = current;
        UpdateLayout();
        _naturalActionsKey = key;
        _naturalActions = natural;
        return natural;
    }

    // ── Cycle de vie ───────────────────────────────────────────────────────────

    public bool IsBusy { get; private set; }

    /// <summary>
    /// Ferme la bulle avec le MÊME rituel que sa sortie normale :
    /// dissolution de l'âme + fondu + léger rétrécissement, 190 ms — jamais de coupure sèche.
    /// </summary>
    public void Dismiss()
    {
        // Once closing has started, further calls are ignored.
        if (_closing)
        {
            return;
        }

        // Une fermeture alors qu'on édite valide le texte : aucune perte silencieuse.
        if (_editing)
        {
            // The edit is committed before _closing is set, because helpers that EndEdit calls,
            // such as RefreshActions, return early on a closing bubble.
            EndEdit(commit: true);
        }

        _closing = true;
        // The pending rest is stopped and the shared AI cancellation fires, so any awaiting
        // handler returns at its _closing check. The aura, opacity and scale then fade over 190 ms
        // before Close.
        _restTimer?.Stop();
        // La dictée d'instruction ou la requête IA ne survivent pas à la bulle.
        _aiCts?.Cancel();
        Aura.Glow(0, 190);
        Root.FadeAura(190);
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(190));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
        GlassScale.Animate(RootScale, null, 0.94, 190);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Also covers closes that did not go through Dismiss: the field-held timers are stopped
        // and in-flight AI work is cancelled so their callbacks find the bubble closed.
        _closing = true;
        _aiCts?.Cancel();
        _statusTimer.Stop();
        StopStageClock();
        _restTimer?.Stop();
        _actionsTimer?.Stop();
        base.OnClosed(e);
    }
}
