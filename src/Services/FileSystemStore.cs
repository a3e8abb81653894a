/*
 * Forwards each IPersistentStore call directly to System.IO.File or System.IO.Directory, so
 * callers such as AtomicWrite depend only on the interface and never touch the file system
 * themselves. It holds no state.
 */
namespace VoxLocal.Services;

/// <summary>
/// FileSystemStore — l'implémentation de <see cref="IPersistentStore"/> sur le système de fichiers.
///
/// Mince CONSCIEMMENT : aucune logique, aucun réglage.
/// </summary>
public sealed class FileSystemStore : IPersistentStore
{
    /// <summary>
    /// Because the class has no state, this one shared instance can serve every caller.
    /// </summary>
    public static FileSystemStore Instance { get; } = new();

    public void CreateDirectory(string path) => System.IO.Directory.CreateDirectory(path);

    public bool Exists(string path) => System.IO.File.Exists(path);

    public string ReadAllText(string path) => System.IO.File.ReadAllText(path);

    public void WriteAllText(string path, string contents) => System.IO.File.WriteAllText(path, contents);

    /// Sémantique `File.Replace` : `destinationFileName` doit exister ; sauvegarde désactivée.
    public void Replace(string sourceFileName, string destinationFileName) =>
        System.IO.File.Replace(sourceFileName, destinationFileName, destinationBackupFileName: null);

    /// <summary>
    /// This File.Move overload throws if the destination already exists, which is why AtomicWrite
    /// calls it only after Exists has returned false.
    /// </summary>
    public void Move(string sourceFileName, string destinationFileName) =>
        System.IO.File.Move(sourceFileName, destinationFileName);

    public void Delete(string path) => System.IO.File.Delete(path);
}
