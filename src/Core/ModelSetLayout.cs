using System.IO;

namespace VoxLocal.Core;

/// <summary>Chemins résolus des fichiers du modèle.</summary>
public sealed record ModelPaths(string Encoder, string Decoder, string Joiner, string Tokens);

/// <summary>Résultat de la validation du modèle au démarrage.</summary>
public sealed record ModelValidation(
    bool IsValid,
    string ModelDir,
    ModelPaths Paths,
    string? SileroVadPath,
    IReadOnlyList<string> MissingFiles);

/// <summary>
/// Où vit l'ensemble de modèles actif et comment un nouvel ensemble le remplace. The
/// active set is the root itself; an install is staged in « .staging-* », and activation moves
/// the old set to « .previous » before moving the new one in. Until the new set has loaded once,
/// « .previous » stays as the set to fall back on. Names starting with a dot are never model
/// folders.
/// </summary>
public static class ModelSetLayout
{
    private const string StagingPrefix = ".staging-";
    private const string Previous = ".previous";

    public static bool IsReservedName(string name) => name.StartsWith('.');

    /// <summary>The install lock, or null when another install holds it.</summary>
    public static FileStream? TryLock(string modelsDir)
    {
        try
        {
            return new FileStream(Path.Combine(modelsDir, ".install.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
        }
        catch (IOException) { return null; }
    }

    public static string CreateStaging(string modelsDir)
        => Directory.CreateDirectory(Path.Combine(modelsDir, StagingPrefix + Guid.NewGuid().ToString("N"))).FullName;

    public static void RemoveStagings(string modelsDir, VoxLocal.Services.Logger log)
    {
        foreach (var staging in Directory.EnumerateDirectories(modelsDir, StagingPrefix + "*"))
        {
            try { Directory.Delete(staging, true); }
            catch (IOException ex) { log.Warn("Dossier d'installation abandonné non supprimé", ex); }
        }
    }

    /// <summary>Replaces the active set by the staged one; the old set goes to « .previous ».</summary>
    public static void Activate(string modelsDir, string staging, VoxLocal.Services.Logger log)
    {
        var previous = Path.Combine(modelsDir, Previous);
        if (Directory.Exists(previous)) Directory.Delete(previous, true);
        Directory.CreateDirectory(previous);
        foreach (var entry in Directory.EnumerateFileSystemEntries(modelsDir).ToList())
        {
            var name = Path.GetFileName(entry);
            if (IsReservedName(name)) continue;
            Move(entry, Path.Combine(previous, name));
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(staging).ToList())
            Move(entry, Path.Combine(modelsDir, Path.GetFileName(entry)));
        Directory.Delete(staging, true);
        log.Info("Nouvel ensemble de modèles activé ; l'ancien est gardé jusqu'au premier chargement réussi.");
    }

    /// <summary>The root, unless its set is invalid and the previous one is valid.</summary>
    public static string ResolveActive(string root, Func<string, ModelValidation> validate)
    {
        var previous = Path.Combine(root, Previous);
        return !validate(root).IsValid && Directory.Exists(previous) && validate(previous).IsValid ? previous : root;
    }

    /// <summary>Once the root's set has loaded, the previous set is no longer needed.</summary>
    public static void AfterLoad(string root, bool loaded, Func<string, ModelValidation> validate, VoxLocal.Services.Logger log)
    {
        var previous = Path.Combine(root, Previous);
        if (!loaded || !Directory.Exists(previous) || !validate(root).IsValid) return;
        try { Directory.Delete(previous, true); }
        catch (IOException ex) { log.Warn("Ancien ensemble de modèles non supprimé", ex); }
    }

    private static void Move(string from, string to)
    {
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to);
    }
}
