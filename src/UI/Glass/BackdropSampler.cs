/*
 * Samples the screen behind a panel into a small, blurred, oversaturated bitmap and reports how
 * bright it is. Capture first hides the panel's window from screen capture. It then has Grab copy
 * and shrink a region somewhat larger than the panel, runs BoxBlur twice and Saturate on the
 * bytes, and finally restores the window. A failed exclusion clears SupportsLiveCapture for good,
 * and DragLift reads that flag to choose a hide-and-wait recapture.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Win32 = VoxLocal.Native.Win32;

namespace VoxLocal.UI.Glass;

internal static class BackdropSampler
{
    private const int Divisor = 6;
    private const double Saturation = 1.7;
    private const int Bleed = 6;

    internal static bool SupportsLiveCapture { get; private set; } = true;

    internal static BackdropCapture? Capture(FrameworkElement surface)
    {
        if (!GlassEnvironment.AllowMaterial)
            return null;
        if (surface.ActualWidth < 1 || surface.ActualHeight < 1)
            return null;
        if (PresentationSource.FromVisual(surface) is not HwndSource source)
            return null;

        var owner = Window.GetWindow(surface);
        bool excluded = false;
        // A window at opacity 0.02 or below adds almost nothing to the screen, so it is sampled as
        // is. Any other window must be excluded first, or the grab would contain the panel itself.
        if (owner == null || owner.Opacity > 0.02)
        {
            excluded = TryExclude(source.Handle, true);
            if (!excluded)
                return null;
        }
        try
        {
            // PointToScreen gives device pixels, so a 300 by 120 surface at 150 % scaling yields
            // 450 by 180.
            var origin = surface.PointToScreen(new Point(0, 0));
            var far = surface.PointToScreen(new Point(surface.ActualWidth, surface.ActualHeight));
            var screenW = (int)Math.Round(far.X - origin.X);
            var screenH = (int)Math.Round(far.Y - origin.Y);
            if (screenW is < 2 or > 4096 || screenH is < 2 or > 4096)
                return null;

            // There is one sample pixel per six screen pixels, plus Bleed on each side, so 450 by
            // 180 gives 87 by 42.
            var sampleW = Math.Max(2, screenW / Divisor) + 2 * Bleed;
            var sampleH = Math.Max(2, screenH / Divisor) + 2 * Bleed;
            // The grab reaches 36 screen pixels past each edge, so a 522 by 252 region is squeezed
            // into 87 by 42 and blur at the panel's edges draws on real neighbouring content.
            const int OsBleed = 36;
            var pixels = Grab(
                (int)Math.Round(origin.X) - OsBleed, (int)Math.Round(origin.Y) - OsBleed,
                screenW + 2 * OsBleed, screenH + 2 * OsBleed, sampleW, sampleH);
            if (pixels is null)
                return null;

            BoxBlur(pixels, sampleW, sampleH);
            BoxBlur(pixels, sampleW, sampleH);
            var luma = Saturate(pixels);

            var image = BitmapSource.Create(sampleW, sampleH, 96, 96,
                PixelFormats.Bgra32, null, pixels, sampleW * 4);
            image.Freeze();

            // This is the screen-pixel margin in surface units, so the image overhangs the
            // surface: 36*300/450 = 24 gives a placement of (-24, -24, 348, 168).
            var dx = OsBleed * surface.ActualWidth / screenW;
            var dy = OsBleed * surface.ActualHeight / screenH;
            var placement = new Rect(-dx, -dy,
                surface.ActualWidth + 2 * dx, surface.ActualHeight + 2 * dy);
            return new BackdropCapture(image, placement,
                new Size(surface.ActualWidth, surface.ActualHeight), luma);
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // Runs on every exit after a successful exclusion, including the early null returns.
            if (excluded)
                TryExclude(source.Handle, false);
        }
    }

    /// <summary>
    /// With exclusion on, DwmFlush waits for the compositor so the next screen read no longer shows
    /// the window. A zero handle or any failure gives false.
    /// </summary>
    private static bool TryExclude(nint hwnd, bool exclude)
    {
        if (hwnd == nint.Zero)
            return false;
        try
        {
            if (!Win32.SetWindowDisplayAffinity(hwnd,
                exclude ? Win32.WDA_EXCLUDEFROMCAPTURE : Win32.WDA_NONE))
            {
                if (exclude)
                    SupportsLiveCapture = false;
                return false;
            }
            if (exclude)
                Win32.DwmFlush();
            return true;
        }
        catch (Exception)
        {
            if (exclude)
                SupportsLiveCapture = false;
            return false;
        }
    }

    /// <summary>
    /// Returns null if any GDI step fails. The finally block selects the original object back
    /// before deleting the bitmap, then releases both DCs.
    /// </summary>
    private static byte[]? Grab(int x, int y, int w, int h, int sw, int sh)
    {
        nint screenDc = 0, memDc = 0, bitmap = 0, old = 0;
        try
        {
            screenDc = Win32.GetDC(0);
            if (screenDc == 0)
                return null;
            memDc = Win32.CreateCompatibleDC(screenDc);
            bitmap = Win32.CreateCompatibleBitmap(screenDc, sw, sh);
            if (memDc == 0 || bitmap == 0)
                return null;
            old = Win32.SelectObject(memDc, bitmap);
            // HALFTONE averages all the source pixels merged into each target pixel instead of
            // dropping most of them.
            Win32.SetStretchBltMode(memDc, Win32.HALFTONE);
            if (!Win32.StretchBlt(memDc, 0, 0, sw, sh, screenDc, x, y, w, h,
                    Win32.SRCCOPY))
                return null;

            var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
                System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    bitmap, 0, System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()),
                PixelFormats.Bgra32, null, 0);
            var pixels = new byte[sw * sh * 4];
            converted.CopyPixels(pixels, sw * 4, 0);
            return pixels;
        }
        finally
        {
            if (old != 0)
                Win32.SelectObject(memDc, old);
            if (bitmap != 0)
                Win32.DeleteObject(bitmap);
            if (memDc != 0)
                Win32.DeleteDC(memDc);
            if (screenDc != 0)
                Win32.ReleaseDC(0, screenDc);
        }
    }

    /// <summary>
    /// Takes a three-pixel average along rows, then along columns, with each pass reading from a
    /// copy. Border pixels stand in for their missing neighbour. Alpha is left for Saturate.
    /// </summary>
    private static void BoxBlur(byte[] p, int w, int h)
    {
        var tmp = new byte[p.Length];
        Array.Copy(p, tmp, p.Length);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                var x0 = Math.Max(0, x - 1);
                var x1 = Math.Min(w - 1, x + 1);
                for (var c = 0; c < 3; c++)
                    p[i + c] = (byte)((tmp[(y * w + x0) * 4 + c] + tmp[i + c] + tmp[(y * w + x1) * 4 + c]) / 3);
            }
        Array.Copy(p, tmp, p.Length);
        for (var y = 0; y < h; y++)
        {
            var y0 = Math.Max(0, y - 1);
            var y1 = Math.Min(h - 1, y + 1);
            for (var x = 0; x < w; x++)
            {
                var i = (y * w + x) * 4;
                for (var c = 0; c < 3; c++)
                    p[i + c] = (byte)((tmp[(y0 * w + x) * 4 + c] + tmp[i + c] + tmp[(y1 * w + x) * 4 + c]) / 3);
            }
        }
    }

    /// <summary>
    /// Moves each channel 1.7 times its distance from the weighted luminance, clamps it, and sets
    /// alpha to 255. For example, (R 200, G 100, B 100) has luminance 121.26 and becomes (255, 85,
    /// 85). Returns the mean luminance before saturation on a 0 to 1 scale.
    /// </summary>
    private static double Saturate(byte[] p)
    {
        double sum = 0;
        for (var i = 0; i < p.Length; i += 4)
        {
            double b = p[i], g = p[i + 1], r = p[i + 2];
            var lum = 0.2126 * r + 0.7152 * g + 0.0722 * b;
            p[i] = Clamp(lum + (b - lum) * Saturation);
            p[i + 1] = Clamp(lum + (g - lum) * Saturation);
            p[i + 2] = Clamp(lum + (r - lum) * Saturation);
            p[i + 3] = 255;
            sum += lum;
        }
        return sum / (p.Length / 4) / 255.0;
    }

    private static byte Clamp(double v) =>
        (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
}
