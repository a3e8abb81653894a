/*
 * Gathers every localization key quoted in the source tree and checks that each admitted
 * language's resources give it non-blank text. It then checks Loc's language switching and its
 * fallback to French.
 */
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using VoxLocal.Resources;
using Xunit;

namespace VoxLocal.Tests;

public class LocalizationTests
{
    /// <summary>
    /// Matches a quoted literal that starts with one of the listed prefixes and an underscore;
    /// group 1 holds the key without its quotes.
    /// </summary>
    private static readonly Regex KeyLiteral = new(
        "\"((?:App|Audio|Badge|Commun|Dictee|Favoris|Hotkey|Ia|Image|Injection|Modele|Note|Parcours|Selection|Update)_[A-Za-z0-9_]+)\"");

    /// <summary>
    /// Climbs from the test output folder to the one holding VoxLocal.sln. If none is found, Parent
    /// becomes null at the root and the loop throws.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "VoxLocal.sln"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "src");
    }

    [Fact]
    public void EveryKeyTheCodeUsesHasTextInEveryAdmittedLanguage()
    {
        // Files under obj folders are skipped, and one Parcours_Langue_ key is added for each
        // admitted language.
        var keys = Directory.EnumerateFiles(SourceRoot(), "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
            .SelectMany(f => KeyLiteral.Matches(File.ReadAllText(f)).Select(m => m.Groups[1].Value))
            .Concat(LocalizationCatalog.LanguesAdmises.Select(l => "Parcours_Langue_" + l))
            .ToHashSet();
        // Requiring over 250 keys stops a regex or path that matches nothing from passing as zero
        // missing keys.
        Assert.True(keys.Count > 250);

        var manager = new ResourceManager("VoxLocal.Resources.Strings", typeof(Loc).Assembly);
        foreach (var langue in LocalizationCatalog.LanguesAdmises)
        {
            // French is the neutral resource set, read under the invariant culture. tryParents
            // false keeps a language from borrowing French text for a key it lacks.
            var culture = langue == "fr" ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(langue);
            var set = manager.GetResourceSet(culture, createIfNotExists: true, tryParents: false);
            Assert.NotNull(set);
            var missing = keys.Where(k => string.IsNullOrWhiteSpace(set!.GetString(k))).ToList();
            Assert.True(missing.Count == 0, $"{langue}: {string.Join(", ", missing)}");
        }
    }

    [Fact]
    public void AppliquerSwitchesTheLanguageAndFallsBackToFrench()
    {
        try
        {
            // Appliquer trims and ignores case, an unknown language falls back to fr, and an
            // unknown key comes back as itself. Loc's language is global, so finally resets it to
            // fr.
            Assert.Equal("en", Loc.Appliquer(" EN ").Name);
            Assert.Equal("Quit", Loc.T("App_Menu_Quitter"));
            Assert.Equal("Version 2.1 is available.", Loc.F("Update_VersionDisponible_Format", "2.1"));
            Assert.Equal("fr", Loc.Appliquer("klingon").Name);
            Assert.Equal("Quitter", Loc.T("App_Menu_Quitter"));
            Assert.Equal("Cle_Inconnue", Loc.T("Cle_Inconnue"));
        }
        finally { Loc.Appliquer("fr"); }
    }
}
