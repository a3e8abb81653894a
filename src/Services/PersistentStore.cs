/*
 * The file operations that persistence goes through (FileSystemStore in the program, another store
 * in tests), the causes a failed write is reported with, and the outcomes of pinning and removing
 * a favourite. The entries of history.json and favorites.json are in Models/Entries.cs.
 */
namespace VoxLocal.Services;

public interface IPersistentStore
{
    void CreateDirectory(string path);
    bool Exists(string path);
    string ReadAllText(string path);
    void WriteAllText(string path, string contents);
    void Replace(string sourceFileName, string destinationFileName);
    void Move(string sourceFileName, string destinationFileName);
    void Delete(string path);
}

public enum PersistIssue { None, DestinationUnavailable, DiskFull, AccessDenied, Serialization, Unknown }

public enum PinOutcome { Pinned, PinnedNotSaved, AlreadyPinned, Full, Empty }

public enum RemoveOutcome { Removed, NotRemoved, NotFound }
