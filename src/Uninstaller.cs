/*
 * Uninstalls the add-in from the folder it runs in. After an optional confirmation it ends other
 * copies of the program started from that folder and removes the per-user uninstall registry key
 * and both shortcuts. It then starts a hidden shell that deletes the folder after a short delay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;

namespace Illustrator2BrisaRa.App
{
    /// <summary>Kaldırma: çalışan diğer kopyalar sonlanır, kayıt girdisi ve kısayollar silinir; klasör,
    /// ayrı bir süreçte ping beklemesiyle bu komutun kapanmasından sonra silinir.</summary>
    internal static class Uninstaller
    {
        private const string UninstallKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Illustrator2BrisaRa";

        /// <summary>
        /// Matches only processes whose executable path starts with the folder plus a backslash, so
        /// a sibling folder whose name merely begins the same way is excluded. Any error reading
        /// the module path counts as outside.
        /// </summary>
        private static bool InDir(Process p, string dir)
        {
            try { return p.MainModule.FileName.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        internal static int Run(string[] args)
        {
            // /S in any letter case skips the confirmation.
            bool silent = args.Any(a => string.Equals(a, "/S", StringComparison.OrdinalIgnoreCase));
            // Çalışan dizin = kurulu dosyaların olduğu yer.
            string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            // Any answer but Yes returns 1 with nothing removed.
            if (!silent && MessageBox.Show(
                    "BrisaRa Illustrator Eklentisi kaldırılsın mı?\n\nAyarlarınız (API anahtarı, fonksiyonlar, kısayollar) korunur.",
                    "Kaldır", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            { return 1; }

            // Each other copy from this folder gets a close request and is killed if still running
            // after 3 seconds. Failures are ignored so removal continues.
            foreach (var proc in Process.GetProcessesByName("Illustrator2BrisaRa").Where(x => x.Id != Process.GetCurrentProcess().Id && InDir(x, dir)))
            {
                try { proc.CloseMainWindow(); if (!proc.WaitForExit(3000)) { proc.Kill(); } } catch { }
            }

            // The false argument keeps a missing key from throwing.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
            foreach (string lnk in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Illustrator2BrisaRa.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Illustrator2BrisaRa.lnk"),
            })
            {
                try { if (File.Exists(lnk)) { File.Delete(lnk); } } catch { }
            }

            // Çıkan süreç bu komutun kapanmasını bekleyip klasörü siler.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 4 127.0.0.1 >nul & rmdir /s /q \"" + dir + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            return 0;
        }
    }
}
