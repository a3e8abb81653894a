/*
 * The power HUD's meter: one pip per AI power level, lit up to Level.
 */
using System.Windows;
using System.Windows.Media;
using VoxLocal.Services;

namespace VoxLocal.UI.Controls;

public sealed class PowerMeter : FrameworkElement
{
    private const double Pip = 8, Gap = 4;

    public static readonly DependencyProperty LevelProperty = DependencyProperty.Register(
        nameof(Level), typeof(int), typeof(PowerMeter),
        new FrameworkPropertyMetadata(AiPower.DefaultLevel, FrameworkPropertyMetadataOptions.AffectsRender));

    public int Level { get => (int)GetValue(LevelProperty); set => SetValue(LevelProperty, value); }

    /// <summary>
    /// The size ignores availableSize. It is MaxLevel pips with a gap between each pair and none
    /// after the last, and one pip high.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(AiPower.MaxLevel * (Pip + Gap) - Gap, Pip);

    protected override void OnRender(DrawingContext dc)
    {
        var dim = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF));
        for (var i = 0; i < AiPower.MaxLevel; i++)
            dc.DrawEllipse(i < Level ? Brushes.White : dim, null, new Point(i * (Pip + Gap) + Pip / 2, Pip / 2), Pip / 2, Pip / 2);
    }
}
