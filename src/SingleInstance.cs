/*
 * Finds another running process with the same process name that has a main window. It restores and
 * focuses that window, stopping at the first match, and does nothing when none qualifies.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Illustrator2BrisaRa.App
{
    // İkinci kopya açmak yerine çalışan pencereyi öne getirir.
    internal static class SingleInstance
    {
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int cmd);

        internal static void BringExistingToFront()
        {
            foreach (var p in Process.GetProcessesByName("Illustrator2BrisaRa"))
            {
                if (p.Id == Process.GetCurrentProcess().Id) continue;
                if (p.MainWindowHandle == IntPtr.Zero) continue;
                // 9 is the Win32 SW_RESTORE command, which un-minimizes the window before it is
                // focused.
                ShowWindow(p.MainWindowHandle, 9);
                SetForegroundWindow(p.MainWindowHandle);
                return;
            }
        }
    }
}
