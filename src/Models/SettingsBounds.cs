/*
 * Pure helpers with no UI dependency that hold the bounds, defaults and checks for settings. The
 * numeric helpers clamp or reset values into their ranges. The preset helpers find keys in the
 * CompatPresets and CompatPresetDefaults tables by exact ordinal match, and fall back to null, the
 * custom label or empty models. The base-URL check and the secret heuristic limit what the
 * compatible-provider fields may hold, and MaskModelForLog uses the heuristic to keep key-like
 * values out of display and logs.
 */
namespace VoxLocal.Models;

// Helpers purs (testables sans UI) : bornes et défauts des réglages.
internal static class SettingsBounds
{
    // Bornes UI bulles.
    internal const int BubbleMaxVisibleMin = 1;
    /// <summary>
    /// ClampMaxVisible uses these as inclusive bounds, so 0 becomes 1 and 20 becomes 12.
    /// </summary>
    internal const int BubbleMaxVisibleMax = 12;

    // Assistant de démarrage : index max du dernier écran (« Prêt »).
    internal const int OnboardingStepMin = 0;
    /// <summary>
    /// ClampOnboardingStep resets rather than clamps: 7 and -1 both give 0, not 6 and 0.
    /// </summary>
    internal const int OnboardingStepMax = 6;

    // Auto-stop vocal : borne max (5 s) et marge ajoutée au silence.
    internal const int AutoStopMaxMs = 5000;
    /// <summary>
    /// AutoStopFloor adds the margin and then caps the sum: 800 ms of silence gives 1400, and 4700
    /// gives 5000.
    /// </summary>
    internal const int AutoStopMarginMs = 600;

    // Badge d'état flottant : petite < moyen(défaut) < grande.
    internal const double BadgeFontSmall = 12;
    internal const double BadgeFontMedium = 14;
    /// <summary>
    /// BadgeFontSize matches names case-sensitively, so "petite" or an empty string gets the medium
    /// size.
    /// </summary>
    internal const double BadgeFontLarge = 16;

    // Défauts du fournisseur de rédaction et de la correction automatique.
    internal const string DefaultModel = "claude-sonnet-5";
    internal const string DefaultAutoCorrectModel = "claude-haiku-4-5";
    internal const string DefaultProvider = "anthropic";

    // Fournisseur OpenAI-compatible : presets connus (clé,
    // libellé affiché, base URL par défaut). « custom » = URL libre.
    internal const string CompatPresetCustom = "custom";
    internal const string CompatPresetCustomLabel = "Personnalisé";
    internal const int CompatModelMaxLength = 100;

    // Garde-fou d'affichage : une valeur qui ressemble à une clé secrète ne doit
    // jamais apparaître telle quelle dans un champ « Modèle » ou un journal.
    private const int SecretBareLengthThreshold = 32;
    /// <summary>
    /// MaskModelForLog returns this label in place of any value that LooksLikeSecret flags.
    /// </summary>
    internal const string MaskedModelLabel = "(modèle masqué)";

    /// <summary>Borné entre 1 et 12.</summary>
    internal static int ClampMaxVisible(int value)
        => Math.Clamp(value, BubbleMaxVisibleMin, BubbleMaxVisibleMax);

    /// <summary>0–6, sinon 0.</summary>
    internal static int ClampOnboardingStep(int value)
        => value is < OnboardingStepMin or > OnboardingStepMax ? OnboardingStepMin : value;

    /// <summary>Plancher app-side : min(5000, silence + 600).</summary>
    internal static int AutoStopFloor(int silenceMs)
        => Math.Min(AutoStopMaxMs, silenceMs + AutoStopMarginMs);

    /// <summary>« Petite »/« Moyen »/« Grande » → taille WPF, « Moyen » étant le
    /// défaut pour toute valeur inconnue (14).</summary>
    internal static double BadgeFontSize(string sizeName) => sizeName switch
    {
        "Petite" => BadgeFontSmall,
        "Grande" => BadgeFontLarge,
        _ => BadgeFontMedium,
    };

    /// <summary>Base URL par défaut d'un preset connu, ou null pour « custom ».</summary>
    internal static string? CompatPresetBaseUrl(string preset)
    {
        // The first case-sensitive key match in CompatPresets wins. "custom" has no entry there,
        // so it falls through to null like any unknown key.
        foreach (var (key, _, baseUrl) in CompatPresets)
            if (string.Equals(key, preset, StringComparison.Ordinal))
                return baseUrl;
        return null;
    }

    /// <summary>URL de base acceptable : absolue, sans identifiants, en HTTPS
    /// (HTTP seulement en boucle locale).</summary>
    internal static bool IsSafeCompatBaseUrl(string? value)
    {
        // Null, empty and whitespace are rejected before parsing, and the value is trimmed before
        // Uri parsing, so surrounding spaces alone do not cause a rejection.
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? uri)) return false;
        bool https = string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal);
        bool http = string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.Ordinal);
        // Any other scheme, such as file or ftp, is rejected.
        if (!https && !http) return false;
        // A user name or password embedded in the URL is refused, even over HTTPS.
        if (!string.IsNullOrEmpty(uri.UserInfo)) return false;
        // HTTPS passes for any host, but plain HTTP passes only for a loopback host. So a local
        // port over HTTP is accepted, while HTTP to a LAN address fails.
        return https || uri.IsLoopback;
    }

    /// <summary>Libellé affiché d'un preset connu, sinon « Personnalisé ».</summary>
    internal static string CompatPresetLabel(string preset)
    {
        // Same ordinal lookup as CompatPresetBaseUrl, except that an unknown key yields the custom
        // label instead of null.
        foreach (var (key, label, _) in CompatPresets)
            if (string.Equals(key, preset, StringComparison.Ordinal))
                return label;
        return CompatPresetCustomLabel;
    }

    /// <summary>Nom de modèle nettoyé et tronqué à la longueur maximale.</summary>
    internal static string ClampCompatModel(string? model)
    {
        // Null becomes empty. Trimming happens before the length check, so surrounding spaces do
        // not count toward the 100-character cap.
        string t = (model ?? "").Trim();
        return t.Length > CompatModelMaxLength ? t.Substring(0, CompatModelMaxLength) : t;
    }

    /// <summary>Clé secrète probable : préfixes connus (sk-/gsk_/AIza) ou longue chaîne
    /// continue (aucun séparateur typique d'identifiant de modèle ou d'URL).</summary>
    internal static bool LooksLikeSecret(string? value)
    {
        // The value is trimmed first, so a key pasted with spaces is still caught. Null or blank
        // input is never treated as a secret.
        string t = (value ?? "").Trim();
        if (t.Length == 0) return false;
        // Prefixes match case-insensitively, so a value starting with "SK-" counts as well.
        foreach (var prefix in SecretPrefixes)
            if (t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
        // Bare-string rule: a 40-character alphanumeric run is flagged, but a 40-character model
        // id containing a hyphen, slash, dot, underscore or colon is not. Anything under 32
        // characters passes unless a prefix matched.
        return t.Length >= SecretBareLengthThreshold && t.IndexOfAny(ModelSeparators) < 0;
    }

    private static readonly char[] ModelSeparators = ['-', '/', '.', '_', ':'];

    private static readonly string[] SecretPrefixes = ["sk-", "gsk_", "AIza"];

    /// <summary>Valeur de modèle affichable ou journalisable, sans jamais exposer une clé secrète brute.</summary>
    internal static string MaskModelForLog(string? model)
        => LooksLikeSecret(model) ? MaskedModelLabel : (model ?? "").Trim();

    /// <summary>
    /// Each entry gives a key, a display label and a default base URL. The local entry uses plain
    /// HTTP, which IsSafeCompatBaseUrl accepts only because its host is loopback.
    /// </summary>
    internal static readonly (string Key, string Label, string BaseUrl)[] CompatPresets =
    [
        ("openai", "OpenAI", "https://api.openai.com/v1"),
        ("mistral", "Mistral", "https://api.mistral.ai/v1"),
        ("groq", "Groq", "https://api.groq.com/openai/v1"),
        ("openrouter", "OpenRouter", "https://openrouter.ai/api/v1"),
        ("ollama", "Ollama (local)", "http://localhost:11434/v1"),
    ];

    /// <summary>Modèles par défaut pour les presets connus. OpenRouter, Ollama
    /// et Personnalisé n'ont pas de défaut (champ libre vide).</summary>
    internal static readonly (string Preset, string Rewrite, string Correction)[] CompatPresetDefaults =
    [
        ("openai", "gpt-5.6-terra", "gpt-5.6-luna"),
        ("mistral", "mistral-small-latest", "mistral-small-latest"),
        ("groq", "openai/gpt-oss-120b", "openai/gpt-oss-20b"),
    ];

    /// <summary>Modèles par défaut pour un preset (rewrite, correction), ou
    /// ("", "") si le preset n'a pas de préréglage.</summary>
    internal static (string Rewrite, string Correction) CompatPresetDefaultModels(string preset)
    {
        // The first ordinal key match in CompatPresetDefaults returns its rewrite and correction
        // models.
        foreach (var (key, rw, corr) in CompatPresetDefaults)
            if (string.Equals(key, preset, StringComparison.Ordinal))
                return (rw, corr);
        // An empty pair, not null, marks a key with no defaults; this covers unknown keys and
        // "custom".
        return ("", "");
    }

    // Capacités par preset : images et parole ne sont prises en charge que par openai.
    internal static bool CompatPresetSupportsImages(string preset)
        => string.Equals(preset, "openai", StringComparison.Ordinal);

    /// <summary>
    /// Speech support uses the same single-key test as image support and the completion-tokens
    /// flag, so all three capabilities always go together.
    /// </summary>
    internal static bool CompatPresetSupportsSpeech(string preset)
        => string.Equals(preset, "openai", StringComparison.Ordinal);

    /// <summary>Le preset openai utilise <c>max_completion_tokens</c> au lieu de
    /// <c>max_tokens</c>.</summary>
    internal static bool CompatPresetUsesCompletionTokens(string preset)
        => string.Equals(preset, "openai", StringComparison.Ordinal);
}
