/*
 * The business API settings: address, key and the local folders. They live in api-settings.dat in
 * the data folder as JSON encrypted with DPAPI for the current Windows user, so the same file
 * copied from the Corel add-in's folder loads for that user.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Corel2BrisaRa.Addin;

internal sealed class BrisaRaApiSettings
{
    internal const string FileName = "api-settings.dat";
    private static readonly string Documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

    public string BaseUrl { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string LocalDesignRoot { get; set; } = Path.Combine(Documents, "BrisaRa Tasarımlar");
    public string DownloadRoot { get; set; } = Path.Combine(Documents, "BrisaRa İndirilenler");
    public string FontLibraryRoot { get; set; } = "";

    /// <summary>
    /// Never fails and writes nothing: a missing, foreign-user or damaged file gives the defaults,
    /// and blank design or download folders get theirs back.
    /// </summary>
    public static BrisaRaApiSettings Load(string dir)
    {
        var defaults = new BrisaRaApiSettings();
        try
        {
            var file = Path.Combine(dir, FileName);
            if (!File.Exists(file)) return defaults;
            var json = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser));
            var s = new JavaScriptSerializer().Deserialize<BrisaRaApiSettings>(json) ?? defaults;
            if (string.IsNullOrWhiteSpace(s.LocalDesignRoot)) s.LocalDesignRoot = defaults.LocalDesignRoot;
            if (string.IsNullOrWhiteSpace(s.DownloadRoot)) s.DownloadRoot = defaults.DownloadRoot;
            return s;
        }
        catch { return defaults; }
    }

    public void Save(string dir)
    {
        Directory.CreateDirectory(dir);
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(this)), null, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(dir, FileName), data);
    }
}
