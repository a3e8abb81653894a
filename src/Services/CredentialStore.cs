/*
 * Keeps one API key per AI provider ("anthropic", "openai-compat") in its own file under the
 * user's app data. On Windows the bytes are protected with DPAPI for the current user, so another
 * account or machine cannot read them; elsewhere (the Linux test runs) they are kept as given.
 * Keys never reach the log.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VoxLocal.Services;

public sealed class CredentialStore
{
    private const string DefaultProvider = "anthropic";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VoxLocal.CredentialStore");

    private readonly Logger _log;
    private readonly string _dir;

    public CredentialStore(Logger log, string? directory = null)
    {
        _log = log;
        _dir = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VoxLocal", "credentials");
    }

    private string PathFor(string provider) => Path.Combine(_dir, provider + ".key");

    public bool HasKey(string provider = DefaultProvider) => !string.IsNullOrEmpty(Load(provider));

    /// <summary>La clé du fournisseur, ou null si elle est absente ou illisible.</summary>
    public string? Load(string provider = DefaultProvider)
    {
        var path = PathFor(provider);
        if (!File.Exists(path)) return null;
        try
        {
            return Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(path)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            _log.Warn($"Clé de {provider} illisible", ex);
            return null;
        }
    }

    /// <summary>Enregistre la clé (vide = effacer) ; false si l'écriture échoue.</summary>
    public bool Save(string provider, string key)
    {
        try
        {
            Directory.CreateDirectory(_dir);
            var path = PathFor(provider);
            if (string.IsNullOrEmpty(key)) File.Delete(path);
            else File.WriteAllBytes(path, Protect(Encoding.UTF8.GetBytes(key)));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            _log.Warn($"Clé de {provider} non enregistrée", ex);
            return false;
        }
    }

    private static byte[] Protect(byte[] data) => OperatingSystem.IsWindows()
        ? ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser) : data;

    private static byte[] Unprotect(byte[] data) => OperatingSystem.IsWindows()
        ? ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser) : data;
}
