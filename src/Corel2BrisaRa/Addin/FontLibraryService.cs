/*
 * Fonts for designs opened from the shop's files: the families Windows has, an index of the shop's
 * font library folder (family names read from each font file's OpenType name table), a lookup in
 * that index, a download of an open-licence family from the Google Fonts CSS API into the library,
 * and a per-user install of font files (copy into the user's font folder, register under HKCU,
 * load into the session and tell running programs).
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Corel2BrisaRa.Addin
{
    internal static class FontLibraryService
    {
        /// <summary>
        /// The Google Fonts CSS API (v1: it skips styles a family lacks). A test points it at its
        /// own loopback server.
        /// </summary>
        internal static string GoogleFontsUrl = "https://fonts.googleapis.com/css";

        private const string FontsKey = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";

        /// <summary>GDI+'s installed families plus the names registered for the machine and the user, "(TrueType)" dropped.</summary>
        public static HashSet<string> InstalledFamilies()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var fonts = new InstalledFontCollection())
                    foreach (var family in fonts.Families) set.Add(family.Name);
            }
            catch { }
            foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
            {
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(FontsKey))
                        if (key != null)
                            foreach (string value in key.GetValueNames())
                                foreach (string name in Regex.Replace(value, @"\s*\((TrueType|OpenType)\)\s*$", "").Split(new[] { " & " }, StringSplitOptions.RemoveEmptyEntries))
                                    set.Add(name.Trim());
                }
                catch { }
            }
            return set;
        }

        /// <summary>Case-insensitive, and "Open Sans" also matches "OpenSans" or "Open-Sans".</summary>
        public static bool IsInstalled(string family, ISet<string> installed)
        {
            return installed.Contains(family) || installed.Any(x => Squash(x) == Squash(family));
        }

        /// <summary>Family name → font files (.ttf, .otf, .ttc) under the root, searched recursively; an unreadable file goes under its file name.</summary>
        public static Dictionary<string, List<string>> IndexLibrary(string root)
        {
            var index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf" && ext != ".ttc") continue;
                    List<string> names = ReadNames(file, 16).Concat(ReadNames(file, 1)).Distinct().ToList();
                    if (names.Count == 0) names.Add(Path.GetFileNameWithoutExtension(file));
                    foreach (string name in names)
                    {
                        if (!index.TryGetValue(name, out List<string> files)) index[name] = files = new List<string>();
                        if (!files.Contains(file)) files.Add(file);
                    }
                }
            }
            catch { /* erişilemeyen klasör: o ana kadar bulunanlar */ }
            return index;
        }

        /// <summary>The library's files of the family (exact name first, then ignoring spaces and hyphens); empty when absent.</summary>
        public static List<string> FindInLibrary(string family, Dictionary<string, List<string>> index)
        {
            if (index.TryGetValue(family, out List<string> files)) return new List<string>(files);
            var near = index.FirstOrDefault(kv => Squash(kv.Key) == Squash(family));
            return near.Value != null ? new List<string>(near.Value) : new List<string>();
        }

        /// <summary>
        /// Asks the CSS API for the family's regular, italic, bold and bold italic faces and saves
        /// each TrueType/OpenType file as root\Google\Family\Family-400.ttf (an italic adds "i").
        /// Returns the saved files; on any failure the reason goes to log and what was saved so
        /// far comes back.
        /// </summary>
        public static List<string> DownloadFromGoogle(string family, string root, Action<string> log)
        {
            var files = new List<string>();
            try
            {
                using (var web = new WebClient { Encoding = Encoding.UTF8 })
                {
                    // Without a browser's User-Agent the API answers with TrueType addresses.
                    string css = web.DownloadString(GoogleFontsUrl + "?family=" + Uri.EscapeDataString(family).Replace("%20", "+") + ":400,400italic,700,700italic");
                    string safe = string.Concat(family.Split(Path.GetInvalidFileNameChars())).Trim();
                    string dir = Path.Combine(root, "Google", safe);
                    foreach (Match face in Regex.Matches(css, @"@font-face\s*\{([^}]*)\}"))
                    {
                        string body = face.Groups[1].Value;
                        Match url = Regex.Match(body, @"url\(\s*['""]?([^)'""]+)['""]?\s*\)");
                        string ext = url.Success ? Path.GetExtension(new Uri(url.Groups[1].Value).AbsolutePath).ToLowerInvariant() : "";
                        if (ext != ".ttf" && ext != ".otf") continue;
                        Match weight = Regex.Match(body, @"font-weight:\s*(\d+)");
                        string file = Path.Combine(dir, safe + "-" + (weight.Success ? weight.Groups[1].Value : "400")
                            + (Regex.IsMatch(body, @"font-style:\s*italic") ? "i" : "") + ext);
                        if (files.Contains(file)) continue;
                        Directory.CreateDirectory(dir);
                        web.DownloadFile(url.Groups[1].Value, file);
                        files.Add(file);
                    }
                }
                if (files.Count == 0) log(family + ": Google Fonts'ta indirilebilir yazı tipi dosyası yok.");
                else log(family + ": Google Fonts'tan " + files.Count + " dosya indirildi.");
            }
            catch (Exception ex) { log(family + ": Google Fonts'tan indirilemedi (" + ex.Message + ")."); }
            return files;
        }

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
        private static extern int AddFontResource(string file);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr window, uint message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Installs for the current user, no administrator needed: copies each file into
        /// %LOCALAPPDATA%\Microsoft\Windows\Fonts, registers it under HKCU by its full name, loads
        /// it into the session and broadcasts WM_FONTCHANGE. A file that fails is logged and skipped.
        /// </summary>
        public static void InstallFontFiles(IList<string> files, Action<string> log)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
            Directory.CreateDirectory(dir);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(FontsKey))
            {
                foreach (string file in files)
                {
                    try
                    {
                        string target = Path.Combine(dir, Path.GetFileName(file));
                        if (!File.Exists(target)) File.Copy(file, target);
                        string name = ReadNames(file, 4).FirstOrDefault() ?? Path.GetFileNameWithoutExtension(file);
                        key.SetValue(name + (Path.GetExtension(file).Equals(".otf", StringComparison.OrdinalIgnoreCase) ? " (OpenType)" : " (TrueType)"), target);
                        if (AddFontResource(target) == 0) log(name + ": kaydedildi, oturuma yüklenemedi (yeniden girişte gelir).");
                        else log(name + ": kuruldu.");
                    }
                    catch (Exception ex) { log(Path.GetFileName(file) + ": kurulamadı (" + ex.Message + ")."); }
                }
            }
            PostMessage((IntPtr)0xffff, 0x001D, IntPtr.Zero, IntPtr.Zero);
        }

        private static string Squash(string name)
        {
            return new string((name ?? "").Where(c => c != ' ' && c != '-' && c != '_').ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// The names with the given id in the OpenType 'name' table of each font in the file (a
        /// .ttc holds several), Windows US English first, then other Windows (UTF-16BE) names, then
        /// Mac Roman ones. An unreadable file gives an empty list.
        /// </summary>
        internal static List<string> ReadNames(string file, int id)
        {
            var found = new List<KeyValuePair<int, string>>();
            try
            {
                byte[] b = File.ReadAllBytes(file);
                Func<int, int> u16 = at => (b[at] << 8) | b[at + 1];
                Func<int, int> u32 = at => (u16(at) << 16) | u16(at + 2);
                var fonts = new List<int>();
                if (u32(0) == 0x74746366) for (int i = 0; i < u32(8); i++) fonts.Add(u32(12 + 4 * i)); // 'ttcf'
                else fonts.Add(0);
                foreach (int font in fonts)
                    for (int t = 0, tables = u16(font + 4); t < tables; t++)
                    {
                        if (u32(font + 12 + 16 * t) != 0x6E616D65) continue; // 'name'
                        int table = u32(font + 12 + 16 * t + 8), strings = table + u16(table + 4);
                        for (int i = 0, count = u16(table + 2); i < count; i++)
                        {
                            int rec = table + 6 + 12 * i, platform = u16(rec), length = u16(rec + 8), offset = strings + u16(rec + 10);
                            if (u16(rec + 6) != id) continue;
                            if (platform == 3) found.Add(new KeyValuePair<int, string>(u16(rec + 4) == 0x409 ? 0 : 1, Encoding.BigEndianUnicode.GetString(b, offset, length)));
                            else if (platform == 1) found.Add(new KeyValuePair<int, string>(2, Encoding.ASCII.GetString(b, offset, length)));
                        }
                    }
            }
            catch { }
            return found.OrderBy(kv => kv.Key).Select(kv => kv.Value.Trim()).Where(n => n.Length > 0).Distinct().ToList();
        }
    }
}
