/*
 * Checks the update feed once, remembers the newer version it finds, downloads it when the user
 * asks and has it applied when the program exits. The feed comes from UpdateFeedResolver: the
 * address the assembly carries, else the fallback. Every outcome is kept in State as an
 * UpdateCheckState; no failure escapes as an exception.
 */
using System.Reflection;

namespace VoxLocal.Services;

/// <summary>Le flux de mises à jour tel que le service l'utilise (VelopackUpdateFeed en production).</summary>
public interface IUpdateFeed
{
    bool IsInstalled { get; }
    Task<UpdateCandidate?> CheckAsync();
    Task DownloadAsync(UpdateCandidate candidate, IProgress<int>? progress, CancellationToken cancellationToken);
    void ApplyOnExit(UpdateCandidate candidate, bool restart);
}

public enum UpdateDownloadOutcome { Ready, Canceled, Failed, Unavailable }

public static class UpdateFeedResolver
{
    /// <summary>L'adresse et le canal portés par l'assemblage (AssemblyMetadata « UpdateFeedUrl »,
    /// « UpdateChannel »), sinon l'adresse de repli.</summary>
    public static UpdateFeedResolution FromAssembly(Assembly assembly, string fallbackUrl)
    {
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .GroupBy(a => a.Key).ToDictionary(g => g.Key, g => g.Last().Value);
        var url = metadata.GetValueOrDefault("UpdateFeedUrl");
        return Resolve(string.IsNullOrWhiteSpace(url) ? fallbackUrl : url, metadata.GetValueOrDefault("UpdateChannel") ?? "win");
    }

    /// <summary>Une adresse absolue (http, https ou dossier) donne une configuration ; sinon le refus.</summary>
    public static UpdateFeedResolution Resolve(string? url, string channel)
        => Uri.TryCreate(url, UriKind.Absolute, out _)
            ? new(new UpdateFeedConfiguration(url!, channel), null)
            : new(null, $"Adresse de flux inutilisable : « {url} ».");
}

public sealed class UpdateService
{
    private readonly Logger _log;
    private readonly IUpdateFeed? _feed;
    private readonly string? _refusal;
    private UpdateCandidate? _available;
    private bool _downloaded;

    public UpdateService(Logger log, UpdateFeedResolution resolution)
        : this(log, resolution.Configuration is { } configuration ? new VelopackUpdateFeed(configuration) : null, resolution.Refusal)
    {
    }

    internal UpdateService(Logger log, IUpdateFeed? feed, string? refusal = null)
    {
        _log = log;
        _feed = feed;
        _refusal = refusal;
    }

    /// <summary>Raised with the version when a check finds a newer one.</summary>
    public event Action<string>? UpdateAvailable;

    public UpdateCheckState State { get; private set; } = UpdateCheckState.Never;

    public async Task CheckForUpdateAsync()
    {
        if (_feed is null)
        {
            _log.Info("Mises à jour : aucun flux — " + _refusal);
            State = new(UpdateCheckOutcome.NotConfigured, DateTimeOffset.Now, null);
            return;
        }
        if (!_feed.IsInstalled)
        {
            _log.Info("Mises à jour : installation hors Velopack, pas de vérification.");
            State = new(UpdateCheckOutcome.NotApplicable, DateTimeOffset.Now, null);
            return;
        }
        try
        {
            var candidate = await _feed.CheckAsync();
            if (candidate is null)
            {
                State = new(UpdateCheckOutcome.UpToDate, DateTimeOffset.Now, null);
                return;
            }
            _available = candidate;
            State = new(UpdateCheckOutcome.UpdateAvailable, DateTimeOffset.Now, candidate.Version);
            _log.Info($"Mise à jour disponible : {candidate.Version}.");
            UpdateAvailable?.Invoke(candidate.Version);
        }
        catch (Exception ex)
        {
            _log.Warn("Vérification des mises à jour impossible", ex);
            State = new(UpdateCheckOutcome.Unavailable, DateTimeOffset.Now, null);
        }
    }

    /// <summary>Télécharge la version trouvée par la dernière vérification.</summary>
    public async Task<UpdateDownloadOutcome> DownloadAvailableAsync(IProgress<int>? progress, CancellationToken cancellationToken)
    {
        if (_feed is null || _available is not { } candidate) return UpdateDownloadOutcome.Unavailable;
        State = new(UpdateCheckOutcome.Downloading, DateTimeOffset.Now, candidate.Version);
        try
        {
            await _feed.DownloadAsync(candidate, progress, cancellationToken);
            _downloaded = true;
            State = new(UpdateCheckOutcome.UpdateReady, DateTimeOffset.Now, candidate.Version);
            return UpdateDownloadOutcome.Ready;
        }
        catch (OperationCanceledException)
        {
            State = new(UpdateCheckOutcome.UpdateAvailable, DateTimeOffset.Now, candidate.Version);
            return UpdateDownloadOutcome.Canceled;
        }
        catch (Exception ex)
        {
            _log.Warn("Téléchargement de la mise à jour impossible", ex);
            State = new(UpdateCheckOutcome.PackageRejected, DateTimeOffset.Now, candidate.Version);
            return UpdateDownloadOutcome.Failed;
        }
    }

    /// <summary>Fait appliquer à la sortie la version téléchargée, s'il y en a une.</summary>
    public void ApplyPendingOnExit(bool restart)
    {
        if (!_downloaded || _feed is null || _available is null) return;
        try { _feed.ApplyOnExit(_available, restart); }
        catch (Exception ex) { _log.Warn("Application de la mise à jour impossible", ex); }
    }
}
