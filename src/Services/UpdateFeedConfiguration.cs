namespace VoxLocal.Services;

/// <summary>
/// Flux de mises à jour : adresse du flux et canal.
/// </summary>
public sealed record UpdateFeedConfiguration(string FeedUrl, string Channel);

/// <summary>
/// Résultat de résolution : une configuration exploitable, ou la raison
/// qui interdit la vérification.
/// </summary>
public sealed record UpdateFeedResolution(UpdateFeedConfiguration? Configuration, string? Refusal)
{
    /// <summary>Vrai si une configuration est présente, faux sinon.</summary>
    public bool IsUsable => Configuration is not null;
}
