/*
 * Keeps one shared, lazily created HUD window and shows an AI rung in it through the static
 * Display call. Display renders the meter, text and brand, fades the window in near the pointer on
 * first show, and restarts a hold timer. When that timer fires, Dismiss fades the window out and
 * hides it, so the next Display shows and places it again. Attach must supply the controller
 * before Ctrl+Alt+wheel over the window can step the level, and the settings before the brand
 * badge follows the provider. Wheel deltas are accumulated into whole steps across events.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Runtime.InteropServices;
using VoxLocal.Core;
using VoxLocal.Native;
using VoxLocal.Services;
using VoxLocal.UI.Glass;

namespace VoxLocal.UI;

public partial class PowerHudWindow : Window
{
    /// <summary>
    /// Hold time before the fade-out starts; every Render restarts it through Rearm.
    /// </summary>
    private const int HoldMs = 1600;
    private const double CursorOffsetY = 26;
    private static PowerHudWindow? _instance;
    private static AiPowerController? _controller;
    private static SettingsService? _settings;
    private readonly System.Windows.Threading.DispatcherTimer _hideTimer;
    private bool _shown, _hovered;
    /// <summary>
    /// The residue carries the part of a wheel delta not yet turned into a step between events; the
    /// timestamp is the previous wheel event's time in ms.
    /// </summary>
    private int _wheelResidu, _wheelTimestamp;

    public static void Attach(AiPowerController controller, SettingsService? settings = null)
    {
        _controller = controller;
        _settings = settings;
    }

    public static PowerHudWindow? Current => _instance;

    private PowerHudWindow()
    {
        InitializeComponent();
        _hideTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(HoldMs) };
        _hideTimer.Tick += (_, _) => Dismiss();
    }

    public static void Display(AiRung rung)
    {
        // Created on first use; CloseShared clears the field, so a later call builds a new window.
        if (_instance is null) _instance = new PowerHudWindow();
        _instance.Render(rung);
    }

    public static void CloseShared()
    {
        _instance?._hideTimer.Stop();
        _instance?.Close();
        _instance = null;
    }

    /// Non-activating tool window: the bubble never steals focus or gains a
    /// taskbar button.
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        Win32.MakeNoActivateToolWindow(new System.Windows.Interop.WindowInteropHelper(this).Handle);
    }

    private void Render(AiRung rung)
    {
        if (_settings is not null)
            BrandMark.Brand = ProviderBrand.Of(_settings.Current);
        Meter.Level = rung.Level;
        ValueText.Text = $"{rung.Level}/{5}";
        LabelText.Text = "· " + rung.ShortLabel + " — " + rung.Label;
        // Only the first display after a hide places the window; later renders keep its position,
        // so the bubble stays put while the level is stepped.
        if (!_shown)
        {
            _shown = true;
            Show();
            // Forces layout so ActualWidth and ActualHeight are valid before PlaceNearCursor uses
            // them.
            UpdateLayout();
            PlaceNearCursor();
            Root.RefreshBackdrop();
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
            Root.Materialize(320);
        }
        else
        {
            UpdateLayout();
            // A fade-out begun by Dismiss gives way to a fade-in, so the new level stays on screen.
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(120)));
        }
        Rearm();
    }

    private void Rearm()
    {
        _hideTimer.Stop();
        if (!_hovered) _hideTimer.Start();
    }

    private void OnPointerEnter(object sender, MouseEventArgs e)
    {
        _hovered = true;
        _hideTimer.Stop();
        BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(90)));
    }

    private void OnPointerLeave(object sender, MouseEventArgs e)
    {
        _hovered = false;
        Rearm();
    }

    /// Ctrl+Alt+molette — la bulle défile les crans de perf IA.
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (_controller is null || !_controller.IsAvailable) return;
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt))
            != (ModifierKeys.Control | ModifierKeys.Alt)) return;
        e.Handled = true;
        // The flag is true when more than 500 ms passed since the previous wheel event.
        var (steps, residu) = WheelNotch.Accumulate(_wheelResidu, e.Delta, e.Timestamp - _wheelTimestamp > 500);
        _wheelTimestamp = e.Timestamp;
        _wheelResidu = residu;
        // Less than a full step: nothing changes and the leftover stays in the residue.
        if (steps == 0) return;
        if (_controller.TryStep(steps, "bulle de puissance", out var rung))
            Render(rung);
    }

    private void PlaceNearCursor()
    {
        // Falls back to bottom-center of the work area; GetCursorPos is
        // physical px and Left/Top are device independent px, so convert
        // through the window's composition matrix.
        var area = SystemParameters.WorkArea;
        var left = area.Left + (area.Width - ActualWidth) / 2;
        var top = area.Bottom - ActualHeight - 24;
        if (Win32.GetCursorPos(out var cursor)
            && PresentationSource.FromVisual(this)?.CompositionTarget is { } target)
        {
            var point = target.TransformFromDevice.Transform(new System.Windows.Point(cursor.X, cursor.Y));
            left = point.X - ActualWidth / 2;
            top = point.Y + CursorOffsetY;
            // Flips above the pointer when the bubble would overflow the bottom, e.g. pointer y
            // 500, height 40, area bottom 520: 500+26+40=566 > 520, so top becomes 500-26-40=434.
            if (top + ActualHeight > area.Bottom) top = point.Y - CursorOffsetY - ActualHeight;
        }
        // Math.Max keeps the upper bound at least the lower one, since Math.Clamp throws when min
        // exceeds max, as with a window wider than the work area.
        Left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - ActualWidth));
        Top = Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - ActualHeight));
    }

    private void Dismiss()
    {
        _hideTimer.Stop();
        if (!_shown || _hovered) return;
        var anim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
        anim.Completed += (_, _) =>
        {
            // Hides only when the fade really reached near zero, so a fade-in started in the
            // meantime leaves the window up.
            if (Opacity >= 0.05) return;
            Hide();
            _shown = false;
            _hovered = false;
        };
        BeginAnimation(OpacityProperty, anim);
    }
}
