/*
 * Caps stored history at a number of entries, 100 by default.
 */
namespace VoxLocal.Models;

public sealed class HistorySettings
{
    public int MaxEntries { get; set; } = 100;
}
