/*
 * The settings root, saved as settings.json by SettingsService, and the sections that have no file
 * of their own. Defaults are those a first start needs.
 */
using VoxLocal.Native;

namespace VoxLocal.Models;

/// <summary>
/// Every section property builds its own instance in its initializer, so a new Settings never holds
/// a null section and no two Settings objects share one.
/// </summary>
public sealed class Settings
{
    public AppearanceSettings Appearance { get; set; } = new();
    /// <summary>
    /// Each call to the factory returns a new HotkeySettings, so editing this hotkey never alters
    /// SelectionRewrite.Hotkey or Transcription.ContinuousHotkey.
    /// </summary>
    public HotkeySettings Hotkey { get; set; } = HotkeySettings.CreateDefault();
    public SelectionRewriteSettings SelectionRewrite { get; set; } = new();
    public TranscriptionSettings Transcription { get; set; } = new();
    public AiSettings Ai { get; set; } = new();
    public AudioSettings Audio { get; set; } = new();
    public OnboardingSettings Onboarding { get; set; } = new();
    public BadgeSettings Badge { get; set; } = new();
    public BehaviorSettings Behavior { get; set; } = new();
    public BubbleSettings Bubble { get; set; } = new();
    public HistorySettings History { get; set; } = new();
    public VocabularySettings Vocabulary { get; set; } = new();
    public ActionsSettings Actions { get; set; } = new();
    public FavoritesSettings Favorites { get; set; } = new();

    /// <summary>
    /// Identical to new(); every default lives in the property initializers, so there is nothing
    /// else to keep in step.
    /// </summary>
    public static Settings CreateDefault() => new();
}

public sealed class AppearanceSettings
{
    /// <summary>Langue de l'interface, un code admis par le catalogue.</summary>
    public string Language { get; set; } = "fr";
    /// <summary>« Auto », « Toujours » ou « Jamais ».</summary>
    public string GlassEffects { get; set; } = "Auto";
    public bool Aura { get; set; } = true;
    /// <summary>« Auto », « Clair » ou « Sombre ».</summary>
    public string Theme { get; set; } = "Auto";
}

/// <summary>Une combinaison de touches globale (modificateurs MOD_*, touche virtuelle).</summary>
public sealed class HotkeySettings
{
    /// <summary>
    /// MOD_* flags combined with OR: Ctrl+Shift is 0x0002 | 0x0004 = 6. A bare new() leaves
    /// Modifiers and VirtualKey at 0, so only the factories give a complete combination.
    /// </summary>
    public uint Modifiers { get; set; }
    public uint VirtualKey { get; set; }
    /// <summary>
    /// Free text for display, stored beside Modifiers and VirtualKey rather than computed from
    /// them, so code that changes the keys must also rewrite it.
    /// </summary>
    public string Display { get; set; } = "";

    /// <summary>Dictée : Ctrl+Maj+Espace.</summary>
    public static HotkeySettings CreateDefault() => new() { Modifiers = Win32.MOD_CONTROL | Win32.MOD_SHIFT, VirtualKey = 0x20, Display = "Ctrl+Maj+Espace" };
    /// <summary>Retouche de la sélection : Ctrl+Maj+R.</summary>
    public static HotkeySettings CreateSelectionDefault() => new() { Modifiers = Win32.MOD_CONTROL | Win32.MOD_SHIFT, VirtualKey = 0x52, Display = "Ctrl+Maj+R" };
    /// <summary>Dictée continue : Ctrl+Maj+D.</summary>
    public static HotkeySettings CreateContinuousDefault() => new() { Modifiers = Win32.MOD_CONTROL | Win32.MOD_SHIFT, VirtualKey = 0x44, Display = "Ctrl+Maj+D" };
}

public sealed class SelectionRewriteSettings
{
    public bool Enabled { get; set; } = true;
    public HotkeySettings Hotkey { get; set; } = HotkeySettings.CreateSelectionDefault();
    public bool AskWhenNoSelection { get; set; } = true;
    /// <summary>
    /// Defaults to 20000; this class enforces no bound, so any int is accepted on assignment.
    /// </summary>
    public int MaxCharacters { get; set; } = 20000;
}

public sealed class TranscriptionSettings
{
    public TranscriptionMode DefaultMode { get; set; } = TranscriptionMode.Dictation;
    public bool AutoStopEnabled { get; set; } = true;
    /// <summary>
    /// Milliseconds: 2000 is two seconds. It is a separate setting from
    /// AudioSettings.SilenceDurationMs, whose default is 800.
    /// </summary>
    public int AutoStopSilenceMs { get; set; } = 2000;
    public bool ShowPartialText { get; set; } = true;
    public int PartialIntervalMs { get; set; } = 1000;
    public bool LowMemoryMode { get; set; }
    public int FinalThreads { get; set; } = 2;
    public bool ContinuousEnabled { get; set; }
    /// <summary>
    /// Carries Ctrl+Shift+D even though ContinuousEnabled defaults to false, so the combination is
    /// already set when the feature is switched on.
    /// </summary>
    public HotkeySettings ContinuousHotkey { get; set; } = HotkeySettings.CreateContinuousDefault();
}

public sealed class AiSettings
{
    public bool Enabled { get; set; }
    /// <summary>« anthropic » ou « openai-compat » (adaptateur OpenAI-compatible).</summary>
    public string Provider { get; set; } = SettingsBounds.DefaultProvider;
    public string Model { get; set; } = SettingsBounds.DefaultModel;
    public string Effort { get; set; } = "";
    public int TimeoutSeconds { get; set; } = 30;
    public bool AutoCorrect { get; set; }
    public string AutoCorrectModel { get; set; } = SettingsBounds.DefaultAutoCorrectModel;
    public int AutoCorrectTimeoutSeconds { get; set; } = 10;
    public bool AttachImages { get; set; }
    /// <summary>
    /// AttachImages and ImagesConsentGiven are separate flags, both false by default; setting one
    /// leaves the other unchanged.
    /// </summary>
    public bool ImagesConsentGiven { get; set; }
    public bool PowerWheelGlobal { get; set; } = true;
    public CompatProviderSettings Compat { get; set; } = new();
}

/// <summary>
/// BaseUrl, Model and FastModel start empty while Preset starts as "openai".
/// </summary>
public sealed class CompatProviderSettings
{
    public string Preset { get; set; } = "openai";
    public string BaseUrl { get; set; } = "";
    public string Model { get; set; } = "";
    public string FastModel { get; set; } = "";
    public string Effort { get; set; } = "";
    public bool ImagesAttested { get; set; }
    public bool SpeakAnswer { get; set; }
}

public sealed class AudioSettings
{
    /// <summary>Identifiant du micro choisi ; vide = périphérique par défaut.</summary>
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Kept beside DeviceId; neither property is derived from the other here.
    /// </summary>
    public string DeviceName { get; set; } = "";
    public int SilenceDurationMs { get; set; } = 800;
}

public sealed class OnboardingSettings
{
    public bool Completed { get; set; }
    /// <summary>
    /// Starts at 0 and is not bounded by this class.
    /// </summary>
    public int Step { get; set; }
}

public sealed class BadgeSettings
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Nullable, unlike the other numbers, so an unset position stays distinguishable from a badge
    /// placed at 0,0.
    /// </summary>
    public double? Left { get; set; }
    public double? Top { get; set; }
    /// <summary>« Petite », « Moyenne » ou « Grande ».</summary>
    public string TextSize { get; set; } = "Moyenne";
    /// <summary>Opacité du verre du badge, de 0,6 à 1.</summary>
    public double Opacity { get; set; } = 0.85;
}
