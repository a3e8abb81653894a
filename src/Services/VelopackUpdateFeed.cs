/*
 * Adapts Velopack's UpdateManager, built once from the configured feed address and channel, to
 * IUpdateFeed.
 * CheckAsync hides the UpdateInfo inside UpdateCandidate.Payload, and DownloadAsync and
 * ApplyOnExit cast it back, so a candidate passed to them must come from this class's CheckAsync.
 */
using Velopack;

namespace VoxLocal.Services;

/// <summary>
/// Encapsule UpdateManager derrière IUpdateFeed
/// de sorte qu'aucun test n'ait besoin d'un reseau ou d'un paquet reel.
/// </summary>
internal sealed class VelopackUpdateFeed : IUpdateFeed
{
    private readonly UpdateManager _manager;

    public VelopackUpdateFeed(UpdateFeedConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        // The configured channel is asked for explicitly, so a feed set to another channel than
        // the installed one is the one checked and downloaded.
        _manager = new UpdateManager(configuration.FeedUrl, new UpdateOptions { ExplicitChannel = configuration.Channel });
    }

    public bool IsInstalled => _manager.IsInstalled;

    public async Task<UpdateCandidate?> CheckAsync()
    {
        var info = await _manager.CheckForUpdatesAsync();
        // A null result from Velopack means no newer release; otherwise the version string is
        // taken from the target full release.
        return info is null
            ? null
            : new UpdateCandidate(info.TargetFullRelease.Version.ToString(), info);
    }

    public Task DownloadAsync(UpdateCandidate candidate, IProgress<int>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // The callback forwards each progress value and does nothing when no progress receiver was
        // given.
        return _manager.DownloadUpdatesAsync((UpdateInfo)candidate.Payload,
            value => progress?.Report(value), cancellationToken);
    }

    public void ApplyOnExit(UpdateCandidate candidate, bool restart)
    {
        ArgumentNullException.ThrowIfNull(candidate);
        // Velopack waits for this process to exit, then applies the target full release silently,
        // restarting only when restart is true.
        _manager.WaitExitThenApplyUpdates(((UpdateInfo)candidate.Payload).TargetFullRelease,
            silent: true, restart: restart, restartArgs: null);
    }
}
