/*
 * Maps the AI provider and compat preset from settings to a brand record, and supplies the frozen
 * logo geometries and the Claude brush that the record points at. Of returns one of two cached
 * marks or builds a neutral one named after the preset's label. Glyph and OwnBrush then resolve
 * from Kind alone.
 */
using System.Windows.Media;
using VoxLocal.Models;

namespace VoxLocal.UI;

/// Marque FOURNISSEUR — Claude = sablé #D97757, OpenAI = logo sans teinte
/// propre ; compat-<preset> = initiale du libellé du preset + teinte neutre.
public sealed record ProviderBrand(BrandKind Kind, string Name, string Initial)
{
    /// <summary>
    /// Shared instances; since this is a record, equality compares fields, so a neutral mark built
    /// fresh on each call still equals another with the same kind, name and initial.
    /// </summary>
    private static readonly ProviderBrand MarqueClaude = new(BrandKind.Claude, "Claude", "C");
    private static readonly ProviderBrand MarqueOpenAi = new(BrandKind.OpenAi, "OpenAI", "O");

    private const string PresetOpenAi = "openai";

    public static ProviderBrand Of(string provider, string preset)
    {
        // Ordinal and case-sensitive: any provider string other than exactly openai-compat,
        // including null or empty, yields the Claude mark regardless of preset.
        if (!string.Equals(provider, "openai-compat", StringComparison.Ordinal))
            return MarqueClaude;
        if (string.Equals(preset, PresetOpenAi, StringComparison.Ordinal))
            return MarqueOpenAi;
        var nom = SettingsBounds.CompatPresetLabel(preset);
        // The initial is the label's first character upper-cased with the invariant culture, e.g.
        // a label "local" gives "L"; an empty label gives "?".
        return new ProviderBrand(BrandKind.Neutre, nom, nom.Length > 0 ? nom[..1].ToUpperInvariant() : "?");
    }

    /// <summary>
    /// Convenience overload reading Ai.Provider and Ai.Compat.Preset from the settings.
    /// </summary>
    public static ProviderBrand Of(Models.Settings settings)
        => Of(settings.Ai.Provider, settings.Ai.Compat.Preset);

    /// Géométrie du logo — `null` pour le neutre.
    public Geometry? Glyph => Kind switch
    {
        BrandKind.Claude => BrandGeometry.Claude,
        BrandKind.OpenAi => BrandGeometry.OpenAi,
        _ => null,
    };

    /// Sablé pour Claude ; `null` pour les autres marques.
    public Brush? OwnBrush => Kind == BrandKind.Claude ? BrandGeometry.ClaudeBrush : null;
}

/// Géométries de marque figées, sans couleur interne.
internal static class BrandGeometry
{
    private const string ClaudeData =
        "F1 M27.9,0 L32.2,0.6 L33.9,2.1 L40.3,16.9 L49,33.7 L50.3,38.2 L51,38.2 L51.1,37.6 L53.8,7.3 L55.4,3.5 L58,1.8 L58.6,1.5 L61,2.6 L62.8,5.2 L62.9,6.2 L57.7,35.3 L59.2,34.7 L71,19.6 L76.5,13.6 L79.4,11.2 L83.8,11.2 L86.7,15.6 L85.5,20.9 L72.1,38.1 L68.9,44.1 L70.2,44.3 L82.2,41.6 L95.9,39.3 L99.4,40.9 L99.7,42.8 L98.4,45.9 L66.1,53.5 L74.2,54.4 L82.4,54.4 L94.9,55.3 L98.2,57.5 L99.9,59.8 L100,60.9 L99.6,62.4 L94.2,64.7 L65.6,58.1 L70.9,63.6 L89.1,80.1 L89.4,82.9 L88.3,84.5 L86.7,84.3 L65.6,67.5 L65.6,68.4 L77.2,85.6 L77.6,90.4 L76.9,91.6 L74.7,92.4 L71.3,91.6 L65.4,83.4 L55,66.8 L54.6,67.2 L51.8,97.3 L50.5,98.9 L47.7,100 L44.9,98.2 L43.5,95 L49.7,63.8 L48.9,64.1 L34.1,84.4 L27.1,91.8 L24.9,92.6 L22.3,91.3 L22.8,87.7 L39.9,65.4 L43.7,61.2 L43.8,60.2 L17.2,77.5 L12.4,78 L10.4,76.2 L10.7,73 L12.1,71.7 L20.1,66.2 L39.3,55.6 L39.6,54.8 L39.3,54 L4.8,52.7 L2.3,52.2 L0,49.2 L0.2,47.6 L2.2,46.3 L39.7,49.1 L39.8,48.4 L38.8,47.5 L18.4,34.1 L9.8,27.9 L8.3,26 L7.7,21.7 L10.1,19 L15.1,19.2 L38.3,37 L39.2,36.8 L33.2,25.5 L24.2,10.5 L23.1,4.8 L26.1,0.7Z";

    private const string OpenAiData =
        "F1 M37.532 16.87a9.963 9.963 0 0 0-.856-8.184 10.078 10.078 0 0 0-10.855-4.835A9.964 9.964 0 0 0 18.306.5a10.079 10.079 0 0 0-9.614 6.977 9.967 9.967 0 0 0-6.664 4.834 10.08 10.08 0 0 0 1.24 11.817 9.965 9.965 0 0 0 .856 8.185 10.079 10.079 0 0 0 10.855 4.835 9.965 9.965 0 0 0 7.516 3.35 10.078 10.078 0 0 0 9.617-6.981 9.967 9.967 0 0 0 6.663-4.834 10.079 10.079 0 0 0-1.243-11.813zM22.498 37.886a7.474 7.474 0 0 1-4.799-1.735c.061-.033.168-.091.237-.134l7.964-4.6a1.294 1.294 0 0 0 .655-1.134V19.054l3.366 1.944a.12.12 0 0 1 .066.092v9.299a7.505 7.505 0 0 1-7.49 7.496zM6.392 31.006a7.471 7.471 0 0 1-.894-5.023c.06.036.162.099.237.141l7.964 4.6a1.297 1.297 0 0 0 1.308 0l9.724-5.614v3.888a.12.12 0 0 1-.048.103l-8.051 4.649a7.504 7.504 0 0 1-10.24-2.744zM4.297 13.62A7.469 7.469 0 0 1 8.2 10.333c0 .068-.004.19-.004.274v9.201a1.294 1.294 0 0 0 .654 1.132l9.723 5.614-3.366 1.944a.12.12 0 0 1-.114.01L7.04 23.856a7.504 7.504 0 0 1-2.743-10.237zm27.658 6.437l-9.724-5.615 3.367-1.943a.121.121 0 0 1 .113-.01l8.052 4.648a7.498 7.498 0 0 1-1.158 13.528v-9.476a1.293 1.293 0 0 0-.65-1.132zm3.35-5.043c-.059-.037-.162-.099-.236-.141l-7.965-4.6a1.298 1.298 0 0 0-1.308 0l-9.723 5.614v-3.888a.12.12 0 0 1 .048-.103l8.05-4.645a7.497 7.497 0 0 1 11.135 7.763zm-21.063 6.929l-3.367-1.944a.12.12 0 0 1-.065-.092v-9.299a7.497 7.497 0 0 1 12.293-5.756 6.94 6.94 0 0 0-.236.134l-7.965 4.6a1.294 1.294 0 0 0-.654 1.132l-.006 11.225zm1.829-3.943l4.33-2.501 4.332 2.5v5l-4.331 2.5-4.331-2.5V18z";

    /// <summary>
    /// Freezing makes the object read-only and usable from any thread, so these static instances
    /// can be shared by every badge; the same instance is returned so the helper fits in a field
    /// initializer.
    /// </summary>
    private static Geometry Geler(Geometry g) { g.Freeze(); return g; }

    private static Brush GelerPinceau(Brush b) { b.Freeze(); return b; }

    /// <summary>
    /// Parsed once when BrandGeometry is first used; a path string that fails to parse would make
    /// that first access throw a type initialization error.
    /// </summary>
    internal static readonly Geometry Claude = Geler(Geometry.Parse(ClaudeData));
    internal static readonly Geometry OpenAi = Geler(Geometry.Parse(OpenAiData));
    internal static readonly Brush ClaudeBrush = GelerPinceau(new SolidColorBrush(Color.FromRgb(0xD9, 0x77, 0x57)));
}
