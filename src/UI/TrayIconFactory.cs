/*
 * Builds and caches one tray icon per application state. Each icon is a coloured disc with a small
 * white highlight on a transparent 32×32 bitmap. It is drawn on the first request and reused on
 * every later call, all under a single lock.
 */
using System.Collections.Generic;
using System.Drawing;
using VoxLocal.Core;

namespace VoxLocal.UI;

/// <summary>Icône du tray générée par état. Mémoïsée par état.</summary>
internal static class TrayIconFactory
{
    /// <summary>
    /// Icons live for the whole process: nothing here removes or disposes them, so every caller
    /// shares the same instance for a given state.
    /// </summary>
    private static readonly Dictionary<AppState, Icon> Cache = new();
    private static readonly object Gate = new();

    public static Icon For(AppState state)
    {
        lock (Gate)
        {
            if (Cache.TryGetValue(state, out var cached))
            {
                return cached;
            }

            // Loading and Processing use the same blue, so those two states look identical in the
            // tray; any unlisted state gets gray.
            var color = state switch
            {
                AppState.Loading => Color.FromArgb(0x3B, 0x82, 0xF6),
                AppState.Idle => Color.FromArgb(0x9C, 0xA3, 0xAF),
                AppState.Listening => Color.FromArgb(0xF5, 0x9E, 0x0B),
                AppState.Speaking => Color.FromArgb(0xEF, 0x44, 0x44),
                AppState.Processing => Color.FromArgb(0x3B, 0x82, 0xF6),
                AppState.Injecting => Color.FromArgb(0x22, 0xC5, 0x5E),
                AppState.Error => Color.FromArgb(0x99, 0x1B, 0x1B),
                _ => Color.Gray,
            };

            using var bitmap = new Bitmap(32, 32, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);

                using var brush = new SolidBrush(color);
                g.FillEllipse(brush, 3, 3, 26, 26);

                // Reflet discret pour donner du volume à la pastille.
                using var highlight = new SolidBrush(Color.FromArgb(70, 255, 255, 255));
                g.FillEllipse(highlight, 8, 8, 8, 8);
            }

            // GetHicon creates a separate icon handle, so the bitmap can be disposed once this
            // returns.
            var icon = Icon.FromHandle(bitmap.GetHicon());
            Cache[state] = icon;
            return icon;
        }
    }
}
