/*
 * Renders a 256 by 256 colour wheel whose colour sweeps round the centre through a palette and
 * wraps back to the first colour. Get caches one frozen bitmap per palette. Build maps each
 * pixel's angle to one of 1024 ramp entries. BuildRamp blends neighbouring colours in Oklab and
 * calls FromOklab to pull chroma in when a blend leaves the sRGB gamut.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VoxLocal.UI.Glass;

internal static class ConicWheel
{
    private const int Size = 256;
    private const int Steps = 1024;
    private static readonly Dictionary<string, ImageSource> Cache = new();

    /// <summary>
    /// An empty palette is drawn as plain white. Palettes with the same colours in the same order
    /// share one cached bitmap.
    /// </summary>
    internal static ImageSource Get(params Color[] palette)
    {
        if (palette.Length == 0)
            palette = [Colors.White];
        var key = string.Join('-', palette.Select(c => c.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (Cache.TryGetValue(key, out var cached))
            return cached;
        var built = Build(palette);
        Cache[key] = built;
        return built;
    }

    private static WriteableBitmap Build(Color[] palette)
    {
        var ramp = BuildRamp(palette);
        var bitmap = new WriteableBitmap(Size, Size, 96, 96, PixelFormats.Pbgra32, null);
        var pixels = new int[Size * Size];
        for (var y = 0; y < Size; y++)
        {
            var dy = y - (Size - 1) / 2.0;
            for (var x = 0; x < Size; x++)
            {
                var dx = x - (Size - 1) / 2.0;
                // Atan2 runs from -π to π; adding π and scaling maps it onto 0 to 1024. Step 0
                // starts just left of the centre (127.5, 127.5), and because y grows downward the
                // steps run clockwise. The clamp keeps the index within 0 to 1023.
                var angle = (Math.Atan2(dy, dx) + Math.PI) / (2 * Math.PI) * Steps;
                var step = (int)angle;
                if (step < 0)
                    step = 0;
                else if (step >= Steps)
                    step = Steps - 1;
                pixels[y * Size + x] = ramp[step];
            }
        }
        bitmap.WritePixels(new System.Windows.Int32Rect(0, 0, Size, Size), pixels, Size * 4, 0);
        bitmap.Freeze();
        return bitmap;
    }

    private static int[] BuildRamp(Color[] palette)
    {
        var count = palette.Length;
        var lab = new (double L, double A, double B)[count];
        for (var i = 0; i < count; i++)
            lab[i] = ToOklab(palette[i]);

        var ramp = new int[Steps];
        for (var t = 0; t < Steps; t++)
        {
            // Each palette colour owns an equal slice of the ramp and eases with smoothstep toward
            // the next colour, the last wrapping to the first. With four colours, t = 384 gives
            // position 1.5, i0 = 1 and k = 0.5, the midpoint of colours 1 and 2. t = 300 gives k =
            // 0.17, which eases to 0.08.
            var position = t / (double)Steps * count;
            var i0 = (int)position;
            if (i0 >= count)
                i0 = count - 1;
            var k = position - i0;
            k = k * k * (3 - 2 * k);
            var (L0, a0, b0) = lab[i0];
            var (L1, a1, b1) = lab[(i0 + 1) % count];
            // Opaque alpha goes in the top byte, with red, green and blue below it.
            ramp[t] = unchecked((int)0xFF000000) |
                      FromOklab(
                          L0 + (L1 - L0) * k,
                          a0 + (a1 - a0) * k,
                          b0 + (b1 - b0) * k);
        }
        return ramp;
    }

    /// <summary>
    /// Turns sRGB bytes into linear light, then into Oklab lightness and two colour axes.
    /// </summary>
    private static (double L, double A, double B) ToOklab(Color color)
    {
        var r = ToLinear(color.R / 255.0);
        var g = ToLinear(color.G / 255.0);
        var b = ToLinear(color.B / 255.0);

        var l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        var m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        var s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);

        return (
            0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s,
            1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s,
            0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s);
    }

    /// <summary>
    /// Blends that fit sRGB are packed directly. Otherwise L stays fixed while A and B are scaled
    /// down together, which keeps the hue. Eighteen halvings find, to within 1/262144, the largest
    /// factor that still fits.
    /// </summary>
    private static int FromOklab(double L, double A, double B)
    {
        if (TryLinear(L, A, B, out var r, out var g, out var b))
            return Pack(r, g, b);

        double lo = 0, hi = 1;
        for (var i = 0; i < 18; i++)
        {
            var mid = (lo + hi) / 2;
            if (TryLinear(L, A * mid, B * mid, out _, out _, out _))
                lo = mid;
            else
                hi = mid;
        }
        TryLinear(L, A * lo, B * lo, out r, out g, out b);
        return Pack(r, g, b);
    }

    /// <summary>
    /// Inverts the Oklab transform to linear RGB. It accepts channels up to half a byte step
    /// outside 0..1, which Pack's rounding and clamp absorb.
    /// </summary>
    private static bool TryLinear(double L, double A, double B,
        out double r, out double g, out double b)
    {
        var l = L + 0.3963377774 * A + 0.2158037573 * B;
        var m = L - 0.1055613458 * A - 0.0638541728 * B;
        var s = L - 0.0894841775 * A - 1.2914855480 * B;
        l *= l * l;
        m *= m * m;
        s *= s * s;

        r = 4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s;
        g = -1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s;
        b = -0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s;
        return r >= -0.5 / 256 && r <= 1 + 0.5 / 256 &&
               g >= -0.5 / 256 && g <= 1 + 0.5 / 256 &&
               b >= -0.5 / 256 && b <= 1 + 0.5 / 256;
    }

    /// <summary>
    /// Gamma-encodes each channel and rounds it to a byte clamped to 0..255.
    /// </summary>
    private static int Pack(double r, double g, double b) =>
        (Byte(FromLinear(r)) << 16) | (Byte(FromLinear(g)) << 8) | Byte(FromLinear(b));

    private static double ToLinear(double c) =>
        c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

    private static double FromLinear(double c) =>
        c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055;

    private static int Byte(double v) => (int)Math.Clamp(Math.Round(v * 255), 0, 255);
}
