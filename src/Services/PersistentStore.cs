/*
 * The file operations that persistence goes through (FileSystemStore in the program, another store
 * in tests), the causes a failed write is reported with, and the entries of history.json and
 * favorites.json.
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

public sealed class HistoryEntry
{
    public DateTime Timestamp { get; set; }
    public string Text { get; set; } = "";
    public double DurationSeconds { get; set; }
}

public sealed class FavoriteEntry
{
    public string Id { get; set; } = "";
    public string Text { get; set; } = "";
    public string Label { get; set; } = "";
    public string Title { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime? LastUsedAt { get; set; }
    public int UseCount { get; set; }
    /// <summary>Case du tableau ; négative = pas encore attribuée.</summary>
    public int Slot { get; set; } = -1;
}

public enum PinOutcome { Pinned, PinnedNotSaved, AlreadyPinned, Full, Empty }

public enum RemoveOutcome { Removed, NotRemoved, NotFound }
