using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Oven.Launcher;

/// <summary>
/// Gives the frameless window (WindowStyle None with AllowsTransparency) back what the native
/// frame did: a maximized window fills its monitor's work area instead of covering the taskbar,
/// and the edges and corners of a normal window resize it.
/// </summary>
public sealed class WindowFrameSupport
{
    private const int GetMinMaxInfo = 0x0024, HitTest = 0x0084, Edge = 8;
    private readonly Window window;

    [StructLayout(LayoutKind.Sequential)] private struct NativePoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct MinMaxInfo { public NativePoint Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }
    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MonitorInfo { public int Size; public NativeRect Monitor, Work; public uint Flags; }
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

    public WindowFrameSupport(Window window)
    {
        this.window = window;
        HwndSource.FromHwnd(new WindowInteropHelper(window).Handle).AddHook(Hook);
    }

    private IntPtr Hook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == GetMinMaxInfo)
        {
            // MONITOR_DEFAULTTONEAREST: the monitor the window is mostly on. Positions are
            // relative to that monitor's top-left corner.
            var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
            if (!GetMonitorInfo(MonitorFromWindow(hwnd, 2), ref info)) return IntPtr.Zero;
            var limits = (MinMaxInfo)Marshal.PtrToStructure(lParam, typeof(MinMaxInfo));
            limits.MaxPosition = new NativePoint { X = info.Work.Left - info.Monitor.Left, Y = info.Work.Top - info.Monitor.Top };
            limits.MaxSize = new NativePoint { X = info.Work.Right - info.Work.Left, Y = info.Work.Bottom - info.Work.Top };
            // Handling the message skips WPF's own, so MinWidth and MinHeight are applied here in
            // device pixels.
            var scale = HwndSource.FromHwnd(hwnd).CompositionTarget.TransformToDevice;
            limits.MinTrackSize = new NativePoint { X = (int)Math.Ceiling(window.MinWidth * scale.M11), Y = (int)Math.Ceiling(window.MinHeight * scale.M22) };
            Marshal.StructureToPtr(limits, lParam, true);
            handled = true;
        }
        else if (message == HitTest && window.WindowState == WindowState.Normal)
        {
            // lParam carries signed 16-bit screen coordinates.
            long value = lParam.ToInt64();
            Point point = window.PointFromScreen(new Point((short)(value & 0xFFFF), (short)((value >> 16) & 0xFFFF)));
            bool left = point.X < Edge, right = point.X >= window.ActualWidth - Edge, top = point.Y < Edge, bottom = point.Y >= window.ActualHeight - Edge;
            // HTLEFT 10, HTRIGHT 11, HTTOP 12, HTTOPLEFT 13, HTTOPRIGHT 14, HTBOTTOM 15,
            // HTBOTTOMLEFT 16, HTBOTTOMRIGHT 17.
            int area = top ? (left ? 13 : right ? 14 : 12) : bottom ? (left ? 16 : right ? 17 : 15) : left ? 10 : right ? 11 : 0;
            if (area != 0) { handled = true; return new IntPtr(area); }
        }
        return IntPtr.Zero;
    }
}
