/*
 * Colour helpers for the glass code.
 */
using System.Windows.Media;

namespace VoxLocal.UI.Glass;

internal static class ColorEx
{
    /// <summary>« #RRGGBB » or « #AARRGGBB » → Color.</summary>
    internal static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);
}
