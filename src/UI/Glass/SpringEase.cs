/*
 * Maps normalized animation time to the position of a damped spring released toward 1. EaseInCore
 * scales normalized time by DurationSeconds, derives an angular frequency from Response and
 * evaluates the under-damped or critically damped step response. Morph and Press return frozen
 * instances whose damping becomes 1.0 when GlassEnvironment disallows motion.
 */
using System.Windows;
using System.Windows.Media.Animation;

namespace VoxLocal.UI.Glass;

/// <summary>
/// Damped spring as a WPF easing function.
/// Response ~0.35s, damping 0.8 — glass-on-glass beat.
/// Under Reduce Motion, serving animators collapse spring to critical easing.
/// </summary>
public sealed class SpringEase : EasingFunctionBase
{
    public static readonly DependencyProperty ResponseProperty =
        DependencyProperty.Register(
            nameof(Response), typeof(double), typeof(SpringEase),
            new PropertyMetadata(0.35));

    public static readonly DependencyProperty DampingProperty =
        DependencyProperty.Register(
            nameof(Damping), typeof(double), typeof(SpringEase),
            new PropertyMetadata(0.8));

    public static readonly DependencyProperty DurationSecondsProperty =
        DependencyProperty.Register(
            nameof(DurationSeconds), typeof(double), typeof(SpringEase),
            new PropertyMetadata(0.5));

    /// <summary>
    /// With EaseIn the base class passes EaseInCore's curve through unchanged; EaseOut or EaseInOut
    /// would mirror it.
    /// </summary>
    public SpringEase() => EasingMode = EasingMode.EaseIn;

    public double Response
    {
        get => (double)GetValue(ResponseProperty);
        set => SetValue(ResponseProperty, value);
    }

    public double Damping
    {
        get => (double)GetValue(DampingProperty);
        set => SetValue(DampingProperty, value);
    }

    public double DurationSeconds
    {
        get => (double)GetValue(DurationSecondsProperty);
        set => SetValue(DurationSecondsProperty, value);
    }

    protected override double EaseInCore(double normalizedTime)
    {
        // The 0.05 floors keep the time scale nonzero and keep Response away from zero as a
        // divisor, and Damping is held to 0.05–2.0. Example: Response 0.35 gives omega = 2π/0.35 ≈
        // 17.95 rad/s, and with Damping 0.8 the damped frequency is wd = 17.95·√(1−0.64) ≈ 10.77.
        // The end of the animation lands on 1 exactly, so a held end value is the target itself.
        if (normalizedTime >= 1) return 1;
        var t = normalizedTime * Math.Max(0.05, DurationSeconds);
        var zeta = Math.Clamp(Damping, 0.05, 2.0);
        var omega = 2 * Math.PI / Math.Max(0.05, Response);

        // Any damping of 1.0 or more takes the critically damped formula, so 1.5 and 2.0 produce
        // the same curve as 1.0.
        if (zeta < 1.0)
        {
            var wd = omega * Math.Sqrt(1 - zeta * zeta);
            return 1 - Math.Exp(-zeta * omega * t) *
                       (Math.Cos(wd * t) + (zeta * omega / wd) * Math.Sin(wd * t));
        }
        // Critically damped / over-damped: smooth settle, never overshoots.
        return 1 - Math.Exp(-omega * t) * (1 + omega * t);
    }

    /// <summary>
    /// Freezable needs this factory to create new instances when cloning.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new SpringEase();

    internal static SpringEase Morph(double durationSeconds)
        => Create(0.35, 0.8, durationSeconds);

    internal static SpringEase Press(double durationSeconds)
        => Create(0.15, 0.55, durationSeconds);

    /// <summary>
    /// AllowMotion is read once, when the ease is built, so an ease created before the motion
    /// setting changes keeps its old damping.
    /// </summary>
    private static SpringEase Create(double response, double damping, double durationSeconds)
    {
        SpringEase ease = new()
        {
            Response = response,
            // Reduce Motion collapses the spring to its settled, critically damped
            // state; serving animators still get a deterministic end frame.
            Damping = GlassEnvironment.AllowMotion ? damping : 1.0,
            DurationSeconds = durationSeconds,
        };
        ease.Freeze();
        return ease;
    }
}
