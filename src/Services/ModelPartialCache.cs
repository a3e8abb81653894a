/*
 * The resumable part of the model archive, kept under <models>/.partial outside any staging
 * folder: the bytes received so far (<name>.part) and the ETag or Last-Modified of the response
 * they came from (<name>.validator). Verdict decides from a Range response whether the part can be
 * extended, must be dropped, or is kept for a later attempt.
 */
using System.IO;

namespace VoxLocal.Services;

/// <summary>Un téléchargement partiel : octets reçus, validateur, date du dernier ajout.</summary>
public sealed record PartialDownload(long Bytes, string? Validator, DateTimeOffset SavedAt);

/// <summary>Une borne d'installation dépassée (taille, entrées, volume extrait).</summary>
public sealed class ModelBoundExceededException(string message) : Exception(message);

public static class ModelPartialCache
{
    /// <summary>Au-delà, un partiel est jugé périmé et le téléchargement repart de zéro.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(7);

    public enum VerdictDeReprise { Reprendre, PartielCondamne, IndisponibilitePassagere }

    public static string Dir(string modelsDir) => Path.Combine(modelsDir, ".partial");

    public static string FilePath(string modelsDir, string name) => Path.Combine(Dir(modelsDir), name + ".part");

    private static string ValidatorPath(string modelsDir, string name) => Path.Combine(Dir(modelsDir), name + ".validator");

    public static PartialDownload? Read(string modelsDir, string name)
    {
        var part = new FileInfo(FilePath(modelsDir, name));
        if (!part.Exists) return null;
        var validator = ValidatorPath(modelsDir, name);
        return new PartialDownload(part.Length, File.Exists(validator) ? File.ReadAllText(validator) : null,
            new DateTimeOffset(part.LastWriteTimeUtc, TimeSpan.Zero));
    }

    /// <summary>Un partiel non vide, authentifié par un validateur, et récent.</summary>
    public static bool ShouldResume(PartialDownload? etat, DateTimeOffset now)
        => etat is { Bytes: > 0, Validator: not null } && now - etat.SavedAt < MaxAge;

    public static void SaveValidator(string modelsDir, string name, string? validator)
    {
        var path = ValidatorPath(modelsDir, name);
        if (validator is null) File.Delete(path);
        else File.WriteAllText(path, validator);
    }

    public static void Remove(string modelsDir, string name, Logger log)
    {
        try
        {
            File.Delete(FilePath(modelsDir, name));
            File.Delete(ValidatorPath(modelsDir, name));
            log.Info("Téléchargement partiel supprimé.");
        }
        catch (IOException ex) { log.Warn("Téléchargement partiel non supprimé", ex); }
    }

    /// <summary>
    /// 206 from the same offset with the same validator extends the part; a passing refusal (403,
    /// 408, 429, 5xx) keeps it for next time; anything else, a changed file or a Range past its
    /// end, condemns it.
    /// </summary>
    public static VerdictDeReprise Verdict(int status, long depart, string? stocke, string? courant, long longueurTotale)
    {
        if (status == 206)
            return stocke is null || !string.Equals(stocke, courant, StringComparison.Ordinal)
                || (longueurTotale >= 0 && depart >= longueurTotale)
                ? VerdictDeReprise.PartielCondamne : VerdictDeReprise.Reprendre;
        return status is 403 or 408 or 429 or >= 500
            ? VerdictDeReprise.IndisponibilitePassagere : VerdictDeReprise.PartielCondamne;
    }
}
