namespace VoxLocal.Core;

/// <summary>Chemins résolus des fichiers du modèle (§8.4).</summary>
public sealed record ModelPaths(string Encoder, string Decoder, string Joiner, string Tokens);

/// <summary>Résultat de la validation du modèle au démarrage (§8.4, §8.5).</summary>
public sealed record ModelValidation(
    bool IsValid,
    string ModelDir,
    ModelPaths Paths,
    string? SileroVadPath,
    IReadOnlyList<string> MissingFiles);
