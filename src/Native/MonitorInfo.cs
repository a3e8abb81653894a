/*
 * The monitors' rectangles in device pixels (EnumDisplayMonitors), and whether a rectangle is on
 * any of them enough to be seen.
 */
using System.Runtime.InteropServices;

namespace VoxLocal.Native;

public static class MonitorInfo
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    public static List<RECT> GetMonitorRects()
    {
        var rects = new List<RECT>();
        EnumDisplayMonitors(0, 0, (nint _, nint _, ref RECT rect, nint _) => { rects.Add(rect); return true; }, 0);
        return rects;
    }

    /// <summary>True when at least a 32-pixel square of the rectangle lies on one monitor.</summary>
    public static bool IsVisible(double left, double top, double width, double height)
        => GetMonitorRects().Any(m =>
            Math.Min(left + width, m.Right) - Math.Max(left, m.Left) >= 32
            && Math.Min(top + height, m.Bottom) - Math.Max(top, m.Top) >= 32);
}
