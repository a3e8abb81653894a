/*
 * Defines the contract for AI providers: identity, availability, a capability record, and
 * asynchronous rewrite, question, correction and key-test calls that each return an
 * AiRewriteResult.
 */
namespace VoxLocal.Services;

/// <summary>
/// The power controller checks SupportsPowerScale together with IsAvailable before it offers level
/// commands.
/// </summary>
public sealed record AiProviderCapabilities(
    bool SupportsPowerScale,
    bool GuaranteedStructuredOutput,
    bool KeyOptional,
    bool SupportsImages,
    bool SupportsSpeech);

public interface IAiProvider
{
    string Id { get; }
    string DisplayName { get; }
    bool IsAvailable { get; }
    AiProviderCapabilities Capabilities { get; }

    /// <summary>Envoie un appel de réécriture via le fournisseur.</summary>
    Task<AiRewriteResult> RewriteAsync(string text, string instruction,
        CancellationToken ct);

    /// <summary>Envoie une question, avec une image facultative, via le fournisseur.</summary>
    Task<AiRewriteResult> AskAsync(string question, byte[]? imageJpeg,
        CancellationToken ct);

    /// <summary>Envoie une correction via le fournisseur.</summary>
    Task<AiRewriteResult> CorrectAsync(string text, CancellationToken ct);

    /// <summary>Vérifie une clé API via le fournisseur.</summary>
    Task<AiRewriteResult> TestKeyAsync(string apiKey, string? model,
        CancellationToken ct);

    /// <summary>
    /// A default interface implementation that does nothing, so a provider that has no client to
    /// reset need not override it.
    /// </summary>
    void InvalidateClient() { }
}

public sealed record AiRewriteResult(
    AiRewriteStatus Status,
    string? Text = null,
    string? Message = null,
    AiOutputKind Kind = AiOutputKind.Rewrite,
    bool ImageOmitted = false)
{
    /// <summary>
    /// An Ok status with empty or whitespace-only text does not count as success, so Ok with a
    /// blank string gives IsOk false.
    /// </summary>
    public bool IsOk => Status == AiRewriteStatus.Ok && !string.IsNullOrWhiteSpace(Text);

    /// <summary>
    /// Both factories set only the status, the text and, in the second, the kind; Message stays
    /// null and ImageOmitted stays false.
    /// </summary>
    public static AiRewriteResult Ok(string text) => new(AiRewriteStatus.Ok, text);

    public static AiRewriteResult Ok(string text, AiOutputKind kind)
        => new(AiRewriteStatus.Ok, text, Kind: kind);
}
