/*
 * Reads a JSON manifest to find a newer version, downloads its zip and compares the file's SHA-256
 * with the manifest's. It then unpacks the package into a fresh temp folder and writes a batch
 * script that waits for this process to exit, copies the unpacked files over the install folder
 * and can restart the program. The last result lives in the static fields Available and
 * LastCheckReached, which callers read and write. Calls go in order: CheckAsync, Download,
 * Extract, WriteApplyScript and StartScript. After that the caller must exit so the script's wait
 * loop can end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Illustrator2BrisaRa.App;

// Manifest: {Version, DownloadUrl(zip), Sha256}.
// İndirme SHA-256 ile doğrulanır; uygulama aynı süreçte açık Illustrator'a dokunmaz (ayrı süreç, cmd script,
// çalışan process'in kapanması beklenip üzerine kopyalama, uygulama yeniden açılır).
internal static class Updater
{
    internal const string DefaultManifestUrl =
        "https://brisara.tr/downloads/illustrator/illustrator2brisara-update.json";

    /// <summary>
    /// CheckAsync only returns its result, so callers must assign this field themselves.
    /// </summary>
    internal static Manifest? Available;
    internal static bool LastCheckReached; // son denetim sunucuya ulaştı mı (yeni sürüm olmasa da true)
    /// <summary>
    /// Falls back to 0.0 when the assembly has no version, so any manifest version above 0.0 counts
    /// as newer.
    /// </summary>
    internal static Version CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// A non-blank update-url.txt in the settings folder replaces the default address, and an
    /// unreadable file falls back to the default. The address is not checked here; CheckAsync
    /// applies IsAllowedUrl.
    /// </summary>
    internal static string ManifestUrl(string settingsDir)
    {
        try
        {
            var file = Path.Combine(settingsDir, "update-url.txt");
            if (File.Exists(file))
            {
                var overridden = File.ReadAllText(file).Trim();
                if (overridden.Length > 0) return overridden;
            }
        }
        catch { }
        return DefaultManifestUrl;
    }

    /// <summary>
    /// Accepts absolute https addresses, and plain http only for loopback hosts such as localhost
    /// or 127.0.0.1. Null, empty or relative text is rejected.
    /// </summary>
    internal static bool IsAllowedUrl(string? text) =>
        !string.IsNullOrEmpty(text) && Uri.TryCreate(text, UriKind.Absolute, out var uri)
                                     && (uri.Scheme == Uri.UriSchemeHttps
                                         || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    /// <summary>
    /// Requires a parseable version, an allowed download address and a hash of 64 characters after
    /// trimming, which is the length of a hex SHA-256. Download compares the characters themselves.
    /// </summary>
    internal static bool IsValid(Manifest? m) =>
        m != null && Version.TryParse(m.Version, out _) && IsAllowedUrl(m.DownloadUrl)
        && !string.IsNullOrWhiteSpace(m.Sha256) && m.Sha256.Trim().Length == 64;

    /// <summary>
    /// Compares Version objects, so 1.10.0 is newer than 1.9.0, and an unparseable string gives
    /// false.
    /// </summary>
    internal static bool IsNewer(string available, Version current) =>
        Version.TryParse(available, out var version) && version > current;

    private static WebClient NewClient()
    {
        // OR-ing adds TLS 1.2 to the process-wide protocol set without removing protocols already
        // enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // Açık önbellek tazeleme isteği ve no-cache başlığıyla her zaman güncel manifest istenir.
        return new WebClient
        {
            CachePolicy = new System.Net.Cache.RequestCachePolicy(
                System.Net.Cache.RequestCacheLevel.NoCacheNoStore),
            Headers =
            {
                [HttpRequestHeader.UserAgent] = "Illustrator2BrisaRa/" + CurrentVersion,
                [HttpRequestHeader.CacheControl] = "no-cache",
            },
        };
    }

    internal static async System.Threading.Tasks.Task<Manifest?> CheckAsync(string manifestUrl, Version current)
    {
        // Reset first so that a refused or failed request leaves it false. It becomes true once
        // the JSON is fetched and parsed, before validation, so an invalid or older manifest still
        // counts as reached.
        LastCheckReached = false;
        try
        {
            if (!IsAllowedUrl(manifestUrl)) return null;
            // DownloadString blocks, so it runs on a pool thread and the caller's thread stays
            // free.
            var json = await System.Threading.Tasks.Task.Run(() =>
            {
                using var client = NewClient();
                return client.DownloadString(manifestUrl);
            });
            // A leading byte order mark is removed before parsing.
            var manifest = new JavaScriptSerializer().Deserialize<Manifest>(json.TrimStart('\ufeff'));
            LastCheckReached = true;
            return IsValid(manifest) && IsNewer(manifest!.Version, current) ? manifest : null;
        }
        catch
        {
            return null; // sessiz geç
        }
    }

    // İndir + SHA-256 doğrula → geçici klasör; exception mesajı kullanıcıya gösterilebilir Türkçe.
    internal static string Download(Manifest m, string tempRoot)
    {
        // Checked again so Download does not rely on the caller having come through CheckAsync.
        if (!IsValid(m)) throw new InvalidOperationException("Güncelleme bilgisi geçersiz.");
        Directory.CreateDirectory(tempRoot);
        // The name contains the version, so downloading the same version again overwrites the
        // earlier zip.
        var zip = Path.Combine(tempRoot, "Illustrator2BrisaRa-" + m.Version + ".zip");
        using (var client = NewClient())
        {
            client.DownloadFile(m.DownloadUrl, zip);
        }

        string hash;
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(zip))
        {
            // BitConverter gives dash-separated uppercase pairs, and removing the dashes leaves 64
            // hex characters that are compared ignoring case.
            hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        }

        if (!string.Equals(hash, m.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // A failed delete is swallowed so that the mismatch error is still thrown.
            try { File.Delete(zip); } catch { }
            throw new InvalidOperationException("İndirilen paket doğrulanamadı (SHA-256 uyuşmuyor).");
        }
        return zip;
    }

    // Zip'i temp\extract-* altına aç (çıkarma kökü yoluyla zip slip engeli).
    internal static string Extract(string zip, string tempRoot)
    {
        // A new folder per call keeps files left from earlier attempts out of what the apply
        // script copies.
        var extractDir = Path.Combine(tempRoot, "extract-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(extractDir);
        // The trailing backslash stops a sibling folder whose name merely starts with the same
        // characters from passing the prefix check.
        var root = Path.GetFullPath(extractDir).TrimEnd('\\') + "\\";
        using var archive = ZipFile.OpenRead(zip);
        foreach (var entry in archive.Entries)
        {
            // GetFullPath resolves .. segments, so an entry like ../x.dll lands outside root and
            // throws before it is written. Entries extracted before it remain on disk.
            var dest = Path.GetFullPath(Path.Combine(extractDir, entry.FullName));
            if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Paket geçersiz yol içeriyor: " + entry.FullName);
            // Names ending in a slash are directory entries and only create a folder.
            if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(dest);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                entry.ExtractToFile(dest, true);
            }
        }
        return extractDir;
    }

    // Çalışan sürecin çıkınca: pid bekle → dosyaları installDir'e kopyala → istenirse yeniden başlat.
    // exeName: kurulu uygulama ikilisi.
    internal static string WriteApplyScript(string extractDir, string installDir, int pid, bool restart,
                                             string exeName = "Illustrator2BrisaRa.exe")
    {
        var sb = new StringBuilder();
        // The UTF-8 code page matches the file encoding used below, so non-ASCII paths come
        // through intact.
        sb.AppendLine("@echo off").AppendLine("chcp 65001 >nul").AppendLine("set PID=" + pid);
        // find succeeds while tasklist still lists the PID. In that case the next line pauses
        // about a second with two pings and loops.
        sb.AppendLine(":wait").AppendLine("tasklist /FI \"PID eq %PID%\" 2>nul | find \"%PID%\" >nul");
        sb.AppendLine("if not errorlevel 1 ( ping -n 2 127.0.0.1 >nul & goto wait )");
        // /E copies subfolders, including empty ones, /Y overwrites without asking and /I treats
        // the target as a folder. If the copy fails, the script exits with 1 and skips the
        // restart.
        sb.AppendLine("xcopy \"" + extractDir.TrimEnd('\\') + "\\*\" \"" + installDir.TrimEnd('\\') + "\\\" /E /Y /I /Q >nul");
        sb.AppendLine("if errorlevel 1 exit /b 1");
        if (restart) sb.AppendLine("start \"\" \"" + Path.Combine(installDir, exeName) + "\"");
        // The script goes in the temp root, the parent of the extract folder, so it is not among
        // the copied files.
        var script = Path.Combine(Path.GetDirectoryName(extractDir.TrimEnd('\\'))!,
                                  "apply-update-" + Guid.NewGuid().ToString("N") + ".cmd");
        // Written without a BOM, because bytes before @echo off would break the first command.
        File.WriteAllText(script, sb.ToString(), new UTF8Encoding(false));
        return script;
    }

    /// <summary>
    /// Starts the script hidden and returns at once; nothing waits for it.
    /// </summary>
    internal static Process? StartScript(string script) =>
        Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + script + "\"")
        { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });

    /// <summary>
    /// Tests by writing and deleting a uniquely named file, so any failure, including a missing
    /// folder, returns false.
    /// </summary>
    internal static bool IsWritable(string directory)
    {
        try
        {
            var probe = Path.Combine(directory, ".yazma-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(probe, "x");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Property names match the JSON keys. Keys that are missing stay null and then fail IsValid.
    /// </summary>
    internal sealed class Manifest
    {
        public string? Version { get; set; }
        public string? DownloadUrl { get; set; }
        public string? Sha256 { get; set; }
    }
}
