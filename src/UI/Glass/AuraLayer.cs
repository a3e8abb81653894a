/*
 * Draws a rotating, glowing ring around an indicator using two child layers, a blurred halo and a
 * sharper rim, whose OnRender both call back into RenderPass. Energy, set directly or animated by
 * Glow and Burst, gates and scales the drawing. While Energy is above a small threshold, a 50 ms
 * DispatcherTimer advances a shared phase that turns the conic brushes and drives the breathing,
 * and eases a smoothed voice level toward Level. UpdateGeometry derives sizes and blur effects
 * from Spread and Inset, and reruns when those or the glass environment change.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace VoxLocal.UI.Glass;

/// <summary>
/// Anneau lumineux à dégradé conique dessiné autour de l'indicateur.
///
/// Deux passes, chacune portée par son propre élément :
///  - Bloom  : halo gonflé au-delà de l'indicateur, adouci par un BlurEffect.
///  - Rim    : anneau épousant la pastille, légèrement flouté.
/// L'animation fait tourner la brosse conique de chaque passe ; halo et anneau
/// tournent en sens opposés.
/// </summary>
public sealed class AuraLayer : FrameworkElement
{
    // Gonflement maximal du halo.
    private const double SwellMax = 1.3;
    /// <summary>
    /// Scale applied to the square conic image around its centre; since 1.45 exceeds √2 ≈ 1.414,
    /// the rotated image still covers the whole painted box at any angle, 45° included.
    /// </summary>
    private const double Cover = 1.45;      // couvre l'overlay à pleine rotation

    /// <summary>
    /// Values above 0.005 start the clock and values below 0.01 draw nothing; rendering clamps the
    /// value to 0–1.
    /// </summary>
    public static readonly DependencyProperty EnergyProperty =
        DependencyProperty.Register(nameof(Energy), typeof(double), typeof(AuraLayer),
            new PropertyMetadata(0.0, OnEnergyChanged));

    /// <summary>
    /// Has no change callback and is read only on clock ticks, so changing it while the clock is
    /// stopped has no visible effect.
    /// </summary>
    public static readonly DependencyProperty LevelProperty =
        DependencyProperty.Register(nameof(Level), typeof(double), typeof(AuraLayer),
            new PropertyMetadata(0.0));

    /// <summary>Recul des passes depuis le bord du visuel.</summary>
    public static readonly DependencyProperty InsetProperty =
        DependencyProperty.Register(nameof(Inset), typeof(double), typeof(AuraLayer),
            new PropertyMetadata(14.0, OnGeometryChanged));

    /// <summary>
    /// Rayon d'arrondi de l'anneau. 999 le fait converger vers une capsule.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register(nameof(CornerRadius), typeof(double), typeof(AuraLayer),
            new PropertyMetadata(999.0, OnRepaintNeeded));

    /// <summary>Débord du halo en pixels, capé par la marge Inset.</summary>
    public static readonly DependencyProperty SpreadProperty =
        DependencyProperty.Register(nameof(Spread), typeof(double), typeof(AuraLayer),
            new PropertyMetadata(17.0, OnGeometryChanged));

    public static readonly DependencyProperty SpeedProperty =
        DependencyProperty.Register(nameof(Speed), typeof(double), typeof(AuraLayer),
            new PropertyMetadata(1.0, OnRepaintNeeded));

    // Palette par défaut : un seul bleu.
    private static readonly Color[] Neutral =
    {
        Color.FromRgb(0x4C, 0x8D, 0xFF),
    };

    private readonly Pass _bloom;
    private readonly Pass _rim;
    /// <summary>
    /// Stays null until SetPalette runs; until then each brush fetches the wheel for the current
    /// palette.
    /// </summary>
    private ImageSource? _wheel;
    private DispatcherTimer? _clock;
    /// <summary>
    /// Grows by 0.15 per tick and drives both rotation and breathing; it is reset to 0 when the
    /// clock stops itself.
    /// </summary>
    private double _phase;
    private double _smoothLevel;
    private bool _motionSuspended;
    private bool _pulsing;
    private Color[] _palette = Neutral;
    private double _bloomBlur = 12;     // rayon BlurEffect de la couche de halo
    private double _bloomGrow = 8;      // gonflement du halo au-delà de l'indicateur
    private double _rimBlur = 2.5;      // rayon BlurEffect de l'anneau
    private double _rimGrow = 2.5;      // recul de l'anneau depuis le bord posé par l'appelant
    private bool _bloomEnabled = true;

    /// <summary>
    /// Children are added bloom first, so the rim renders above the halo; UpdateGeometry here works
    /// from the default Spread and Inset.
    /// </summary>
    public AuraLayer()
    {
        _bloom = new Pass(this, sharp: false);
        _rim = new Pass(this, sharp: true);
        AddVisualChild(_bloom);
        AddVisualChild(_rim);

        IsHitTestVisible = false;
        Focusable = false;
        UpdateGeometry();
        Loaded += (_, _) =>
        {
            GlassEnvironment.Changed += OnEnvironmentChanged;
            // A clock stopped by Unloaded restarts while something is still visible or fading.
            if (Energy > 0.005 || _smoothLevel > 0.01)
                StartClock();
        };
        Unloaded += (_, _) =>
        {
            GlassEnvironment.Changed -= OnEnvironmentChanged;
            _clock?.Stop();
        };
    }

    public double Energy { get => (double)GetValue(EnergyProperty); set => SetValue(EnergyProperty, value); }
    public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }
    public double Inset { get => (double)GetValue(InsetProperty); set => SetValue(InsetProperty, value); }
    public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public double Spread { get => (double)GetValue(SpreadProperty); set => SetValue(SpreadProperty, value); }
    public double Speed { get => (double)GetValue(SpeedProperty); set => SetValue(SpeedProperty, value); }

    public void SetPalette(params Color[] colors)
    {
        _palette = colors.Length == 0 ? Neutral : colors;
        _wheel = ConicWheel.Get(_palette);
        Repaint();
    }

    public void Glow(double energy, double milliseconds = 520)
    {
        energy = Math.Clamp(energy, 0, 1);
        if (!GlassEnvironment.AllowAura)
            energy = 0;
        // Without motion, the running animation is removed first, because an active animation
        // would otherwise hide the local value set next.
        if (!GlassEnvironment.AllowMotion)
        {
            BeginAnimation(EnergyProperty, null);
            Energy = energy;
            return;
        }

        var animation = new DoubleAnimation(energy, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = SpringEase.Morph(milliseconds / 1000.0),
        };
        BeginAnimation(EnergyProperty, animation);
    }

    /// <summary>Active ou coupe la respiration rapide du halo.</summary>
    public void SetPulsing(bool pulsing)
    {
        if (_pulsing == pulsing)
            return;
        _pulsing = pulsing;

        // Below that threshold the clock stays stopped; the next rise of Energy above it starts
        // the clock, which then uses the pulsing mode.
        if (pulsing && Energy > 0.005)
            StartClock();

        Repaint();
    }

    /// <summary>Vrai lorsque la respiration rapide est active. Sert aux tests.</summary>
    internal bool IsPulsing => _pulsing;

    /// <summary>Vrai lorsque la minuterie d'animation tourne.</summary>
    internal bool IsClockRunning => _clock?.IsEnabled == true;

    /// <summary>Halo qui s'amplifie d'un coup puis s'éteint.</summary>
    public void Burst(double peak = 0.85, double milliseconds = 1500)
    {
        if (!GlassEnvironment.AllowAura || !GlassEnvironment.AllowMotion)
        {
            // Relâche toute animation en cours avant de poser l'énergie à zéro.
            BeginAnimation(EnergyProperty, null);
            Energy = 0;
            return;
        }

        // Jumps to the clamped peak and eases out to zero; OnEnergyChanged starts the clock, and
        // the clock stops itself once energy and level fade.
        var animation = new DoubleAnimation(Math.Clamp(peak, 0, 1), 0, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        BeginAnimation(EnergyProperty, animation);
    }

    protected override int VisualChildrenCount => 2;
    protected override Visual GetVisualChild(int index) => index == 0 ? _bloom : _rim;
    protected override Size MeasureOverride(Size availableSize)
    {
        _bloom.Measure(availableSize);
        _rim.Measure(availableSize);
        // Reports a zero desired size, so the layer never pushes on its parent's layout and simply
        // draws over whatever size it is arranged to.
        return default;
    }
    protected override Size ArrangeOverride(Size finalSize)
    {
        var bounds = new Rect(finalSize);
        _bloom.Arrange(bounds);
        _rim.Arrange(bounds);
        return finalSize;
    }

    /// <summary>
    /// Halo scale factor: with breath 1 it gives 1.0 with no voice and 1.26 at full smoothed level,
    /// and is never above SwellMax.
    /// </summary>
    private double Swell(double breath)
        => Math.Min(SwellMax, 0.9 + 0.1 * breath + 0.26 * _smoothLevel);

    private void RenderPass(DrawingContext dc, Size size, bool sharp)
    {
        double energy = Math.Clamp(Energy, 0, 1);
        if (energy < 0.01 || !GlassEnvironment.AllowAura)
            return;
        if (!sharp && !_bloomEnabled)
            return;

        // The drawn area is the arranged size minus Inset on each side. At the nominal 50 ms tick
        // the phase advances 3 per second, so pulsing breath repeats about every 1.1 s and resting
        // breath about every 7 s.
        var inset = Inset;
        var w = size.Width - 2 * inset;
        var h = size.Height - 2 * inset;
        if (w <= 2 || h <= 2)
            return;

        // Respiration : rapide en mode pulsé, lente au repos.
        double breath = _pulsing
            ? 0.72 + 0.28 * Math.Sin(_phase * 1.85)
            : 0.82 + 0.18 * Math.Sin(_phase * 0.3);

        // Le niveau de la voix renforce l'intensité.
        double drive = Math.Clamp(energy * breath * (1d + 0.45 * _smoothLevel), 0, 1);

        // Example: energy 0.8, breath 1 and smoothed level 0.5 give drive 0.8 × 1 × 1.225 = 0.98;
        // the clamp keeps louder input at full opacity.
        if (sharp)
        {
            DrawRim(dc, w, h, inset, drive);
            return;
        }

        // Bloom : deux roues gonflées au-delà de l'indicateur, adoucies par le BlurEffect
        // de la couche ; la première tourne en sens inverse, décalée de 180°.
        double swell = Swell(breath);
        // Both wheels share one squircle of the inner area, which DrawWheel scales outward. With
        // default settings _bloomGrow is about 4.8, so at swell 1 the wheels reach about 4.8 and
        // 2.8 pixels beyond it.
        var shape = Squircle.Get(w, h, CornerRadius);
        dc.PushOpacity(drive * 0.78);
        DrawWheel(dc, shape, w, h, inset, _bloomGrow * swell, 0.42, pass: 1);
        DrawWheel(dc, shape, w, h, inset, _bloomGrow * 0.58 * swell, 1.0, pass: 0);
        dc.Pop();
    }

    /// <summary>
    /// Anneau : la même roue conique sur un squircle gonflé de _rimGrow au-delà
    /// de la zone intérieure.
    /// </summary>
    private void DrawRim(DrawingContext dc, double w, double h, double inset, double drive)
    {
        var grow = _rimGrow;
        // The squircle is grown by grow on every side, its corner radius grows by the same amount,
        // and it is shifted so it stays centred on the inner area.
        var shape = Squircle.Get(w + 2 * grow, h + 2 * grow, CornerRadius + grow);
        var translate = new TranslateTransform(inset - grow, inset - grow);
        translate.Freeze();

        dc.PushOpacity(drive * 0.92);
        dc.PushTransform(translate);
        dc.DrawGeometry(ConicBrush(0), null, shape);
        dc.Pop();
        dc.Pop();
    }

    private void DrawWheel(DrawingContext dc, Geometry shape,
        double w, double h, double inset, double grow, double opacity, int pass)
    {
        // Mise à l'échelle de (w + 2grow)/w dans chaque axe, centrée au milieu du visuel.
        var sx = (w + 2 * grow) / w;
        var sy = (h + 2 * grow) / h;
        double cx = inset + w / 2, cy = inset + h / 2;
        // Shifts the shape by inset, then scales it about the centre: for w 100 and grow 5, sx is
        // 1.1, so the left edge lands at inset − 5 and the right edge at inset + 105.
        var transform = new MatrixTransform(sx, 0, 0, sy,
            sx * inset + cx * (1 - sx), sy * inset + cy * (1 - sy));
        transform.Freeze();

        dc.PushOpacity(opacity);
        dc.PushTransform(transform);
        dc.DrawGeometry(ConicBrush(pass), null, shape);
        dc.Pop();
        dc.Pop();
    }

    private void UpdateGeometry()
    {
        // Le débord est borné par la marge réservée autour de l'indicateur.
        var spread = Math.Max(4.0, Math.Min(Spread, Inset - 1.5));

        // The spread is capped at Inset − 1.5 and floored at 4; the defaults Spread 17 and Inset
        // 14 give 12.5, so the halo blur is 6.25, the halo grow about 4.81, and the rim grow and
        // blur about 1.44 and 1.31.
        _bloomBlur = spread * 0.5;
        _bloomGrow = spread * 0.5 / SwellMax;
        _rimGrow = Math.Clamp(spread * 0.115, 1.25, 4.0);
        _rimBlur = Math.Clamp(spread * 0.105, 1.25, 4.0);

        if (!GlassEnvironment.AllowAura)
        {
            _bloom.Effect = null;
            _rim.Effect = null;
            _bloomEnabled = false;
            return;
        }

        // Sous Tier 2, pas de BlurEffect ni de halo : le rendu logiciel serait trop lent.
        bool halo = (RenderCapability.Tier >> 16) >= 2;
        // The tier is read from the high word of RenderCapability.Tier; below tier 2 both blur
        // effects are dropped, not only the halo.
        _bloomEnabled = halo;
        _bloom.Effect = halo ? Blur(_bloomBlur) : null;
        _rim.Effect = halo ? Blur(_rimBlur) : null;
    }

    private static BlurEffect Blur(double radius) => new()
    {
        Radius = radius,
        KernelType = KernelType.Gaussian,
        RenderingBias = RenderingBias.Performance,
    };

    private ImageBrush ConicBrush(int pass)
    {
        // Halo et anneau tournent en opposition, le halo plus lentement.
        double revolutions = pass == 0 ? 1.0 : -0.643;
        // At Speed 1 the main brush turns 1.995° per tick, about 40° per second, so a full turn
        // takes about 9 s; the other pass turns at 0.643 of that rate the opposite way, starting
        // half a turn away.
        double spin = _phase * 13.3 * Speed * revolutions + (pass == 0 ? 0 : 180);
        var transform = new TransformGroup();
        transform.Children.Add(new ScaleTransform(Cover, Cover, 0.5, 0.5));
        transform.Children.Add(new RotateTransform(spin, 0.5, 0.5));
        transform.Freeze();
        var brush = new ImageBrush(_wheel ?? ConicWheel.Get(_palette))
        {
            Stretch = Stretch.Fill,
            TileMode = TileMode.None,
            RelativeTransform = transform,
        };
        brush.Freeze();
        return brush;
    }

    private void Repaint()
    {
        _bloom.InvalidateVisual();
        _rim.InvalidateVisual();
    }

    /// <summary>Pose la phase de l'animation pour les tests.</summary>
    internal void SetPhaseForTest(double phase, double smoothLevel = 0)
    {
        _phase = phase;
        _smoothLevel = Math.Clamp(smoothLevel, 0, 1);
        Repaint();
    }

    private static void OnEnergyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (AuraLayer)d;
        if ((double)e.NewValue > 0.005)
            self.StartClock();
        // Repainting on every change, and not only when the clock starts, lets a drop to zero
        // clear the drawing even while the clock is stopped.
        self.Repaint();
    }

    private static void OnGeometryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (AuraLayer)d;
        self.UpdateGeometry();
        self.Repaint();
    }

    /// <summary>Propriétés qui ne touchent que le contenu du visuel : repeinture seule.</summary>
    private static void OnRepaintNeeded(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((AuraLayer)d).Repaint();

    /// <summary>
    /// Suspend l'animation (par exemple pendant une capture d'écran) ; la reprise
    /// repart de la phase courante.
    /// </summary>
    public void SetMotionSuspended(bool suspended)
    {
        if (_motionSuspended == suspended)
            return;
        _motionSuspended = suspended;
        if (suspended)
        {
            _clock?.Stop();
            return;
        }
        // On resume the clock restarts only if something is still visible or fading; the current
        // phase is kept.
        if (Energy > 0.005 || _smoothLevel > 0.01)
            StartClock();
    }

    private void StartClock()
    {
        if (!GlassEnvironment.AllowMotion || _motionSuspended)
            return;
        _clock ??= new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(50),
        };
        // Removing the handler before adding it keeps exactly one handler attached, however often
        // this is called.
        _clock.Tick -= OnTick;
        _clock.Tick += OnTick;
        if (!_clock.IsEnabled)
            _clock.Start();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // Once energy and smoothed level are both quiet, the clock stops itself and resets phase
        // and level, so the next start begins from rest.
        if (Energy < 0.005 && _smoothLevel < 0.01)
        {
            _clock!.Stop();
            _phase = 0;
            _smoothLevel = 0;
            Repaint();
            return;
        }

        // Eases toward the clamped Level, closing 55% of the gap per tick on a rise and 13% on a
        // fall: from 0 toward 1 it reads 0.55 then about 0.80, and from 1 toward 0 it reads 0.87
        // then about 0.76.
        double target = Math.Clamp(Level, 0, 1);
        // Attaque rapide, relâche lente.
        _smoothLevel += (target - _smoothLevel) * (target > _smoothLevel ? 0.55 : 0.13);
        _phase += 0.15;
        Repaint();
    }

    private void OnEnvironmentChanged(object? sender, EventArgs e)
    {
        UpdateGeometry();
        // The animation is dropped before Energy is zeroed so that it cannot hold the value up,
        // and the clock is stopped.
        if (!GlassEnvironment.AllowAura)
        {
            BeginAnimation(EnergyProperty, null);
            Energy = 0;
            _clock?.Stop();
        }

        Repaint();
    }

    /// <summary>Couche d'une passe : délègue son rendu à l'AuraLayer.</summary>
    private sealed class Pass : FrameworkElement
    {
        private readonly AuraLayer _owner;
        private readonly bool _sharp;

        internal Pass(AuraLayer owner, bool sharp)
        {
            _owner = owner;
            _sharp = sharp;
            IsHitTestVisible = false;
            Focusable = false;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.Linear);
        }

        protected override void OnRender(DrawingContext dc)
            => _owner.RenderPass(dc, RenderSize, _sharp);
    }
}
