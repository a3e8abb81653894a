/*
 * Publishes the app's color brushes into the application resources and re-publishes them whenever
 * GlassEnvironment reports a change in dark mode or high contrast. Initialize reads the
 * environment, runs Apply once and subscribes Apply to later changes. For each key, Apply picks a
 * system color under high contrast and otherwise a dark or light value, then stores it as a frozen
 * brush. The static Accent color is updated in the same pass. The class also holds fixed aura
 * palettes and an energy gradient that do not depend on the theme, plus Brush and ColorOf lookups
 * that fall back to gray.
 */
using System.Windows;
using System.Windows.Media;

namespace VoxLocal.UI.Glass;

internal static class GlassTheme
{
    /// <summary>
    /// Call once at startup. GlassEnvironment must be initialized before Apply reads IsDark and
    /// HighContrast. Each call adds another Changed subscription, so a second call would make every
    /// change run Apply twice.
    /// </summary>
    internal static void Initialize()
    {
        GlassEnvironment.Initialize();
        Apply();
        GlassEnvironment.Changed += (_, _) => Apply();
    }

    internal static void Apply()
    {
        // Without a running Application nothing is written, and Accent also keeps its previous
        // value because its assignment below is skipped.
        if (Application.Current is not { } app) return;

        var dark = GlassEnvironment.IsDark;
        var hc = GlassEnvironment.HighContrast;
        // Each key is overwritten with a new frozen brush instead of changing the old one.
        // Elements that use DynamicResource pick up the new brush on the next Apply, while a
        // StaticResource lookup keeps the brush it resolved first. Accent is assigned even under
        // high contrast, where the Glass.Accent keys use the system highlight color instead.
        var r = app.Resources;

        // Adaptive accent: deepen on light material so controls keep contrast.
        Accent = dark ? Rgb(0x6E, 0xA8, 0xFF) : Rgb(0x1D, 0x5F, 0xD6);

        // Readability layer drawn above glass. Light and dark material share
        // the same opaque interaction channels.
        Set(r, "Glass.OnMaterial.Primary",   hc ? SystemColors.WindowTextColor
            : Rgb(0x15, 0x17, 0x1C));
        Set(r, "Glass.OnMaterial.Secondary", hc ? SystemColors.WindowTextColor
            : Rgb(0x4B, 0x51, 0x5C));
        Set(r, "Glass.OnMaterial.Tertiary",  hc ? SystemColors.GrayTextColor
            : Rgb(0x6B, 0x71, 0x7C));
        Set(r, "Glass.OnMaterial.Divider",   hc ? SystemColors.WindowTextColor
            : dark ? Argb(0x38, 0x28, 0x2E, 0x3C) : Argb(0x38, 0x28, 0x2E, 0x3C));
        SetGradient(r, "Glass.OnMaterial.Accent.Fill",
            hc ? SystemColors.HighlightColor
               : dark ? Argb(0xE0, 0xA8, 0xCD, 0xFF) : Argb(0xE0, 0xA8, 0xCD, 0xFF),
            hc ? SystemColors.HighlightColor
               : dark ? Argb(0x94, 0x62, 0x9F, 0xFF) : Argb(0x94, 0x62, 0x9F, 0xFF));
        SetGradient(r, "Glass.OnMaterial.Accent.Hover",
            hc ? SystemColors.HighlightColor
               : dark ? Argb(0xF0, 0xBC, 0xD9, 0xFF) : Argb(0xF0, 0xBC, 0xD9, 0xFF),
            hc ? SystemColors.HighlightColor
               : dark ? Argb(0xB4, 0x78, 0xAF, 0xFF) : Argb(0xB4, 0x78, 0xAF, 0xFF));
        Set(r, "Glass.OnMaterial.Accent.Stroke", hc ? SystemColors.HighlightColor
            : dark ? Argb(0x80, 0x3A, 0x78, 0xFF) : Argb(0x80, 0x3A, 0x78, 0xFF));
        Set(r, "Glass.OnMaterial.Accent.Text",   hc ? SystemColors.HighlightTextColor
            : dark ? Rgb(0x0A, 0x37, 0x82)     : Rgb(0x0A, 0x37, 0x82));
        SetGradient(r, "Glass.OnMaterial.Fill",
            hc ? SystemColors.ControlColor
               : dark ? Argb(0x9E, 0xFF, 0xFF, 0xFF) : Argb(0x9E, 0xFF, 0xFF, 0xFF),
            hc ? SystemColors.ControlColor
               : dark ? Argb(0x66, 0xE2, 0xE8, 0xF2) : Argb(0x66, 0xE2, 0xE8, 0xF2));
        SetGradient(r, "Glass.OnMaterial.Fill.Hover",
            hc ? SystemColors.ControlLightColor
               : dark ? Argb(0xCC, 0xFF, 0xFF, 0xFF) : Argb(0xCC, 0xFF, 0xFF, 0xFF),
            hc ? SystemColors.ControlLightColor
               : dark ? Argb(0x8C, 0xE2, 0xE8, 0xF2) : Argb(0x8C, 0xE2, 0xE8, 0xF2));
        Set(r, "Glass.OnMaterial.Fill.Press", hc ? SystemColors.ControlDarkColor
            : dark ? Argb(0x2E, 0x28, 0x2E, 0x3C) : Argb(0x2E, 0x28, 0x2E, 0x3C));
        Set(r, "Glass.OnMaterial.Stroke",        hc ? SystemColors.WindowTextColor
            : dark ? Argb(0x9E, 0xFF, 0xFF, 0xFF) : Argb(0x9E, 0xFF, 0xFF, 0xFF));
        Set(r, "Glass.OnMaterial.Grip",          hc ? SystemColors.WindowTextColor
            : dark ? Argb(0x38, 0x28, 0x2E, 0x3C) : Argb(0x38, 0x28, 0x2E, 0x3C));
        Set(r, "Glass.OnMaterial.Well",          hc ? SystemColors.ControlLightColor
            : dark ? Argb(0x1C, 0x28, 0x2E, 0x3C) : Argb(0x1C, 0x28, 0x2E, 0x3C));

        // Text over material.
        Set(r, "Glass.Text.Primary",   hc ? SystemColors.WindowTextColor
            : dark ? Rgb(0xF7, 0xF9, 0xFC) : Rgb(0x06, 0x0C, 0x16));
        Set(r, "Glass.Text.Secondary", hc ? SystemColors.GrayTextColor
            : dark ? Rgb(0xDC, 0xE3, 0xEC) : Rgb(0x2A, 0x33, 0x41));
        Set(r, "Glass.Text.Disabled",  hc ? SystemColors.GrayTextColor
            : dark ? Rgb(0x8B, 0x95, 0xA3) : Rgb(0x7B, 0x85, 0x92));
        Set(r, "Glass.Text.OnAccent",  hc ? SystemColors.HighlightTextColor
            : dark ? Rgb(0x0A, 0x10, 0x1A) : Colors.White);

        // Solid channels.
        Set(r, "Glass.Accent",        hc ? SystemColors.HighlightColor : Accent);
        // The fill tiers reuse the accent's RGB with a new alpha through Argb(int, Color). In dark
        // mode Fill, Hover and Press use 0x5C, 0x7A and 0x99 (about 36%, 48% and 60% opacity). In
        // light mode they use 0x33, 0x4A and 0x63 (20%, 29% and 39%).
        Set(r, "Glass.Accent.Fill",   hc ? SystemColors.HighlightColor : Argb(dark ? 0x5C : 0x33, Accent));
        Set(r, "Glass.Accent.Fill.Hover", hc ? SystemColors.HighlightColor : Argb(dark ? 0x7A : 0x4A, Accent));
        Set(r, "Glass.Accent.Fill.Press", hc ? SystemColors.HighlightColor : Argb(dark ? 0x99 : 0x63, Accent));

        // d is white (0xFF) in dark mode and black (0x00) in light mode, so Argb(alpha, d, d, d)
        // lightens dark material and darkens light material by the given alpha. Several light-mode
        // fills below skip d and use explicit colors instead.
        byte d = dark ? (byte)0xFF : (byte)0x00;   // overlay base
        Set(r, "Glass.Fill.Subtle",   hc ? SystemColors.ControlColor : dark ? Argb(0x14, d, d, d) : Argb(0x9E, 0xFF, 0xFF, 0xFF));
        Set(r, "Glass.Fill.Standard", hc ? SystemColors.ControlColor : dark ? Argb(0x1F, d, d, d) : Argb(0xE6, 0xFF, 0xFF, 0xFF));
        Set(r, "Glass.Surface.Hover",  hc ? SystemColors.ControlLightColor : dark ? Argb(0x2E, d, d, d) : Argb(0xFF, 0xEC, 0xEF, 0xF4));
        Set(r, "Glass.Surface.Press",  hc ? SystemColors.ControlDarkColor  : dark ? Argb(0x3D, d, d, d) : Argb(0xFF, 0xDB, 0xE1, 0xEA));
        Set(r, "Glass.Well", hc ? SystemColors.ControlDarkColor : Argb(0x0D, dark ? (byte)0xFF : (byte)0x14, dark ? (byte)0xFF : (byte)0x1A, dark ? (byte)0xFF : (byte)0x28));
        Set(r, "Glass.Fill.Strong",  hc ? SystemColors.ControlColor      : dark ? Argb(0x2E, d, d, d) : Argb(0x1F, 0x14, 0x1A, 0x28));
        Set(r, "Glass.Fill.Hover",   hc ? SystemColors.ControlLightColor : dark ? Argb(0x2A, d, d, d) : Argb(0x0F, 0x14, 0x1A, 0x28));
        Set(r, "Glass.Fill.Press",   hc ? SystemColors.ControlDarkColor  : dark ? Argb(0x3D, d, d, d) : Argb(0x1F, 0x14, 0x1A, 0x28));

        // Only the alpha differs among these three keys. For example, Stroke.Strong is white at
        // 0x47 (about 28%) in dark mode and black at 0x33 (20%) in light mode.
        Set(r, "Glass.Stroke.Soft",   hc ? SystemColors.WindowTextColor : Argb(dark ? (byte)0x24 : (byte)0x1A, d, d, d));
        Set(r, "Glass.Stroke.Strong", hc ? SystemColors.WindowTextColor : Argb(dark ? (byte)0x47 : (byte)0x33, d, d, d));
        Set(r, "Glass.Divider",       hc ? SystemColors.WindowTextColor : Argb(dark ? (byte)0x1C : (byte)0x14, d, d, d));

        // SetGradient runs top to bottom, so the scrim's upper stop uses alpha 0xF8 and its lower
        // stop 0xFC in both dark and light modes.
        SetGradient(r, "Glass.Window.Scrim",
            hc ? SystemColors.WindowColor : dark ? Argb(0xF8, 0x1B, 0x1E, 0x24) : Argb(0xF8, 0xF7, 0xF8, 0xFA),
            hc ? SystemColors.WindowColor : dark ? Argb(0xFC, 0x15, 0x17, 0x1C) : Argb(0xFC, 0xEE, 0xF0, 0xF4));
        Set(r, "Glass.Window.Solid", hc ? SystemColors.WindowColor : dark ? Rgb(0x17, 0x19, 0x1F) : Rgb(0xF7, 0xF8, 0xFA));
        Set(r, "Glass.Popup.Solid", hc ? SystemColors.WindowColor : dark ? Argb(0xF7, 0x1A, 0x21, 0x2D) : Argb(0xF7, 0xFB, 0xFC, 0xFE));

        // Functional state channels — defined once.
        Set(r, "Glass.State.Idle",       Rgb(0x9C, 0xA3, 0xAF));
        Set(r, "Glass.State.Listening",  Rgb(0xF5, 0xA5, 0x24));
        Set(r, "Glass.State.Speaking",   Rgb(0xFF, 0x5A, 0x5F));
        Set(r, "Glass.State.Processing", Rgb(0x5B, 0x9B, 0xFF));
        Set(r, "Glass.State.Success",    Rgb(0x30, 0xD1, 0x58));
        Set(r, "Glass.State.Error",      Rgb(0xFF, 0x45, 0x3A));
        // Warning is the only state channel that follows high contrast and dark mode. The ones
        // above keep one color in every mode, including high contrast.
        Set(r, "Glass.State.Warning",    hc ? SystemColors.WindowTextColor : dark ? Rgb(0xFF, 0xB4, 0x6B) : Rgb(0xB4, 0x54, 0x09));

        // Energy gradient: accent → processing.
        SetGradientH(r, "Glass.Accent.Gradient",
            hc ? SystemColors.HighlightColor : Rgb(0x6B, 0x53, 0xF0),
            hc ? SystemColors.HighlightColor : Rgb(0x2B, 0x8F, 0xE6));
        Set(r, "Glass.Accent.Gradient.Stroke", hc ? SystemColors.HighlightColor : Argb(0x80, 0x50, 0x6E, 0xE6));

        // Destructive actions.
        Set(r, "Glass.Danger",            hc ? SystemColors.WindowTextColor : dark ? Rgb(0xFF, 0x9B, 0x92) : Rgb(0xB3, 0x24, 0x1A));
        // All Danger fills share one RGB and change only alpha: 0x24 and 0x3D in dark mode, 0x16
        // and 0x2B in light mode. The stroke keeps 0x59 in both.
        Set(r, "Glass.Danger.Fill",       hc ? SystemColors.ControlColor : Argb(dark ? (byte)0x24 : (byte)0x16, 0xDC, 0x46, 0x3C));
        Set(r, "Glass.Danger.Fill.Hover", hc ? SystemColors.ControlLightColor : Argb(dark ? (byte)0x3D : (byte)0x2B, 0xDC, 0x46, 0x3C));
        Set(r, "Glass.Danger.Stroke",     hc ? SystemColors.WindowTextColor : Argb(0x59, 0xDC, 0x46, 0x3C));

        // Preview surface and meter track use fixed colors unless high contrast is on. Only the
        // knob also switches between dark and light.
        SetGradient(r, "Glass.Preview.Surface", hc ? SystemColors.WindowColor : Rgb(0x23, 0x26, 0x2C), hc ? SystemColors.WindowColor : Rgb(0x14, 0x16, 0x1B));
        Set(r, "Glass.Meter.Track", hc ? SystemColors.ControlDarkColor : Argb(0x33, 0x37, 0x3E, 0x4E));
        Set(r, "Glass.Knob",        hc ? SystemColors.WindowTextColor : dark ? Rgb(0xEE, 0xF2, 0xF7) : Colors.White);
    }

    /// <summary>
    /// Built once, when EnergyFill is initialized with the type. Unlike Glass.Accent.Gradient it
    /// ignores theme and high contrast, and Apply never rebuilds it.
    /// </summary>
    private static LinearGradientBrush CreateEnergyFill()
    {
        var brush = new LinearGradientBrush(
            Color.FromRgb(0x7C, 0x5C, 0xFF),
            Color.FromRgb(0x2E, 0xA6, 0xFF),
            new Point(0, 0.5), new Point(1, 0.5));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A missing key, a missing Application, or a key that holds a gradient (any SetGradient or
    /// SetGradientH key) all return Brushes.Gray instead of throwing.
    /// </summary>
    internal static System.Windows.Media.SolidColorBrush Brush(string key)
        => (Application.Current?.TryFindResource(key) as System.Windows.Media.SolidColorBrush)
           ?? Brushes.Gray;

    /// <summary>
    /// Uses the same lookup as Brush and falls back to Colors.Gray in the same cases, so a gray
    /// result can't be told apart from a missing key.
    /// </summary>
    internal static Color ColorOf(string key)
        => (Application.Current?.TryFindResource(key) as System.Windows.Media.SolidColorBrush)?.Color
           ?? Colors.Gray;

    /// <summary>
    /// Freezing makes the brush read-only, so WPF can share it without change tracking. Replacing
    /// the dictionary entry is the only way to change a color.
    /// </summary>
    private static void Set(ResourceDictionary r, string key, Color color)
    {
        var b = new SolidColorBrush(color);
        b.Freeze();
        r[key] = b;
    }

    /// <summary>
    /// Start (0.5, 0) and end (0.5, 1) are relative to the painted element's bounds, so top lands
    /// on its top edge and bottom on its bottom edge at any size.
    /// </summary>
    private static void SetGradient(ResourceDictionary r, string key, Color top, Color bottom)
    {
        var b = new LinearGradientBrush(top, bottom, new Point(0.5, 0), new Point(0.5, 1));
        b.Freeze();
        r[key] = b;
    }

    /// <summary>
    /// Same as SetGradient, but along the horizontal midline from the left edge to the right edge.
    /// </summary>
    private static void SetGradientH(ResourceDictionary r, string key, Color left, Color right)
    {
        var b = new LinearGradientBrush(left, right, new Point(0, 0.5), new Point(1, 0.5));
        b.Freeze();
        r[key] = b;
    }

    /// <summary>
    /// Not touched by Apply, so it stays the same in dark, light and high-contrast modes.
    /// </summary>
    internal static Color MaterialBase { get; } = Color.FromRgb(0xF4, 0xF6, 0xFA);

    /// <summary>
    /// Starts at the dark-mode accent so reads before the first Apply still get a color. Apply then
    /// replaces it with the dark or light variant.
    /// </summary>
    internal static Color Accent { get; private set; } = Rgb(0x6E, 0xA8, 0xFF);

    /// <summary>
    /// Static fields initialize in textual order, so the spectrum arrays must stay above the
    /// AuraPalette fields that use them. Moved below, those palettes would receive null.
    /// </summary>
    private static readonly Color[] Spectrum =
    {
        Color.FromRgb(0x7C, 0x5C, 0xFF), Color.FromRgb(0x2E, 0xA6, 0xFF),
        Color.FromRgb(0x2F, 0xD9, 0xA0), Color.FromRgb(0xFF, 0x7A, 0x3D),
        Color.FromRgb(0xF0, 0x44, 0x7A),
    };
    private static readonly Color[] SpectrumAction =
    {
        Color.FromRgb(0xD9, 0x5A, 0x2B), Color.FromRgb(0xFF, 0x7A, 0x2E),
        Color.FromRgb(0xFF, 0xA5, 0x3D), Color.FromRgb(0xFF, 0xC2, 0x5C),
        Color.FromRgb(0xEE, 0x63, 0x2E),
    };
    private static readonly Color[] SpectrumWarm =
    {
        Color.FromRgb(0x7C, 0x5C, 0xFF), Color.FromRgb(0x2E, 0xA6, 0xFF),
        Color.FromRgb(0x2F, 0xD9, 0xA0), Color.FromRgb(0xFF, 0xB0, 0x3D),
        Color.FromRgb(0xF0, 0x44, 0x7A),
    };

    /// <summary>
    /// Listening, speaking and thinking step up energy (0.5, 0.68, 0.85) and speed (0.85, 1.3, 2.4)
    /// over the same Spectrum array, and the Action set repeats those numbers over SpectrumAction.
    /// The array itself is passed as the params argument, so palettes built from one spectrum share
    /// a single array instance.
    /// </summary>
    internal static readonly AuraPalette AuraListening = new(0.5, 0.85, Spectrum);
    internal static readonly AuraPalette AuraSpeaking  = new(0.68, 1.3, Spectrum);
    internal static readonly AuraPalette AuraThinking  = new(0.85, 2.4, Spectrum) { Waiting = true };
    /// <summary>
    /// Success and error each get a new three-color array built from their listed colors, so they
    /// share no spectrum.
    /// </summary>
    internal static readonly AuraPalette AuraSuccess = new(0.95, 1.6,
        Color.FromRgb(0x30, 0xD1, 0x58), Color.FromRgb(0x6E, 0xE7, 0xA0), Color.FromRgb(0x2F, 0xD9, 0xA0));
    internal static readonly AuraPalette AuraError = new(0.62, 0.8,
        Color.FromRgb(0xFF, 0x45, 0x3A), Color.FromRgb(0xFF, 0x9A, 0x6B), Color.FromRgb(0xF0, 0x44, 0x7A));
    internal static readonly AuraPalette AuraActionListening = new(0.5, 0.85, SpectrumAction);
    internal static readonly AuraPalette AuraActionSpeaking  = new(0.68, 1.3, SpectrumAction);
    internal static readonly AuraPalette AuraAction          = new(0.85, 2.4, SpectrumAction) { Waiting = true };
    /// <summary>
    /// Pairs the thinking-level energy of 0.85 with the slowest speed, 0.5, and leaves Waiting
    /// false.
    /// </summary>
    internal static readonly AuraPalette AuraNote            = new(0.85, 0.5, SpectrumWarm);


    /// <summary>
    /// Primary reads Colors[0], so a palette built with no colors throws IndexOutOfRangeException
    /// when Primary is read.
    /// </summary>
    internal sealed class AuraPalette
    {
        internal AuraPalette(double energy, double speed, params Color[] colors)
        {
            Energy = energy;
            Speed = speed;
            Colors = colors;
        }
        internal Color[] Colors { get; }
        internal double Energy { get; }
        internal double Speed { get; }
        internal bool Waiting { get; init; }
        internal Color Primary => Colors[0];
        internal Color Secondary => Colors.Length > 1 ? Colors[1] : Colors[0];
    }

    internal static readonly System.Windows.Media.Brush EnergyFill = CreateEnergyFill();

    /// <summary>
    /// The int arguments are cast to byte without a range check, so values outside 0–255 wrap;
    /// 0x100 becomes 0.
    /// </summary>
    private static Color Rgb(int r, int g, int b) => Color.FromRgb((byte)r, (byte)g, (byte)b);
    private static Color Argb(int a, int r, int g, int b) => Color.FromArgb((byte)a, (byte)r, (byte)g, (byte)b);
    /// <summary>
    /// Keeps c's red, green and blue and replaces its alpha.
    /// </summary>
    private static Color Argb(int a, Color c) => Color.FromArgb((byte)a, c.R, c.G, c.B);
}
