using System;
using System.Windows;
using System.Windows.Interop;

namespace HanziFloat;

/// <summary>
/// Work-area lookups for the screen a window is on, in WPF units.
/// </summary>
public static class ScreenHelper
{
    /// <summary>
    /// The work area of the window's screen. Before the window has a handle, the primary
    /// screen's work area is used.
    /// </summary>
    public static Rect GetWorkArea(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var target = PresentationSource.FromVisual(window)?.CompositionTarget;
        if (handle == IntPtr.Zero || target == null)
            return SystemParameters.WorkArea;

        // WinForms reports device pixels, so the corners are mapped back through the DPI transform.
        var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        var fromDevice = target.TransformFromDevice;
        return new Rect(fromDevice.Transform(new Point(area.Left, area.Top)),
                        fromDevice.Transform(new Point(area.Right, area.Bottom)));
    }

    /// <summary>
    /// Moves the window so that it lies at least margin inside the work area. A window larger
    /// than the area keeps its left and top edges inside.
    /// </summary>
    public static void ClampWindow(Window window, double margin)
    {
        var area = GetWorkArea(window);
        double minLeft = area.Left + margin;
        double minTop = area.Top + margin;
        double maxLeft = Math.Max(minLeft, area.Right - window.ActualWidth - margin);
        double maxTop = Math.Max(minTop, area.Bottom - window.ActualHeight - margin);
        window.Left = Math.Clamp(window.Left, minLeft, maxLeft);
        window.Top = Math.Clamp(window.Top, minTop, maxTop);
    }
}
