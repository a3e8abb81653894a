/*
 * Defines the outcome record and the size limits for installing a speech model, and checks
 * installed files by SHA-256. FirstMismatch walks an expected file-to-hash map, hashes each file
 * under the set directory, and returns the first file that is missing or differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace VoxLocal.Services;

public sealed record ModelInstallResult(ModelInstallIssue Issue, string Message)
{
    /// <summary>
    /// Success depends only on Issue; Message plays no part.
    /// </summary>
    public bool Succeeded => Issue == ModelInstallIssue.None;
}

public sealed record ModelInstallLimits(
    long MaxDownloadBytes,
    long MaxArchiveBytes,
    long MaxExtractedBytes,
    int MaxEntries)
{
    /// <summary>
    /// 64 MiB download, 1.5 GiB archive, 3 GiB extracted and 512 entries. The L suffix keeps the
    /// products in long, since 3 GiB exceeds the int range.
    /// </summary>
    public static ModelInstallLimits Default { get; } = new(
        64L * 1024 * 1024,
        1536L * 1024 * 1024,
        3L * 1024 * 1024 * 1024,
        512);
}

public static class ModelIntegrity
{
    /// <summary>
    /// Keys compare case-insensitively, so file names that differ only in case map to the same
    /// entry.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReferenceHashes { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public static string Sha256(string path)
    {
        using var stream = File.OpenRead(path);
        using var sha = SHA256.Create();
        // Convert.ToHexString yields uppercase hex, which is why the comparison below ignores
        // case.
        return Convert.ToHexString(sha.ComputeHash(stream));
    }

    public static string FirstMismatch(string setDir, IReadOnlyDictionary<string, string> expected)
    {
        ArgumentNullException.ThrowIfNull(expected);

        foreach (var (file, expectedHash) in expected)
        {
            var path = Path.Combine(setDir, file);
            if (!File.Exists(path))
                return file;

            if (!string.Equals(Sha256(path), expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
                return file;
        }

        // Null means every listed file exists and matches its hash. An empty map also yields null.
        return null;
    }
}
