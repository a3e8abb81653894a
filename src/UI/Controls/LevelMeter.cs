/*
 * The badge's input meter: five bars that light up to Level (0 to 1).
 */
using System.Windows;
using System.Windows.Media;

namespace VoxLocal.UI.Controls;

public sealed class LevelMeter : FrameworkElement
{
    private const int Bars = 5;

    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        nameof(Level), typeof(double), typeof(LevelMeter),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        var width = RenderSize.Width / (Bars * 2 - 1);
        var lit = (int)Math.Round(Math.Clamp(Level, 0, 1) * Bars);
        for (var i = 0; i < Bars; i++)
        {
            var height = RenderSize.Height * (i + 1) / Bars;
            var brush = i < lit ? Brushes.White : new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF));
            dc.DrawRectangle(brush, null, new Rect(i * 2 * width, RenderSize.Height - height, width, height));
        }
    }
}
