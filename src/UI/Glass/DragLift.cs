/*
 * Shrinks a glass panel toward the grab point while it is dragged, springs it back on release, and
 * then has the surface recapture its backdrop. Grab and Release pair through _held, and they pause
 * and resume material animation on the surface and aura. Reseat refreshes directly or, when
 * BackdropSampler cannot exclude windows, hides the window briefly so the capture runs without it.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using S = VoxLocal.UI.Glass.GlassScale;

namespace VoxLocal.UI.Glass;

/// <summary>Décollage d'une surface verre déplacée à la souris.</summary>
/// <remarks>
/// Le lift est visuel et jamais structurel : il n'agrandit ni ne recentre la
/// fenêtre, pour ne pas perturber un contrôle saisi en pleine interaction ni
/// la zone de hit-test du Win32 juste après un début de déplacement.
/// </remarks>
public sealed partial class DragLift(Window window, FrameworkElement plane, ScaleTransform scale,
    GlassSurface surface, AuraLayer? aura = null)
{
    /// <summary>Facteur du geste : -15 %.</summary>
    public const double GrabScale = 0.85;

    private const double GrabMs = 180;
    private const double ReleaseMs = 460;
    private const double BlackoutMs = 60;
    private const double FadeMs = 140;

    private readonly Window _window = window;
    private readonly FrameworkElement _plane = plane;
    private readonly ScaleTransform _scale = scale;
    private readonly GlassSurface _surface = surface;
    private readonly AuraLayer? _aura = aura;
    /// <summary>
    /// Set by Grab and cleared by Release; a repeated call on either side does nothing.
    /// </summary>
    private bool _held;

    /// <summary>Indique si la surface est encore en vie, côté thread UI.</summary>
    public System.Func<bool>? IsAlive { get; init; }

    /// <summary>Facteur d'ancrage du pincement, en fractions du plan de verre.</summary>
    public static Point OriginFor(Point grab, Size plane) => plane.Width <= 1 || plane.Height <= 1
        ? new Point(0.5, 0.5)
        : new Point(
            Math.Clamp(grab.X / plane.Width, 0, 1),
            Math.Clamp(grab.Y / plane.Height, 0, 1));

    /// <summary>Saisie d'une barre en déplacement : pincer le verre comme une gélule.</summary>
    /// <remarks>
    /// Sans mouvement autorisé, seule la suspension de l'animation du matériau
    /// s'applique.
    /// </remarks>
    public void Grab(Point grabInPlane)
    {
        if (_held)
            return;
        _held = true;
        _surface.SetMotionSuspended(true);
        _aura?.SetMotionSuspended(true);
        // Nothing is scaled here without motion, yet Release's no-motion path still snaps the
        // scale to 1.
        if (!GlassEnvironment.AllowMotion)
            return;
        Cache(true);
        // The pinch centres on the grab point, given as fractions of the plane: grabbing at (60,
        // 20) in a 240 by 40 plane gives (0.25, 0.5).
        _plane.RenderTransformOrigin = OriginFor(grabInPlane,
            new Size(_plane.ActualWidth, _plane.ActualHeight));
        S.Animate(_scale, from: null, GrabScale, GrabMs);
    }

    /// <summary>Relâchement du bouton : retour à l'équilibre et reseat du cache.</summary>
    public void Release()
    {
        if (!_held)
            return;
        _held = false;
        _surface.SetMotionSuspended(false);
        _aura?.SetMotionSuspended(false);
        // A dead surface still has its suspension lifted but gets no scale or backdrop work.
        if (IsAlive?.Invoke() == false)
            return;
        // Decided at release, not when the spring ends.
        var reseats = GlassEnvironment.AllowMaterial && _window.IsVisible;
        if (!GlassEnvironment.AllowMotion)
        {
            Snap(1);
            Cache(false);
            if (reseats)
                Reseat();
            return;
        }
        S.Animate(_scale, from: null, 1.0, ReleaseMs, onCompleted: () =>
        {
            // If a new grab started before the spring ended, this callback leaves the cache and
            // backdrop alone.
            if (_held)
                return;
            Cache(false);
            if (reseats)
                Reseat();
        });
    }

    /// <summary>Recapture de l'arrière-plan à l'issue du déplacement.</summary>
    public void Reseat()
    {
        if (IsAlive?.Invoke() == false)
            return;
        if (!GlassEnvironment.AllowMaterial || !_window.IsVisible)
            return;
        if (BackdropSampler.SupportsLiveCapture)
        {
            _surface.RefreshBackdrop();
            return;
        }
        // Removing the opacity animation first lets the local value 0 take effect. Opacity 0 is
        // under the 0.02 that BackdropSampler.Capture accepts without exclusion.
        _window.BeginAnimation(UIElement.OpacityProperty, null);
        _window.Opacity = 0;
        // Waits 60 ms at Render priority before the refresh, then fades the window back in over
        // 140 ms.
        var settle = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
            { Interval = TimeSpan.FromMilliseconds(BlackoutMs) };
        settle.Tick += (_, _) =>
        {
            settle.Stop();
            if (IsAlive?.Invoke() == false || !_window.IsVisible)
            {
                // A window hidden during the wait gets its opacity back, so it shows when shown again.
                _window.Opacity = 1;
                return;
            }
            _surface.RefreshBackdrop();
            _window.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(FadeMs)));
            _surface.Materialize(320);
        };
        settle.Start();
    }

    /// <summary>
    /// Clears any running scale animations so the direct assignment is what shows.
    /// </summary>
    private void Snap(double value)
    {
        _scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _scale.ScaleX = _scale.ScaleY = value;
    }

    /// <summary>
    /// While held, the plane is drawn from a bitmap cache so the scale animation does not re-render
    /// the glass layers each frame.
    /// </summary>
    private void Cache(bool on) => _plane.CacheMode = on ? new BitmapCache(VisualTreeHelper.GetDpi(_plane).DpiScaleX) : null;
}
