/*
 * Immutable holder for a desktop snapshot taken behind the indicator. It carries the snapshot's
 * captured size, where it is placed and its measured luminance, all set once in the constructor.
 */
using System.Windows;
using System.Windows.Media;

namespace VoxLocal.UI.Glass;

/// <summary>
/// Instantané du bureau derrière l'indicateur, avec l'endroit où il est posé
/// et sa luminance.
/// </summary>
internal sealed class BackdropCapture
{
    internal BackdropCapture(ImageSource image, Rect viewport, Size surface, double luminance)
    {
        Image = image;
        Viewport = viewport;
        Surface = surface;
        Luminance = luminance;
    }

    internal ImageSource Image { get; }

    /// <summary>Taille de l'instantané pris, en pixels DIP.</summary>
    internal Size Surface { get; }

    /// <summary>Où l'instantané est posé, en DIP.</summary>
    internal Rect Viewport { get; }

    /// <summary>Luminance du cadre capturé.</summary>
    internal double Luminance { get; }
}
