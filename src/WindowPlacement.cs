/*
 * Sizes the game window to fit the primary screen's work area, centres it, and keeps that position
 * in the current user's registry. Centre runs Fit at 1280x720, stores the resulting client size in
 * the shared ClientWidth and ClientHeight fields, and writes the top-left corner under the game's
 * key. Read loads that corner back. GuardOnce works separately after launch: it waits for a
 * process's main window and, if the window's edges or title strip leave the work area, moves it
 * back inside without resizing it.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Fit's result: client and outer sizes in pixels, the outer window's top-left corner (X, Y), and
/// the work area used to compute them.
/// </summary>
internal sealed class PlaceReport
{
    internal int X, Y, ClientW, ClientH, OuterW, OuterH, WorkLeft, WorkTop, WorkW, WorkH;
}

/// <summary>
/// GuardOnce's result. When Found is false, only the work area fields are filled and the rest stay
/// zero or false.
/// </summary>
internal sealed class GuardReport
{
    internal bool Found, Moved, TitleInside;
    internal int Left, Top, Right, Bottom, WorkLeft, WorkTop, WorkWidth, WorkHeight;
}

/// <summary>
/// The game's window: a client size that fits the primary work area, centred, with the position
/// saved where Unity reads it, and a one-time guard that pulls a lost title bar back on screen.
/// </summary>
internal static class WindowPlacement
{
    /// <summary>
    /// Value names under the game's registry key that hold the saved corner; Centre writes both and
    /// Read needs both before it sets RegPos.Set.
    /// </summary>
    private const string PositionX = "Screenmanager Window Position X_h4088080503", PositionY = "Screenmanager Window Position Y_h4088080502";
    // 0 until Centre has placed the window; GameSwitches then falls back to 1280x720.
    internal static int ClientWidth, ClientHeight;

    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll", SetLastError = true)] private static extern bool GetWindowRect(IntPtr window, out RECT rect);
    [DllImport("user32.dll", SetLastError = true)] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);

    internal static PlaceReport Fit(int width, int height)
    {
        // Zero on either side falls back to 1280x720. Negative sizes are not handled here.
        if (width == 0 || height == 0) { width = 1280; height = 720; }
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        Size border = SystemInformation.FrameBorderSize;
        // The frame is a border on each side plus the caption. With a 4 px border and a 23 px
        // caption, frameW = 8 and frameH = 31.
        int frameW = 2 * border.Width, frameH = 2 * border.Height + SystemInformation.CaptionHeight;
        // One scale for both sides keeps the aspect; it only ever shrinks.
        double scale = Math.Min(1.0, Math.Min((work.Width - frameW) / (double)width, (work.Height - frameH) / (double)height));
        // Example: 3840x2160 on a 1920x1080 area with an 8x38 frame gives min(1912/3840,
        // 1042/2160) ≈ 0.482, so the client is about 1852x1042. Max(1, …) keeps a side at 1 px
        // when the area is smaller than the frame and scale drops to zero or below.
        int clientW = Math.Max(1, (int)Math.Floor(width * scale)), clientH = Math.Max(1, (int)Math.Floor(height * scale));
        int outerW = clientW + frameW, outerH = clientH + frameH;
        return new PlaceReport
        {
            ClientW = clientW, ClientH = clientH, OuterW = outerW, OuterH = outerH,
            X = work.Left + (work.Width - outerW) / 2, Y = work.Top + (work.Height - outerH) / 2,
            WorkLeft = work.Left, WorkTop = work.Top, WorkW = work.Width, WorkH = work.Height
        };
    }

    internal static PlaceReport Centre()
    {
        PlaceReport report = Fit(1280, 720);
        ClientWidth = report.ClientW; ClientHeight = report.ClientH;
        // CreateSubKey opens the key, or creates it if it is missing, so the first run can save.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(GameIdentity.RegistryKey))
        {
            key.SetValue(PositionX, report.X, RegistryValueKind.DWord);
            key.SetValue(PositionY, report.Y, RegistryValueKind.DWord);
        }
        return report;
    }

    internal static RegPos Read()
    {
        RegPos position = new RegPos();
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(GameIdentity.RegistryKey))
            {
                // A missing key, or a value stored as anything other than a DWORD (so not boxed as
                // int), leaves Set false. Any registry exception is swallowed with the same
                // result.
                object x = key == null ? null : key.GetValue(PositionX), y = key == null ? null : key.GetValue(PositionY);
                if (x is int && y is int) { position.Set = true; position.X = (int)x; position.Y = (int)y; }
            }
        }
        catch (Exception) { }
        return position;
    }

    /// <summary>
    /// The process may not have a window yet, so the loop polls it. A process that no longer exists
    /// (ArgumentException) or has exited (InvalidOperationException) returns the report with Found
    /// false.
    /// </summary>
    internal static GuardReport GuardOnce(int pid)
    {
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        GuardReport report = new GuardReport { WorkLeft = work.Left, WorkTop = work.Top, WorkWidth = work.Width, WorkHeight = work.Height };
        IntPtr window = IntPtr.Zero;
        // The game needs a moment to open its window; give up after five seconds.
        for (int tries = 0; tries < 20 && window == IntPtr.Zero; tries++)
        {
            try { using (Process process = Process.GetProcessById(pid)) { process.Refresh(); window = process.MainWindowHandle; } }
            catch (ArgumentException) { return report; }
            catch (InvalidOperationException) { return report; }
            if (window == IntPtr.Zero) Thread.Sleep(250);
        }
        RECT rect;
        if (window == IntPtr.Zero || !GetWindowRect(window, out rect)) return report;
        report.Found = true;
        // The title strip counts as inside only if the whole width lies within the area and the
        // caption's height fits above the work area's bottom.
        report.TitleInside = rect.Left >= work.Left && rect.Right <= work.Right && rect.Top >= work.Top && rect.Top + SystemInformation.CaptionHeight <= work.Bottom;
        if (!report.TitleInside)
        {
            int width = rect.Right - rect.Left, height = rect.Bottom - rect.Top;
            // Clamps the corner so the window fits where possible. With the area at 0..1920, a
            // width of 1000 and Left = 1500, x = max(0, min(1500, 920)) = 920.
            int x = Math.Max(work.Left, Math.Min(rect.Left, work.Right - width)), y = Math.Max(work.Top, Math.Min(rect.Top, work.Bottom - height));
            // SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE: only the position changes.
            report.Moved = SetWindowPos(window, IntPtr.Zero, x, y, 0, 0, 0x0001 | 0x0004 | 0x0010) && GetWindowRect(window, out rect);
        }
        // Holds the rectangle re-read after a successful move; otherwise it is the first one read.
        report.Left = rect.Left; report.Top = rect.Top; report.Right = rect.Right; report.Bottom = rect.Bottom;
        return report;
    }
}
