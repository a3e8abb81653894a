/*
 * Paints a layered translucent panel and animates its light and outline. OnRender draws, in order,
 * an optional sampled backdrop with two magnified edge rings, a stack of cached gradient brushes,
 * aura and sweep washes rebuilt each frame, stroked rim bands, and radial highlights for the
 * cursor and for bursts. EnsureLayers rebuilds the cached brushes only when a rounded key of their
 * inputs changes, or when RefreshBackdrop or an environment change clears the cache flag. The
 * animation methods drive dependency properties, and one timer advances a shared phase that bends
 * the outline and turns the aura while Wobble or AuraEnergy stays above small thresholds.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace VoxLocal.UI.Glass;

/// <summary>
/// The macOS 26 liquid-glass material. Beyond <see cref="GlassDensity"/>, it can be made to
/// *respond*: <see cref="InteractiveLight"/> gives it a moving specular highlight that follows the
/// cursor, and <see cref="Wobble"/> drives a liquid boundary. Both reshape only light and outline,
/// never content, so text beneath stays still and perfectly legible.
/// </summary>
public sealed class GlassSurface : SquircleBorder
{
    /// <summary>
    /// A NaN point is the "no light" sentinel for Specular and GlowOrigin; OnRender tests only the
    /// X coordinate with double.IsNaN before drawing a light.
    /// </summary>
    private static readonly Point NoLight = new(double.NaN, double.NaN);

    /// <summary>
    /// Density feeds both the cached layers and the drop shadow, so its change callback rebuilds
    /// the shadow, and AffectsRender triggers a repaint that reaches EnsureLayers.
    /// </summary>
    public static readonly DependencyProperty DensityProperty = DependencyProperty.Register(
        nameof(Density), typeof(GlassDensity), typeof(GlassSurface),
        new FrameworkPropertyMetadata(GlassDensity.Thin,
            FrameworkPropertyMetadataOptions.AffectsRender, OnMaterialChanged));

    /// <summary>
    /// Clamped to [0.30, 1] wherever it is read, so values outside that range render the same as
    /// the nearest end.
    /// </summary>
    public static readonly DependencyProperty MaterialOpacityProperty = DependencyProperty.Register(
        nameof(MaterialOpacity), typeof(double), typeof(GlassSurface),
        new FrameworkPropertyMetadata(0.72,
            FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TintProperty = DependencyProperty.Register(
        nameof(Tint), typeof(Color), typeof(GlassSurface),
        new FrameworkPropertyMetadata(Colors.Transparent,
            FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty RefractionProperty = DependencyProperty.Register(
        nameof(Refraction), typeof(double), typeof(GlassSurface),
        new FrameworkPropertyMetadata(1.0,
            FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GlowProperty = DependencyProperty.Register(
        nameof(Glow), typeof(double), typeof(GlassSurface),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GlowOriginProperty = DependencyProperty.Register(
        nameof(GlowOrigin), typeof(Point), typeof(GlassSurface),
        new FrameworkPropertyMetadata(NoLight, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SpecularProperty = DependencyProperty.Register(
        nameof(Specular), typeof(Point), typeof(GlassSurface),
        new FrameworkPropertyMetadata(NoLight, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Plain metadata with no render flag, because toggling it only changes how the mouse handlers
    /// react; it draws nothing by itself.
    /// </summary>
    public static readonly DependencyProperty InteractiveLightProperty =
        DependencyProperty.Register(nameof(InteractiveLight), typeof(bool), typeof(GlassSurface),
            new PropertyMetadata(false));

    /// <summary>
    /// Shares OnMaterialChanged with Density because UpdateShadow reads both; false removes the
    /// Effect entirely.
    /// </summary>
    public static readonly DependencyProperty ElevatedProperty = DependencyProperty.Register(
        nameof(Elevated), typeof(bool), typeof(GlassSurface),
        new PropertyMetadata(true, OnMaterialChanged));

    public static readonly DependencyProperty WobbleProperty = DependencyProperty.Register(
        nameof(Wobble), typeof(double), typeof(GlassSurface),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AuraEnergyProperty = DependencyProperty.Register(
        nameof(AuraEnergy), typeof(double), typeof(GlassSurface),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Environment.TickCount64 value of the last accepted cursor move, used to throttle Specular
    /// updates.
    /// </summary>
    private long _lastLightTick;
    private BackdropCapture? _backdrop;
    private DispatcherTimer? _pulse;
    /// <summary>
    /// Advances by 0.125 on every pulse tick and returns to 0 when the pulse stops; the outline,
    /// the aura direction and the sweep position all read it.
    /// </summary>
    private double _phase;
    private Color _auraPrimary = Colors.Transparent;
    private Color _auraSecondary = Colors.Transparent;
    private double _auraSpeed = 1;
    /// <summary>
    /// The wobble level SetLiquid asks to hold; mouse enter raises Wobble above it temporarily and
    /// mouse leave eases back to it.
    /// </summary>
    private double _sustained;

    /// <summary>
    /// The geometry-derived tones, strokes, and brushes. Recomputed only when what they depend on
    /// changes — never per frame — because the cursor highlight and the aura pulse both call
    /// <c>InvalidateVisual</c> many times a second.
    /// </summary>
    private (bool Dark, bool Motion, bool Backdrop, GlassDensity Density,
        int Opacityx100, int Refractionx100, int Widthx8, int Height8, uint TintArgb) _key;
    /// <summary>
    /// False forces the next EnsureLayers to rebuild even when the key matches, which is how a new
    /// backdrop image with the same size and settings still gets new lens brushes.
    /// </summary>
    private bool _hasLayers;
    private double _ringWidth = 1;
    private Brush _baseBrush = Brushes.Transparent, _veilBrush = Brushes.Transparent,
        _sheenBrush = Brushes.Transparent, _depthBrush = Brushes.Transparent;
    private Brush? _tintBrush, _auraBrush, _sweepBrush, _backdropBrush;
    private Pen _rimPen = new(Brushes.Transparent, 0.75), _highlightPen = new(Brushes.Transparent, 1);
    /// <summary>
    /// Filled with all three pens on the first EnsureLayers, so by the time OnRender strokes them
    /// none is null.
    /// </summary>
    private readonly Pen?[] _bandPens = new Pen?[3] { null, null, null };
    private Pen? _outerLensPen, _innerLensPen;
    private double _outerLensInset, _innerLensInset;
    /// <summary>
    /// While true, StartPulse refuses to run the timer and mouse moves stop updating the highlight.
    /// </summary>
    private bool _motionSuspended;

    public GlassSurface()
    {
        // The surface redraws often; the cheapest bitmap scaling keeps that affordable.
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.LowQuality);
        // Subscription to GlassEnvironment.Changed is tied to the Loaded/Unloaded pair so the
        // static event does not hold the surface after it leaves the tree.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // Elevated defaults to true, so a shadow exists from construction, sized for the 0.5
        // luminance assumed before any backdrop is sampled.
        UpdateShadow();
    }

    /// <summary>macOS distinguishes a *thin* sidebar from a *thick* superview.</summary>
    public GlassDensity Density
    {
        get => (GlassDensity)GetValue(DensityProperty);
        set => SetValue(DensityProperty, value);
    }

    public double MaterialOpacity
    {
        get => (double)GetValue(MaterialOpacityProperty);
        set => SetValue(MaterialOpacityProperty, value);
    }

    /// <summary>Optional status cast, kept extremely low so it never becomes content ink.</summary>
    public Color Tint
    {
        get => (Color)GetValue(TintProperty);
        set => SetValue(TintProperty, value);
    }

    /// <summary>
    /// Lens presence: the edge magnification, bevel start, lift, and optical shadow. It does not
    /// control fog opacity; blur and tone remain accessibility controls.
    /// </summary>
    public double Refraction
    {
        get => (double)GetValue(RefractionProperty);
        set => SetValue(RefractionProperty, value);
    }

    /// <summary>0 at rest, 1 at peak. Spring-driven between.</summary>
    public double Glow
    {
        get => (double)GetValue(GlowProperty);
        set => SetValue(GlowProperty, value);
    }

    /// <summary>Where the glow fans out from (element coordinates).</summary>
    public Point GlowOrigin
    {
        get => (Point)GetValue(GlowOriginProperty);
        set => SetValue(GlowOriginProperty, value);
    }

    /// <summary>Pointer position inside the surface (element coordinates).</summary>
    public Point Specular
    {
        get => (Point)GetValue(SpecularProperty);
        set => SetValue(SpecularProperty, value);
    }

    /// <summary>When on, the surface catches and *carries* the cursor's light.</summary>
    public bool InteractiveLight
    {
        get => (bool)GetValue(InteractiveLightProperty);
        set => SetValue(InteractiveLightProperty, value);
    }

    /// <summary>
    /// Whether the floating shadow is drawn. Off for any glass that will sit *behind* a translucent
    /// window (the main window): the shadow hangs below the surface and bleeds out the bottom, and
    /// over a transparent background it leaves a clean, consistent band under the card.
    /// </summary>
    public bool Elevated
    {
        get => (bool)GetValue(ElevatedProperty);
        set => SetValue(ElevatedProperty, value);
    }

    /// <summary>Liquid-boundary amplitude. 0 is a still rounded rect.</summary>
    public double Wobble
    {
        get => (double)GetValue(WobbleProperty);
        set => SetValue(WobbleProperty, value);
    }

    /// <summary>
    /// Aurora intensity: how strongly the surface's two aura colours wash over the glass.
    /// </summary>
    public double AuraEnergy
    {
        get => (double)GetValue(AuraEnergyProperty);
        set => SetValue(AuraEnergyProperty, value);
    }

    /// <summary>
    /// Sustains — then releases — the aurora in this surface's pair of colours. The energy eases
    /// to its new level on its own timing rather than cutting. <paramref name="speed"/> multiplies
    /// the rotation rate.
    /// </summary>
    public void SetAura(Color primary, Color secondary, double energy,
        double speed = 1, double milliseconds = 520)
    {
        // The colours and speed are stored before any early return so a later FadeAura reuses
        // them.
        _auraPrimary = primary;
        _auraSecondary = secondary;
        _auraSpeed = speed;
        // When aura is disallowed the target becomes 0, so a call that would raise the aura fades
        // or snaps it off instead.
        energy = GlassEnvironment.AllowAura ? System.Math.Clamp(energy, 0, 1) : 0;

        if (!GlassEnvironment.AllowMotion)
        {
            // An active animation overrides a local value in WPF, so the animation is cleared
            // first; otherwise the assignment below would not show.
            BeginAnimation(AuraEnergyProperty, null);
            AuraEnergy = energy;
            return;
        }
        // Only a visible target starts the timer; a fade to 0 relies on a timer that is already
        // running, and OnPulse stops it once energy falls under 0.01.
        if (energy > 0.01) StartPulse();

        // A DoubleAnimation with only a To value starts from the current animated value, so
        // changing level mid-transition continues smoothly instead of jumping.
        BeginAnimation(AuraEnergyProperty,
            new DoubleAnimation(energy, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = SpringEase.Morph(milliseconds / 1000),
            });
    }

    /// <param name="milliseconds">How long the fade takes.</param>
    public void FadeAura(double milliseconds = 520) => SetAura(_auraPrimary, _auraSecondary, 0, _auraSpeed, milliseconds);

    /// <summary>
    /// Plays a single burst of an aurora, decaying on its own.
    /// </summary>
    public void BurstAura(Color primary, Color secondary, double peak = 0.9,
        double milliseconds = 1500, double speed = 1.6)
    {
        _auraPrimary = primary;
        _auraSecondary = secondary;
        _auraSpeed = speed;

        // A burst needs both permissions because it only exists as motion; without them the energy
        // is forced to 0 rather than held at the peak.
        if (!GlassEnvironment.AllowAura || !GlassEnvironment.AllowMotion)
        {
            BeginAnimation(AuraEnergyProperty, null);
            AuraEnergy = 0;
            return;
        }
        StartPulse();
        // Runs explicitly from peak to 0, e.g. peak 1.4 is clamped to 1 and decays to 0 over 1500
        // ms, easing out so most of the drop happens early.
        BeginAnimation(AuraEnergyProperty,
            new DoubleAnimation(Math.Clamp(peak, 0, 1), 0, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
    }

    /// <summary>Forces one animated ripple (used while previewing the surface).</summary>
    public void Ripple(double amplitude = 2.2, double milliseconds = 1500)
    {
        // With motion off the call does nothing at all, leaving Wobble unchanged.
        if (!GlassEnvironment.AllowMotion) return;
        StartPulse();
        BeginAnimation(WobbleProperty,
            new DoubleAnimation(amplitude, 0, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
    }

    /// <summary>
    /// Sets a liquid ripple that *sustains* while <paramref name="active"/>, then settles. A sustained
    /// level under the eased Wobble pulse is what makes the breathing smooth, instead of each
    /// transition easing back to stillness.
    /// </summary>
    public void SetLiquid(bool active, double amplitude = 1.5)
    {
        // Recorded first so mouse enter and leave can return to this level later.
        _sustained = active ? amplitude : 0;
        ApplyWobble(_sustained);
    }

    private void ApplyWobble(double target)
    {
        if (!GlassEnvironment.AllowMotion)
        {
            BeginAnimation(WobbleProperty, null);
            Wobble = 0;
            return;
        }
        // Easing back to 0 does not start the timer; OnPulse stops it once Wobble drops under
        // 0.03.
        if (target > 0) StartPulse();

        // One eased transition rather than a hard setter: the boundary breathes in and settles.
        BeginAnimation(WobbleProperty,
            new DoubleAnimation(target, TimeSpan.FromMilliseconds(target > 0 ? 600 : 800))
            {
                EasingFunction = SpringEase.Morph(target > 0 ? 0.6 : 0.8),
            });
    }

    /// <summary>
    /// Pauses the ~24fps pulse while the window is hidden, and restarts it when shown.
    /// </summary>
    public void SetMotionSuspended(bool suspended)
    {
        // Repeated calls with the same value are ignored, so a restart happens only on a real
        // change from suspended to running.
        if (_motionSuspended == suspended) return;
        _motionSuspended = suspended;

        // Resuming uses the same thresholds as OnPulse, so the timer restarts only if it would not
        // stop again on its first tick.
        if (suspended)
            _pulse?.Stop();
        else if (Wobble > 0.03 || AuraEnergy > 0.01)
            StartPulse();
    }

    /// <summary>Whether the pulse timer is running.</summary>
    internal bool IsPulseRunning => _pulse?.IsEnabled == true;

    /// <summary>
    /// The timer is created lazily on first need and reused afterwards; the Tick handler is
    /// attached only once, at creation.
    /// </summary>
    private void StartPulse()
    {
        if (_motionSuspended) return;

        if (_pulse is null)
        {
            // Render priority lets the ticks run alongside layout and drawing rather than behind
            // lower-priority dispatcher work.
            _pulse = new DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(42), // ~24fps
            };
            _pulse.Tick += OnPulse;
        }

        if (!_pulse.IsEnabled)
            _pulse.Start();
    }

    private void OnPulse(object? sender, EventArgs e)
    {
        // Below both thresholds the surface counts as still: the timer stops, the phase resets so
        // the outline returns to its rest shape, and one final redraw shows that.
        if (Wobble < 0.03 && AuraEnergy < 0.01)
        {
            _pulse!.Stop();
            _phase = 0;
            InvalidateVisual();
            return;
        }

        // At 42 ms per tick the phase grows by about 3 per second; the sweep repeats every 256
        // ticks, roughly 10.8 s.
        _phase += 0.125;

        // Only the wobble outline, the aura and the sweep depend on the phase; the cached layers
        // are reused as they are.
        InvalidateVisual();
    }

    /// <summary>
    /// Samples what lies behind this surface and rebuilds the glass layers from it.
    ///
    /// <para>Called by the host whenever something behind the window changes (a move, a resize,
    /// theme, wallpaper); deliberately not polled.</para>
    /// </summary>
    public void RefreshBackdrop()
    {
        // Capture may return null; that null also clears the backdrop when material is disallowed
        // or when nothing was captured before.
        var captured = BackdropSampler.Capture(this);
        if (captured is null && _backdrop is not null && GlassEnvironment.AllowMaterial)
            return; // keep the last of it rather than going flat because one read failed
        _backdrop = captured;
        // The layer key records only whether a backdrop exists, not its image, so the cache is
        // invalidated here explicitly.
        _hasLayers = false;
        // The shadow opacity depends on the backdrop luminance, so it is recomputed with each
        // capture.
        UpdateShadow();
        InvalidateVisual();
    }

    /// <summary>
    /// The lens *grows in* rather than appearing: refraction runs from nothing to full over
    /// <paramref name="milliseconds"/>, so freshly-materialized glass reads as an object being
    /// brought into focus.
    /// </summary>
    public void Materialize(double milliseconds = 380)
    {
        // With motion off the lens appears at full refraction immediately, with any running
        // animation removed so the value takes effect.
        if (!GlassEnvironment.AllowMotion)
        {
            BeginAnimation(RefractionProperty, null);
            Refraction = 1;
            return;
        }
        // Starts at 0.15 rather than 0; since the layer key rounds refraction to steps of 0.05,
        // this animation triggers up to 17 layer rebuilds as it passes through those steps.
        BeginAnimation(RefractionProperty,
            new DoubleAnimation(0.15, 1, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = SpringEase.Morph(milliseconds / 1000),
            });
    }

    /// <summary>Fires a one-shot light burst from <paramref name="origin"/> that decays on its own.</summary>
    public void Illuminate(Point origin)
    {
        // GlowOrigin is left untouched when lighting is disallowed, so no burst ever draws.
        if (!GlassEnvironment.AllowLighting) return;

        GlowOrigin = origin;
        // The burst starts at 0.85 and decays to 0 in 620 ms; OnRender stops drawing it once it
        // falls to 0.01 or below.
        BeginAnimation(GlowProperty, new DoubleAnimation(0.85, 0, TimeSpan.FromMilliseconds(620))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        // Hover raises the wobble to at least 1.7 while keeping a higher sustained level, e.g.
        // _sustained 2.2 stays at 2.2; ApplyWobble still applies the motion permission.
        if (InteractiveLight)
            ApplyWobble(Math.Max(_sustained, 1.7));
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!InteractiveLight || !GlassEnvironment.AllowLighting) return;
        // Suspended surfaces ignore moves so no redraw is requested while hidden.
        if (_motionSuspended) return;

        // The specular tracks the cursor, but at most once per ~33 ms so a fast sweep cannot
        // flood the dispatcher with redraws.
        long now = Environment.TickCount64;
        // With a 33 ms gap the highlight updates at most about 30 times a second; moves inside the
        // gap are dropped, not queued.
        if (now - _lastLightTick < 33) return;
        _lastLightTick = now;

        Specular = e.GetPosition(this);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (!InteractiveLight) return;

        // Clearing to the sentinel happens even when lighting is disallowed, so no stale highlight
        // remains if lighting is later allowed.
        Specular = NoLight;
        ApplyWobble(_sustained);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = RenderSize;
        double w = size.Width, h = size.Height;
        // A surface one pixel or smaller draws nothing, which also keeps the inset arithmetic
        // below from working on degenerate sizes.
        if (w <= 1 || h <= 1) return;

        // Rebuilt every frame because the outline follows _phase and Wobble; every fill below is
        // clipped to this shape.
        var edge = Outline(size, 0);

        // High contrast replaces the whole stack with system window colours and returns before any
        // cached layer or light is built.
        if (GlassEnvironment.HighContrast)
        {
            drawingContext.DrawGeometry(SystemColors.WindowBrush, null, edge);
            StrokeInset(drawingContext, size, SystemColors.WindowTextBrush, 0.75, 1.5);
            return;
        }

        // The tones, strokes, and gradients below are cached and rebuilt only when their inputs
        // change. Only the animated bits — the aura and sweep (phase) and the cursor highlight
        // (Specular) — are built per frame.
        EnsureLayers(w, h);
        // Rebuilt per frame because both depend on _phase, and the aura also on AuraEnergy; each
        // returns null when it has nothing to draw.
        _auraBrush = BuildAuraBrush();
        _sweepBrush = BuildSweepBrush();

        // Only present when a backdrop was captured and material is allowed; the two lens rings
        // follow the same rule.
        if (_backdropBrush is not null)
            drawingContext.DrawGeometry(_backdropBrush, null, edge);

        if (_outerLensPen is not null)
            Stroke(drawingContext, size, _outerLensPen, _outerLensInset);
        if (_innerLensPen is not null)
            Stroke(drawingContext, size, _innerLensPen, _innerLensInset);

        drawingContext.DrawGeometry(_baseBrush, null, edge);
        drawingContext.DrawGeometry(_veilBrush, null, edge);        // what puts depth INTO the glass
        drawingContext.DrawGeometry(_sheenBrush, null, edge);       // the broad one-sided sheen
        if (_sweepBrush != null)
            drawingContext.DrawGeometry(_sweepBrush, null, edge);   // one slow diagonal pass (Liquid Glass)
        drawingContext.DrawGeometry(_depthBrush, null, edge);       // contact shading at the base
        if (_tintBrush != null)
            drawingContext.DrawGeometry(_tintBrush, null, edge);

        // The aura washes the surface beneath the rim strokes.
        if (_auraBrush != null)
            drawingContext.DrawGeometry(_auraBrush, null, edge);
        // Three light bands step inward from the edge, followed by the hairline rim and the
        // diagonal highlight.
        for (int i = 0; i < _bandPens.Length; i++)
            Stroke(drawingContext, size, _bandPens[i]!, 1.75 + _ringWidth * i + _ringWidth / 2);
        // The inset equals half the rim's 0.75 thickness, so the hairline lies just inside the
        // outer edge.
        Stroke(drawingContext, size, _rimPen, 0.375);
        Stroke(drawingContext, size, _highlightPen, 1.4);

        // Lights are the last layers, so skipping them here leaves the rest of the glass intact.
        if (!GlassEnvironment.AllowLighting) return;

        var cursor = Specular;
        if (!double.IsNaN(cursor.X))
            DrawLight(drawingContext, edge, cursor, Math.Max(w, h) * 0.6, 34);

        double glow = Math.Clamp(Glow, 0, 1);
        var burst = GlowOrigin;
        if (glow > 0.01 && !double.IsNaN(burst.X))
            DrawLight(drawingContext, edge, burst, Math.Max(w, h) * (0.35 + 0.65 * glow), (byte)(58 * glow));
    }

    /// <summary>
    /// The aurora wash: a gradient in the surface's two colours whose direction rotates with the
    /// pulse. Kept faint so it reads as the surface breathing rather than a light dropped on it.
    /// </summary>
    private LinearGradientBrush? BuildAuraBrush()
    {
        // An unused or resting aura contributes nothing — and costs no gradient stops.
        double energy = Math.Clamp(AuraEnergy, 0, 1);
        if (energy < 0.01 || !GlassEnvironment.AllowAura) return null;

        // The gradient direction turns with the phase, which stays at 0 while the pulse is stopped.
        double a = _phase * 0.14 * _auraSpeed;
        // The end points sit 0.72 from the centre in relative units, so the gradient axis always
        // spans 1.44, reaching past the corners on diagonals.
        double dx = Math.Cos(a) * 0.72, dy = Math.Sin(a) * 0.72;
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0.5 - dx, 0.5 - dy),
            EndPoint = new Point(0.5 + dx, 0.5 + dy),
        };
        var c = _auraPrimary;
        var s = _auraSecondary;
        // Both ends are fully transparent so the wash never has a hard edge; the inner alphas
        // scale with energy, e.g. energy 0.5 gives 16, 23 and 9.
        brush.GradientStops.Add(new GradientStop(
            Color.FromArgb(0, c.R, c.G, c.B), 0));
        brush.GradientStops.Add(new GradientStop(Alpha(c, 32 * energy), 0.20));
        brush.GradientStops.Add(new GradientStop(Alpha(s, 46 * energy), 0.38));
        brush.GradientStops.Add(new GradientStop(Alpha(s, 18 * energy), 0.70));
        brush.GradientStops.Add(new GradientStop(
            Color.FromArgb(0, s.R, s.G, s.B), 1));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Clamping before the cast keeps an out-of-range alpha from wrapping around as a byte would.
    /// </summary>
    private static Color Alpha(Color color, double alpha) =>
        Color.FromArgb((byte)Math.Clamp(alpha, 0, 255), color.R, color.G, color.B);

    /// <summary>
    /// One slow diagonal pass of light across the glass — the "Liquid Glass" sweep. It advances
    /// with the phase, so it appears only while the pulse is running.
    /// </summary>
    private LinearGradientBrush? BuildSweepBrush()
    {
        // Gated on the running timer, so the sweep appears only while wobble or aura is animating
        // and disappears as soon as the pulse stops.
        if (_pulse == null || !_pulse.IsEnabled || !GlassEnvironment.AllowLighting) return null;

        // Maps the phase into a 0..1 cycle; e.g. _phase 16 gives 1.6 % 3.2 / 3.2 = 0.5, a centre
        // of 0.525 and stops at 0.305, 0.525 and 0.745.
        double phase = (_phase * 0.1) % 3.2 / 3.2;
        // The pass runs from above the card:  -0.35 @ phase 0  →  1.40 @ phase 1.
        double center = -0.35 + phase * 1.75;
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 1), // ~135° — a diagonal pass, not a top-edge streak
        };
        // Stops can fall outside 0..1 at the ends of the cycle, so the band slides fully on and
        // off the surface.
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), center - 0.22));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(46, 255, 255, 255), center));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), center + 0.22));
        brush.Freeze();
        return brush;
    }

    /// <param name="inset">
    /// How far inside the card the outline sits. This is an *inset*, never a new size: the
    /// outline always strokes on the drawn geometry's own boundary, so a stroke that grows
    /// does so toward the centre. Asking for a bigger rectangle would instead grow the whole
    /// card and move the very edge the ring is meant to sit on.
    /// </param>
    private Geometry Outline(Size size, double inset) =>
        Squircle.Outline(
            size.Width - 2 * inset, size.Height - 2 * inset,
            Math.Max(0, CornerRadius - inset), _phase, Wobble);

    /// <summary>
    /// Skips any ring whose inset would leave zero or negative width or height.
    /// </summary>
    private void Stroke(DrawingContext dc, Size size, Pen pen, double inset)
    {
        if (size.Width - 2 * inset <= 0 || size.Height - 2 * inset <= 0) return;

        dc.PushTransform(OffsetOf(inset));
        dc.DrawGeometry(null, pen, Outline(size, inset));
        dc.Pop();
    }

    /// <summary>
    /// A radial falloff aimed at <paramref name="center"/> and clipped to the card's outline.
    /// </summary>
    private static void DrawLight(DrawingContext dc, Geometry geometry, Point center,
        double radius, byte alpha)
    {
        // A zero alpha or radius would draw nothing visible, so the brush is never built for it.
        if (alpha == 0 || radius <= 0) return;

        // Absolute mapping puts the centre and radius in element coordinates, the same space as
        // the mouse position and GlowOrigin.
        var brush = new RadialGradientBrush(
            Color.FromArgb(alpha, 255, 255, 255), Colors.Transparent)
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = center,
            GradientOrigin = center,
            RadiusX = radius,
            RadiusY = radius,
        };
        brush.Freeze();

        // Filling the card geometry is what clips the light to the outline.
        dc.DrawGeometry(brush, null, geometry);
    }

    /// <summary>
    /// The laminated glass stack, built only when its geometry or inputs change. Called from
    /// <c>OnRender</c>, where the measured size is known.
    /// </summary>
    private void EnsureLayers(double width, double height)
    {
        bool material = GlassEnvironment.AllowMaterial;
        // Disallowing material drops the backdrop here, which turns every opacity below to 1 and
        // removes the lens layers.
        var backdrop = material ? _backdrop : null;
        var tint = Tint;
        // Values are rounded before comparison so tiny changes reuse the cache: opacity to 0.01,
        // refraction to 0.05 steps and size to 8 px buckets.
        var key = (Dark: false, Motion: material, Backdrop: backdrop is not null, Density,
            Opacityx100: (int)Math.Round(Math.Clamp(MaterialOpacity, .30, 1) * 100),
            Refractionx100: (int)Math.Round(Math.Clamp(Refraction, 0, 1) * 20),
            Widthx8: (int)Math.Round(width / 8), Height8: (int)Math.Round(height / 8),
            TintArgb: ((uint)tint.A << 24) | ((uint)tint.R << 16) | ((uint)tint.G << 8) | tint.B);
        // The same key with the flag set means every cached brush and pen is still current.
        if (_hasLayers && _key == key) return;

        _key = key;
        _hasLayers = true;

        bool thick = Density == GlassDensity.Thick;
        double refraction = Math.Clamp(Refraction, 0, 1);

        // Optical edge depth scales with the panel's smaller dimension: 13% of the short side
        // for Thick, 10% for Thin. Clamped to [4, 16] so a tiny chip still gets a visible bevel
        // and a huge panel caps at 16px.
        double band = Math.Clamp(Math.Min(width, height) * (thick ? 0.13 : 0.1), 4, 16);
        // With a band of 12 each ring is 4 wide; the 0.75 floor only matters for bands under 2.25,
        // which the clamp above already prevents.
        _ringWidth = Math.Max(0.75, band / 3);

        // Without a backdrop the fog is opaque; over a backdrop it follows the material opacity,
        // raised to at least the frost the backdrop's luminance needs for legibility.
        double opacity = Math.Clamp(MaterialOpacity, .30, 1);
        // E.g. opacity 0.72 on Thin gives 0.9 at the top, 0.7776 in the middle and 0.7416 at the
        // bottom, so the glass is clearer lower down.
        double surfaceOpacity = backdrop is null ? 1 : Math.Clamp(opacity * (thick ? 1.28 : 1.25), 0, 1);
        double fogOpacity = backdrop is null ? 1 : Math.Clamp(opacity * (thick ? 1.11 : 1.08), 0, 1);
        double fieldOpacity = backdrop is null ? 1 : Math.Clamp(opacity * (thick ? 1.06 : 1.03), 0, 1);
        if (backdrop is not null)
        {
            // A light backdrop needs no extra frost, while a dark one raises every stop to the
            // frost RequiredFrost returns.
            double surfaceFrost = RequiredFrost(backdrop.Luminance, dark: false);
            surfaceOpacity = Math.Max(surfaceOpacity, surfaceFrost);
            fogOpacity = Math.Max(fogOpacity, surfaceFrost);
            fieldOpacity = Math.Max(fieldOpacity, surfaceFrost);
        }

        // One broad top-to-bottom gradient is the base paint of the glass.
        var surface = new LinearGradientBrush
        {
            StartPoint = new Point(.5, 0), EndPoint = new Point(.5, 1),
        };
        // Opacities are at most 1 here, so the cast to byte stays within 0..255.
        surface.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(surfaceOpacity * 255), 255, 255, 255), 0));
        surface.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(fogOpacity * 255), 240, 244, 250), .46));
        surface.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(fieldOpacity * 255), 206, 215, 231), 1));
        _baseBrush = Frozen(surface);

        // Frost veil: a faint top-down whitening wash over the sampled lens.
        _veilBrush = Frozen(VerticalGradient(Colors.White, 18, 6));

        var sheen = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
        };
        sheen.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(48 * refraction), 255, 255, 255), 0.00));
        sheen.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(22 * refraction), 255, 255, 255), 0.22));
        sheen.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.55));
        sheen.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(16 * refraction), 255, 255, 255), 1.00));
        _sheenBrush = Frozen(sheen);

        // Whitens from the bottom edge up to 55% of the height, fading to transparent there.
        var depth = new LinearGradientBrush(
            Color.FromArgb(56, 255, 255, 255), Color.FromArgb(0, 255, 255, 255),
            new Point(0.5, 1), new Point(0.5, 0.55));
        _depthBrush = Frozen(depth);

        // The status tint rides over the optical stack instead of flattening it into a sticker.
        _tintBrush = tint.A == 0 ? null : Frozen(VerticalGradient(tint,
            (byte)(tint.A * 0.85), (byte)(tint.A * 0.45)));

        _rimPen = FrozenPen(
            Frozen(new SolidColorBrush(Color.FromArgb(46, 0, 0, 0))), 0.75);

        // The diagonal highlight strengthens with refraction.
        double v = 0.55 + 0.45 * refraction;
        var highlight = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
        };
        highlight.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(216 * v), 255, 255, 255), 0.00));
        highlight.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(96 * v), 255, 255, 255), 0.30));
        highlight.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(20 * v), 255, 255, 255), 0.55));
        highlight.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(122 * v), 255, 255, 255), 1.00));
        _highlightPen = FrozenPen(Frozen(highlight), 1.3);

        // Three light bands fading inward from the edge, slightly stronger for thick glass.
        byte[] bandTones = thick ? [42, 20, 9] : [36, 17, 7];
        for (int i = 0; i < bandTones.Length; i++)
        {
            // Tones scale with refraction, and the bottom of each band is 45% of its top, e.g. 36
            // becomes 36 at the top and 16 at the bottom.
            byte tone = (byte)(bandTones[i] * refraction);
            var paint = VerticalGradient(Colors.White, tone, (byte)(tone * 0.45));
            _bandPens[i] = FrozenPen(Frozen(paint), _ringWidth);
        }

        // Called last so the lens layers use the same band and refraction as the strokes above.
        BuildLensLayers(backdrop, width, height, band, refraction);
    }

    /// <summary>
    /// The minimum frost that keeps content legible over a backdrop of the given luminance,
    /// kept smooth and within [0, 1].
    /// </summary>
    private static double RequiredFrost(double backdropLuminance, bool dark)
    {
        double anchor = dark ? 0.08 : 0.95;
        double s = Math.Clamp(backdropLuminance, 0, 1);
        // Light mode only: e.g. luminance 0.3 gives 0.26 / 0.65 = 0.4, 0.1 gives about 0.54, and
        // anything at 0.56 or above gives 0. The 0.05 floor keeps the divisor away from zero near
        // the anchor.
        return Math.Clamp(dark
            ? (s - 0.2) / Math.Max(0.05, s - anchor)
            : (0.56 - s) / Math.Max(0.05, anchor - s), 0, 1);
    }

    /// <summary>
    /// Builds the lens layers from the sampled backdrop: the backdrop itself and two magnified
    /// rings along the edge that read as refraction.
    /// </summary>
    private void BuildLensLayers(BackdropCapture? backdrop, double width, double height,
        double band, double refraction)
    {
        // Without a backdrop all three lens fields are cleared, so OnRender draws none of them.
        if (backdrop == null)
        {
            _backdropBrush = null;
            _outerLensPen = _innerLensPen = null;
            return;
        }

        var size = new Size(width, height);

        // The full-size backdrop is drawn unzoomed and uninset as the bottom layer.
        _backdropBrush = LensBrush(backdrop, size, 1, 0);

        // Two half-band rings, each centred on its own inset path so they meet without a gap.
        double halfBand = band / 2;
        _outerLensInset = halfBand / 2;
        _innerLensInset = halfBand + halfBand / 2;
        // The outer ring is magnified more, e.g. 1.3 at full refraction against 1.12 for the inner
        // ring.
        _outerLensPen = FrozenPen(LensBrush(backdrop, size, 1 + .30 * refraction, _outerLensInset), halfBand);
        _innerLensPen = FrozenPen(LensBrush(backdrop, size, 1 + .12 * refraction, _innerLensInset), halfBand);
    }

    /// <summary>
    /// A slice of the sampled backdrop, mapped from physical to layout coordinates.
    ///
    /// <para>The small zoom is taken around the surface centre, so the edge sample is stretched
    /// away from the middle. That is a water lens, not a reflection inversion: no content
    /// mirroring and no cursor displacement.</para>
    /// </summary>
    private static ImageBrush LensBrush(BackdropCapture backdrop, Size size, double zoom, double inset)
    {
        var viewport = backdrop.Viewport;
        // The ratio maps physical pixels to layout units using the layout size plus 10; a surface
        // of 1 pixel or less falls back to 1 to avoid a tiny divisor.
        double physicalToLayoutX = backdrop.Surface.Width > 1
            ? (size.Width + 10) / backdrop.Surface.Width
            : 1;
        double physicalToLayoutY = backdrop.Surface.Height > 1
            ? (size.Height + 10) / backdrop.Surface.Height
            : 1;
        var native = new Rect(
            viewport.X * physicalToLayoutX,
            viewport.Y * physicalToLayoutY,
            viewport.Width * physicalToLayoutX,
            viewport.Height * physicalToLayoutY);
        double centerX = size.Width / 2, centerY = size.Height / 2;
        // Scales the viewport's position about the surface centre and shifts it back by the inset;
        // e.g. zoom 1.3 moves an origin at -5 on a 300-wide surface to 150 - 155 * 1.3 - inset.
        var rect = new Rect(centerX + (native.X - centerX) * zoom - inset,
            centerY + (native.Y - centerY) * zoom - inset,
            native.Width * zoom, native.Height * zoom);
        // Fill with an absolute viewport stretches the captured image to exactly the computed
        // rectangle, and TileMode.None leaves anything outside it unpainted.
        var brush = new ImageBrush(backdrop.Image)
        {
            Stretch = Stretch.Fill,
            TileMode = TileMode.None,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = rect,
        };
        brush.Freeze();
        return brush;
    }

    private static LinearGradientBrush VerticalGradient(Color color, byte topAlpha, byte bottomAlpha)
    {
        return new LinearGradientBrush(
            Color.FromArgb(topAlpha, color.R, color.G, color.B),
            Color.FromArgb(bottomAlpha, color.R, color.G, color.B),
            new Point(0.5, 0), new Point(0.5, 1));
    }

    /// <summary>
    /// Frozen freezables are read-only and cheaper to render; anything that cannot freeze is
    /// returned as it is.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        if (freezable.CanFreeze) freezable.Freeze();
        return freezable;
    }

    private static Pen FrozenPen(Brush brush, double thickness)
    {
        var pen = new Pen(brush, thickness);
        if (pen.CanFreeze) pen.Freeze();
        return pen;
    }

    /// <summary>
    /// Registered for both Density and Elevated, the two dependency properties the shadow reads.
    /// </summary>
    private static void OnMaterialChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((GlassSurface)d).UpdateShadow();

    /// <summary>
    /// Sets the floating drop shadow, deeper for thick glass and scaled by the sampled
    /// backdrop's luminance (0.5 when there is no sample).
    /// </summary>
    private void UpdateShadow()
    {
        // Clearing Effect removes the shadow entirely rather than drawing a transparent one.
        if (!Elevated) { Effect = null; return; }

        bool thick = Density == GlassDensity.Thick;
        double baseAlpha = thick ? 0.34 : 0.27;
        // luminance stays 0..1, so the base dominates and the modulation only fine-tunes it.
        double luminance = _backdrop?.Luminance ?? .5;
        // E.g. Thin at luminance 0.5 gives 0.27 * 1.025 = about 0.28; Thick at luminance 1 gives
        // 0.476, clamped to 0.46.
        double alpha = baseAlpha * (.65 + .75 * luminance);
        Effect = new DropShadowEffect
        {
            Color = Colors.Black,
            Direction = 270,
            ShadowDepth = thick ? 3 : 2,
            BlurRadius = thick ? 15 : 11,
            Opacity = Math.Clamp(alpha, .1, .46),
            RenderingBias = RenderingBias.Performance,
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        GlassEnvironment.Changed += OnEnvironmentChanged;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        GlassEnvironment.Changed -= OnEnvironmentChanged;
        // Stops the timer but keeps it; the next StartPulse can restart it.
        _pulse?.Stop();
    }

    private void OnEnvironmentChanged(object? sender, EventArgs e)
    {
        // Environment switches change what EnsureLayers builds without changing its key, so the
        // cache flag is cleared to force a rebuild.
        _hasLayers = false;
        // Environment changes don't touch Density or Elevated, so the shadow is refreshed here too.
        UpdateShadow();
        InvalidateVisual();
    }
}
