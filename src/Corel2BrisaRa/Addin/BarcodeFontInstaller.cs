/*
 * Installs the Libre Barcode fonts (SIL OFL, src/fonts/, embedded) for the current Windows user,
 * as Windows does it for a per-user font: the file in %LOCALAPPDATA%\Microsoft\Windows\Fonts, its
 * entry under HKCU\...\Fonts, loaded into the session and announced with WM_FONTCHANGE. A family
 * that Windows already has is left alone.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Corel2BrisaRa.Addin;

internal static class BarcodeFontInstaller
{
    /// <summary>Family name and embedded file of each barcode font.</summary>
    private static readonly string[][] Fonts =
    {
        new[] { "Libre Barcode 128", "LibreBarcode128-Regular.ttf" },
        new[] { "Libre Barcode 39", "LibreBarcode39-Regular.ttf" },
        new[] { "Libre Barcode EAN13 Text", "LibreBarcodeEAN13Text-Regular.ttf" },
    };

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int AddFontResource(string fileName);

    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    /// <summary>Installs the missing barcode fonts; returns the families installed by this call.</summary>
    public static List<string> EnsureInstalled()
    {
        HashSet<string> present;
        using (var collection = new InstalledFontCollection())
            present = new HashSet<string>(collection.Families.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
        var installed = new List<string>();
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
        foreach (string[] font in Fonts)
        {
            if (present.Contains(font[0])) continue;
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, font[1]);
            using (Stream source = typeof(BarcodeFontInstaller).Assembly.GetManifestResourceStream(font[1]))
            using (FileStream target = File.Create(path))
                source.CopyTo(target);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
                key.SetValue(font[0] + " Regular (TrueType)", path);
            if (AddFontResource(path) == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "Yazı tipi yüklenemedi: " + font[0]);
            installed.Add(font[0]);
        }
        // HWND_BROADCAST, WM_FONTCHANGE: running programs reread the font list.
        if (installed.Count > 0) PostMessage((IntPtr)0xffff, 0x001D, IntPtr.Zero, IntPtr.Zero);
        return installed;
    }
}
