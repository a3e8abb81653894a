/*
 * Interface strings. T reads a key from the Strings resources in the applied culture (French is the
 * neutral language, held by the main assembly); F formats it. Appliquer sets that culture from the
 * Appearance.Language setting: a language the catalogue does not admit falls back to the first
 * admitted one, French.
 */
using System.Globalization;
using System.Resources;

namespace VoxLocal.Resources;

public static class LocalizationCatalog
{
    /// <summary>Les langues de l'interface, dans l'ordre où le parcours les propose.</summary>
    public static IReadOnlyList<string> LanguesAdmises { get; } = ["fr", "en"];
}

public static class Loc
{
    private static readonly ResourceManager Strings =
        new("VoxLocal.Resources.Strings", typeof(Loc).Assembly);

    /// <summary>La culture appliquée aux libellés.</summary>
    public static CultureInfo Culture { get; private set; } = CultureInfo.GetCultureInfo(LocalizationCatalog.LanguesAdmises[0]);

    /// <summary>Applique la langue demandée (ou, à défaut, la première admise) et rend la culture retenue.</summary>
    public static CultureInfo Appliquer(string? langue)
    {
        var code = LocalizationCatalog.LanguesAdmises.FirstOrDefault(
            l => string.Equals(l, langue?.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? LocalizationCatalog.LanguesAdmises[0];
        Culture = CultureInfo.GetCultureInfo(code);
        CultureInfo.CurrentUICulture = Culture;
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        return Culture;
    }

    /// <summary>Le libellé de la clé ; la clé elle-même si elle manque.</summary>
    public static string T(string key) => Strings.GetString(key, Culture) ?? key;

    public static string F(string key, params object?[] args) => string.Format(Culture, T(key), args);
}
