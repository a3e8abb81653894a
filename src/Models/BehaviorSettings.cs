/*
 * Holds general behaviour switches with their defaults. CreateRepaired keeps every default except
 * the update check.
 */
namespace VoxLocal.Models;

public sealed class BehaviorSettings
{
    public bool StartWithWindows { get; set; } = false;
    public bool CheckForUpdates { get; set; } = true;
    public bool PreserveClipboard { get; set; } = true;
    public bool SoundFeedback { get; set; } = true;

    // Réglages réparés : la vérification des mises à jour y est désactivée.
    public static BehaviorSettings CreateRepaired() => new() { CheckForUpdates = false };
}
