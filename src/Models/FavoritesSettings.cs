/*
 * Holds one switch that turns the favourites palette on or off; it is on by default.
 */
using System.Text.Json.Serialization;
using VoxLocal.Services;

namespace VoxLocal.Models;

/// <summary>
/// Réglages de la palette Favoris : interrupteur de la palette.
/// </summary>
public sealed class FavoritesSettings
{
    public bool PaletteEnabled { get; set; } = true;
}
