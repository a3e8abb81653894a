/*
 * The entries of history.json and favorites.json.
 */
namespace VoxLocal.Models;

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
