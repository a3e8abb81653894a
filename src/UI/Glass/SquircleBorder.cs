/*
 * A Decorator that paints its Background inside a smooth-corner outline from Squircle.Get and lays
 * its child out inside Padding. GlassSurface derives from it and paints its own layers instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VoxLocal.UI.Glass;

public class SquircleBorder : Decorator
{
    /// <summary>
    /// The default is frozen because a Freezable default value of a dependency property must not be
    /// tied to a thread. One instance is shared by every border that keeps the default.
    /// </summary>
    private static readonly Brush DefaultBackground = Freeze(new SolidColorBrush(Color.FromArgb(0xB8, 0x1C, 0x1E, 0x24)));

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(double), typeof(SquircleBorder),
        new FrameworkPropertyMetadata(14.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(
        nameof(Background), typeof(Brush), typeof(SquircleBorder),
        new FrameworkPropertyMetadata(DefaultBackground, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PaddingProperty = DependencyProperty.Register(
        nameof(Padding), typeof(Thickness), typeof(SquircleBorder),
        new FrameworkPropertyMetadata(default(Thickness), FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double CornerRadius { get => (double)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
    public Brush? Background { get => (Brush?)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public Thickness Padding { get => (Thickness)GetValue(PaddingProperty); set => SetValue(PaddingProperty, value); }

    protected override Size MeasureOverride(Size constraint)
    {
        var p = Padding;
        // Padding is taken off the constraint with a floor of zero. A width of 100 with padding 10
        // on each side measures the child in 80, and a child that wants 50 makes the border ask
        // for 70. With no child the border asks for its padding alone.
        var inner = new Size(Math.Max(0, constraint.Width - p.Left - p.Right), Math.Max(0, constraint.Height - p.Top - p.Bottom));
        Child?.Measure(inner);
        var desired = Child?.DesiredSize ?? default;
        return new Size(desired.Width + p.Left + p.Right, desired.Height + p.Top + p.Bottom);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        var p = Padding;
        // The child gets the whole arranged size less the padding, placed at the padding's offset,
        // even when it asked for less.
        Child?.Arrange(new Rect(p.Left, p.Top, Math.Max(0, arrangeSize.Width - p.Left - p.Right), Math.Max(0, arrangeSize.Height - p.Top - p.Bottom)));
        return arrangeSize;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        // A null Background draws nothing, and the child is still laid out and rendered.
        if (Background is { } fill)
            drawingContext.DrawGeometry(fill, null, Squircle.Get(RenderSize.Width, RenderSize.Height, CornerRadius));
    }

    /// <summary>Strokes the outline inset by <paramref name="inset"/> on every side.</summary>
    protected void StrokeInset(DrawingContext dc, Size size, Brush brush, double inset, double thickness)
    {
        // The outline is built at the origin at the shrunk size and radius, then moved by the
        // inset, so its curves stay parallel to the outer edge: 100 × 40 with radius 14 and inset
        // 1 gives 98 × 38 with radius 13 at (1, 1). Nothing is drawn once the inset uses up the
        // whole width or height.
        if (size.Width - 2 * inset <= 0 || size.Height - 2 * inset <= 0) return;
        dc.PushTransform(OffsetOf(inset));
        // A pen is centred on the geometry, so half its thickness lies outside the inset outline.
        dc.DrawGeometry(null, new Pen(brush, thickness),
            Squircle.Get(size.Width - 2 * inset, size.Height - 2 * inset, Math.Max(0, CornerRadius - inset)));
        // Pop undoes the PushTransform above, so later drawings are placed from the origin again.
        dc.Pop();
    }

    /// <summary>Moves a geometry built at the origin to an inset of <paramref name="inset"/>.</summary>
    protected static Transform OffsetOf(double inset) => new TranslateTransform(inset, inset);

    private static Brush Freeze(Brush brush) { brush.Freeze(); return brush; }
}
