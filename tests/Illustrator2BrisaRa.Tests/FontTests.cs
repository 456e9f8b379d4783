/*
 * The font step of opening a design: the families the design uses, the font library index and lookup, and the Google Fonts
 * download served by a loopback HTTP server. The fonts are minimal sfnt files holding only a name
 * table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Corel2BrisaRa.Addin;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    /// <summary>
    /// Font builds name-only sfnt bytes and NewDir gives a fresh temporary folder; one test reads
    /// families from a design file and indexes a library folder, and the other downloads faces from
    /// a loopback HTTP server.
    /// </summary>
    public class FontTests
    {
        /// <summary>An sfnt with one 'name' table: Windows US English names, id → text.</summary>
        internal static byte[] Font(params (int id, string text)[] names)
        {
            var table = new List<byte>();
            void U16(List<byte> to, int v) { to.Add((byte)(v >> 8)); to.Add((byte)v); }
            var strings = new List<byte>();
            // The name table header holds format 0, the record count, and the offset of the string
            // storage: 6 header bytes plus 12 bytes for each record.
            U16(table, 0); U16(table, names.Length); U16(table, 6 + 12 * names.Length);
            foreach (var (id, text) in names)
            {
                // Windows-platform names are UTF-16 big-endian.
                byte[] s = Encoding.BigEndianUnicode.GetBytes(text);
                // Each record holds platform 3, encoding 1, language 0x409, the name id, the byte
                // length and the offset into the string storage.
                foreach (int v in new[] { 3, 1, 0x409, id, s.Length, strings.Count }) U16(table, v);
                strings.AddRange(s);
            }
            table.AddRange(strings);
            // 0x00010000 is the TrueType sfnt version.
            var file = new List<byte> { 0, 1, 0, 0 };
            // One table; searchRange 16, entrySelector 0 and rangeShift 0 are the values for a
            // single table.
            foreach (int v in new[] { 1, 16, 0, 0 }) U16(file, v);
            file.AddRange(Encoding.ASCII.GetBytes("name"));
            // Table record: checksum 0, offset 28 (a 12-byte header plus one 16-byte record), then
            // the length.
            foreach (int v in new[] { 0, 0, 0, 28, 0, table.Count }) U16(file, v);
            file.AddRange(table);
            return file.ToArray();
        }

        private static string NewDir()
        {
            // A unique name per call, so tests never share a folder; the folder is not removed
            // afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "i2m-fonttest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void FamiliesADesignUsesAreFoundInTheLibrary()
        {
            string root = NewDir(), design = Path.Combine(NewDir(), "tasarim.ai");
            // The XMP bag lists Arial and "Deneme Sans" twice with different case, and one family
            // stands outside the bag.
            File.WriteAllText(design, "%PDF-1.6 ... <xmpTPg:Fonts><rdf:Bag><rdf:li rdf:parseType=\"Resource\"><stFnt:fontName>ArialMT</stFnt:fontName>"
                + "<stFnt:fontFamily>Arial</stFnt:fontFamily></rdf:li><rdf:li><stFnt:fontFamily>Deneme Sans</stFnt:fontFamily></rdf:li>"
                + "<rdf:li><stFnt:fontFamily>deneme sans</stFnt:fontFamily></rdf:li></rdf:Bag></xmpTPg:Fonts> <stFnt:fontFamily>Dışarıda</stFnt:fontFamily>");
            var missing = AiFontReader.UsedFamilies(design).Where(f => !FontLibraryService.IsInstalled(f, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Arial" })).ToList();
            // The case-duplicate is merged, Arial counts as installed, and the family outside the
            // bag is not read at all.
            Assert.Equal(new[] { "Deneme Sans" }, missing);
            Directory.CreateDirectory(Path.Combine(root, "alt"));
            // Name id 1 holds the Light family and id 16 the plain family; the file sits in a
            // subfolder.
            File.WriteAllBytes(Path.Combine(root, "alt", "x1.ttf"), Font((1, "Deneme Sans Light"), (16, "Deneme Sans")));
            File.WriteAllBytes(Path.Combine(root, "x2.otf"), Font((1, "Deneme Sans")));
            File.WriteAllBytes(Path.Combine(root, "bozuk.ttf"), new byte[] { 1, 2, 3 });
            File.WriteAllText(Path.Combine(root, "not.txt"), "Deneme Sans");

            var index = FontLibraryService.IndexLibrary(root);
            // "deneme-sans" matches regardless of case and of hyphen versus space, finding x1
            // through its id 16 name and x2 through id 1.
            Assert.Equal(2, FontLibraryService.FindInLibrary("deneme-sans", index).Count);
            Assert.Single(FontLibraryService.FindInLibrary("Deneme Sans Light", index));
            // The three-byte file has no readable names, yet it is still found by its file name.
            Assert.Single(FontLibraryService.FindInLibrary("bozuk", index));
            Assert.Empty(FontLibraryService.FindInLibrary("Arial", index));
        }

        [Fact]
        public void GoogleDownloadSavesEachFaceIntoTheLibrary()
        {
            int port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            // Binding to port 0 and stopping again yields a free port for HttpListener.
            probe.Start(); port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            string host = "http://127.0.0.1:" + port + "/";
            var listener = new HttpListener();
            listener.Prefixes.Add(host);
            listener.Start();
            var queries = new List<string>();
            // The server loop runs until Stop makes GetContext throw.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch { return; }
                    string path = c.Request.Url.AbsolutePath;
                    // The list is shared with the test thread, so it is locked.
                    lock (queries) queries.Add(c.Request.Url.Query);
                    // The CSS lists two faces, 400 normal and 700 italic, linking to /f/ paths
                    // that serve a font; any other request gets 404.
                    byte[] body = path == "/css" && c.Request.QueryString["family"].StartsWith("Deneme Sans:")
                        ? Encoding.UTF8.GetBytes("@font-face {\n  font-family: 'Deneme Sans';\n  font-style: normal;\n  font-weight: 400;\n  src: url(" + host + "f/a.ttf) format('truetype');\n}\n"
                            + "@font-face {\n  font-family: 'Deneme Sans';\n  font-style: italic;\n  font-weight: 700;\n  src: url(" + host + "f/b.ttf) format('truetype');\n}\n")
                        : path.StartsWith("/f/") ? Font((1, "Deneme Sans")) : null;
                    c.Response.StatusCode = body == null ? 404 : 200;
                    if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
            // GoogleFontsUrl is static state, so it is put back in finally.
            string saved = FontLibraryService.GoogleFontsUrl;
            try
            {
                FontLibraryService.GoogleFontsUrl = host + "css";
                string root = NewDir();
                var log = new List<string>();
                var files = FontLibraryService.DownloadFromGoogle("Deneme Sans", root, log.Add);
                // File names come from the family and the weight, with "i" added for italic.
                Assert.Equal(new[] { "Deneme Sans-400.ttf", "Deneme Sans-700i.ttf" }, files.Select(Path.GetFileName));
                Assert.All(files, f => Assert.StartsWith(Path.Combine(root, "Google", "Deneme Sans"), f));
                Assert.Equal(2, FontLibraryService.FindInLibrary("Deneme Sans", FontLibraryService.IndexLibrary(root)).Count);
                // The request asks for 400 and 700 in both plain and italic, with the space
                // encoded as +.
                Assert.Contains("?family=Deneme+Sans:400,400italic,700,700italic", queries);

                // The server answers 404, so nothing is saved and a log line is written.
                Assert.Empty(FontLibraryService.DownloadFromGoogle("Olmayan Aile", root, log.Add));
                Assert.Contains(log, m => m.StartsWith("Olmayan Aile: Google Fonts'tan indirilemedi"));
            }
            finally { FontLibraryService.GoogleFontsUrl = saved; listener.Stop(); }
        }
    }
}
