using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DevLaunch;

// Gives the game's window its copy's label, so the copies of the game are told apart by the
// window's title bar. There is no managed way to rename the window, hence the P/Invoke.
static class WindowTitle
{
    delegate bool WindowVisitor(IntPtr window, IntPtr data);

    static string title = "";

    // A static field, so the delegate is never collected while the system could still call it.
    static readonly WindowVisitor visit = Rename;

    [DllImport("user32.dll")] static extern bool EnumWindows(WindowVisitor visitor, IntPtr data);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetWindowTextW(IntPtr window, string text);

    static uint process;

    public static void Set(string text)
    {
        title = text;
        // Rename keeps only windows owned by this process, so other copies' titles are left alone.
        process = (uint)Process.GetCurrentProcess().Id;
        try
        {
            EnumWindows(visit, IntPtr.Zero);
        }
        catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
        {
            // Non-Windows host: leave the title as the game set it.
        }
    }

    static bool Rename(IntPtr window, IntPtr data)
    {
        GetWindowThreadProcessId(window, out uint owner);
        // Only visible windows are renamed, which skips the hidden helper windows the process
        // owns.
        if (owner == process && IsWindowVisible(window)) SetWindowTextW(window, title);
        // Returning true keeps the enumeration going over every window.
        return true;
    }
}
