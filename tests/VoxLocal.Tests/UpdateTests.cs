/*
 * Drives UpdateService through IUpdateFeed, using a feed built on a local folder. The feed offers
 * a candidate when the folder's « latest » version is above the installed one, and its download
 * fails when no matching .nupkg exists. Tests follow a check, a download and an apply on exit, and
 * the outcomes for an up-to-date version, no configured feed and a missing package.
 */
using VoxLocal.Services;
using Xunit;

namespace VoxLocal.Tests;

public class UpdateTests
{
    /// <summary>A feed read from a local folder: its « latest » file names the newest version.</summary>
    private sealed class FolderFeed(string folder, string installed) : IUpdateFeed
    {
        public bool IsInstalled => true;
        public Task<UpdateCandidate?> CheckAsync()
        {
            // Trim drops a trailing newline; Version.Parse throws on text that is not a version.
            var latest = File.ReadAllText(Path.Combine(folder, "latest")).Trim();
            // For example, 1.3.0 against 1.2.0 gives a candidate, while equal versions give null.
            return Task.FromResult(Version.Parse(latest) > Version.Parse(installed) ? new UpdateCandidate(latest, latest) : null);
        }
        public Task DownloadAsync(UpdateCandidate candidate, IProgress<int>? progress, CancellationToken ct)
            => File.Exists(Path.Combine(folder, candidate.Version + ".nupkg")) ? Task.CompletedTask : throw new FileNotFoundException();
        /// <summary>
        /// Records the version handed to ApplyOnExit so the test can check it.
        /// </summary>
        public string? Applied;
        public void ApplyOnExit(UpdateCandidate candidate, bool restart) => Applied = candidate.Version;
    }

    [Fact]
    public async Task ANewerVersionIsOfferedDownloadedAndAppliedOnExit()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("latest"), "1.3.0");
        File.WriteAllText(dir.File("1.3.0.nupkg"), "paquet");
        var feed = new FolderFeed(dir.Path, "1.2.0");
        var service = new UpdateService(new Logger(dir.File("logs")), feed);
        string? offered = null;
        // The event passes the offered version string.
        service.UpdateAvailable += v => offered = v;

        await service.CheckForUpdateAsync();
        Assert.Equal("1.3.0", offered);
        Assert.Equal(UpdateCheckOutcome.UpdateAvailable, service.State.Outcome);

        // The download succeeds because 1.3.0.nupkg exists in the folder.
        Assert.Equal(UpdateDownloadOutcome.Ready, await service.DownloadAvailableAsync(null, CancellationToken.None));
        // ApplyPendingOnExit hands the downloaded candidate to the feed.
        service.ApplyPendingOnExit(restart: true);
        Assert.Equal("1.3.0", feed.Applied);
    }

    [Fact]
    public async Task NoNewerVersionOrNoFeedOrAMissingPackageSaySo()
    {
        using var dir = new TempDir();
        File.WriteAllText(dir.File("latest"), "1.2.0");
        var log = new Logger(dir.File("logs"));
        var upToDate = new UpdateService(log, new FolderFeed(dir.Path, "1.2.0"));
        await upToDate.CheckForUpdateAsync();
        Assert.Equal(UpdateCheckOutcome.UpToDate, upToDate.State.Outcome);

        // Resolve with an empty first argument gives a feed that leads the check to NotConfigured.
        var none = new UpdateService(log, UpdateFeedResolver.Resolve("", "win"));
        await none.CheckForUpdateAsync();
        Assert.Equal(UpdateCheckOutcome.NotConfigured, none.State.Outcome);

        // A newer version is now offered but no 2.0.0.nupkg exists, so DownloadAsync throws
        // FileNotFoundException; the service returns Failed and sets the state to PackageRejected.
        File.WriteAllText(dir.File("latest"), "2.0.0");
        var broken = new UpdateService(log, new FolderFeed(dir.Path, "1.2.0"));
        await broken.CheckForUpdateAsync();
        Assert.Equal(UpdateDownloadOutcome.Failed, await broken.DownloadAvailableAsync(null, CancellationToken.None));
        Assert.Equal(UpdateCheckOutcome.PackageRejected, broken.State.Outcome);
    }
}
