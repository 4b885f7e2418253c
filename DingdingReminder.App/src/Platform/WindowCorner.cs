/*
 * Gives a window 12-pixel rounded corners, either through a DWM corner preference or, when that
 * call returns nonzero, through a GDI region worked out relative to the window rectangle. Each
 * failing step simply returns and leaves the window as it is.
 */
using System;
using System.Runtime.InteropServices;

namespace DingdingReminder.App.Platform;

/// <summary>
/// 弹窗四角圆角。先试 DwmSetWindowAttribute(DWMWCP_ROUND)，成功（Win11）就由 DWM 画圆角；
/// 失败时用 SetWindowRgn 把窗口的可见区域裁成圆角矩形。
/// </summary>
public static class WindowCorner
{
    private const int Radius = 12;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int cb);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT val, int cb);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr h, IntPtr rgn, bool redraw);
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int ew, int eh);
    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr o);

    private struct RECT { public int Left, Top, Right, Bottom; }

    public static void Apply(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;
        const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;
        int pref = 2;  // DWMWCP_ROUND
        if (DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, 4) == 0) return;  // Win11 由 DWM 画圆角，直接返回
        if (!GetWindowRect(hwnd, out var wr)) return;
        // The extended frame bounds leave out invisible resize borders, and when they are
        // unavailable the full window rect is used, which makes both offsets zero.
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out var ff, Marshal.SizeOf<RECT>()) != 0) ff = wr;
        // Region coordinates are relative to the window's top-left corner: a window left of 100
        // with a frame left of 107 gives l = 7.
        int l = ff.Left - wr.Left, t = ff.Top - wr.Top;
        int w = ff.Right - ff.Left, h = ff.Bottom - ff.Top;
        if (w <= 0 || h <= 0) return;
        // Right and bottom are extended by 1, and the ellipse width and height are twice the
        // radius, 24.
        var rgn = CreateRoundRectRgn(l, t, l + w + 1, t + h + 1, Radius * 2, Radius * 2);
        if (rgn == IntPtr.Zero) return;
        if (SetWindowRgn(hwnd, rgn, true) == 0) DeleteObject(rgn);  // 失败了就释放 HRGN，否则泄漏
    }
}
