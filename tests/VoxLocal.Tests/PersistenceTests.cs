/*
 * Checks that settings, history and favourites written by one service instance are read back by a
 * new instance over the same folder, which stands for a restart. Tests also show that a corrupt
 * settings file is renamed to .bak and loading still succeeds, and that a failed save returns a
 * result with a cause instead of throwing.
 */
using VoxLocal.Services;
using Xunit;

namespace VoxLocal.Tests;

public class PersistenceTests
{
    /// <summary>
    /// Each test logs into the "logs" file of its own temporary folder.
    /// </summary>
    private static Logger Log(TempDir dir) => new(dir.File("logs"));

    [Fact]
    public void SettingsSurviveARestart()
    {
        using var dir = new TempDir();
        var first = new SettingsService(Log(dir), dir.Path);
        first.Load();
        first.Current.Appearance.Language = "en";
        first.Current.Hotkey.VirtualKey = 0x41;
        // 99 is outside the allowed range; the reload below expects it clamped to 12.
        first.Current.Bubble.MaxVisible = 99;
        Assert.True(first.Save().Succeeded);

        var second = new SettingsService(Log(dir), dir.Path);
        second.Load();
        Assert.Equal("en", second.Current.Appearance.Language);
        Assert.Equal(0x41u, second.Current.Hotkey.VirtualKey);
        Assert.Equal(12, second.Current.Bubble.MaxVisible); // ramené dans ses bornes
    }

    [Fact]
    public void CorruptSettingsAreSetAsideAndRepaired()
    {
        using var dir = new TempDir();
        // Text that is not valid JSON, so Load has to recover.
        File.WriteAllText(dir.File("settings.json"), "{ pas du json");
        var settings = new SettingsService(Log(dir), dir.Path);
        settings.Load();
        // Load does not throw and leaves CheckForUpdates false.
        Assert.False(settings.Current.Behavior.CheckForUpdates);
        // The unreadable file is kept beside the new one as settings.json.bak.
        Assert.True(File.Exists(dir.File("settings.json.bak")));
    }

    [Fact]
    public void AFailedWriteReportsItsCause()
    {
        using var dir = new TempDir();
        var settings = new SettingsService(Log(dir), dir.Path);
        Directory.CreateDirectory(dir.File("settings.json.tmp")); // the temporary file cannot be written
        var result = settings.Save();
        // Save reports the failure in its result: Succeeded is false and Issue names a cause other
        // than None.
        Assert.False(result.Succeeded);
        Assert.NotEqual(PersistIssue.None, result.Issue);
    }

    [Fact]
    public void HistoryKeepsTheNewestWithinTheCap()
    {
        using var dir = new TempDir();
        var settings = new SettingsService(Log(dir), dir.Path);
        // The cap is set before HistoryService is built over these settings.
        settings.Current.History.MaxEntries = 2;
        var history = new HistoryService(Log(dir), settings, dir.Path);
        history.Add("un", 1);
        history.Add("  ", 1);
        history.Add("deux", 1);
        history.Add("trois", 1);
        // A new instance reads the history from disk; with four adds and a cap of 2, only the
        // newest two remain, newest first.
        var reloaded = new HistoryService(Log(dir), settings, dir.Path);
        Assert.Equal(new[] { "trois", "deux" }, reloaded.GetRecent(10).Select(e => e.Text));
    }

    [Fact]
    public void FavouritesPinAndRemove()
    {
        using var dir = new TempDir();
        var favorites = new FavoritesService(Log(dir), dir.Path);
        // Surrounding spaces are trimmed, so the next call with the bare text counts as a
        // duplicate.
        Assert.Equal(PinOutcome.Pinned, favorites.Pin(" Bonjour à tous "));
        Assert.Equal(PinOutcome.AlreadyPinned, favorites.Pin("Bonjour à tous"));
        // Text made only of spaces is refused as Empty and nothing is stored.
        Assert.Equal(PinOutcome.Empty, favorites.Pin("   "));

        var reloaded = new FavoritesService(Log(dir), dir.Path);
        // Exactly one favourite survives the reload, in slot 0.
        var entry = Assert.Single(reloaded.All);
        Assert.Equal(0, entry.Slot);
        Assert.Equal(RemoveOutcome.Removed, reloaded.Remove(entry.Id));
        // Removing the same Id twice gives NotFound the second time, and a new instance confirms
        // the removal was saved.
        Assert.Equal(RemoveOutcome.NotFound, reloaded.Remove(entry.Id));
        Assert.Empty(new FavoritesService(Log(dir), dir.Path).All);
    }
}
