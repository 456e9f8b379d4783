/*
 * Copies the menu script that sits beside the running program into the Scripts subfolder of every
 * language folder under each matching application install, overwriting older copies. It reports
 * the outcome as a single numeric code.
 */
using System;
using System.IO;

namespace Illustrator2BrisaRa.App;

// Adobe'un uygulama klasöründeki TÜM preset ayarlarının Scripts\ altına aynı adla
// BrisaRa Ac.jsx konur: hangi Illustrator/Creative Cloud klasöründen açılırsa
// açılsın Dosya > Komut Dosyaları > "BrisaRa Ac" aynı yer. Illustrator kapalıyken,
// yeniden başlattıktan sonra görünür. Ek ayar yok: doğrudan dosya kopyası.
internal static class MenuScriptInstaller
{
    // 0=tamam, 2=script/Adobe klasörü yok, 3=hiçbir Scripts klasörüne yazılamadı.
    internal static int Copy()
    {
        var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BrisaRa Ac.jsx");
        var adobeRoot = "C:\\Program Files\\Adobe";
        // A missing source file returns the same code 2 as a missing program folder, and no
        // folders are scanned.
        if (!File.Exists(source) || !Directory.Exists(adobeRoot)) return 2;

        var copied = 0;
        foreach (var appDir in Directory.GetDirectories(adobeRoot, "Adobe Illustrator*"))
        {
            var presets = Path.Combine(appDir, "Presets");
            if (!Directory.Exists(presets)) continue;
            foreach (var lang in Directory.GetDirectories(presets))
            {
                var scripts = Path.Combine(lang, "Scripts");
                if (!Directory.Exists(scripts)) continue;
                // A failed copy is skipped and not counted, so one successful folder out of three
                // still returns 0.
                try { File.Copy(source, Path.Combine(scripts, "BrisaRa Ac.jsx"), true); copied++; }
                catch { }
            }
        }
        return copied > 0 ? 0 : 3;
    }
}
