/*
 * Keeps one static picture of how the glass may render. It draws on the user's transparency and
 * light-theme registry values, high contrast, client-area animation, the render tier and the app's
 * own mode, aura and theme choices. Refresh recomputes every flag and reports whether any changed,
 * and the setters and system notifications raise Changed only then. Until Initialize runs, the
 * defaults shown apply.
 */
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace VoxLocal.UI.Glass;

internal static class GlassEnvironment
{
    private const string PersonalizeKey =
        @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

    private static bool _initialized;

    internal static bool AllowMaterial { get; private set; } = true;
    internal static bool AllowLighting { get; private set; } = true;
    internal static bool AllowMotion { get; private set; } = true;
    internal static bool AllowAura { get; private set; } = true;
    internal static bool IsDark { get; private set; } = true;
    internal static ThemeMode Theme { get; private set; } = ThemeMode.Auto;
    internal static GlassMode Mode { get; private set; } = GlassMode.Auto;
    internal static bool HighContrast { get; private set; }

    internal static event EventHandler? Changed;

    /// <summary>
    /// Changed fires only if the new mode alters a derived flag, not on every mode change.
    /// </summary>
    internal static void SetMode(GlassMode mode)
    {
        if (Mode == mode)
            return;
        Mode = mode;
        if (Refresh())
            Changed?.Invoke(null, EventArgs.Empty);
    }

    internal static void SetAura(bool enabled)
    {
        if (_auraSetting == enabled)
            return;
        _auraSetting = enabled;
        if (Refresh())
            Changed?.Invoke(null, EventArgs.Empty);
    }

    internal static void SetTheme(ThemeMode mode)
    {
        if (_themeSetting == mode)
            return;
        _themeSetting = mode;
        Theme = mode;
        if (Refresh())
            Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Any other string, null included, gives Auto; ParseTheme works the same way.
    /// </summary>
    internal static GlassMode ParseMode(string? value) => value switch
    {
        "Toujours" => GlassMode.Always,
        "Jamais" => GlassMode.Never,
        _ => GlassMode.Auto,
    };

    internal static ThemeMode ParseTheme(string? value) => value switch
    {
        "Clair" => ThemeMode.Light,
        "Sombre" => ThemeMode.Dark,
        _ => ThemeMode.Auto,
    };

    internal static void Initialize()
    {
        if (_initialized)
            return;
        _initialized = true;

        Refresh();
        // Refresh runs before the handlers are attached, so the first notification compares
        // against real values.
        SystemParameters.StaticPropertyChanged += (_, args) =>
        {
            if (args.PropertyName is nameof(SystemParameters.HighContrast)
                or nameof(SystemParameters.ClientAreaAnimation))
                Post();
        };
        SystemEvents.UserPreferenceChanged += (_, args) =>
        {
            if (args.Category is UserPreferenceCategory.General
                or UserPreferenceCategory.Accessibility
                or UserPreferenceCategory.VisualStyle
                or UserPreferenceCategory.Color)
                Post();
        };
    }

    /// <summary>
    /// Queues Refresh and Changed on the application dispatcher so listeners run on the UI thread.
    /// With no current application, the notification is dropped.
    /// </summary>
    private static void Post()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        dispatcher?.BeginInvoke(() =>
        {
            if (!Refresh())
                return;
            Changed?.Invoke(null, EventArgs.Empty);
        });
    }

    private static bool _auraSetting = true;
    private static ThemeMode _themeSetting = ThemeMode.Auto;

    private static bool Refresh()
    {
        var transparent = ReadDword(@"EnableTransparency", 1) != 0;
        var contrast = SystemParameters.HighContrast;
        var dark = _themeSetting switch
        {
            ThemeMode.Light => false,
            ThemeMode.Dark => true,
            _ => ReadDword(@"AppsUseLightTheme", 1) == 0,
        };
        // The rendering tier is held in the high word of Tier, and lighting needs tier 1 or more.
        var tier = RenderCapability.Tier >> 16;
        // High contrast turns material off in every mode. Always ignores the transparency setting
        // and Auto follows it, so transparency off without high contrast gives material under
        // Always but not under Auto. Motion follows client-area animation except under Always.
        var material = Mode switch
        {
            GlassMode.Always => !contrast,
            GlassMode.Never => false,
            _ => transparent && !contrast,
        };
        var motion = Mode == GlassMode.Always ? !contrast : SystemParameters.ClientAreaAnimation && !contrast;
        var lighting = material && tier >= 1;
        var aura = _auraSetting && lighting;

        // Theme is not compared; a theme choice counts only through IsDark.
        var changed = material != AllowMaterial || lighting != AllowLighting
            || motion != AllowMotion || dark != IsDark || contrast != HighContrast
            || aura != AllowAura;
        AllowMaterial = material;
        AllowLighting = lighting;
        AllowAura = aura;
        AllowMotion = motion;
        IsDark = dark;
        HighContrast = contrast;
        return changed;
    }

    /// <summary>
    /// A missing key or value, a non-integer value or any error gives fallback. Both callers pass
    /// 1, meaning transparency on and light theme.
    /// </summary>
    private static int ReadDword(string name, int fallback)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            return key?.GetValue(name) is int value ? value : fallback;
        }
        catch
        {
            return fallback;
        }
    }

    internal static string Describe() =>
        $"matériau={AllowMaterial}, éclairage={AllowLighting}, aura={AllowAura}, " +
        $"mouvement={AllowMotion}, thème={(IsDark ? "sombre" : "clair")} ({Theme}), " +
        $"contraste élevé={HighContrast}, tier de rendu={RenderCapability.Tier >> 16}";
}
