/*
 * Builds all tray icon frames once, at construction. Each frame is a translucent rounded 16×16
 * square with a centered dot whose alpha follows one sine cycle across the frames, plus an
 * optional white cross for the muted state. Each bitmap's GDI icon handle is cloned into a managed
 * Icon and then destroyed. GetFrame hands out the stored icons by clamped index, and Dispose
 * releases both arrays.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace BRINOTRO.TrayTool.Tray;

/// <summary>
/// 代码生成的 DS 风格 tray 图标集合——每帧一张 16×16 圆角方块 + Phosphor Fill
/// 风格的 7px 圆点。
/// </summary>
internal sealed class BitmapIconSet : IDisposable
{
    private const int IconPx = 16;

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private readonly Bitmap[] _bitmaps;
    private readonly Icon[] _icons;

    public int FrameCount => _icons.Length;

    public BitmapIconSet(Color bgColor, Color dotColor, int frameCount, bool muted)
    {
        // A count of zero or less becomes one frame, which is drawn fully opaque.
        frameCount = Math.Max(1, frameCount);
        _bitmaps = new Bitmap[frameCount];
        _icons = new Icon[frameCount];

        for (var f = 0; f < frameCount; f++)
        {
            // 正弦呼吸：0.6 → 1.0 → 0.2 → 0.6（单周期）
            var normT = frameCount > 1 ? 0.6 + 0.4 * Math.Sin(2.0 * Math.PI * f / frameCount) : 1.0;
            // With 4 frames, normT goes 0.6, 1.0, 0.6, 0.2, giving alpha 153, 255, 153, 51. The
            // dot color's own alpha is replaced.
            var ballColor = Color.FromArgb((int)(Math.Clamp(normT, 0.0, 1.0) * 255), dotColor);

            _bitmaps[f] = RenderFrame(bgColor, ballColor, muted);
            // Icon.FromHandle does not own the handle, so an owned clone is kept and the raw
            // handle is freed at once.
            var hIcon = _bitmaps[f].GetHicon();
            using (var tmp = Icon.FromHandle(hIcon))
                _icons[f] = (Icon)tmp.Clone();
            DestroyIcon(hIcon);
        }
    }

    /// <summary>
    /// An out-of-range index is clamped, so -1 gives frame 0 and FrameCount gives the last frame.
    /// </summary>
    public Icon GetFrame(int index) => _icons[Math.Clamp(index, 0, _icons.Length - 1)];

    // ── 图标渲染 ──────────────────────────────────────────────────────────────

    private static Bitmap RenderFrame(Color bgColor, Color dotColor, bool muted)
    {
        var bmp = new Bitmap(IconPx, IconPx);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.Clear(Color.Transparent);

        // 圆角方块底
        var rect = new RectangleF(0.5f, 0.5f, IconPx - 1f, IconPx - 1f);
        // The background alpha is fixed at 200, whatever alpha bgColor has.
        using (var bgBrush = new SolidBrush(Color.FromArgb(200, bgColor)))
        using (var path = BRINOTRO.TrayTool.UI.DSPaint.RoundedRect(rect, 4f))
        {
            g.FillPath(bgBrush, path);
        }

        // Phosphor Fill 风格圆点（7px 直径）
        var ballRadius = 3.5f;
        var cx = IconPx / 2f;
        var cy = IconPx / 2f;
        using (var brush = new SolidBrush(dotColor))
        {
            // A dot 7 px across, centered at (8,8).
            g.FillEllipse(brush, cx - ballRadius, cy - ballRadius, ballRadius * 2, ballRadius * 2);
        }

        // 静音态：叠加白色 ×
        if (muted)
        {
            using var pen = new Pen(Color.FromArgb(200, Color.White), 1.3f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            };
            // Two diagonals 5 px on each side of center form the muted cross over the dot.
            g.DrawLine(pen, cx - 2.5f, cy - 2.5f, cx + 2.5f, cy + 2.5f);
            g.DrawLine(pen, cx + 2.5f, cy - 2.5f, cx - 2.5f, cy + 2.5f);
        }

        return bmp;
    }

    // ── 生命周期 ──────────────────────────────────────────────────────────────

    public void Dispose()
    {
        // Icons are disposed before the bitmaps they were rendered from.
        foreach (var icon in _icons)
            icon.Dispose();
        foreach (var bmp in _bitmaps)
            bmp.Dispose();
    }
}
