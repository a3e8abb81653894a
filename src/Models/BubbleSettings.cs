/*
 * Holds the switches for short action bubbles: shown by default, at most five visible at once, and
 * closed after use. SettingsBounds holds the 1–12 range for the visible count.
 */
using System.Text.Json.Serialization;
using VoxLocal.Services;

namespace VoxLocal.Models;

/// <summary>
/// Réglages des fenêtres d'action courtes (bulles) : confirmation d'action
/// connecteur et invite « Et avec ta voix ? ».
/// </summary>
public sealed class BubbleSettings
{
    public bool Enabled { get; set; } = true;
    public int MaxVisible { get; set; } = 5;
    /// <summary>
    /// Ferme la bulle dès qu'une insertion synthèse/vocal est lancée depuis son
    /// action (activé par défaut).
    /// </summary>
    public bool CloseAfterUse { get; set; } = true;
}
