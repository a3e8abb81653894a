/*
 * Maps a favourite's identifier to one of the fixed tones with an FNV-1a hash, so the same
 * identifier always gets the same colour. The converter passes that colour to bindings as the raw
 * colour, a translucent brush or a solid brush, depending on its parameter.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace VoxLocal.UI;

/// <summary>
/// La teinte d'un favori, tirée de son identifiant.
/// Un identifiant vide retombe sur 0.
/// </summary>
public static class FavoriteAccent
{
    public static int IndexOf(string? id)
    {
        if (string.IsNullOrEmpty(id)) return 0;
        // Each character is XORed in and then multiplied, and uint overflow wraps. The remainder
        // picks the tone: a hash of 7 gives 7 % 5 = 2, the third tone.
        uint hash = 2166136261;
        foreach (var c in id)
        {
            hash ^= c;
            hash *= 16777619;
        }
        return (int)(hash % (uint)Tones.Length);
    }

    public static System.Windows.Media.Color For(string? id) => Tones[IndexOf(id)];

    public static readonly System.Windows.Media.Color[] Tones =
    [
        Color.FromRgb(124, 92, 255),
        Color.FromRgb(46, 166, 255),
        Color.FromRgb(47, 217, 160),
        Color.FromRgb(255, 176, 61),
        Color.FromRgb(240, 68, 122),
    ];
}

/// <summary>
/// La couleur du favori. <c>parameter</c> = "color" : la couleur ;
/// "glow" : un pinceau translucide ; sinon, un pinceau plein.
/// </summary>
public sealed class FavoriteAccentConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A value that is not a string becomes null and falls back to the first tone.
        var c = FavoriteAccent.For(value as string);
        return (parameter as string) switch
        {
            "color" => c,
            "glow" => Frozen(new System.Windows.Media.SolidColorBrush(Color.FromArgb(170, c.R, c.G, c.B))),
            _ => Frozen(new System.Windows.Media.SolidColorBrush(c)),
        };
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException("Une teinte ne se relit pas.");

    private static System.Windows.Media.SolidColorBrush Frozen(System.Windows.Media.SolidColorBrush brosse)
    {
        brosse.Freeze();
        return brosse;
    }
}
