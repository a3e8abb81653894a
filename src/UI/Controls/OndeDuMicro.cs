/*
 * The onboarding's microphone wave: a few sine waves whose height follows Level (0 to 1).
 */
using System.Windows;
using System.Windows.Media;

namespace VoxLocal.UI.Controls;

public sealed class OndeDuMicro : FrameworkElement
{
    /// <summary>
    /// Each wave's alpha drops by 0x40 from 0xE0 (0xE0, 0xA0, 0x60 for three waves), so the byte
    /// stays above zero for at most four waves.
    /// </summary>
    private const int Vagues = 3;

    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        nameof(Level), typeof(double), typeof(OndeDuMicro),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Level { get => (double)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = RenderSize.Width, h = RenderSize.Height, milieu = h / 2;
        // Level is clamped to 0–1 and scaled to 90% of half the height, with a floor of 1 px so
        // silence still draws a faint line: for a control 40 px high, Level 0.5 gives 0.5 × 20 ×
        // 0.9 = 9 px.
        var amplitude = Math.Max(1, Math.Clamp(Level, 0, 1) * milieu * 0.9);
        for (var v = 0; v < Vagues; v++)
        {
            var geometrie = new StreamGeometry();
            using (var ctx = geometrie.Open())
            {
                ctx.BeginFigure(new Point(0, milieu), false, false);
                // The wave has a point every 2 px after the start at x = 0, so a width under 2
                // draws no segment.
                for (var x = 2.0; x <= w; x += 2)
                {
                    // The envelope keeps both ends on the centre line.
                    var enveloppe = Math.Sin(Math.PI * x / w);
                    // Wave v makes 2 + v full cycles across the width, shifted by v radians, so
                    // the waves do not line up.
                    ctx.LineTo(new Point(x, milieu + amplitude * enveloppe * Math.Sin(x / w * Math.PI * (4 + 2 * v) + v)), true, false);
                }
            }
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(0xE0 - v * 0x40), 0x6E, 0xA8, 0xFF)), 2), geometrie);
        }
    }
}
