/*
 * Scales both axes of a ScaleTransform to a target value, with spring easing over the given time,
 * or at once when motion is off.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VoxLocal.UI.Glass;

/// <summary>Échelle d'un plan de verre, appliquée sans animation sous mouvement réduit.</summary>
internal static class GlassScale
{
    public static void Animate(ScaleTransform scale, double? from, double to,
        double milliseconds, Action? onCompleted = null)
    {
        // Without motion, the value is set and onCompleted runs before Animate returns.
        if (!GlassEnvironment.AllowMotion)
        {
            scale.ScaleX = scale.ScaleY = to;
            onCompleted?.Invoke();
            return;
        }
        // A null from animates from the current value.
        var animation = from is { } start
            ? new DoubleAnimation(start, to, TimeSpan.FromMilliseconds(milliseconds))
            : new DoubleAnimation(to, TimeSpan.FromMilliseconds(milliseconds));
        animation.EasingFunction = SpringEase.Morph(milliseconds / 1000);
        if (onCompleted is not null)
            animation.Completed += (_, _) => onCompleted();
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, animation);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, animation);
    }
}
