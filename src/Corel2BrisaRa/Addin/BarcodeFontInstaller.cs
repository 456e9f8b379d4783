/*
 * Installs the Libre Barcode fonts (SIL OFL, src/fonts/, embedded) for the current Windows user:
 * each missing family is written out of the program and handed to FontLibraryService's per-user
 * install. A family that Windows already has is left alone.
 */
using System.Collections.Generic;
using System.IO;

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

    /// <summary>Installs the missing barcode fonts; returns the families installed by this call.</summary>
    public static List<string> EnsureInstalled()
    {
        HashSet<string> present = FontLibraryService.InstalledFamilies();
        var installed = new List<string>();
        var files = new List<string>();
        string dir = Path.Combine(Path.GetTempPath(), "i2m-barcode-fonts");
        foreach (string[] font in Fonts)
        {
            if (FontLibraryService.IsInstalled(font[0], present)) continue;
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, font[1]);
            using (Stream source = typeof(BarcodeFontInstaller).Assembly.GetManifestResourceStream(font[1]))
            using (FileStream target = File.Create(path))
                source.CopyTo(target);
            files.Add(path);
            installed.Add(font[0]);
        }
        if (files.Count > 0) FontLibraryService.InstallFontFiles(files, _ => { });
        return installed;
    }
}
