/*
 * Attaches press feedback that shrinks a FrameworkElement to 0.97 scale while the left button is
 * down and springs it back on release or when the pointer leaves. Setting Enabled wires three
 * mouse handlers. Each handler animates a ScaleTransform that EnsureScale installs on first use,
 * and a press also asks the nearest GlassSurface ancestor to illuminate at the pointer. With
 * motion disallowed, the scale jumps straight to its target.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VoxLocal.UI.Glass;

/// <summary>
/// Attached press feedback: scale to 0.97 and back with the serving spring,
/// plus a specular sweep on the nearest GlassSurface when mounted.
/// </summary>
public static class PressEffect
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(PressEffect),
            new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject element, bool value)
        => element.SetValue(EnabledProperty, value);

    public static bool GetEnabled(DependencyObject element)
        => (bool)element.GetValue(EnabledProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element) return;

        // Handlers are always detached first, so turning Enabled off removes them and turning it
        // on again never subscribes twice.
        element.PreviewMouseLeftButtonDown -= OnDown;
        element.PreviewMouseLeftButtonUp -= OnUp;
        element.MouseLeave -= OnLeave;

        if (!(bool)e.NewValue) return;

        element.PreviewMouseLeftButtonDown += OnDown;
        element.PreviewMouseLeftButtonUp += OnUp;
        element.MouseLeave += OnLeave;
    }

    private static void OnDown(object sender, MouseButtonEventArgs e)
    {
        var element = (FrameworkElement)sender;
        // The ease's DurationSeconds matches the animation length (0.13 s for 130 ms), so spring
        // time tracks real time.
        Animate(element, 0.97, 130, SpringEase.Press(0.13));
        if (FindSurface(element) is { } surface)
            surface.Illuminate(e.GetPosition(surface));
    }

    private static void OnUp(object sender, MouseButtonEventArgs e)
        => Animate((FrameworkElement)sender, 1.0, 260, SpringEase.Morph(0.26));

    /// <summary>
    /// Leaving restores full size, so dragging off a pressed element doesn't leave it shrunk.
    /// </summary>
    private static void OnLeave(object sender, MouseEventArgs e)
        => Animate((FrameworkElement)sender, 1.0, 260, SpringEase.Morph(0.26));

    private static void Animate(FrameworkElement element, double target, double milliseconds, IEasingFunction ease)
    {
        var scale = EnsureScale(element);
        if (!GlassEnvironment.AllowMotion)
        {
            scale.ScaleX = scale.ScaleY = target;
            return;
        }
        var animation = new DoubleAnimation(target, TimeSpan.FromMilliseconds(milliseconds))
        {
            EasingFunction = ease,
        };
        // BeginAnimation replaces any running animation and starts from the current value, so a
        // release mid-press eases back from wherever the shrink had reached.
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }

    private static ScaleTransform EnsureScale(FrameworkElement element)
    {
        // Any other RenderTransform, or a frozen ScaleTransform that can't be animated, is
        // replaced. The origin is centered so the element shrinks toward its middle.
        if (element.RenderTransform is ScaleTransform { IsFrozen: false } existing)
            return existing;
        var t = new ScaleTransform(1, 1);
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        element.RenderTransform = t;
        return t;
    }

    private static GlassSurface? FindSurface(DependencyObject element)
    {
        for (DependencyObject? current = element; current is not null;
             current = VisualTreeHelper.GetParent(current))
            if (current is GlassSurface surface) return surface;
        return null;
    }
}
