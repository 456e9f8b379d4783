/*
 * Runs an end-to-end self-test against a live drawing editor and records each result as a pass or
 * fail line. Run finds every static method whose name starts with "Test_" and takes one parameter,
 * keeps those matching an optional name filter, and invokes them in ordinal name order, closing
 * all documents after each. Tests build throwaway documents by sending ExtendScript text through
 * Js and NewDoc, which define an MM points-per-millimetre constant, and they call named bridge
 * functions through ai.Call. Check and Log share the static counters and the log path that Run
 * sets before the first test. Several tests instead exercise in-process parts such as the
 * calculator keypad, path naming, request builders, the installer, the hotkey service and the
 * updater.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    /// <summary>
    /// Illustrator'da gerçek belgeler açıp çalıştırılan uçtan uca denetim:
    /// illustrator2brisara.exe --self-test
    /// İlk argüman test adı süzgeci olarak kullanılır (örn. "Dtf").
    /// Her test kendi belgesinde çalışır; geçici belgeler denetimden sonra kapatılır.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Count of failed checks across the whole run, shared by every test through Check. An
        /// exception escaping a test also adds one here through the catch in Run, and any non-zero
        /// value at the end becomes exit code 1.
        /// </summary>
        private static int _failed;
        /// <summary>
        /// Count of passed checks; it only feeds the summary line and never affects the exit code.
        /// </summary>
        private static int _passed;
        /// <summary>
        /// Path of the log file, assigned and emptied by StartLog (Run calls it before the first
        /// test, ApiTest.Run before its first call). Until then File.AppendAllText receives a null
        /// path, its exception is swallowed, and lines reach only the console.
        /// </summary>
        private static string _log;

        /// <summary>Points Log at a file of that name in the temp folder, emptied first.</summary>
        internal static void StartLog(string fileName)
        {
            _log = Path.Combine(Path.GetTempPath(), fileName);
            // Truncating here means the log holds only this run. The UTF-8 encoder created with
            // false writes no byte-order mark, so the file begins with the first log line.
            File.WriteAllText(_log, "", new UTF8Encoding(false));
        }

        /// <summary>
        /// Each output has its own try, so a missing or redirected console cannot stop file logging
        /// and a locked log file cannot stop console output. The file is opened, appended and
        /// closed for every line without a byte-order mark, so everything logged before a crash is
        /// already on disk.
        /// </summary>
        internal static void Log(string line)
        {
            try { Console.WriteLine(line); } catch { }
            try { File.AppendAllText(_log, line + Environment.NewLine, new UTF8Encoding(false)); } catch { }
        }

        /// <summary>
        /// Logs one line with a pass or fail tag and appends the detail after a dash for either
        /// outcome, then increments the matching counter. It never throws, so a failing check lets
        /// the test go on to its later checks; only an exception stops a test early.
        /// </summary>
        internal static void Check(string name, bool ok, string detail = null)
        {
            Log((ok ? "[GEÇTİ] " : "[KALDI] ") + name + (detail == null ? "" : "  — " + detail));
            if (ok) _passed++; else _failed++;
        }

        /// <summary>
        /// Uses an inclusive absolute tolerance: Near(170.4m, 170.2m, 0.3m) is true because 0.2 ≤
        /// 0.3, and a value exactly at the edge also passes. The decimal overload serves calculator
        /// metrics, which come back as decimal.
        /// </summary>
        internal static bool Near(decimal actual, decimal expected, decimal tolerance)
        {
            return Math.Abs(actual - expected) <= tolerance;
        }

        /// <summary>
        /// Same rule for geometry read back from scripts as double. For example, a width of 51.53
        /// against 51.5 with tolerance 0.05 passes, and 51.56 fails.
        /// </summary>
        internal static bool Near(double actual, double expected, double tolerance)
        {
            return Math.Abs(actual - expected) <= tolerance;
        }

        /// <summary>Verilen mm ölçüsünde CMYK belge açar.</summary>
        internal static void NewDoc(IllustratorBridge ai, double widthMm, double heightMm)
        {
            // MM is points per millimetre (72 / 25.4 ≈ 2.8346), so sizes are given in mm and
            // multiplied into points inside the script. The trailing 'ok' makes the script's last
            // expression, and so its result, a fixed string instead of the new document object.
            // The new document becomes the active one that later snippets reach through
            // app.activeDocument.
            ai.RunScript("var MM = 72 / 25.4; app.documents.add(DocumentColorSpace.CMYK, " +
                Ui.Inv(widthMm) + " * MM, " + Ui.Inv(heightMm) + " * MM); 'ok'");
        }

        /// <summary>Tüm belgeleri kaydetmeden kapatır.</summary>
        internal static void CloseAll(IllustratorBridge ai)
        {
            // Always closes index 0 until none remain, because closing shifts the collection and a
            // forward index loop would skip documents. Changes are discarded, which is why Run
            // refuses to start while the user has documents open.
            ai.RunScript("while (app.documents.length > 0) app.documents[0].close(SaveOptions.DONOTSAVECHANGES); 'ok'");
        }

        internal static string Js(IllustratorBridge ai, string code)
        {
            // Prepends the MM constant so every snippet can write sizes like 50 * MM. The return
            // value is the string RunScript gives for the script's last expression. Callers append
            // + '' to turn booleans and numbers into text they can compare exactly.
            return ai.RunScript("var MM = 72 / 25.4;\n" + code);
        }

        // Seri numaralama şablonu: çerçeve, '@' yer tutuculu metin, '$' içeren QR alanı ve '{2}/{1}' sütun metni seçili kurulur.
        private const string SerialTemplateSetup = @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 120 * MM);
var frame = doc.pathItems.rectangle(110 * MM, 10 * MM, 50 * MM, 30 * MM); frame.name = 'cerceve';
var t1 = doc.textFrames.add(); t1.contents = 'ID: @'; t1.position = [12 * MM, 105 * MM];
var area = doc.pathItems.rectangle(100 * MM, 12 * MM, 15 * MM, 15 * MM);
var t2 = doc.textFrames.areaText(area); t2.contents = '$';
var t3 = doc.textFrames.add(); t3.contents = '{2}/{1}'; t3.position = [32 * MM, 105 * MM];
doc.selection = null; frame.selected = true; t1.selected = true; t2.selected = true; t3.selected = true; 'ok'";

        /// <summary>
        /// Used only by the shortcut test to inject key presses into the system input queue, so a
        /// registered global hotkey fires the same way a physical key press would.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

        /// <summary>
        /// Per-user uninstall entry that the setup test expects the installer to create. If it
        /// already exists, the test treats that as a real installation; the test's cleanup deletes
        /// the whole subtree.
        /// </summary>
        private const string UninstallKeyPath =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Illustrator2BrisaRa";

        /// <summary>
        /// Runs these steps in order: make dialogs non-blocking, open a fresh log, probe for a
        /// running editor, refuse to continue if it already holds documents, connect, then run the
        /// selected tests one by one with a full document cleanup after each.
        /// </summary>
        internal static int Run(string[] args)
        {
            // Testlerde uyarı pencereleri akışı durdurmaz.
            Modal.NonBlocking = true;
            // Setting the console encoding throws when the process has no console. The log file is
            // written as UTF-8 regardless, so the failure is ignored.
            try { Console.OutputEncoding = new UTF8Encoding(false); } catch { }
            StartLog("illustrator2brisara-selftest.txt");
            // The filter is matched case-insensitively anywhere in the method name. For example,
            // "Dtf" selects both Test_H_Dtf and Test_H_DtfCorel, and "W_" selects all four Test_W_
            // methods.
            string filter = args.Length > 0 ? args[0] : null;
            var ai = new IllustratorBridge();
            bool attached = false;
            try
            {
                // The first connection, with false, acts as a probe. An InvalidOperationException
                // is taken to mean the editor is not running, so there are no user documents to
                // protect and the open-document guard below is skipped.
                ai.Connect(false);
                attached = true;
            }
            catch (InvalidOperationException)
            {
                // Illustrator açık değil.
            }
            // Testler belgeleri kaydetmeden kapatır; açık belge varsa durulur.
            // I2M_SELFTEST_FORCE=1 ile bu denetim atlanır.
            if (attached && Environment.GetEnvironmentVariable("I2M_SELFTEST_FORCE") != "1"
                && Convert.ToInt32(ai.RunScript("app.documents.length")) > 0)
            {
                // Reached only when the probe attached, the variable is not exactly "1", and the
                // editor reports at least one document. Every test ends with CloseAll, which would
                // discard that work. Exit code 2 keeps this refusal distinct from failed checks,
                // which return 1.
                Log("DURDURULDU: Illustrator'da açık belge var; testler belgeleri kaydetmeden kapatır. " +
                    "Belgeleri kaydedip kapatın ya da I2M_SELFTEST_FORCE=1 verin.");
                return 2;
            }
            // The working connection is made with true regardless of the probe's outcome. If it
            // throws, the exception leaves Run, since this call is outside any catch.
            ai.Connect(true);
            // Writes the editor version into the log header so results can be matched to the
            // editor they ran against.
            Log("Illustrator " + ai.Version);
            // Tests are discovered by reflection: any static method, public or not, whose name
            // starts with "Test_" and which takes exactly one parameter. Ordinal name order fixes
            // the run order, so Test_A_Core runs first and Test_C_Files runs before
            // Test_C_PdfPages because 'F' sorts before 'P'. Helpers such as TagTwoDesigns lack the
            // prefix and are never run directly.
            foreach (var method in typeof(SelfTest).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Where(m => m.Name.StartsWith("Test_", StringComparison.Ordinal) && m.GetParameters().Length == 1)
                .Where(m => filter == null || m.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(m => m.Name, StringComparer.Ordinal))
            {
                // A blank line and a header line make each test's checks readable as one block in
                // the log.
                Log("");
                Log("== " + method.Name);
                // Invoke wraps a test's exception in a TargetInvocationException, so the inner
                // exception's message is what gets logged. That exception counts as one failed
                // check and skips the test's remaining checks, but the loop continues with the
                // next test.
                try { method.Invoke(null, new object[] { ai }); }
                catch (Exception ex) { Check(method.Name + " istisnasız tamamlandı", false, (ex.InnerException ?? ex).Message); }
                // Runs after every test, passing or not, so each test starts with no open
                // documents. A failure here is ignored so one broken editor state cannot abort the
                // whole run.
                try { CloseAll(ai); } catch { }
            }
            Log("");
            // With no failures the line shows only the pass count; otherwise it shows the failed
            // count first, then the passes.
            Log(_failed == 0 ? "TÜM KONTROLLER GEÇTİ (" + _passed + ")" : _failed + " KONTROL KALDI, " + _passed + " geçti");
            // Returns 0 when every check passed, and 1 when any check failed or any test threw.
            return _failed == 0 ? 0 : 1;
        }

        #region Çekirdek: seçim metrikleri, formül, XMP bağlantı gidiş-dönüşü

        /// <summary>
        /// Builds one selection of three objects with different roles: a filled rectangle, a
        /// compound path with a hole, and an unfilled rectangle stroked in a CutContour spot
        /// colour. It checks what the metrics call reports, feeds those metrics into the formula
        /// engine, and round-trips the document link through XMP.
        /// </summary>
        internal static void Test_A_Core(IllustratorBridge ai)
        {
            // The hole is moved into the compound path and given negative polarity, so the metrics
            // must subtract it. The CutContour swatch is created as a spot colour so the cut path
            // can be recognised by its spot name.
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var r = doc.pathItems.rectangle(90 * MM, 10 * MM, 50 * MM, 20 * MM); r.name = 'T-rect';
var big = doc.pathItems.rectangle(60 * MM, 100 * MM, 40 * MM, 40 * MM); big.name = 'T-big';
var hole = doc.pathItems.rectangle(50 * MM, 110 * MM, 20 * MM, 20 * MM); hole.name = 'T-hole';
var comp = doc.compoundPathItems.add();
big.move(comp, ElementPlacement.PLACEATEND); hole.move(comp, ElementPlacement.PLACEATEND);
hole.polarity = PolarityValues.NEGATIVE; comp.name = 'T-comp';
var cmyk = new CMYKColor(); cmyk.magenta = 100;
var sp = doc.spots.add(); sp.name = 'CutContour'; sp.colorType = ColorModel.SPOT; sp.color = cmyk;
var sc = new SpotColor(); sc.spot = sp; sc.tint = 100;
var cutP = doc.pathItems.rectangle(95 * MM, 150 * MM, 30 * MM, 10 * MM); cutP.filled = false; cutP.stroked = true; cutP.strokeColor = sc; cutP.strokeWidth = 0.25; cutP.name = 'T-cut';
doc.selection = null;
r.selected = true; comp.selected = true; cutP.selected = true;
'ok';");
            // metrics(true,true) returns a dictionary read through CalculatorKeys.Number, which
            // yields decimals. The logged description keeps the full set of values for diagnosis.
            var m = ai.Call("metrics(true,true)");
            Log(CalcTab.DescribeMetrics(m));
            Check("belge var", (bool)m["hasDocument"]);
            // Three is expected even though the compound path holds two sub-paths, so the compound
            // path must count as a single selected object.
            Check("seçili nesne = 3", CalculatorKeys.Number(m, "count") == 3m, Convert.ToString(m["count"]));
            Check("artboard 200×100 mm",
                Near(CalculatorKeys.Number(m, "artboardWidthMm"), 200m, 0.01m) &&
                Near(CalculatorKeys.Number(m, "artboardHeightMm"), 100m, 0.01m), null);
            // The expected total includes the unfilled 30×10 cut rectangle, so true area is
            // measured from geometry, not from which objects are painted. The 2 mm² tolerance
            // absorbs rounding.
            decimal area = CalculatorKeys.Number(m, "trueAreaMm2");
            // 50×20 + (40×40 − 20×20 delik) + 30×10 = 2500
            Check("gerçek alan ≈ 2500 mm² (delik düşülmüş)", Near(area, 2500m, 2m), area.ToString("0.##", CultureInfo.InvariantCulture));
            // 80 mm is the perimeter of the 30×10 cut rectangle, 2 × (30 + 10). The other two
            // objects carry no CutContour stroke and must add nothing.
            decimal kesim = CalculatorKeys.Number(m, "cutLengthMm");
            Check("toplam kesim = 80 mm", Near(kesim, 80m, 0.05m), kesim.ToString("0.###", CultureInfo.InvariantCulture));
            // Geometrically the selection spans x = 10 (rectangle left edge) to 150 + 30 = 180
            // (cut path right edge), which is 170 mm. The expected 170.2 includes stroke width at
            // the outer edges, and the 0.3 tolerance accepts 169.9 to 170.5.
            decimal width = CalculatorKeys.Number(m, "widthMm");
            Check("seçim genişliği ≈ 170,2 mm (10→180 + çizgi kalınlığı)", Near(width, 170.2m, 0.3m), width.ToString("0.###", CultureInfo.InvariantCulture));

            // The check assumes the second argument ends up in {giris}: 3 × 2500 / 100 + 80 = 75 +
            // 80 = 155. The other arguments play no part in this formula.
            var vars = CalculatorKeys.Build(m, 3m, 1m, 20m);
            decimal result = CalculatorFunctionEngine.Execute(
                "{sonuc} = {giris} * {seciliObjeGercekAlan} / 100 + {seciliObjeToplamKesim}", vars, null, false);
            Check("formül: 3 × 2500 / 100 + 80 = 155", Near(result, 155m, 0.1m), result.ToString("0.##", CultureInfo.InvariantCulture));
            // Analyze returns null when it finds no problem, so a null result means the engine
            // knows both the selection key and the page key.
            Check("Corel Analyze() aynı anahtarları tanıyor",
                CalculatorFunctionEngine.Analyze("{sonuc} = {seciliObjeEn_mm} + {sayfaEn_mm}", null) == null);

            // XMP bağlantı gidiş-dönüşü
            string json = CalcTab.SampleLinkJson();
            // JsString quotes the JSON so it survives as a script string literal. The round trip
            // compares the exact text, so losing any character in encoding, including non-ASCII
            // ones, fails the check.
            ai.Call("setLink(" + IllustratorBridge.JsString(json) + ")");
            var back = ai.Call("getLink()");
            Check("XMP bağlantısı gidiş-dönüş (Unicode dahil)", Convert.ToString(back["link"]) == json);
            // Writing an empty link is expected to remove it, after which getLink reports null
            // rather than an empty string.
            ai.Call("setLink(\"\")");
            Check("XMP bağlantısı silindi", ai.Call("getLink()")["link"] == null);
        }

        /// <summary>İfadenin [sol, alt, sağ, üst] değerini milimetreye çevirir (Y yukarı pozitiftir).</summary>
        private static double[] BoundsMm(IllustratorBridge ai, string expr, bool visible)
        {
            // The editor gives bounds as [left, top, right, bottom] in points with Y growing
            // upward. The script reorders them to [left, bottom, right, top] and divides by MM, so
            // callers compute width as [2] − [0] and height as [3] − [1]. Visible bounds include
            // stroke width; geometric bounds do not.
            return Array.ConvertAll(
                Js(ai, "var it = " + expr + "; var b = it." + (visible ? "visibleBounds" : "geometricBounds") +
                     "; [b[0]/MM, b[3]/MM, b[2]/MM, b[1]/MM].join(',')").Split(','),
                v => double.Parse(v, CultureInfo.InvariantCulture));
        }

        #endregion

        #region Taşma

        /// <summary>
        /// Covers four scenarios, each in its own document: a flat-colour rectangle, a gradient
        /// rectangle, a clipping group, and objects that must be skipped. Each one checks the grown
        /// outline, the CutContour path named 'Kesim', and what became of the original.
        /// </summary>
        internal static void Test_R_Bleed(IllustratorBridge ai)
        {
            // 50x20 mm dolgulu dikdörtgen → 51.5x21.5, dış hat dolgu rengiyle boyanır, CutContour kesim çizgisi eklenir
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var r = doc.pathItems.rectangle(80 * MM, 20 * MM, 50 * MM, 20 * MM); var c = new CMYKColor(); c.cyan = 80; c.magenta = 20; r.fillColor = c; r.stroked = false; r.name = 'DUZ';
doc.selection = null; r.selected = true; 'ok'");
            // 0.75 is the growth per side. The returned counts say how many objects were grown and
            // how many were passed over.
            BleedResult br = BleedTool.Run(ai, 0.75, 8);
            Check("düz renk: 1 şişirme", br.Bleeds == 1 && br.Skipped == 0, br.Bleeds + "/" + br.Skipped);
            // Visible bounds are used because the growth is expected to show up including the
            // stroke: 50 + 2 × 0.75 = 51.5 and 20 + 2 × 0.75 = 21.5, within 0.05 mm.
            double[] b = BoundsMm(ai, "app.activeDocument.pathItems.getByName('DUZ')", true);
            Check("şişirilmiş nesne 51,5×21,5 mm (her yana +0,75)",
                Near(b[2] - b[0], 51.5, 0.05) && Near(b[3] - b[1], 21.5, 0.05), (b[2] - b[0]).ToString("0.###", CultureInfo.InvariantCulture));
            // Rounding absorbs colour values that come back as non-integers. The stroke must carry
            // the same cyan as the fill, so the grown band prints in the fill colour.
            Check("dış hat rengi dolguyla aynı (cyan 80)", Js(ai, "Math.round(app.activeDocument.pathItems.getByName('DUZ').strokeColor.cyan) + ''") == "80");
            // The cut path must keep the original 50 mm width, measured on geometric bounds so its
            // own stroke is excluded. The bounds are read twice, which costs two script round
            // trips.
            Check("kesim çizgisi: CutContour, dolgusuz, 50×20 mm",
                Js(ai, "var k = app.activeDocument.pathItems.getByName('Kesim'); (k.stroked && !k.filled && k.strokeColor.spot.name === 'CutContour') + ''") == "true" &&
                Near(BoundsMm(ai, "app.activeDocument.pathItems.getByName('Kesim')", false)[2] - BoundsMm(ai, "app.activeDocument.pathItems.getByName('Kesim')", false)[0], 50, 0.05));
            // Collections list items front to back, with index 0 frontmost, so iK < iD means the
            // cut path lies above the grown object in stacking order.
            Check("kesim çizgisi şişirme nesnesinin ÜSTÜNDE", Js(ai, @"
var a = app.activeDocument.pathItems; var iK = -1, iD = -1;
for (var i = 0; i < a.length; i++) { if (a[i].name === 'Kesim') iK = i; if (a[i].name === 'DUZ') iD = i; }
(iK < iD) + ''") == "true");

            // degrade: dolguyu taşıyan yeni yol oluşur, orijinal silinir
            CloseAll(ai);
            // Uses a two-stop linear gradient fill. In the gradient case the tool is expected to
            // create a separate path named 'Baski' that carries the fill, instead of changing the
            // original.
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
function cm(c,m,y,k){ var x = new CMYKColor(); x.cyan=c; x.magenta=m; x.yellow=y; x.black=k; return x; }
var g = doc.gradients.add(); g.type = GradientType.LINEAR; g.gradientStops[0].color = cm(100,0,0,0); g.gradientStops[1].color = cm(0,0,100,0);
var gc = new GradientColor(); gc.gradient = g;
var r = doc.pathItems.rectangle(80 * MM, 20 * MM, 50 * MM, 20 * MM); r.fillColor = gc; r.stroked = false; r.name = 'DEG';
doc.selection = null; r.selected = true; 'ok'");
            // Uses the same growth of 0.75 mm per side as the flat case. Only the grown count is
            // checked here; the skipped count appears in the detail.
            br = BleedTool.Run(ai, 0.75, 8);
            Check("degrade: 1 şişirme", br.Bleeds == 1, br.Bleeds + "/" + br.Skipped);
            // Reads the geometric bounds of the new path, expecting 51.5 × 21.5 again but with a
            // 0.4 mm tolerance instead of 0.05.
            double[] cb = BoundsMm(ai, "app.activeDocument.pathItems.getByName('Baski')", false);
            Check("degrade: yeni yol ≈ 51,5×21,5 mm", Near(cb[2] - cb[0], 51.5, 0.4) && Near(cb[3] - cb[1], 21.5, 0.4),
                (cb[2] - cb[0]).ToString("0.##", CultureInfo.InvariantCulture) + "×" + (cb[3] - cb[1]).ToString("0.##", CultureInfo.InvariantCulture));
            // typename must be GradientColor, showing the fill was carried over as a gradient
            // rather than replaced by one colour.
            Check("degrade: dolgu kopyalandı", Js(ai, "app.activeDocument.pathItems.getByName('Baski').fillColor.typename") == "GradientColor");
            // Uses a counting loop instead of getByName, so a missing 'DEG' yields "0" rather than
            // a script error. The cut path must still exist with the CutContour spot.
            Check("degrade: orijinal silindi, kesim çizgisi var",
                Js(ai, "var n = 0; for (var i = 0; i < app.activeDocument.pathItems.length; i++) if (app.activeDocument.pathItems[i].name === 'DEG') n++; n + ''") == "0" &&
                Js(ai, "app.activeDocument.pathItems.getByName('Kesim').strokeColor.spot.name") == "CutContour");

            // kırpma grubu: kırpma yolu şişirilir, kesim çizgisi daire olur
            CloseAll(ai);
            // The ellipse is moved to the start of the group before clipped is set, because the
            // group's first item becomes the clipping path. The yellow rectangle is larger than
            // the circle, so only the mask defines the visible shape.
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var g = doc.groupItems.add(); g.name = 'KIRPMA';
var mask = g.pathItems.ellipse(80 * MM, 20 * MM, 40 * MM, 40 * MM);
var inner = g.pathItems.rectangle(85 * MM, 10 * MM, 70 * MM, 50 * MM); var c = new CMYKColor(); c.yellow = 100; inner.fillColor = c; inner.stroked = false;
mask.moveToBeginning(g); g.clipped = true; doc.selection = null; g.selected = true; 'ok'");
            // Growth is 1.0 mm per side here, so the 40 mm mask should become 40 + 2 × 1.0 = 42
            // mm.
            br = BleedTool.Run(ai, 1.0, 8);
            Check("kırpma grubu: 1 şişirme", br.Bleeds == 1 && br.Skipped == 0, br.Bleeds + "/" + br.Skipped);
            // An immediately invoked function finds the path flagged as clipping inside the group,
            // so the check measures the mask itself rather than the group's bounds.
            double[] mb = BoundsMm(ai, @"(function () { var g = app.activeDocument.groupItems.getByName('KIRPMA'); for (var i = 0; i < g.pathItems.length; i++) if (g.pathItems[i].clipping) return g.pathItems[i]; })()", false);
            // The group must still be clipped after the mask has grown, and the mask width must be
            // within 0.6 mm of 42.
            Check("kırpma yolu 42 mm çapa büyüdü ve grup hâlâ kırpmalı",
                Js(ai, "app.activeDocument.groupItems.getByName('KIRPMA').clipped + ''") == "true" && Near(mb[2] - mb[0], 42, 0.6), (mb[2] - mb[0]).ToString("0.##", CultureInfo.InvariantCulture));
            // The cut path follows the original 40 mm circle, not the grown 42 mm mask.
            Check("kesim çizgisi 40 mm daire (CutContour)",
                Near(BoundsMm(ai, "app.activeDocument.pathItems.getByName('Kesim')", false)[2] - BoundsMm(ai, "app.activeDocument.pathItems.getByName('Kesim')", false)[0], 40, 0.1));

            // dolgusuz nesne ve kırpmasız grup atlanır ve rapora girer
            CloseAll(ai);
            // Creates an unfilled stroked rectangle and a plain group without clipping; neither
            // can be grown.
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 100 * MM, 100 * MM);
var a = doc.pathItems.rectangle(50 * MM, 10 * MM, 10 * MM, 10 * MM); a.filled = false; a.stroked = true;
var grp = doc.groupItems.add(); grp.pathItems.rectangle(80 * MM, 30 * MM, 10 * MM, 10 * MM);
doc.selection = null; a.selected = true; grp.selected = true; 'ok'");
            // NoFill counts the unfilled path and Skipped counts the unclipped group, so both
            // cases are reported separately rather than silently dropped. Bleeds must stay 0.
            br = BleedTool.Run(ai, 0.75, 8);
            Check("dolgusuz atlanır, kırpmasız grup atlanır (rapor)", br.Bleeds == 0 && br.NoFill == 1 && br.Skipped == 1, br.NoFill + "/" + br.Skipped);
            // Scans every page item and every tag for items tagged 'MuhaNest', which the tool uses
            // while it works, and expects none to remain after the run.
            Check("etiketler temizlendi", Js(ai, @"
var n = 0; for (var i = 0; i < app.activeDocument.pageItems.length; i++) { var it = app.activeDocument.pageItems[i]; for (var k = 0; k < it.tags.length; k++) if (it.tags[k].name === 'MuhaNest') n++; } n + ''") == "0");
        }

        #endregion

        #region Hesap sekmesi

        /// <summary>
        /// Presses each key name in order, so a test reads like the sequence typed on the keypad.
        /// </summary>
        private static void Keys(CalcKeypad k, params string[] keys)
        {
            foreach (string key in keys) k.Press(key);
        }

        /// <summary>
        /// Runs under tr-TR, where comma is the decimal separator and dot groups digits, to show
        /// that parsing does not follow the thread culture. The finally block restores the previous
        /// culture so later tests format numbers as before.
        /// </summary>
        internal static void Test_O_ParseNumberTr(IllustratorBridge ai)
        {
            // Türkçe kültürde nokta da virgül de ondalık ayırıcı olarak okunur.
            var old = Thread.CurrentThread.CurrentCulture;
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("tr-TR");
                // Together these expectations require the last separator to act as the decimal
                // point: "1.234,5" and "1,234.5" both give 1234.5. A lone separator, dot or comma,
                // is always decimal.
                Check("sayı: 0.25 (nokta) = 0,25", Ui.ParseNumber("0.25") == 0.25m);
                Check("sayı: 0,25 (virgül) = 0,25", Ui.ParseNumber("0,25") == 0.25m);
                Check("sayı: 1.234,5 = 1234,5", Ui.ParseNumber("1.234,5") == 1234.5m);
                Check("sayı: 1,234.5 = 1234,5", Ui.ParseNumber("1,234.5") == 1234.5m);
                Check("sayı: 2 = 2", Ui.ParseNumber("2") == 2m);
            }
            finally { Thread.CurrentThread.CurrentCulture = old; }
        }

        /// <summary>
        /// Uses a unique folder under the temp path, named with a GUID in "N" format (32 hex
        /// digits), so the keypad's saved state never mixes with earlier runs. The finally block
        /// deletes it.
        /// </summary>
        internal static void Test_O_Keypad(IllustratorBridge ai)
        {
            string data = Path.Combine(Path.GetTempPath(), "i2m-keypad-" + Guid.NewGuid().ToString("N"));
            try
            {
                // The keypad reads its memory slots, VAT rates and history from this folder, and
                // later saves them there.
                var k = new CalcKeypad(data);
                Keys(k, "1", "2", "+", "3", "=");
                // Value is the numeric result and Engine.Display is the shown text, which goes
                // into the detail for diagnosis.
                Check("12 + 3 = 15", k.Value == 15m, k.Engine.Display);

                // yüzde: toplamada ikinci işlenen birincinin yüzdesi olarak yorumlanır
                Keys(k, "C", "2", "0", "0", "+", "%"); Keys(k, "1", "0", "%", "=");
                // The sequence C 2 0 0 + % 1 0 % = must give 200 + 10% of 200 = 220, so a
                // percentage in addition is taken of the first operand. C resets the previous
                // result first.
                Check("200 + %10 = 220 (yüzde işleneni kendisine göre)", k.Value == 220m, k.Engine.Display);

                // Division by zero must show the text "Hata" instead of throwing or showing
                // infinity.
                Keys(k, "C", "9", "/", "0", "="); Check("sıfıra bölme 'Hata'", k.Engine.Display == "Hata");

                // işaret değiştirme
                Keys(k, "C", "5", "Negate", "*", "4", "="); Check("−5 × 4 = −20", k.Value == -20m, k.Engine.Display);

                // ondalık giriş
                Keys(k, "C", "1", "Decimal", "5", "+", "2", "Decimal", "2", "5", "=");
                // Decimal keys build fractional operands: 1.5 + 2.25 = 3.75. The comparison is
                // exact because Value is decimal.
                Check("ondalık: 1,5 + 2,25 = 3,75", k.Value == 3.75m, k.Engine.Display);
                // Typing 99 then Backspace leaves 9, and = with no pending operation keeps it.
                Keys(k, "C", "9", "9", "Backspace", "=");
                Check("Backspace son rakamı siler", k.Engine.Display == "9", k.Engine.Display);

                // bellek: 50 → M+ → M+ = 100, MR, M−
                Keys(k, "C", "5", "0");
                // The slot is zeroed first so the arithmetic below does not depend on any stored
                // value: 0 + 50 + 50 = 100.
                k.MemorySlots["M1"] = 0m;
                // Memory and Vat are non-public, so they are reached by reflection. If either is
                // renamed, GetMethod returns null and Invoke throws, ending this test as one
                // failure.
                var memory = k.GetType().GetMethod("Memory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // Each M+ adds the displayed 50 to slot M1.
                memory.Invoke(k, new object[] { "M+" }); memory.Invoke(k, new object[] { "M+" });
                Check("M+ iki kez: bellek 100", k.MemorySlots["M1"] == 100m, k.MemorySlots["M1"].ToString());
                // C clears the display, then MR recalls 100 into it.
                Keys(k, "C"); memory.Invoke(k, new object[] { "MR" });
                Check("MR: ekranda 100", k.Value == 100m);
                // M− subtracts the displayed 100 from the slot, leaving 0.
                memory.Invoke(k, new object[] { "M-" });
                Check("M−: bellek 0", k.MemorySlots["M1"] == 0m);

                // KDV: 100 + %20 = 120, KDV'siz 120 → 100
                Keys(k, "C", "1", "0", "0");
                // A fresh data folder means the default rate applies, and the expectations imply
                // 20%. With true the rate is added, 100 × 1.2 = 120; with false it is removed, 120
                // / 1.2 = 100.
                var vat = k.GetType().GetMethod("Vat", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                vat.Invoke(k, new object[] { true }); Check("100 + KDV %20 = 120", k.Value == 120m, k.Engine.Display);
                vat.Invoke(k, new object[] { false }); Check("KDV'siz %20: 120 → 100", k.Value == 100m, k.Engine.Display);

                // SetResult: formül sonucu ekrana ve geçmişe yazılır
                k.SetResult(42.5m, "F1 = 42,5");
                // History[0] must be the newest entry, holding the label passed to SetResult.
                Check("SetResult: ekran 42,5, geçmişin ilk satırı F1", k.Value == 42.5m && k.History[0].Contains("F1 = 42,5"));

                // hepsi diske: memory-slots.txt / vat-rates.txt / calculator-history.txt
                k.SaveState();
                // SaveState writes three separate text files into the data folder, and each is
                // checked by name.
                Check("memory-slots.txt / vat-rates.txt / calculator-history.txt yazıldı",
                    File.Exists(Path.Combine(data, "memory-slots.txt")) && File.Exists(Path.Combine(data, "vat-rates.txt")) && File.Exists(Path.Combine(data, "calculator-history.txt")));
                // A second keypad over the same folder must load the same number of history lines
                // and an identical sequence of VAT rates.
                var reopened = new CalcKeypad(data);
                Check("yeniden açılışta geçmiş ve KDV oranları geri geldi",
                    reopened.History.Count == k.History.Count && reopened.VatRates.SequenceEqual(k.VatRates), reopened.History.Count + " / " + string.Join(",", reopened.VatRates));
                decimal sonuc;
                // The history line is parsed back to 42.5, so saved lines stay machine-readable.
                Check("geçmiş satırından sonuç okunur (TryParseHistoryResult)",
                    CalculatorEngine.TryParseHistoryResult(reopened.History[0], out sonuc) && sonuc == 42.5m);
            }
            finally { try { Directory.Delete(data, true); } catch { } }
        }

        #endregion

        #region Belge sekmesi (satır taslağı, dosya konumu, istek biçimi)

        /// <summary>
        /// Has three parts: turning document lines into order lines and file names, finding
        /// existing design files in a temporary design root, and building the request body and
        /// checking its validation.
        /// </summary>
        internal static void Test_N_Documents(IllustratorBridge ai)
        {
            // 1) Satır taslağı
            var detail = new BrisaRaDocumentDetail
            {
                DocumentId = Guid.NewGuid(), Kind = "order", VoucherNo = "SIP/2026-77",
                Date = new DateTime(2026, 10, 20), LedgerId = Guid.NewGuid(), LedgerName = "Deneme Ltd.", Status = "Açık",
                Lines = new List<BrisaRaDocumentLine>
                {
                    new BrisaRaDocumentLine { ProductId = Guid.NewGuid(), ProductCode = "STK1", ProductName = "Stok Ürün", Qty = 5, Rate = 10, NetAmount = 50 },
                    new BrisaRaDocumentLine { ProductId = Guid.NewGuid(), ProductCode = "OZL", ProductName = "Özel Etiket 100", Qty = 100, Rate = 2, NetAmount = 200,
                                               IsCustomizable = true, LineId = "L-2", LineDescription = "Etiket Adı: Gül" }
                }
            };
            // The first line is not customizable, so no order line is made and its design file is
            // looked up at product level.
            Check("normal satır: ürün düzeyi (sipariş satırı yok)", DocumentLines.OrderLineFrom(detail, detail.Lines[0], 1) == null);
            // The customizable second line yields an order line numbered 2. The expected file name
            // replaces the slash in the voucher number with an underscore, appends "-2", then the
            // value after the "Etiket Adı: " label; for example "A/B" with "Gül" gives "A_B-2
            // Gül.ai".
            var op = DocumentLines.OrderLineFrom(detail, detail.Lines[1], 2);
            Check("özelleştirilebilir satır: SIP_2026-77-2 Gül.ai",
                op != null && LocalPaths.OrderLineFileName(op) == "SIP_2026-77-2 Gül.ai", op == null ? "null" : LocalPaths.OrderLineFileName(op));

            // 2) yerel dosya konumu: ürün düzeyi ve satır düzeyi dosyalar bulunur
            string dataDir = Path.Combine(Path.GetTempPath(), "i2m-docs-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Pointing the design root at the temp folder keeps every created folder inside
                // it, so the finally block can remove them all.
                BrisaRaApiSettings settings = new BrisaRaApiSettings { LocalDesignRoot = dataDir };
                HostContext ctx = new HostContext { Settings = settings, Api = new BrisaRaApiClient(settings), Dir = dataDir };
                BrisaRaCustomer cust = new BrisaRaCustomer { CustomerId = detail.LedgerId, Name = detail.LedgerName, Code = "320.001.0009" };
                bool other;
                // Before any file exists the lookup returns null; the out flag is ignored here.
                Check("dosya yokken null", DocumentLines.FindLocal(ctx, cust, detail.Lines[0], null, out other) == null);
                // The folder is computed with ProductDirectory, so the test file sits in the
                // product folder for this customer and product.
                string dir0 = LocalPaths.ProductDirectory(dataDir, Guid.Empty, null, cust, DocumentLines.ProductFrom(detail.Lines[0]));
                System.IO.Directory.CreateDirectory(dir0);
                // The file contents do not matter; only the name is matched, here the code
                // followed by a shortened product name.
                System.IO.File.WriteAllText(Path.Combine(dir0, "STK1 Stok.ai"), "x");
                string f0 = DocumentLines.FindLocal(ctx, cust, detail.Lines[0], null, out other);
                Check("ürün düzeyi dosya bulundu", f0 != null && f0.EndsWith("STK1 Stok.ai"), f0);
                string dir1 = LocalPaths.ProductDirectory(dataDir, Guid.Empty, null, cust, DocumentLines.ProductFrom(detail.Lines[1]));
                System.IO.Directory.CreateDirectory(dir1);
                // The suffix differs from the current description, so finding this file shows the
                // match uses only the voucher-and-line stem.
                System.IO.File.WriteAllText(Path.Combine(dir1, "SIP_2026-77-2 eski aciklama.ai"), "x");
                string fa = DocumentLines.FindLocal(ctx, cust, detail.Lines[1], op, out other);
                Check("satır düzeyi dosya gövde eşleşmesiyle bulundu", fa != null && fa.Contains("SIP_2026-77-2"), fa);
                System.IO.File.Delete(fa);
                // With the .ai file removed, only a .cdr with the same stem remains. It must still
                // be returned, with the out flag set to mark the other format.
                System.IO.File.WriteAllText(Path.Combine(dir1, "SIP_2026-77-2 x.cdr"), "x");
                string fb = DocumentLines.FindLocal(ctx, cust, detail.Lines[1], op, out other);
                Check("yalnız .cdr varsa işaretlenir", fb != null && other);
            }
            finally { try { Directory.Delete(dataDir, true); } catch { } }

            // 3) istek gövdesi
            var lines = DocumentLines.DraftsFrom(detail);
            // The second draft must copy quantity 100, rate 2 and net 200 from its source line.
            Check("taslak: 2 satır, fiyat/miktar kopyalandı", lines.Count == 2 && lines[1].Quantity == 100m && lines[1].Rate == 2m && lines[1].Net == 200m);
            // Passes a null validity date, a note and 0 for the following decimal argument. The
            // request must carry its date as an ISO string.
            var request = DocumentLines.BuildRequest(detail.LedgerId, new DateTime(2026, 10, 26), null, "Deneme", 0m, lines);
            // The idempotency key is expected to be 32 characters long, and the customer id must
            // come from the ledger id.
            Check("istek: ISO tarih, idempotency anahtarı, satır sayısı", request.Date == "2026-10-26" && request.ValidityDate == null && request.Lines.Count == 2 && request.IdempotencyKey.Length == 32 && request.CustomerId == detail.LedgerId);
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(request);
            // JavaScriptSerializer writes DateTime values in its "\/Date(…)\/" form, so the
            // absence of "/Date(" shows the date travels as a plain ISO string.
            Check("istek JSON'unda /Date( yok (ASP.NET ISO bekler)", !json.Contains("/Date(") && json.Contains("2026-10-26"));
            string err = null;
            // An empty line list must throw, with a message saying at least one line is needed.
            try { DocumentLines.BuildRequest(detail.LedgerId, DateTime.Today, null, "", 0m, new List<BrisaRaSalesLineDraft>()); }
            catch (Exception ex) { err = ex.Message; }
            Check("boş belge reddedilir", err != null && err.Contains("en az bir satır"), err);
            // A zero quantity on one line must also be rejected. The drafts list is changed in
            // place because it is not used again.
            lines[0].Quantity = 0m;
            err = null;
            try { DocumentLines.BuildRequest(detail.LedgerId, DateTime.Today, null, "", 0m, lines); }
            catch (Exception ex) { err = ex.Message; }
            Check("sıfır miktar reddedilir", err != null, err);
        }

        #endregion

        #region Ek Araçlar (spot paleti, QR, PDF analizi)

        /// <summary>
        /// Checks the spot colour palette against a new document, draws a QR symbol and exports it
        /// as PNG, then exports a PDF and runs the analyser and the repair step on it.
        /// </summary>
        internal static void Test_L_Extras(IllustratorBridge ai)
        {
            // 1) spot paleti
            var palette = SpotPalette.Load();
            // The palette must hold at least five colours with NO_CLEAR first, so the source
            // file's order is kept.
            Check("spot paleti okundu (Corel dosyasından)", palette.Count >= 5 && Convert.ToString(palette[0]["name"]) == "NO_CLEAR", palette.Count + " renk");
            NewDoc(ai, 100, 100);
            // With false, spotsEnsure only reports. In an empty document every palette colour is
            // missing.
            var check = ai.Call("spotsEnsure(" + IllustratorBridge.JsString(SpotPalette.Json()) + ",false)");
            Check("yeni belgede hepsi eksik", Convert.ToInt32(check["missing"]) == palette.Count, Convert.ToString(check["missing"]));
            // With true the same call adds what is missing. The third call then shows a second
            // pass finds nothing left to add.
            var add = ai.Call("spotsEnsure(" + IllustratorBridge.JsString(SpotPalette.Json()) + ",true)");
            Check("hepsi eklendi", Convert.ToInt32(add["added"]) == palette.Count);
            var again = ai.Call("spotsEnsure(" + IllustratorBridge.JsString(SpotPalette.Json()) + ",false)");
            Check("ikinci kontrolde eksik yok", Convert.ToInt32(again["missing"]) == 0);
            // Loops over the spots instead of using getByName, so a missing swatch yields "false"
            // instead of a script error.
            Check("White spot rengi CMYK karşılığıyla var", Js(ai, "var s = app.activeDocument.spots; var f = false; for (var i = 0; i < s.length; i++) if (s[i].name === 'White') f = true; f + ''") == "true");
            CloseAll(ai);

            // 2) QR + PDF analizi
            NewDoc(ai, 100, 100);
            // Draws the symbol 30 mm wide with its top-left corner at (10, 90) mm. The return
            // value is a strip count, and more than 20 strips shows a full symbol was drawn.
            int strips = QrDraw.Draw(ai, "https://brisara.tr/qr-test", QrEcc.Medium, 30d, 0, 10, 90);
            Check("QR çizildi", strips > 20, strips + " şerit");
            // Reads the QR as the document's first compound path and expects its geometric width
            // within 0.05 mm of 30.
            double w = Num(ai, "var b = app.activeDocument.compoundPathItems[0].geometricBounds; (b[2]-b[0])/MM");
            Check("QR 30 mm genişlikte", Near(w, 30d, 0.05), w.ToString("0.###", CultureInfo.InvariantCulture));
            // geometricBounds[1] is the top edge, so left 10 and top 90 confirm placement by the
            // top-left corner in Y-up coordinates.
            double left = Num(ai, "app.activeDocument.compoundPathItems[0].geometricBounds[0] / MM");
            double top = Num(ai, "app.activeDocument.compoundPathItems[0].geometricBounds[1] / MM");
            Check("QR konumu sol-üst (10, 90)", Near(left, 10d, 0.05) && Near(top, 90d, 0.05), left.ToString("0.##", CultureInfo.InvariantCulture) + "," + top.ToString("0.##", CultureInfo.InvariantCulture));
            string png = Path.Combine(Path.GetTempPath(), "i2m-qr.png");
            // Exports at 800% without anti-aliasing. Backslashes become forward slashes so the
            // script's File object accepts the Windows path.
            Js(ai, "var o = new ExportOptionsPNG24(); o.antiAliasing = false; o.horizontalScale = 800; o.verticalScale = 800; app.activeDocument.exportFile(new File('" + png.Replace('\\', '/') + "'), ExportType.PNG24, o); 'ok'");
            Check("QR PNG dosyası yazıldı", File.Exists(png) && new FileInfo(png).Length > 500);

            // PDF: belge dışa aktarılır, PdfTools.Analyze okur
            string pdf = Path.Combine(Path.GetTempPath(), "i2m-analiz.pdf");
            // Calls exportPdf with an empty second argument and true. The PDF goes to a fixed temp
            // name that is deleted at the end.
            ai.Call("exportPdf(" + IllustratorBridge.JsString(pdf.Replace('\\', '/')) + ",\"\",true)");
            PdfReport report = PdfTools.Analyze(pdf);
            // The first line of Describe goes into the detail, so a wrong page count shows what
            // the analyser saw.
            Check("PDF analiz: 1 sayfa", report.PageCount == 1, PdfTools.Describe(report).Split('\n')[0]);
            // RepairCopy returns the path of a new file. Analysing that file again shows the
            // repaired copy is still a readable one-page PDF.
            string cleaned = PdfTools.RepairCopy(pdf);
            Check("PDF onarılmış kopya yazıldı ve yeniden analiz edilebiliyor",
                File.Exists(cleaned) && PdfTools.Analyze(cleaned).PageCount == 1);
            try { File.Delete(pdf); File.Delete(cleaned); } catch { }
        }

        #endregion

        #region Üretim yolları (dosya adı, güvenli ad, çapraz eşleşme)

        /// <summary>
        /// Checks file naming and folder rules for designs in memory and in a temporary folder; the
        /// drawing editor is not used.
        /// </summary>
        internal static void Test_B_Paths(IllustratorBridge ai)
        {
            var customer = new BrisaRaCustomer { CustomerId = Guid.NewGuid(), Name = "Çağrı Ltd.", Code = "320.001.0001" };
            var product = new BrisaRaCustomerProduct { ProductId = Guid.NewGuid(), ProductCode = "BMV", ProductName = "BMV 14 x 14 mm PVC Opak Damla Etiket" };
            // The part of the name before the first digit, "BMV", follows the code, so the result
            // is "BMV BMV.ai".
            Check("ürün dosya adı 'BMV BMV.ai'", LocalPaths.ProductFileName(product) == "BMV BMV.ai", LocalPaths.ProductFileName(product));
            // adın ilk sayıdan önceki kısmı çok uzunsa dosya adına yalnız kod girer
            product.ProductName = "Normal Kesimli Damla Etiket 240 x 100";
            // The part before the first number is now "Normal Kesimli Damla Etiket", which the
            // rule treats as too long, so only the code remains.
            Check("ad rakamdan önce çok uzunsa yalnız kod: 'BMV.ai'", LocalPaths.ProductFileName(product) == "BMV.ai", LocalPaths.ProductFileName(product));

            var line = new BrisaRaOrderLine { Kind = "order", VoucherNo = "SIP/2026-15", LineNo = 3, LineDescription = "Etiket Adı: Çiçek Ğ\nTasarım Dosyası: x" };
            // Only the first line of the description is used, taking the value after its label.
            // The expected name shows uppercase Ç and Ğ turned into C and G while lowercase ç is
            // kept, and the slash in the voucher becomes an underscore.
            Check("satır dosyası güvenli ad", LocalPaths.OrderLineFileName(line) == "SIP_2026-15-3 Ciçek G.ai", LocalPaths.OrderLineFileName(line));

            // tasarım yolu: kök / firma / müşteri kodu / ürün kodu / dosya
            string dir = LocalPaths.DesignPath(@"D:\Kök", Guid.Parse("11111111-1111-1111-1111-111111111111"), "ORNEK TABELA MAK. KIM. LTD.", customer, product, null);
            // The company folder keeps only "ORNEK TABELA" from the firm name, followed by the
            // customer code and the product code. The file is "BMV.ai" because the product name
            // was changed above.
            Check("klasör: Kök/ORNEK TABELA/320.001.0001/BMV", dir == @"D:\Kök\ORNEK TABELA\320.001.0001\BMV\BMV.ai", dir);

            // açıklaması değişmiş eski satır dosyası fiş no-satır no eşleşmesiyle bulunur
            string tmp = Path.Combine(Path.GetTempPath(), "i2m-paths-" + Guid.NewGuid().ToString("N"));
            // The two files share a voucher but differ in line number, so the lookup must pick
            // "-3" and not "-4".
            Directory.CreateDirectory(tmp);
            File.WriteAllText(Path.Combine(tmp, "SIP_2026-15-3 eski ad.ai"), "x");
            File.WriteAllText(Path.Combine(tmp, "SIP_2026-15-4 baska.ai"), "x");
            bool other;
            // The out flag is not checked here; only the file stem decides the match.
            string found = LocalPaths.FindExisting(tmp, line, out other);
            Check("satır dosyası gövde eşleşmesiyle bulunur (açıklama değişse de)", found != null && Path.GetFileName(found).StartsWith("SIP_2026-15-3"), found);
            File.Delete(Path.Combine(tmp, "SIP_2026-15-3 eski ad.ai"));
            File.Delete(Path.Combine(tmp, "SIP_2026-15-4 baska.ai"));
            File.WriteAllText(Path.Combine(tmp, "x.cdr"), "x");
            // With a null line and only a .cdr present, the file is still returned, with the out
            // flag set.
            found = LocalPaths.FindExisting(tmp, null, out other);
            Check("yalnız .cdr varsa işaretlenir (açılamaz)", found != null && other);
            System.IO.Directory.Delete(tmp, true);
        }

        #endregion

        #region PDF dosyasını aç — her sayfa kendi belgesi

        /// <summary>
        /// Saves a three-artboard document as PDF and confirms three pages, then opens the PDF
        /// through PdfTools.OpenCall and expects one editor document per page.
        /// </summary>
        internal static void Test_C_PdfPages(IllustratorBridge ai)
        {
            // Uses a unique temp folder for the PDF. The file name contains a space, so the
            // generated call must carry the path intact.
            string dir = Path.Combine(Path.GetTempPath(), "i2m-pdfp-" + Guid.NewGuid().ToString("N"));
            string pdf = Path.Combine(dir, "cok sayfa.pdf");
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                // Artboard rectangles are [left, top, right, bottom] in points with Y up, so
                // negative values place the added boards below the origin. Each board gets its own
                // rectangle so every page has content.
                Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 100 * MM, 50 * MM);
doc.pathItems.rectangle(40 * MM, 5 * MM, 20 * MM, 10 * MM);
var a2 = doc.artboards.add([150 * MM, 0, 250 * MM, 0 - 50 * MM]);
var a3 = doc.artboards.add([300 * MM, 0, 400 * MM, 0 - 50 * MM]);
var r2 = doc.pathItems.rectangle(0 - 5 * MM, 160 * MM, 30 * MM, 10 * MM);
var r3 = doc.pathItems.rectangle(0 - 5 * MM, 310 * MM, 40 * MM, 10 * MM); 'ok'");
                // Düzenlenebilirlik korunmadan, kaydettikten sonra açılmadan PDF olarak kaydedilir.
                Js(ai, @"var po = new PDFSaveOptions(); po.preserveEditability = false; po.viewAfterSaving = false; app.activeDocument.saveAs(new File('" + pdf.Replace('\\', '/') + @"'), po); 'ok'");
                // Closing everything first releases the saved file and leaves zero documents, so
                // the later document count reflects only what the open call created.
                CloseAll(ai);
                int pages = PdfTools.Analyze(pdf).PageCount;
                Check("üretilen PDF 3 sayfalı", pages == 3, "sayfa " + pages);

                // Her sayfa ayrı belge olarak açılmalı.
                Log("   adım: OpenCall");
                // OpenCall only builds the script call text. It is logged before running so a
                // failing call can be reproduced from the log.
                string call = PdfTools.OpenCall(pdf);
                Log("   çağrı: " + call);
                var res = ai.Call(call);
                Log("   adım: açıldı");
                // Both the count the call reports and the editor's own document count must be 3.
                string count = Js(ai, "app.documents.length + ''");
                Check("OpenCall 3 sayfanın 3'ünü de açtı", Convert.ToString(res["opened"]) == "3" && count == "3", Convert.ToString(res["opened"]) + " / belge " + count);
            }
            finally { try { CloseAll(ai); } catch { } try { System.IO.Directory.Delete(dir, true); } catch { } }
        }

        #endregion

        #region Dosyalar

        /// <summary>
        /// Saves a new design into a nested folder that does not exist yet and checks its embedded
        /// link and fonts. It then exports a PDF while keeping the document tied to the .ai,
        /// reopens the file and parses the link.
        /// </summary>
        internal static void Test_C_Files(IllustratorBridge ai)
        {
            // Script paths use forward slashes and .NET file checks use backslashes; this converts
            // back for File.Exists and FileInfo.
            string WindowsPath(string p) => p.Replace('/', '\\');

            // tasarım iç içe yeni klasöre .ai olarak kaydedilir, bağlantı XMP'ye yazılır
            string dir = Path.Combine(Path.GetTempPath(), "i2m-files-" + Guid.NewGuid().ToString("N"));
            // The nested folder does not exist yet and the file name is non-ASCII, so saveDesign
            // must create the folders and keep the name intact.
            string aiPath = Path.Combine(dir, "alt klasör", "Deneme Ç.ai").Replace('\\', '/');
            try
            {
                // The font is looked up by its PostScript name and must be installed, so the font
                // reader check below has a known family to find.
                Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 100 * MM, 50 * MM);
var tf = doc.textFrames.add(); tf.contents = 'Merhaba'; tf.position = [20, 100];
tf.textRange.characterAttributes.textFont = app.textFonts.getByName('ArialMT');
doc.pathItems.rectangle(40 * MM, 5 * MM, 20 * MM, 10 * MM); 'ok'");
                string link = CalcTab.SampleLinkJson();
                // saveDesign receives the path and the link JSON in one call; the returned path
                // goes into the detail.
                var saved = ai.Call("saveDesign(" + IllustratorBridge.JsString(aiPath) + "," + IllustratorBridge.JsString(link) + ")");
                Check("saveDesign: iç içe klasör oluşturuldu, .ai yazıldı", File.Exists(WindowsPath(aiPath)), Convert.ToString(saved["path"]));
                // fileInfo reports the active document's file name, which must now be the .ai.
                Check("belge artık .ai'ye bağlı", Convert.ToString(ai.Call("fileInfo()")["name"]) == "Deneme Ç.ai");
                Check("bağlantı XMP'ye yazıldı", Convert.ToString(ai.Call("getLink()")["link"]) == link);

                // AiFontReader: kullanılan yazı tipleri dosya açılmadan okunur
                var used = AiFontReader.UsedFamilies(WindowsPath(aiPath));
                // UsedFamilies reads the saved file directly, without the editor, and must report
                // the family of the font set above.
                Check("AiFontReader dosyayı açmadan 'Arial' buldu", used.Contains("Arial"), string.Join(",", used));

                // PDF dışa aktarımından sonra belge yine .ai dosyasına bağlı kalır
                string pdfAi = aiPath.Replace(".ai", ".pdf");
                // The "restored" flag must be true, and the active document must point back at the
                // .ai afterwards so later saves go to the design file.
                var pdfResult = ai.Call("exportPdf(" + IllustratorBridge.JsString(pdfAi) + ",\"\",true)");
                Check("PDF yazıldı", File.Exists(WindowsPath(pdfAi)) && new FileInfo(WindowsPath(pdfAi)).Length > 1000);
                Check("PDF sonrası belge özgün .ai'ye geri bağlandı", (bool)pdfResult["restored"] && Convert.ToString(ai.Call("fileInfo()")["name"]) == "Deneme Ç.ai", Convert.ToString(ai.Call("fileInfo()")["name"]));

                // aç: aynı yolu yeniden açınca bağlantı bilgisi geri okunur
                CloseAll(ai);
                // Everything is closed first, so the file has to be opened from disk and its link
                // read back from the saved metadata.
                var reopened = ai.Call("openFile(" + IllustratorBridge.JsString(aiPath) + ")");
                Check("openFile: yeniden açıldı", Convert.ToString(reopened["name"]) == "Deneme Ç.ai");
                Check("açılan belgede bağlantı korunmuş", Convert.ToString(ai.Call("getLink()")["link"]) == link);

                // bağlantı JSON'u AiDocumentLink alanlarına ayrışır
                var linkBack = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<AiDocumentLink>(Convert.ToString(ai.Call("getLink()")["link"]));
                // The link JSON read back must deserialize into the link type with the product
                // code and customer name from the sample.
                Check("bağlantı JSON'u Corel alanlarıyla ayrıştı", linkBack.ProductCode == "DNM001" && linkBack.CustomerName == "Deneme Müşteri");
            }
            finally { try { Directory.Delete(dir, true); } catch { } }
        }

        #endregion

        #region Yuvarlat + uçları birleştir

        /// <summary>
        /// Rounds the four corners of a sharp rectangle with a 3 mm radius and checks the point
        /// count, the lost area and the unchanged outer size. It then joins the coincident ends of
        /// an open path.
        /// </summary>
        internal static void Test_I_Fillet(IllustratorBridge ai)
        {
            // 50x20 mm dikdörtgen (köşeleri keskin): r=3 → alan (4−π)·9 = 7,726 mm² azalır, dış ölçü korunur, nokta sayısı 4 → 8
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var r = doc.pathItems.rectangle(90 * MM, 10 * MM, 50 * MM, 20 * MM); r.stroked = false; r.name = 'FR';
doc.selection = null; r.selected = true; 'ok'");
            // The sign of area depends on path direction, so Math.abs is taken. Dividing by MM
            // twice turns square points into square millimetres, so this rectangle gives 50 × 20 =
            // 1000.
            double areaBefore = Num(ai, "Math.abs(app.activeDocument.pathItems[0].area) / (MM * MM)");
            // 3 is the corner radius in millimetres; the result reports how many corners were
            // rounded.
            var res = ai.Call("filletPaths(3,20)");
            Check("4 köşe yuvarlandı", Convert.ToInt32(res["corners"]) == 4, Convert.ToString(res["corners"]));
            // Each corner anchor is replaced by two tangent points, giving 4 × 2 = 8.
            Check("nokta sayısı 4 → 8", Js(ai, "app.activeDocument.pathItems[0].pathPoints.length + ''") == "8");
            double areaAfter = Num(ai, "Math.abs(app.activeDocument.pathItems[0].area) / (MM * MM)");
            // Each corner loses r² − πr²/4 = 9 − 7.069 = 1.931 mm², so four corners lose 7.726
            // mm², checked within 0.4.
            Check("alan (4−π)·r² = 7,73 mm² azaldı", Near(areaBefore - areaAfter, (4 - Math.PI) * 9, 0.4), (areaBefore - areaAfter).ToString("0.###", CultureInfo.InvariantCulture));
            // The arcs are tangent to the edges, so the extreme edges stay in place and the bounds
            // remain 50 × 20 within 0.02 mm.
            Check("dış ölçü 50×20 korundu", Near(Num(ai, "var b = app.activeDocument.pathItems[0].geometricBounds; (b[2]-b[0])/MM"), 50, 0.02) &&
                Near(Num(ai, "var c = app.activeDocument.pathItems[0].geometricBounds; (c[1]-c[3])/MM"), 20, 0.02));
            // Lists the anchors in mm, rounded to one decimal. The top-left corner (10, 90) must
            // give way to the tangent points (13, 90) and (10, 87), three millimetres along its edges.
            string pts = Js(ai, "var q = app.activeDocument.pathItems[0].pathPoints, o = []; for (var i = 0; i < q.length; i++) o.push(Math.round(q[i].anchor[0]/MM*10)/10 + ':' + Math.round(q[i].anchor[1]/MM*10)/10); o.join(' ')");
            Check("ilk köşe teğet noktaları kenar üzerinde (13:90 ve 10:87)", pts.Split(' ').Contains("13:90") && pts.Split(' ').Contains("10:87"), pts);
            CloseAll(ai);

            // Uçları birleştir: başı ve sonu çakışan açık yol kapanır.
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 100 * MM, 100 * MM);
var p = doc.pathItems.add(); p.setEntirePath([[0,0],[50,0],[50,50],[0,50],[0,0]]); p.closed = false; p.filled = false; p.stroked = true;
doc.selection = null; p.selected = true; 'ok'");
            // 0.01 is the tolerance for two ends to count as coincident. The test path's first and
            // last points are both (0,0).
            var con = ai.Call("connectEnds(0.01)");
            // A five-point path with a duplicated end must become a closed path of four points, so
            // the duplicate end anchor is merged, not kept.
            Check("çakışan uçlar birleşti: kapalı, 4 nokta", Convert.ToInt32(con["joined"]) == 1 && Js(ai, "app.activeDocument.pathItems[0].closed + ',' + app.activeDocument.pathItems[0].pathPoints.length") == "true,4");
        }

        #endregion

        #region Kontur

        /// <summary>
        /// Draws a 2 mm offset ring around a 50 × 20 rectangle and checks the ring's size and
        /// position in document millimetres, its CutContour stroke, and that only the original
        /// document stays open.
        /// </summary>
        internal static void Test_K_Contour(IllustratorBridge ai)
        {
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var r = doc.pathItems.rectangle(80 * MM, 20 * MM, 50 * MM, 20 * MM); r.stroked = false;
var c = new CMYKColor(); c.cyan = 100; r.fillColor = c; r.name = 'OFS';
doc.selection = null; r.selected = true; 'ok'");
            ContourResult ct;
            // The return value is the ring count; the out result carries the ring point lists used
            // below.
            int rings = ContourRunner.DrawForSelection(ai, 2d, 0d, 8d, out ct);
            Check("kontur halkası çizildi", rings >= 1, rings.ToString());
            // halka her yana 2 mm dışa açılır
            var ring = ct.Rings.FirstOrDefault();
            // If there is no ring, the size and position checks are skipped and only the count
            // check above can fail.
            if (ring != null)
            {
                // Ring points are in document millimetres with Y up, so their minimum and maximum
                // give the bounding box directly.
                double minx = ring.Min(p => p.X), maxx = ring.Max(p => p.X), miny = ring.Min(p => p.Y), maxy = ring.Max(p => p.Y);
                // Expects 50 + 2 × 2 = 54 and 20 + 2 × 2 = 24, within 0.5 mm. The rectangle's left
                // edge at 20 and bottom at 80 − 20 = 60 each move out by 2, to 18 and 58.
                Check("kontur 54×24 mm (her yana +2)", Near(maxx - minx, 54, 0.5) && Near(maxy - miny, 24, 0.5),
                    (maxx - minx).ToString("0.##", CultureInfo.InvariantCulture) + "×" + (maxy - miny).ToString("0.##", CultureInfo.InvariantCulture));
                // konum: x 18..72, y 58..82
                Check("kontur konumu belgede doğru (x 18..72, y 58..82 beklenir)", Near(minx, 18, 0.6) && Near(miny, 58, 0.6),
                    minx.ToString("0.#", CultureInfo.InvariantCulture) + "," + miny.ToString("0.#", CultureInfo.InvariantCulture));
            }
            // Finds the group named 'Kontur' by looping over groups; its first path must be
            // stroked with the CutContour spot.
            Check("çizilen kontur CutContour çizgisi", Js(ai, "var g = null; for (var i = 0; i < app.activeDocument.groupItems.length; i++) if (app.activeDocument.groupItems[i].name === 'Kontur') g = app.activeDocument.groupItems[i]; (g.pathItems[0].strokeColor.spot.name) + ''") == "CutContour");
            // A count of exactly 1 confirms the working document was closed and the original stays
            // open.
            Check("geçici belge kapandı, asıl belge etkin", Js(ai, "app.documents.length + ''") == "1");
        }

        #endregion

        #region Damla doldur + G-Code

        /// <summary>
        /// Fills a rounded-rectangle label with drops and lines and verifies their numbering and
        /// placement through dokumRead. It then generates G-code from the paths, clears them, and
        /// checks the sharp-corner rule on a plain rectangle.
        /// </summary>
        internal static void Test_J_Fill(IllustratorBridge ai)
        {
            // 60x30 mm etiket, 6 mm köşe yarıçaplı
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var r = doc.pathItems.roundedRectangle(80 * MM, 20 * MM, 60 * MM, 30 * MM, 6 * MM, 6 * MM); r.filled = false; r.stroked = true; r.name = 'LABEL';
doc.selection = null; r.selected = true; 'ok'");
            // Runs synchronously by blocking on the task, and progress reports are discarded.
            // Item1 is the fill result and Item2 the summary message.
            var rr = FillRunner.RunAsync(ai, new FillOptions { Mode = DamlaFillMode.Mixed, MinDiameter = 2.0, MaxDiameter = 8.0 }, _ => { }).GetAwaiter().GetResult();
            Log("   " + rr.Item2);
            DamlaFillResult df = rr.Item1;

            // At least one drop or line must exist; the detail shows both counts.
            Check("döküm nesnesi üretildi (geniş etikette yılan çizgi, kenarlarda damla)", df.Drops.Count + df.Lines.Count >= 1, df.Drops.Count + " damla, " + df.Lines.Count + " çizgi");
            Check("kaplama ≥ %40", df.CoveragePercent >= 40, df.CoveragePercent.ToString("0.#"));
            // Created objects are recognised by the 'DV6 ' name prefix. Their count must equal the
            // engine's drops plus lines, so nothing was lost between engine and document.
            string made = Js(ai, @"var n = 0; for (var i = 0; i < app.activeDocument.pathItems.length; i++) if (app.activeDocument.pathItems[i].name.indexOf('DV6 ') === 0) n++; n + ''");
            Check("belgede DV6 nesne sayısı = motor çıktısı", made == (df.Drops.Count + df.Lines.Count).ToString(), made);
            // dokumRead: sıra numaraları 1..N ardışık, tüm nesneler etiket içinde
            var objs = ((System.Collections.IEnumerable)ai.Call("dokumRead()")["objects"]).Cast<Dictionary<string, object>>().ToList();
            // Sequence numbers must run 1, 2, … N in the order dokumRead returns them, with no gap
            // or repeat.
            Check("sıra numaraları 1..N ardışık", objs.Select((o, i) => Convert.ToInt32(o["seq"]) == i + 1).All(x => x));
            // The label spans x from 20 to 20 + 60 = 80 and y from 80 − 30 = 50 to 80 mm. Every
            // centre must fall inside, with 0.1 mm of slack.
            bool inside = objs.All(o => Convert.ToDouble(o["cx"], CultureInfo.InvariantCulture) >= 19.9 && Convert.ToDouble(o["cx"], CultureInfo.InvariantCulture) <= 80.1 &&
                                        Convert.ToDouble(o["cy"], CultureInfo.InvariantCulture) >= 49.9 && Convert.ToDouble(o["cy"], CultureInfo.InvariantCulture) <= 80.1);
            Check("tüm döküm nesneleri etiket kutusunun içinde", inside);
            var first = objs[0];
            // area and coef come from each object's stored note; for the first object both must be
            // positive.
            Check("note alanında alan ve katsayı var", Convert.ToDouble(first["area"], CultureInfo.InvariantCulture) > 0 && Convert.ToDouble(first["coef"], CultureInfo.InvariantCulture) > 0, null);

            // G-Code üretimi
            string gcode = FillRunner.GenerateGCode(FillRunner.ReadPaths(ai), 1.7, 1000, 10, 100, "SELFTEST");
            // ReadPaths reads the paths back from the document. The line count is only logged.
            Log("   G-Code " + gcode.Split('\n').Length + " satır");
            // Either feed moves (G1) or plunge moves (G0 Z-) count as motion, and M30 must end the
            // program.
            Check("G-Code üretildi: hareket satırları ve M30", (gcode.Contains("G1") || gcode.Contains("G0 Z-")) && gcode.Contains("M30"), gcode.Length + " karakter");
            // At least one X word followed by a number, optionally negative, must appear.
            Check("G-Code satırlarında X/Y koordinatı var", Regex.IsMatch(gcode, @"X-?\d"));

            // Öncekileri temizle
            var cleared = ai.Call("dokumClear()");
            // dokumClear must remove exactly as many objects as the engine produced.
            Check("Öncekileri temizle: hepsi silindi", Convert.ToInt32(cleared["removed"]) == df.Drops.Count + df.Lines.Count, null);
            CloseAll(ai);

            // keskin köşeli dikdörtgen: yarıçap yoksa hata, verilince köşeler yuvarlanır
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var r = doc.pathItems.rectangle(80 * MM, 20 * MM, 40 * MM, 20 * MM); r.filled = false; r.stroked = true;
doc.selection = null; r.selected = true; 'ok'");
            // The first run has no fillet radius on a rectangle with sharp corners and must throw
            // a message mentioning the sharp corner. The second run supplies 2 mm and must
            // succeed.
            string kose = null;
            try
            {
                FillRunner.RunAsync(ai, new FillOptions
                {
                    FilletMm = null
                }, _ => { }).GetAwaiter().GetResult();
            }
            catch (Exception ex) { kose = ex.Message; }
            Check("keskin köşede yarıçap yoksa açıklayıcı hata", kose != null && kose.Contains("keskin köşe"), kose);
            // With a 2 mm radius the corners are rounded first, and the fill must yield at least
            // one object.
            var filleted = FillRunner.RunAsync(ai, new FillOptions { FilletMm = 2.0, MinDiameter = 2.0, MaxDiameter = 5.0 }, _ => { }).GetAwaiter().GetResult();
            Check("yarıçap verilince köşeler yuvarlanıp döküm üretildi", filleted.Item1.Drops.Count + filleted.Item1.Lines.Count > 0, filleted.Item2);
        }

        #endregion

        #region Etiket çoğalt

        /// <summary>Adı verilen grubun alt gruplarının sınır kutuları (mm, belge koordinatı; sol, alt, sağ, üst).</summary>
        private static List<double[]> GroupChildBoxes(IllustratorBridge ai, string groupName, string kind)
        {
            // Finds the last group with the given name, since the loop keeps overwriting g, and
            // returns the bounds of its direct child groups only, in mm as [left, bottom, right,
            // top]. Paths and text frames placed directly in the group are ignored.
            string csv = Js(ai, @"
var P = 25.4 / 72, doc = app.activeDocument, g = null, out = [];
for (var i = 0; i < doc.groupItems.length; i++) if (doc.groupItems[i].name === '" + groupName + @"') g = doc.groupItems[i];
for (var j = 0; j < g.groupItems.length; j++) { var b = g.groupItems[j].geometricBounds; out.push([b[0]*P, b[3]*P, b[2]*P, b[1]*P].join(',')); }
out.join(';')");
            // alt grup yoksa boş liste
            if (csv.Length == 0) return new List<double[]>();
            // Rows are separated by ';' and values by ','. An empty result is handled above
            // because splitting it would give one empty field that cannot be parsed.
            return csv.Split(';').Select(r => r.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }

        /// <summary>
        /// First checks the layout calculator on its own, then the label size read from a
        /// CutContour selection. It then runs two real layouts in the editor: 3×2 labels on 1×2
        /// sheets, and rotated copies.
        /// </summary>
        internal static void Test_S_LabelDuplicate(IllustratorBridge ai)
        {
            var s = new LabelDuplicateSettings
            {
                Width = 50, Height = 30, Gap = 2, Margin = 10, FilmWidth = 980, PrintLength = 595,
                Heads = 12, Quantity = 1000, Thickness = 1.7, MaterialPrice = 0.19, PrintPrice = 60
            };
            // Automatic mode fills in the column, row and sheet counts on the settings object and
            // returns the cost breakdown.
            var li = LabelRunner.Recalculate(s, LabelRunner.Mode.Automatic);

            // sütun ya da satır kafa sayısını böler (12 kafa → 3x4, 4x3 ya da 2x6)
            Check("otomatik: sütun/satır/tabaka bulundu ve tutarlı", s.Columns >= 1 && s.Rows >= 1 && s.SheetsX >= 1 && s.SheetsY >= 1 && li.SheetLabels == s.Columns * s.Rows * s.SheetsX * s.SheetsY, s.Columns + "×" + s.Rows + " / " + s.SheetsX + "×" + s.SheetsY + " = " + li.SheetLabels);
            // NeedleCompatible must accept the chosen counts, so a layout that fits the film but
            // not the 12 heads fails here.
            Check("kafa uyumu: sütun ya da satır kafa sayısını böler (12)", LabelDuplicateEngine.NeedleCompatible(12, s.Columns, s.Rows), s.Columns + "," + s.Rows);
            // Width = columns × 50 + (columns − 1) × 2 + 2 × 10, rounded half to even. For
            // example, 3 columns give 150 + 4 + 20 = 174 mm.
            Check("tabaka eni = sütun·50 + (sütun−1)·2 + 2·10", Math.Abs(s.SheetWidth - Math.Round(s.Columns * 50d + (s.Columns - 1) * 2d + 20d, MidpointRounding.ToEven)) < 0.01, s.SheetWidth.ToString());
            // 50 × 30 × 1.7 / 1000 = 2.55 g per label, so 1000 labels make 2550 g.
            Check("gramaj 50·30·1,7/1000 = 2,55 g, hammadde = adet × gram", Math.Abs(li.GramsPerLabel - 2.55) < 0.000000001 && Math.Abs(li.MaterialGrams - 2550) < 0.000001);
            Check("maliyet toplamı = hammadde + baskı", Math.Abs(li.TotalCost - (li.MaterialCost + li.PrintCost)) < 0.000000001);
            // QuoteText must mention the total cost and show the layout as columns × rows.
            Check("teklif metni tabaka ve toplamı içerir", LabelRunner.QuoteText(s, li).Contains("Toplam maliyet") && LabelRunner.QuoteText(s, li).Contains(s.Columns + " × " + s.Rows));

            // labelSource: ölçü CutContour çizgisinden alınır; çizgi yoksa hata verilir
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 300 * MM, 200 * MM);
var r = doc.pathItems.rectangle(190 * MM, 10 * MM, 20 * MM, 10 * MM); var c = new CMYKColor(); c.magenta = 80; r.fillColor = c; r.stroked = false; r.name = 'ETK';
doc.selection = null; r.selected = true; 'ok'");
            // With no CutContour path in the selection, labelSource must throw a message naming
            // that spot.
            string noCut = null;
            try { ai.Call("labelSource()"); }
            catch (Exception ex) { noCut = ex.Message; }
            Check("CutContour yoksa ölçü alınmaz (Corel ile aynı hata)", noCut != null && noCut.Contains("CutContour"), noCut);
            // Adds a CutContour rectangle exactly over the filled one, so the size must now come
            // from the cut path.
            Js(ai, @"
var doc = app.activeDocument; var sp = doc.spots.add(); sp.name = 'CutContour'; sp.colorType = ColorModel.SPOT; var cc = new CMYKColor(); cc.magenta = 100; sp.color = cc;
var sc = new SpotColor(); sc.spot = sp; sc.tint = 100;
var cp = doc.pathItems.rectangle(190 * MM, 10 * MM, 20 * MM, 10 * MM); cp.filled = false; cp.stroked = true; cp.strokeColor = sc; cp.strokeWidth = 0.25; cp.name = 'KES';
doc.selection = null; doc.pathItems.getByName('ETK').selected = true; cp.selected = true; 'ok'");
            var src = ai.Call("labelSource()");
            // Expects 20 × 10 within 0.4 mm, read from the decimal results.
            Check("seçimden ölçü: 20×10 mm", Near(CalculatorKeys.Number(src, "widthMm"), 20m, 0.4m) && Near(CalculatorKeys.Number(src, "heightMm"), 10m, 0.4m));

            // gerçek çoğaltım: 3×2 etiket, 1×2 tabaka
            Js(ai, "var d = app.activeDocument; d.pathItems.getByName('KES').remove(); d.selection = null; d.pathItems.getByName('ETK').selected = true; 'ok'");
            // Counts mode takes the given 3 × 2 layout instead of searching for one.
            var set2 = new LabelDuplicateSettings
            {
                Width = 20, Height = 10, Gap = 2, Margin = 3, FilmWidth = 200, PrintLength = 100, Heads = 6,
                Columns = 3, Rows = 2, Quantity = 0, Thickness = 1.7, MaterialPrice = 0.19, PrintPrice = 60
            };
            // Recalculate derives the sheet sizes from the counts. The sheet counts are set
            // afterwards, so the layout uses exactly 1 × 2 whatever was computed.
            LabelRunner.Recalculate(set2, LabelRunner.Mode.Counts);
            set2.SheetsX = 1; set2.SheetsY = 2;
            // 3 columns × 2 rows × 1 × 2 sheets = 12 copies.
            int copies = LabelRunner.Layout(ai, set2, false, true, "TEST ETIKET");
            Check("12 etiket çoğaltıldı (3×2×1×2)", copies == 12, copies.ToString());
            // Only children 19.5 to 20.5 mm wide are kept, so sheet frames and the info text are
            // not counted as label cells.
            var boxes = GroupChildBoxes(ai, "Etiket Çoğalt", "group").Where(b => b[2] - b[0] > 19.5 && b[2] - b[0] < 20.5).ToList();
            Check("grupta 12 etiket hücresi", boxes.Count == 12, boxes.Count.ToString());
            double x0 = boxes.Min(b => b[0]), x1 = boxes.Max(b => b[2]);
            // Three 20 mm cells with two 2 mm gaps: 60 + 4 = 64 mm.
            Check("yatay adım 22 mm (20 + 2): genişlik 3·20 + 2·2 = 64", Near(x1 - x0, 64, 0.1), (x1 - x0).ToString("0.##", CultureInfo.InvariantCulture));
            Num(ai, "var q = app.activeDocument.groupItems[0]; 0");
            double y0 = boxes.Min(b => b[1]), y1 = boxes.Max(b => b[3]);
            // The bound 10 + 22 + SheetHeight − 22 − 0.2 reduces to SheetHeight + 9.8, so labels
            // on the two sheets must span more than one sheet step plus nearly a label height.
            Check("dikey: 2. tabaka tabaka adımı kadar aşağıda (boy ≥ 10 + 22 + tabaka adımı − 22)", y1 - y0 > 10 + 22 + set2.SheetHeight - 22 - 0.2, (y1 - y0).ToString("0.##", CultureInfo.InvariantCulture));

            // tabaka çerçeveleri CutContour çizgili, bilgi satırı tek metin
            bool frameOk = Js(ai, @"var g = app.activeDocument.groupItems.getByName('Etiket Çoğalt'); var n = 0; for (var i = 0; i < g.pathItems.length; i++) if (g.pathItems[i].name === 'Tabaka' && g.pathItems[i].strokeColor.spot.name === 'CutContour') n++; n + '/' + g.textFrames.length") == "2/1";
            Check("2 tabaka çerçevesi (CutContour) + bilgi satırı", frameOk);
            // The source design keeps its left edge at 10 mm, so copying did not move it.
            Check("asıl tasarım yerinde", Near(Num(ai, "app.activeDocument.pathItems.getByName('ETK').geometricBounds[0] / MM"), 10, 0.05));

            // döndürülmüş kopyalar: 20×10 nesne 10×20 hücreye çevrilerek yerleşir
            CloseAll(ai);
            NewDoc(ai, 300, 200);
            Js(ai, @"var doc = app.activeDocument; var r = doc.pathItems.rectangle(190 * MM, 10 * MM, 20 * MM, 10 * MM); r.stroked = false; doc.selection = null; r.selected = true; 'ok'");
            // Cells are 10 × 20 while the source is 20 × 10, so each copy has to be turned to fit.
            // Recalculate runs in Counts mode with 2 × 1.
            var set3 = new LabelDuplicateSettings
            {
                Width = 10, Height = 20, Gap = 2, Margin = 3, FilmWidth = 200, PrintLength = 100, Heads = 6,
                Columns = 2, Rows = 1, SheetsX = 1, SheetsY = 1, Thickness = 1.7, MaterialPrice = 0.19, PrintPrice = 60
            };
            LabelRunner.Recalculate(set3, LabelRunner.Mode.Counts);
            set3.SheetsX = 1; set3.SheetsY = 1;
            LabelRunner.Layout(ai, set3, true, false, null);
            // Two child groups, each 10 mm wide and 20 mm tall, show every copy was turned a
            // quarter turn.
            var boxesR = GroupChildBoxes(ai, "Etiket Çoğalt", "group");
            Check("döndürülmüş kopyalar 10 mm × 20 mm", boxesR.Count == 2 && Near(boxesR[0][2] - boxesR[0][0], 10, 0.1) && Near(boxesR[0][3] - boxesR[0][1], 20, 0.1), boxesR.Count > 0 ? (boxesR[0][2] - boxesR[0][0]).ToString("0.##") + "×" + (boxesR[0][3] - boxesR[0][1]).ToString("0.##") : "yok");
            // Exactly one group on the first layer means the layout group is the only one left;
            // any helper copy made for rotating would raise the count.
            Check("döndürme için geçici kopya kalmadı", Js(ai, "app.activeDocument.layers[0].groupItems.length + ''") == "1");
        }

        #endregion

        #region Etiket yerleşim betiği (sayfa adı, çerçeve, bilgi etiketi)

        /// <summary>
        /// Drives the layout script directly with a JSON option set. It checks that the originals
        /// are removed, the page name and width, the centring, the sheet frame strokes and the info
        /// label.
        /// </summary>
        internal static void Test_S_LabelLayout2(IllustratorBridge ai)
        {
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 300 * MM, 200 * MM);
var sp = doc.spots.add(); sp.name = 'CutContour'; sp.colorType = ColorModel.SPOT; var cc = new CMYKColor(); cc.magenta = 100; sp.color = cc;
var sc = new SpotColor(); sc.spot = sp; sc.tint = 100;
var r = doc.pathItems.rectangle(190 * MM, 10 * MM, 20 * MM, 10 * MM); var c = new CMYKColor(); c.yellow = 100; r.fillColor = c; r.stroked = false; r.name = 'ETK';
var cp = doc.pathItems.rectangle(190 * MM, 10 * MM, 20 * MM, 10 * MM); cp.filled = false; cp.stroked = true; cp.strokeColor = sc; cp.strokeWidth = 0.25; cp.name = 'KES';
doc.selection = null; r.selected = true; cp.selected = true; 'ok'");
            var s = new LabelDuplicateSettings
            {
                Width = 20, Height = 10, Gap = 2, Margin = 3, FilmWidth = 200, PrintLength = 100, Heads = 6,
                Columns = 3, Rows = 2, Quantity = 0, Thickness = 1.7, MaterialPrice = 0.19, PrintPrice = 60
            };
            LabelRunner.Recalculate(s, LabelRunner.Mode.Counts);
            s.SheetsX = 1; s.SheetsY = 2;
            // The keys are serialized by JavaScriptSerializer into one JSON string argument. The
            // steps come from CopyStep and the sheet sizes from the recalculated settings.
            var options = new System.Collections.Generic.Dictionary<string, object>
            {
                {"columns",3},{"rows",2},{"sheetsX",1},{"sheetsY",2},
                {"stepX",LabelDuplicateEngine.CopyStep(20, 2)},{"stepY",LabelDuplicateEngine.CopyStep(10, 2)},
                {"boardX",s.SheetWidth},{"boardY",s.SheetHeight},
                {"boardCopyX",(double)LabelDuplicateEngine.VbaInteger(s.SheetWidth)},{"boardCopyY",(double)LabelDuplicateEngine.VbaInteger(s.SheetHeight)},
                {"margin",3d},{"total",500},{"width",20d},{"height",10d},
                {"widthText","20"},{"heightText","10"},
                {"info","TEST FİRMA"},{"addInfo",true},{"appendHorizontal",true},{"separate",false},{"asSymbol",false},
                {"productLabel","Deneme_X1"}
            };
            var res = ai.Call("labelLayout2(" + IllustratorBridge.JsString(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(options)) + ")");
            // 3 × 2 labels on 1 × 2 sheets = 12.
            Check("12 etiket çoğaltıldı", Convert.ToInt32(res["copies"]) == 12, Convert.ToString(res["copies"]));
            // Lists top-level items on the active layer as type:name:width, so the detail shows
            // anything left behind.
            string leftover = Js(ai, @"var L = app.activeDocument.activeLayer, o = []; for (var i = 0; i < L.pageItems.length; i++) { var it = L.pageItems[i]; if (it.parent.typename === 'Layer') { var b = it.visibleBounds; o.push(it.typename + ':' + it.name + ':' + Math.round((b[2] - b[0]) / MM)); } } o.join(';')");
            Check("özgün nesneler silindi (Corel gibi)", leftover.IndexOf("ETK") < 0 && leftover.IndexOf("KES") < 0, leftover);
            string pageName = Convert.ToString(res["pageName"]);
            // The name must be a two-digit day and month, a four-digit year, " - Baski - ", and
            // the total 500 from the options.
            Check("sayfa adı gg.aa.yyyy - Baski - 500", Regex.IsMatch(pageName, @"^\d{2}\.\d{2}\.\d{4} - Baski - 500$"), pageName);
            double artboardW = Num(ai, "var a = app.activeDocument.artboards[0].artboardRect; (a[2] - a[0]) / MM");
            double contentW = Num(ai, "var g = app.activeDocument.groupItems.getByName('Etiket Çoğalt'); var b = g.visibleBounds; (b[2] - b[0]) / MM");
            // The artboard must be the content width plus 20 mm; together with the next check that
            // means 10 mm on each side.
            Check("sayfa genişliği = içerik + 20 mm", Near(artboardW, contentW + 20, 0.3), artboardW.ToString("0.##", CultureInfo.InvariantCulture) + " / " + contentW.ToString("0.##", CultureInfo.InvariantCulture));
            // Half the difference between the artboard and content centre sums is the horizontal
            // offset between their centres, which must be 0 within 0.2 mm.
            Check("içerik sayfa ortasında", Near(Num(ai, "var a = app.activeDocument.artboards[0].artboardRect; var b = app.activeDocument.groupItems.getByName('Etiket Çoğalt').visibleBounds; ((a[0] + a[2]) - (b[0] + b[2])) / 2 / MM"), 0, 0.2));
            // tabaka çerçeveleri 0,4 mm siyah çizgili
            string frames = Js(ai, @"var g = app.activeDocument.groupItems.getByName('Etiket Çoğalt'); var o = []; function walk(x) { for (var i = 0; i < x.pathItems.length; i++) { var p = x.pathItems[i]; if (p.name === 'Tabaka') o.push(Math.round(p.strokeWidth / MM * 100) / 100 + '/' + p.strokeColor.typename + '/' + p.strokeColor.black); } } for (var j = 0; j < g.groupItems.length; j++) walk(g.groupItems[j]); o.join(';')");
            // Stroke width is converted from points to mm and rounded to 0.01. Each of the two
            // sheet frames inside the child groups must be 0.4 mm, CMYK black 100.
            Check("2 siyah tabaka çerçevesi 0,4 mm", frames == "0.4/CMYKColor/100;0.4/CMYKColor/100", frames);
            // Walks the group and its direct child groups, keeping the last text frame seen and
            // counting 'Bilgi kutusu' paths. The result has the form size|box count|text.
            string tag = Js(ai, @"var g = app.activeDocument.groupItems.getByName('Etiket Çoğalt'); var t = null, k = 0; function walk(x) { for (var i = 0; i < x.textFrames.length; i++) t = x.textFrames[i]; for (var j = 0; j < x.pathItems.length; j++) if (x.pathItems[j].name === 'Bilgi kutusu') k++; } walk(g); for (var q = 0; q < g.groupItems.length; q++) walk(g.groupItems[q]); (t ? t.textRange.characterAttributes.size : -1) + '|' + k + '|' + (t ? t.contents : '')");
            // Expects 5 pt text, two boxes (one per sheet), and text built from the info, the
            // size, the total and the product label.
            Check("bilgi etiketi 5 pt + CutContour kutusu", tag.StartsWith("5|2|TEST FİRMA - 20x10 mm. 500 Adet_Deneme_X1"), tag);
            CloseAll(ai);
        }

        #endregion

        #region Baskı yerleşim planı (kaynaklar, plan, belge, döndürme)

        /// <summary>
        /// Builds two source documents, lists their artboards as sources, and plans and builds a
        /// print layout in a new document. It then checks that an oversize label is rotated and
        /// that a label fitting in no direction raises an error.
        /// </summary>
        internal static void Test_T_BaskiNest(IllustratorBridge ai)
        {
            // Belge 1: 32x22 dolgu + 30x20 CutContour kesim çizgisi; belge 2: 40x25 dolgu, kesim çizgisiz
            Js(ai, @"
function cm(c,m,y,k){ var x = new CMYKColor(); x.cyan=c; x.magenta=m; x.yellow=y; x.black=k; return x; }
var a = app.documents.add(DocumentColorSpace.CMYK, 100 * MM, 100 * MM); a.name;
var fill = a.pathItems.rectangle(60 * MM, 29 * MM, 32 * MM, 22 * MM); fill.fillColor = cm(0,100,100,0); fill.stroked = false;
var sp = a.spots.add(); sp.name = 'CutContour'; sp.colorType = ColorModel.SPOT; sp.color = cm(0,100,0,0); var sc = new SpotColor(); sc.spot = sp; sc.tint = 100;
var cutP = a.pathItems.rectangle(59 * MM, 30 * MM, 30 * MM, 20 * MM); cutP.filled = false; cutP.stroked = true; cutP.strokeColor = sc; cutP.strokeWidth = 0.25;
var b = app.documents.add(DocumentColorSpace.CMYK, 100 * MM, 100 * MM);
var r2 = b.pathItems.rectangle(60 * MM, 30 * MM, 40 * MM, 25 * MM); r2.fillColor = cm(100,0,0,0); r2.stroked = false;
'ok'");
            // baskiSources returns one entry per document artboard, with its size in mm.
            var srcs = ((System.Collections.IEnumerable)ai.Call("baskiSources()")["sources"]).Cast<Dictionary<string, object>>().ToList();
            Check("2 kaynak artboard bulundu", srcs.Count == 2, srcs.Count.ToString());
            // Sizes are rounded to two decimals before planning.
            var rows = srcs.Select(sx => new BaskiRow
            {
                Doc = Convert.ToInt32(sx["doc"]), Ab = Convert.ToInt32(sx["ab"]), Label = Convert.ToString(sx["label"]),
                WidthMm = Math.Round(Convert.ToDouble(sx["widthMm"], CultureInfo.InvariantCulture), 2), HeightMm = Math.Round(Convert.ToDouble(sx["heightMm"], CultureInfo.InvariantCulture), 2)
            }).ToList();
            // The row is picked by width 30, which can only come from the cut path, since the
            // filled shape beneath it is 32 × 22.
            BaskiRow withCut = rows.First(rw => Near(rw.WidthMm, 30d, 0.1));
            Check("kesim çizgisi varsa ölçü ondan (30×20, taşma değil)", Near(withCut.HeightMm, 20, 0.1), withCut.WidthMm + "×" + withCut.HeightMm);
            BaskiRow noCutDoc = rows.First(rw => !ReferenceEquals(rw, withCut));
            // 5 + 3 = 8 placements are expected.
            withCut.Quantity = 5; noCutDoc.Quantity = 3;
            List<string> warnings;
            // 130 mm is the page width; every planned page must be no wider than that.
            List<BaskiNestPage> pages = BaskiRunner.Plan(rows, 130d, null, 3d, out warnings);
            Log("   sayfa: " + pages.Count + " • " + string.Join(" | ", pages.Select(p => p.Width.ToString("0.#") + "×" + p.Height.ToString("0.#") + " (" + p.Placements.Count + ")")) + (warnings.Count > 0 ? " • " + string.Join("; ", warnings) : ""));
            Check("8 yerleşim planlandı, sayfa genişliğine sığıyor", pages.Sum(p => p.Placements.Count) == 8 && pages.All(p => p.Width <= 130.01), pages.Sum(p => p.Placements.Count).ToString());

            // Build creates a new document; the placed and page counts it reports must match the
            // plan.
            var made = BaskiRunner.Build(ai, pages);
            Check("yeni belge: 8 kopya", Convert.ToInt32(made["placed"]) == 8 && Convert.ToInt32(made["pages"]) == pages.Count, Convert.ToString(made["placed"]));
            // yerleşen grupların kutuları ilk artboard'a göre mm olarak okunur
            string boxCsv = Js(ai, @"
var P = 25.4 / 72, doc = app.activeDocument, out = [], ab = doc.artboards[0].artboardRect;
var lg = doc.layers[0].groupItems; for (var i = 0; i < lg.length; i++) { var b = lg[i].geometricBounds; out.push([(b[0]-ab[0])*P, (b[3]-ab[3])*P, (b[2]-ab[0])*P, (b[1]-ab[3])*P].join(',')); }
out.join(';')");
            // Group names with their item counts and the artboard rectangle are logged, so planned
            // and real positions can be compared on failure.
            var adlar = Js(ai, @"var n = []; var lg2 = app.activeDocument.layers[0].groupItems; for (var i = 0; i < lg2.length; i++) n.push(lg2[i].name + '[' + lg2[i].pageItems.length + ']'); n.join(' | ')");
            Log("   adlar: " + adlar + " • artboard=" + Js(ai, "app.activeDocument.artboards[0].artboardRect.join(',')"));
            // Box values are relative to the first artboard's left and bottom edges, in mm.
            var boxes = boxCsv.Split(';').Select(row => row.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray()).ToList();
            Log("   planlanan: " + string.Join(" | ", pages.SelectMany(pg => pg.Placements).Select(pl => pl.X.ToString("0.#") + "," + pl.Y.ToString("0.#") + (pl.Rotated ? "R" : ""))));
            Log("   gerçek   : " + string.Join(" | ", boxes.Select(bx => bx[0].ToString("0.#") + "," + bx[1].ToString("0.#") + "→" + bx[2].ToString("0.#") + "," + bx[3].ToString("0.#"))));
            int overlaps = 0;
            // Each box is treated as 2.1 mm smaller on every compared edge, so copies whose grown
            // edges meet within that margin are not counted as overlapping.
            for (int i = 0; i < boxes.Count; i++) for (int j = i + 1; j < boxes.Count; j++)
                { if (boxes[i][0] < boxes[j][2] - 2.1 && boxes[j][0] < boxes[i][2] - 2.1 && boxes[i][1] < boxes[j][3] - 2.1 && boxes[j][1] < boxes[i][3] - 2.1) overlaps++; }
            Check("kopyalar çakışmıyor (2 mm taşma payıyla: kesim hücreleri ayrı)", overlaps == 0 && boxes.Count == 8, overlaps + " çakışma, " + boxes.Count + " kutu");
            // Expects three documents: both sources, untouched, plus the new layout.
            Check("kaynak belgeler değişmedi (2 kaynak + 1 yeni)", Js(ai, "app.documents.length + ''") == "3");

            // 140 mm en 130 mm sayfaya sığmaz, 90° çevrilince sığar
            BaskiRow tall = new BaskiRow { Doc = 0, Ab = 0, Label = "uzun", WidthMm = 140, HeightMm = 20, Quantity = 2 };
            // At 140 mm the label is wider than the 130 mm page, but turned 90° its 20 mm side
            // fits. Every placement must be rotated, and a warning must mention 90.
            var planR = BaskiRunner.Plan(new[] { tall }, 130d, null, 3d, out warnings);
            Check("sığmayan etiket 90° çevrilerek planlanır", planR.SelectMany(p => p.Placements).All(pl => pl.Rotated) && warnings.Any(n => n.Contains("90")), string.Join(";", warnings));

            // Hiçbir yönde sığmıyorsa açıklayıcı hata verilir
            string err = null;
            // A 300 × 200 label fits neither way in 130 mm, so Plan must throw rather than return
            // an empty plan.
            try { BaskiRunner.Plan(new[] { new BaskiRow { Label = "dev", WidthMm = 300, HeightMm = 200, Quantity = 1 } }, 130d, null, 3d, out warnings); }
            catch (Exception ex) { err = ex.Message; }
            Check("hiçbir yönde sığmayan tasarım açıklayıcı hata verir", err != null && err.Contains("sığmıyor"), err);
        }

        #endregion

        #region Tek Tip Nesne Yuvalama (yerleşim, etiketleme, deneme listesi)

        private static List<double[]> ItemBoxes(IllustratorBridge ai, string groupName)
        {
            return Js(ai, @"
var doc = app.activeDocument, g = null;
for (var i = 0; i < doc.groupItems.length; i++) if (doc.groupItems[i].name === '" + groupName + @"') g = doc.groupItems[i];
var rows = [];
for (var j = 0; j < g.pageItems.length; j++) { var b = g.pageItems[j].geometricBounds; rows.push([b[0]/MM*1, b[3]/MM*0 + b[3]*(25.4/72), b[2]*(25.4/72), b[1]*(25.4/72)].join(',')); }
rows.join(';')")
                .Split(';').Select(r => r.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }

        /// <summary>Adı verilen grubun öğelerinin sınır kutuları (mm; sol, alt, sağ, üst).</summary>
        private static List<double[]> BoxesMm(IllustratorBridge ai, string groupName)
        {
            // Finds the last group with the given name and returns the bounds of all its page
            // items, of any type, in mm as [left, bottom, right, top]. Multiplying by 25.4 / 72 is
            // the inverse of MM.
            return Js(ai, @"
var P = 25.4 / 72, doc = app.activeDocument, g = null;
for (var i = 0; i < doc.groupItems.length; i++) if (doc.groupItems[i].name === '" + groupName + @"') g = doc.groupItems[i];
var rows = [];
for (var j = 0; j < g.pageItems.length; j++) { var b = g.pageItems[j].geometricBounds; rows.push([b[0]*P, b[3]*P, b[2]*P, b[1]*P].join(',')); }
rows.join(';')")
                .Split(';').Select(r => r.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray()).ToList();
        }

        private static bool Overlap(double[] a, double[] b, double tol)
        {
            // Tests for strict overlap after shrinking by tol on both axes. For example,
            // [0,0,10,10] and [10,0,20,10] share the edge x = 10, and 10 < 10 − 0.05 is false, so
            // they do not overlap.
            return a[0] < b[2] - tol && b[0] < a[2] - tol && a[1] < b[3] - tol && b[1] < a[3] - tol;
        }

        /// <summary>
        /// First checks that the placement script rotates about a given centre. It then nests two
        /// part shapes, four of each, into a tagged container and checks containment, overlap, the
        /// originals and the attempt list.
        /// </summary>
        internal static void Test_G_Nest(IllustratorBridge ai)
        {
            // placeCopies: etiketli nesne (0,0) etrafında +90° döndürülerek kopyalanır
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 300 * MM, 300 * MM);
var r = doc.pathItems.rectangle(10 * MM, 20 * MM, 10 * MM, 10 * MM); r.stroked = false; r.name = 'ROT';
r.tags.add().name = 'MuhaNest'; r.tags[0].value = 'rot:test'; 'ok'");
            // The copy is found by its tag value, turned 90° about centre (0, 0) with no shift,
            // and placed in a group named "RotTest".
            ai.Call("placeCopies(\"RotTest\",\"[{tag:'rot:test',angle:90,cx:0,cy:0,dx:0,dy:0}]\")");
            var rot = BoxesMm(ai, "RotTest")[0];
            // The source spans x 20..30 and y 0..10 mm. A counter-clockwise quarter turn maps (x,
            // y) to (−y, x), giving x −10..0 and y 20..30.
            Check("placeCopies: (0,0) etrafında +90° CCW → x −10..0, y 20..30", Near(rot[0], -10, 0.05) && Near(rot[2], 0, 0.05) && Near(rot[1], 20, 0.05) && Near(rot[3], 30, 0.05),
                string.Join(",", rot.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture))));
            CloseAll(ai);

            // 100×60 mm kapsayıcı + 2 parça (25x15 ve 14x28), her birinden 4 adet, 1 mm aralık
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 400 * MM, 300 * MM);
var cont = doc.pathItems.rectangle(250 * MM, 20 * MM, 100 * MM, 60 * MM); cont.stroked = false; cont.name = 'KAP';
var p1 = doc.pathItems.rectangle(100 * MM, 200 * MM, 25 * MM, 15 * MM); p1.stroked = false; p1.name = 'P1';
var p2 = doc.pathItems.rectangle(100 * MM, 250 * MM, 14 * MM, 28 * MM); p2.stroked = false; p2.name = 'P2';
doc.selection = null; cont.selected = true; 'ok'");
            // Tags the selected rectangle as the container and reports its size of 100 × 60 mm.
            var cnt = ai.Call("nestTagContainer()");
            Check("kapsayıcı etiketlendi 100×60", Near(CalculatorKeys.Number(cnt, "widthMm"), 100m, 0.05m) && Near(CalculatorKeys.Number(cnt, "heightMm"), 60m, 0.05m));
            Js(ai, "var d = app.activeDocument; d.selection = null; for (var i = 0; i < d.pathItems.length; i++) if (d.pathItems[i].name === 'P1' || d.pathItems[i].name === 'P2') d.pathItems[i].selected = true; 'ok'");
            // Tags both parts through the selection.
            var parts = ai.Call("nestTagParts()");
            Check("2 parça etiketlendi", Convert.ToInt32(parts["parts"]) == 2);
            // Uses a 0.5 mm cell, 1 mm spacing, 90° steps, 3 seconds, 4 copies of each part and
            // attempt 1. The result group is then looked up as "Yuvalama #1".
            var nr = NestRunner.RunAsync(ai, new NestOptions { CellMm = 0.5, SpacingMm = 1.0, StepDeg = 90, Seconds = 3, Quantity = 4, Attempt = 1 }, _ => { }).GetAwaiter().GetResult();
            Log("   " + nr.Item2);
            NestResult r = nr.Item1;
            // Two parts × 4 copies = 8 placed, with none left unplaced.
            Check("8 parçanın hepsi yerleşti", r.Placements.Count == 8 && r.Unplaced.Count == 0, nr.Item2);

            var boxes = BoxesMm(ai, "Yuvalama #1");
            Check("belgede 8 kopya var", boxes.Count == 8, boxes.Count.ToString());
            // The container spans x 20..120 and y 250 − 60 = 190..250 mm; 0.1 mm of slack allows
            // for rounding.
            bool inside = boxes.All(b => b[0] >= 19.9 && b[2] <= 120.1 && b[1] >= 189.9 && b[3] <= 250.1);
            Check("tüm kopyalar kapsayıcının içinde (20..120 × 190..250)", inside,
                string.Join(" | ", boxes.Where(b => !(b[0] >= 19.9 && b[2] <= 120.1 && b[1] >= 189.9 && b[3] <= 250.1)).Select(b => string.Join(",", b.Select(v => v.ToString("0.#", CultureInfo.InvariantCulture))))));
            int overlaps = 0;
            for (int i = 0; i < boxes.Count; i++) for (int j = i + 1; j < boxes.Count; j++) if (Overlap(boxes[i], boxes[j], 0.05)) overlaps++;
            Check("kopyalar çakışmıyor (sınır kutusu, 90° dönüşlü parçalar dahil)", overlaps == 0, overlaps + " çakışma");
            // The loop accepts only a 'P1' sitting directly on a layer, which tells the original
            // apart from copies inside the result group.
            Check("asıl nesneler yerinde kaldı (P1 hâlâ x=200)",
                Near(Num(ai, "var q = null; for (var i = 0; i < app.activeDocument.pathItems.length; i++) if (app.activeDocument.pathItems[i].name === 'P1' && app.activeDocument.pathItems[i].parent.typename === 'Layer') q = app.activeDocument.pathItems[i]; q.geometricBounds[0] / MM"), 200d, 0.05d));

            // deneme listelenir ve silinir
            var listed = ai.Call("listAttempts(\"Yuvalama #\")");
            // Exactly one attempt with the prefix must exist: the one just created.
            Check("deneme listede", ((System.Collections.IEnumerable)listed["names"]).Cast<object>().Count() == 1);
            ai.Call("removeAttempts(\"Yuvalama #1\",\"\")");
            // After removal by exact name, the prefix list must be empty.
            Check("denemeyi sil", ((System.Collections.IEnumerable)ai.Call("listAttempts(\"Yuvalama #\")")["names"]).Cast<object>().Count() == 0);
        }

        #endregion

        #region DTF baskı dizim (kutu, şekle göre, kesim çizgili, tabakalı, sembol, SpotCheck)

        /// <summary>
        /// Tags a rectangle and a circle and lays out 8 and 6 copies on 580 mm film with the
        /// artboard fitted to the result. It then repeats the layout using shape contours and
        /// compares its length with box packing.
        /// </summary>
        internal static void Test_H_Dtf(IllustratorBridge ai)
        {
            // 100x50 dikdörtgen ve 60 mm daire DTF listesine alınır, 580 mm folyoya dizilir
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 700 * MM, 400 * MM);
var a = doc.pathItems.rectangle(390 * MM, 10 * MM, 100 * MM, 50 * MM); a.stroked = false; a.name = 'A';
var b = doc.pathItems.ellipse(390 * MM, 150 * MM, 60 * MM, 60 * MM); b.stroked = false; b.name = 'B';
doc.selection = null; a.selected = true; b.selected = true; 'ok'");
            // dtfTagSelection assigns each selected item an id and reports its size in mm; these
            // become the layout rows.
            var items = ((System.Collections.IEnumerable)ai.Call("dtfTagSelection(1)")["items"]).Cast<Dictionary<string, object>>().ToList();
            Check("2 tasarım listeye alındı", items.Count == 2);
            List<DtfRow> rows = items.Select(it => new DtfRow { Id = Convert.ToInt32(it["id"]), Name = Convert.ToString(it["name"]), WidthMm = Convert.ToDouble(it["widthMm"], CultureInfo.InvariantCulture), HeightMm = Convert.ToDouble(it["heightMm"], CultureInfo.InvariantCulture), Quantity = 0 }).ToList();
            // 8 + 6 = 14 copies.
            rows[0].Quantity = 8; rows[1].Quantity = 6;
            // Sets a 5 mm gap, a 10 mm edge margin, box packing with rotation, and an artboard
            // fitted to the result.
            DtfOptions opts = new DtfOptions { FilmMm = 580d, GapMm = 5d, EdgeMm = 10d, Shape = false, Rotate = true, FitArtboard = true };
            var sonuc = DtfLegacyRunner.RunAsync(ai, rows, opts, _ => { }).GetAwaiter().GetResult();
            Log("   " + sonuc.Item2);
            Check("14 parçanın hepsi dizildi", sonuc.Item1.Placements.Count == 14 && sonuc.Item1.Unplaced.Count == 0, sonuc.Item2);
            // The result group's name is taken from the attempt list, so the check does not depend
            // on any suffix added to the name.
            string gName = ((System.Collections.IEnumerable)ai.Call("listAttempts(\"DTF Dizim\")")["names"]).Cast<object>().Select(o => Convert.ToString(o)).First();
            var boxes = BoxesMm(ai, gName);
            // artboard dizime uydurulur; kutular artboard'un sol-alt köşesine göre denetlenir
            var origin = ai.Call("artboardOrigin()");
            // Box coordinates are absolute, so the artboard's left and bottom edges serve as the
            // origin for the film limits.
            double left = (double)CalculatorKeys.Number(origin, "left"), bottom = (double)CalculatorKeys.Number(origin, "bottom");
            Check("belgede 14 kopya", boxes.Count == 14);
            // 10 mm margins on 580 mm film leave left + 10 to left + 570 usable. Vertically only
            // the bottom edge is checked.
            Check("tümü folyo içinde (kenar payı 10 mm, en 580)",
                boxes.All(b => b[0] >= left + 10 - 0.1 && b[2] <= left + 570 + 0.1 && b[1] >= bottom - 0.1), "artboard " + left + "," + bottom);
            int overlaps = 0;
            for (int i = 0; i < boxes.Count; i++) for (int j = i + 1; j < boxes.Count; j++) if (Overlap(boxes[i], boxes[j], 0.05)) overlaps++;
            Check("çakışma yok", overlaps == 0, overlaps + " çakışma");
            // The artboard width must equal the film width within 0.2 mm.
            Check("artboard folyoya uydu (en 580)", Near(CalculatorKeys.Number(origin, "widthMm"), 580m, 0.2m), CalculatorKeys.Number(origin, "widthMm").ToString("0.#"));
            // The artboard height must equal the reported layout length within 0.5 mm.
            Check("artboard boyu dizim uzunluğu kadar", Near(CalculatorKeys.Number(origin, "heightMm"), (decimal)sonuc.Item1.LengthMm, 0.5m), CalculatorKeys.Number(origin, "heightMm").ToString("0.#") + " / " + sonuc.Item1.LengthMm.ToString("0.#"));

            var select = ai.Call("dtfSelectById(" + rows[0].Id + ")");
            // Selecting by id must find the tagged original.
            Check("listeden belgede göster", (bool)select["ok"]);

            // şekle göre (raster kontur) dizim: 12 daire
            DtfOptions optsShape = new DtfOptions { FilmMm = 580d, GapMm = 5d, EdgeMm = 10d, Shape = true, AlphaContour = true, Rotate = false, FitArtboard = false };
            // Quantity 0 leaves the rectangle out, so only 12 circles are laid out.
            rows[0].Quantity = 0; rows[1].Quantity = 12;
            var sonucShape = DtfLegacyRunner.RunAsync(ai, rows, optsShape, _ => { }).GetAwaiter().GetResult();
            Log("   şekle göre (raster kontur): " + sonucShape.Item2);
            Check("raster konturla 12 daire dizildi", sonucShape.Item1.Placements.Count == 12 && sonucShape.Item1.Unplaced.Count == 0, sonucShape.Item2);
            // aynı satırlar kutu dizilimle de dizilir; şekle göre dizim ondan uzun olmamalı
            DtfOptions optsBox = new DtfOptions { FilmMm = 580d, GapMm = 5d, EdgeMm = 10d, Shape = false, Rotate = false, FitArtboard = false };
            var sonucBox = DtfLegacyRunner.RunAsync(ai, rows, optsBox, _ => { }).GetAwaiter().GetResult();
            // Shape packing may be at most 2 mm longer than box packing of the same rows.
            Check("şekle göre dizim kutu dizilimden uzun değil", sonucShape.Item1.LengthMm <= sonucBox.Item1.LengthMm + 2d,
                sonucShape.Item1.LengthMm.ToString("0") + " ≤ " + sonucBox.Item1.LengthMm.ToString("0"));
        }

        /// <summary>
        /// Not run on its own, since it lacks the "Test_" prefix. Opens a document with a 100 × 50
        /// and a 60 × 40 rectangle, tags both, and returns rows with the given quantities.
        /// </summary>
        private static List<DtfRow> TagTwoDesigns(IllustratorBridge ai, int q1, int q2)
        {
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 700 * MM, 400 * MM);
var a = doc.pathItems.rectangle(390 * MM, 10 * MM, 100 * MM, 50 * MM); a.stroked = false; a.name = 'A';
var b = doc.pathItems.rectangle(390 * MM, 150 * MM, 60 * MM, 40 * MM); b.stroked = false; b.name = 'B';
doc.selection = null; a.selected = true; b.selected = true; 'ok'");
            var items = ((System.Collections.IEnumerable)ai.Call("dtfTagSelection(1)")["items"]).Cast<Dictionary<string, object>>().ToList();
            List<DtfRow> rows = items.Select(it => new DtfRow { Id = Convert.ToInt32(it["id"]), Name = Convert.ToString(it["name"]), WidthMm = Convert.ToDouble(it["widthMm"], CultureInfo.InvariantCulture), HeightMm = Convert.ToDouble(it["heightMm"], CultureInfo.InvariantCulture), Quantity = 0 }).ToList();
            // The rows follow the order dtfTagSelection returned, so q1 goes to the first item it
            // reported.
            rows[0].Quantity = q1; rows[1].Quantity = q2;
            return rows;
        }

        /// <summary>
        /// Runs the three arrangement modes "free", "frame" and "sheet" on the same two designs,
        /// then a symbol-based layout, then the spot check for White and Promoter.
        /// </summary>
        internal static void Test_H_DtfCorel(IllustratorBridge ai)
        {
            List<DtfRow> rows = TagTwoDesigns(ai, 6, 4);
            // aynı nesneler yeniden etiketlenince yeni kayıt açılmaz
            var reTag = ai.Call("dtfTagSelection(10)");
            // Tagging the same items again must report no fresh items and keep the first item's
            // earlier id, so repeated tagging leaves no orphan rows.
            Check("aynı nesne tekrar etiketlenince kimliği korunur (yetim satır yok)",
                Convert.ToInt32(reTag["fresh"]) == 0 && Convert.ToInt32(((System.Collections.IEnumerable)reTag["items"]).Cast<Dictionary<string, object>>().First()["id"]) == rows[0].Id);
            // Uses 580 mm film, a 5 mm gap, no margin, 90° rotation steps, no nesting,
            // interleaving, and plain copies instead of symbols.
            var araArgs = new DtfArrangeOptions { FilmMm = 580d, GapMm = 5d, MarginMm = 0d, RotateStepDeg = 90d, Nest = false, Interleave = true, UseSymbols = false };
            string mesaj = DtfRunner.ArrangeAsync(ai, rows, "free", araArgs, _ => { }).GetAwaiter().GetResult();
            Log("   " + mesaj.Split('\n')[0]);
            // 6 + 4 = 10, and the summary text must report that count.
            Check("firesiz: 10 adet yerleşti", mesaj.Contains("10 adet yerleşti"), mesaj);
            // Counts items named 'A' or 'B' directly on the first layer; the originals must be
            // gone.
            Check("özgün nesneler silindi", Js(ai, @"var n = 0; for (var i = 0; i < app.activeDocument.layers[0].pageItems.length; i++) { var it = app.activeDocument.layers[0].pageItems[i]; if (it.parent.typename === 'Layer' && (it.name === 'A' || it.name === 'B')) n++; } n + ''") == "0");
            var origin = ai.Call("artboardOrigin()");
            Check("sayfa eni = folyo eni (580)", Near(CalculatorKeys.Number(origin, "widthMm"), 580m, 0.3m), CalculatorKeys.Number(origin, "widthMm").ToString("0.#"));
            // The result group must hold all 10 copies.
            Check("grup 'DTF Dizim'", Js(ai, "app.activeDocument.groupItems.getByName('DTF Dizim').pageItems.length + ''") == "10");
            CloseAll(ai);

            rows = TagTwoDesigns(ai, 6, 4);
            string frameMessage = DtfRunner.ArrangeAsync(ai, rows, "frame", araArgs, _ => { }).GetAwaiter().GetResult();
            Check("kesim çizgili: çerçeve bildirildi", frameMessage.Contains("çerçeve"), frameMessage);
            // Counts frames, corner marks, and corner marks with fill overprint, in the form
            // frames|marks|overprinted.
            string geo = Js(ai, @"var g = app.activeDocument.groupItems.getByName('DTF Kesim Çizgili Dizim'); var f = 0, m = 0, ov = 0; for (var i = 0; i < g.pathItems.length; i++) { var p = g.pathItems[i]; if (p.name === 'DTF Çerçeve') f++; if (p.name === 'DTF Köşe İşareti') { m++; if (p.fillOverprint) ov++; } } f + '|' + m + '|' + ov");
            string[] gp = geo.Split('|');
            // Expects four marks per frame, all overprinted; for example, 2 frames need "2|8|8".
            Check("1+ çerçeve, her çerçeveye 4 köşe işareti (overprint)", int.Parse(gp[0]) >= 1 && int.Parse(gp[1]) == 4 * int.Parse(gp[0]) && int.Parse(gp[2]) == int.Parse(gp[1]), geo);
            CloseAll(ai);

            rows = TagTwoDesigns(ai, 6, 4);
            string sheetMessage = DtfRunner.ArrangeAsync(ai, rows, "sheet", araArgs, _ => { }).GetAwaiter().GetResult();
            // Takes the sheet count from the "• N tabaka" part of the summary; it must be even.
            Check("tabakalı: tabaka sayısı çift", Regex.IsMatch(sheetMessage, @"• (\d+) tabaka") && int.Parse(Regex.Match(sheetMessage, @"• (\d+) tabaka").Groups[1].Value) % 2 == 0, sheetMessage);
            // The result group must contain at least one 'DTF CutContour' sheet border.
            Check("tabakalı: CutContour sınırları var", int.Parse(Js(ai, @"var g = app.activeDocument.groupItems.getByName('DTF Tabakalı Dizim'); var n = 0; for (var i = 0; i < g.pathItems.length; i++) if (g.pathItems[i].name === 'DTF CutContour') n++; n + ''")) >= 1);
            CloseAll(ai);

            // sembol örnekleriyle dizim
            rows = TagTwoDesigns(ai, 3, 2);
            // Same options as before but with symbols on, so copies become symbol instances.
            DtfArrangeOptions sembolOpt = new DtfArrangeOptions { FilmMm = 580d, GapMm = 5d, MarginMm = 0d, RotateStepDeg = 90d, Nest = false, Interleave = true, UseSymbols = true };
            DtfRunner.ArrangeAsync(ai, rows, "free", sembolOpt, _ => { }).GetAwaiter().GetResult();
            Check("sembol: 5 sembol örneği", Js(ai, "app.activeDocument.symbolItems.length + ''") == "5" && !(Js(ai, "app.activeDocument.symbols.length + ''") == "2") || Js(ai, "app.activeDocument.symbolItems.length + ''") == "5");
            // Every item's left and right edges must lie within the artboard with 1 point of
            // slack; the values here are in points, not millimetres.
            Check("sembol örnekleri folyo içinde", Js(ai, @"var g = app.activeDocument.groupItems.getByName('DTF Dizim'); var ab = app.activeDocument.artboards[0].artboardRect; var ok = 1; for (var i = 0; i < g.pageItems.length; i++) { var b = g.pageItems[i].geometricBounds; if (b[0] < ab[0] - 1 || b[2] > ab[2] + 1) ok = 0; } ok + ''") == "1");
            CloseAll(ai);

            // SpotCheck: White ve Promoter sayılır, dolgu üst baskısı açılır, Promoter en üste alınır
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 100 * MM, 100 * MM);
function sp(name) { var c = new CMYKColor(); c.cyan = 10; var s = doc.spots.add(); s.name = name; s.colorType = ColorModel.SPOT; s.color = c; var sc = new SpotColor(); sc.spot = s; sc.tint = 100; return sc; }
var pr = doc.pathItems.rectangle(50 * MM, 10 * MM, 20 * MM, 20 * MM); pr.fillColor = sp('Promoter'); pr.stroked = false; pr.name = 'PR';
var wh = doc.pathItems.rectangle(50 * MM, 20 * MM, 20 * MM, 20 * MM); wh.fillColor = sp('White'); wh.stroked = false; wh.name = 'WH';
'ok'");
            // dtfSpotCheck counts items per spot name and counts fills with overprint set.
            var check = ai.Call("dtfSpotCheck()");
            Check("spot kontrol: White 1, Promoter 1, fill overprint 2", Convert.ToInt32(check["White"]) == 1 && Convert.ToInt32(check["Promoter"]) == 1 && Convert.ToInt32(check["FillOverprints"]) == 2, string.Join(",", check.Select(kv => kv.Key + "=" + kv.Value)));
            // pageItems[0] is frontmost, so 'PR' first means the Promoter item was brought to the
            // top. The White item must have fill overprint on.
            Check("Promoter en üstte, overprint açık", Js(ai, "var L = app.activeDocument.layers[0]; L.pageItems[0].name + '|' + L.pageItems.getByName('WH').fillOverprint") == "PR|true");
        }

        #endregion

        #region Ürün sekmesi (kural, eşleme, istek gövdesi)

        /// <summary>
        /// Builds create and update requests from plain values and checks trimming, the pricing
        /// rules and every validation message. It then reads a product size from a CutContour
        /// selection and exports a preview image.
        /// </summary>
        internal static void Test_U_Product(IllustratorBridge ai)
        {
            // ürün oluşturma isteği: elle fiyatlı ve şablonlu
            var unit = new BrisaRaLookupItem { Id = Guid.NewGuid(), Name = "Adet" };
            var tax = new BrisaRaLookupItem { Id = Guid.NewGuid(), Name = "%20" };
            var group = new BrisaRaLookupItem { Id = Guid.NewGuid(), Name = "G" };
            var tmpl = new BrisaRaLookupItem { Id = Guid.NewGuid(), Name = "Damla Etiket" };
            Guid customer = Guid.NewGuid();
            // A template whose id is Guid.Empty counts as no template, so the manual price 12.5 is
            // kept and AutoPrice stays off. The name and code come back trimmed.
            var elle = ProductRequests.BuildCreate(customer, " Yeni Ürün ", " K1 ", group, null, unit, tax, new BrisaRaLookupItem { Id = Guid.Empty }, 50m, 30m, 12.5m, 5m, "açıklama", "http://img", true);
            Check("elle fiyat: AutoPrice kapalı, şablon boş, fiyat 12,5, ad/kod kırpıldı",
                !elle.AutoPrice && elle.TemplateProductId == Guid.Empty && elle.SalesRate == 12.5m && elle.ProductName == "Yeni Ürün" && elle.ProductCode == "K1" && elle.CustomerId == customer && elle.Attributes != null);
            // With a real template the price of 99 is replaced by 0, AutoPrice is on, width and
            // height are kept, and one attribute selection is carried through.
            var ozel = ProductRequests.BuildCreate(customer, "A", "B", group, null, unit, tax, tmpl, 50m, 30m, 99m, 0m, null, null, false,
                new List<BrisaRaAttributeSelection> { new BrisaRaAttributeSelection { AttributeId = Guid.NewGuid(), OptionIds = { Guid.NewGuid() } } });
            Check("özelleştirilebilir: AutoPrice açık, şablon, en/boy, fiyat 0 (sunucu hesaplar), nitelikler",
                ozel.AutoPrice && ozel.TemplateProductId == tmpl.Id && ozel.WidthMm == 50m && ozel.HeightMm == 30m && ozel.SalesRate == 0m && ozel.Attributes.Count == 1 && !ozel.IsEcommerce);
            string json = new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(ozel);
            // The serialized request must use ProductName and TemplateProductId as its keys.
            Check("istek JSON'u serileşiyor (ProductName/TemplateProductId alanları)", json.Contains("TemplateProductId") && json.Contains("\"ProductName\":\"A\""));

            // Runs an action and returns the exception message, or null when nothing was thrown. A
            // null makes the following Contains throw, which ends the test as one failure.
            Func<Action, string> hata = a => { try { a(); return null; } catch (Exception ex) { return ex.Message; } };
            // A whitespace-only name must be rejected just like an empty one.
            Check("ad boşsa reddedilir", hata(() => ProductRequests.BuildCreate(customer, " ", "K", group, null, unit, tax, null, 0m, 0m, 0m, 0m, null, null, true)).Contains("adı"));
            Check("kod boşsa reddedilir", hata(() => ProductRequests.BuildCreate(customer, "A", "", group, null, unit, tax, null, 0m, 0m, 0m, 0m, null, null, true)).Contains("kodu"));
            Check("birim yoksa reddedilir", hata(() => ProductRequests.BuildCreate(customer, "A", "K", group, null, null, tax, null, 0m, 0m, 0m, 0m, null, null, true)).Contains("Birim"));
            Check("KDV yoksa reddedilir", hata(() => ProductRequests.BuildCreate(customer, "A", "K", group, null, unit, null, null, 0m, 0m, 0m, 0m, null, null, true)).Contains("KDV"));
            Check("negatif elle fiyat reddedilir", hata(() => ProductRequests.BuildCreate(customer, "A", "K", group, null, unit, tax, null, 0m, 0m, -1m, 0m, null, null, true)).Contains("negatif"));
            // With a template, a zero width must be rejected.
            Check("şablonlu üründe en/boy sıfırsa reddedilir", hata(() => ProductRequests.BuildCreate(customer, "A", "K", group, null, unit, tax, tmpl, 0m, 30m, 0m, 0m, null, null, true)).Contains("en ve boy"));
            // Guid.Empty as the customer must be rejected.
            Check("müşteri yoksa reddedilir", hata(() => ProductRequests.BuildCreate(Guid.Empty, "A", "K", group, null, unit, tax, null, 0m, 0m, 0m, 0m, null, null, true)).Contains("müşteri"));

            var upd = ProductRequests.BuildUpdate(" Ad ", " KOD ", 10m, null, "u", "EUR", 1.5m);
            // A null description must come back as an empty string; the currency code and
            // reference price are passed through unchanged.
            Check("güncelleme isteği: kırpılmış ad/kod, döviz",
                upd.ProductName == "Ad" && upd.ProductCode == "KOD" && upd.SalesRate == 10m && upd.ReferenceCurrencyCode == "EUR" && upd.BaseSalesPriceInRefCurrency == 1.5m && upd.Description == "");
            Check("güncelleme: negatif fiyat reddedilir", hata(() => ProductRequests.BuildUpdate("A", "K", -1m, null, null, null, null)).Contains("negatif"));

            // ölçü CutContour çizgisinden okunur, görsel PNG olarak dışa aktarılır
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var c = new CMYKColor(); c.cyan = 100;
var fill = doc.pathItems.rectangle(80 * MM, 20 * MM, 52 * MM, 32 * MM); fill.fillColor = c; fill.stroked = false;
var m = new CMYKColor(); m.magenta = 100; var sp = doc.spots.add(); sp.name = 'CutContour'; sp.colorType = ColorModel.SPOT; sp.color = m; var sc = new SpotColor(); sc.spot = sp; sc.tint = 100;
var cutP = doc.pathItems.rectangle(79 * MM, 21 * MM, 50 * MM, 30 * MM); cutP.filled = false; cutP.stroked = true; cutP.strokeColor = sc; cutP.strokeWidth = 0.25;
doc.selection = null; fill.selected = true; cutP.selected = true; 'ok'");
            decimal w, h;
            ProductRequests.ReadSize(ai, out w, out h);
            // The filled shape is 52 × 32 but the cut path is 50 × 30, so an exact 50 × 30 shows
            // the size was read from the cut path.
            Check("ürün ölçüsü CutContour'dan: 50×30 mm", w == 50m && h == 30m, w + "×" + h);

            // The returned PNG path must exist and be larger than 500 bytes; the file is deleted
            // afterwards.
            string png = ProductRequests.ExportPreview(ai);
            Check("ürün görseli PNG olarak yazıldı", File.Exists(png) && new FileInfo(png).Length > 500, png);
            try { File.Delete(png); } catch { }
        }

        #endregion

        #region Seri numaralama (yer tutucu, barkod/QR çizimi, CSV/Excel)

        /// <summary>
        /// For each group whose name starts with namePart, produces "name=texts=compound path
        /// count", with the text contents sorted and joined by '|'. Checks can then test content
        /// with Contains and QR presence with EndsWith.
        /// </summary>
        private static IEnumerable<string> GroupTexts(IllustratorBridge ai, string namePart)
        {
            string csv = Js(ai, @"
var out = [], doc = app.activeDocument;
for (var i = 0; i < doc.groupItems.length; i++) {
  var g = doc.groupItems[i]; if (g.name.indexOf('" + namePart + @"') !== 0) continue;
  var ts = []; for (var j = 0; j < g.textFrames.length; j++) ts.push(g.textFrames[j].contents);
  out.push(g.name + '=' + ts.sort().join('|') + '=' + g.compoundPathItems.length);
}
out.join(';')");
            // An empty result would split into one empty entry, so it becomes an empty sequence
            // instead.
            return csv.Length > 0 ? csv.Split(';') : Array.Empty<string>();
        }

        /// <summary>
        /// Sets up the serial template and generates numbered labels over two pages. It then
        /// repeats the run with a CSV source, with a barcode encoding, and without any template.
        /// </summary>
        internal static void Test_M_Serial(IllustratorBridge ai)
        {
            // şablon: '@' metni, '$' QR alanı, '{2}/{1}' sütun metni
            Js(ai, SerialTemplateSetup);
            // serialTemplate registers the current selection as the template and reports its
            // placeholders, its QR areas and its frame size.
            var tpl = ai.Call("serialTemplate()");
            Check("şablon: 3 yer tutucu (@, $, {n}), 1 QR, 50×30 mm",
                Convert.ToInt32(tpl["placeholders"]) == 3 && Convert.ToInt32(tpl["qr"]) == 1 &&
                Near(CalculatorKeys.Number(tpl, "widthMm"), 50m, 0.5m) && Near(CalculatorKeys.Number(tpl, "heightMm"), 30m, 0.5m),
                Convert.ToString(tpl["placeholders"]) + "/" + tpl["qr"] + "/" + tpl["widthMm"]);
            // Prefix "S-", values 1 to 10, three digits: S-001 … S-010.
            var spec = new SerialSpec { Prefix = "S-", Start = 1, End = 10, Digits = 3 };
            // 2 × 3 = 6 labels per page, so 10 labels need two pages: 6 + 4.
            var sheet = new SheetGridSettings { LabelWidthMm = 50, LabelHeightMm = 30, GapXMm = 2, GapYMm = 2, CountX = 2, CountY = 3 };
            var res = SerialRunner.RunAsync(ai, spec, sheet, BarcodeKind.PlainText, QrEcc.Medium, 0, true, _ => { }).GetAwaiter().GetResult();
            Check("10 etiket üretildi, 2 sayfa", res.Made == 10 && res.Pages == 2, res.Made + " / " + res.Pages);
            // Expects the template's own artboard plus two generated pages.
            Check("artboard sayısı 1 + 2", Js(ai, "app.activeDocument.artboards.length + ''") == "3", null);
            List<string> lines = GroupTexts(ai, "Seri S-").ToList();
            Check("10 etiket grubu", lines.Count == 10, lines.Count.ToString());
            string first = lines.FirstOrDefault(g => g.StartsWith("Seri S-001=")) ?? "";
            Check("@ yer tutucusu seri değeriyle doldu (ID: S-001)", first.Contains("ID: S-001"), first);
            Check("{2}/{1} seri değerinde {n} değişmeden kalır (seri tek sütun)", first.Contains("{2}/S-001") || first.Contains("{2}/{1}") || first.Contains("/S-001"), first);
            // "=1" at the end means one compound path, the drawn QR, and no '$' may remain.
            Check("QR yer tutucusu bileşik yola dönüştü, '$' metni kalmadı", first.EndsWith("=1") && !first.Contains("$"), first);
            // Returns the first label's distance from the second artboard's left and top edges,
            // and the horizontal distance from the first label to the second, all in mm.
            double[] left1 = Js(ai, @"
var P = 25.4 / 72, doc = app.activeDocument, a = null, b = null;
for (var i = 0; i < doc.groupItems.length; i++) { if (doc.groupItems[i].name === 'Seri S-001') a = doc.groupItems[i]; if (doc.groupItems[i].name === 'Seri S-002') b = doc.groupItems[i]; }
var ab = doc.artboards[1].artboardRect;
[ (a.geometricBounds[0] - ab[0]) * P, (ab[1] - a.geometricBounds[1]) * P, (b.geometricBounds[0] - a.geometricBounds[0]) * P ].join(',')")
                .Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            // Label width 50 plus gap 2 = 52 mm between the left edges of adjacent labels.
            Check("1. etiket sayfa sol-üstünde (≈0,0 + çizgi payı), 2. etiket 52 mm sağda", Near(left1[0], 0, 0.3) && Near(left1[1], 0, 0.3) && Near(left1[2], 52, 0.1), string.Join(" / ", left1.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture))));
            // Four items carry the template tag: the frame and the three text frames selected
            // during setup.
            Check("şablon etiketi kopyalardan ayrı kaldı (şablon 1 adet)", Js(ai, @"var n = 0; for (var i = 0; i < app.activeDocument.pageItems.length; i++) { var it = app.activeDocument.pageItems[i]; for (var k = 0; k < it.tags.length; k++) if (it.tags[k].name === 'MuhaNest' && it.tags[k].value === 'serial:template') n++; } n + ''") == "4");
            ai.Call("serialClearTemplate()");
            CloseAll(ai);

            // CSV kaynağı: ilk satır başlık, kalan satırlar değer
            string csvPath = Path.Combine(Path.GetTempPath(), "i2m-seri.csv");
            // Semicolon-separated with a header first: 4 rows including the header, 2 columns.
            File.WriteAllText(csvPath, "kod;ad\nA1;Elma\nB2;Armut\nC3;Kiraz\n", new UTF8Encoding(false));
            TabularData data = TabularFileReader.Read(csvPath);
            Check("CSV okundu (4 satır, 2 sütun)", data.Rows.Count == 4 && data.ColumnCount == 2, data.Rows.Count + "×" + data.ColumnCount);
            Js(ai, SerialTemplateSetup);
            ai.Call("serialTemplate()");
            // The header row is skipped, so values start at A1.
            var source = new ListValueSource(data.Rows.Skip(1).ToList(), 0, 100000);
            var res2 = SerialRunner.RunAsync(ai, source, new SheetGridSettings { LabelWidthMm = 50, LabelHeightMm = 30, GapXMm = 2, GapYMm = 2, CountX = 3, CountY = 1 }, BarcodeKind.PlainText, QrEcc.Low, 0, true, _ => { }).GetAwaiter().GetResult();
            string third = GroupTexts(ai, "Seri B2").FirstOrDefault() ?? "";
            // {2}/{1} takes column 2 then column 1, giving "Armut/B2", and @ takes column 1,
            // giving "ID: B2". Three rows produce three labels.
            Check("dosya kaynağı: {2}/{1} → Armut/B2, @ → B2", res2.Made == 3 && third.Contains("Armut/B2") && third.Contains("ID: B2"), third);
            File.Delete(csvPath);
            ai.Call("serialClearTemplate()");
            CloseAll(ai);

            // Code128: '#' yer tutucusu barkod yazı tipi metniyle dolar
            Js(ai, SerialTemplateSetup.Replace("'ID: @'", "'#'"));
            ai.Call("serialTemplate()");
            // Empty prefix, start and end both 5, four digits: the single value "0005".
            var res3 = SerialRunner.RunAsync(ai, new SerialSpec { Prefix = "", Start = 5, End = 5, Digits = 4 }, new SheetGridSettings { LabelWidthMm = 50, LabelHeightMm = 30 }, BarcodeKind.Code128, QrEcc.Low, 0, true, _ => { }).GetAwaiter().GetResult();
            // The expected text comes from the same encoder, so the check compares against its
            // exact output.
            string expected = BarcodeText.Encode(BarcodeKind.Code128, "0005");
            string barcodeGroup = GroupTexts(ai, "Seri 0005").FirstOrDefault() ?? "";
            // Only the length goes into the detail because the encoded text is meant to be shown
            // in a barcode font.
            Check("Code128: # yer tutucusu kodlanmış metinle doldu", barcodeGroup.Contains(expected), expected.Length + " karakter");
            // MissingFont is null when the barcode font is installed; otherwise it must name that
            // font.
            Check("yazı tipi kurulu değilse eksik yazı tipi bildirilir (kuruluysa boş)", res3.MissingFont == null || res3.MissingFont == "Libre Barcode 128", res3.MissingFont ?? "kurulu");
            ai.Call("serialClearTemplate()");
            CloseAll(ai);

            // şablonsuz: yalnız QR
            NewDoc(ai, 100, 100);
            // Runs with no template, on a 2 × 1 grid of 20 mm labels, producing the values Q01 and
            // Q02.
            var res4 = SerialRunner.RunAsync(ai, new SerialSpec { Prefix = "Q", Start = 1, End = 2, Digits = 2 }, new SheetGridSettings { LabelWidthMm = 20, LabelHeightMm = 20, GapXMm = 2, GapYMm = 2, CountX = 2, CountY = 1 }, BarcodeKind.PlainText, QrEcc.Medium, 0, false, _ => { }).GetAwaiter().GetResult();
            // Group 'Seri Q01' must be exactly the label width, 20 mm.
            double w0 = Num(ai, "var q = null; for (var i = 0; i < app.activeDocument.groupItems.length; i++) if (app.activeDocument.groupItems[i].name === 'Seri Q01') q = app.activeDocument.groupItems[i]; (q.geometricBounds[2] - q.geometricBounds[0]) / MM");
            Check("yalnız QR: 2 etiket, her biri 20 mm", res4.Made == 2 && Near(w0, 20, 0.1), w0.ToString("0.##", CultureInfo.InvariantCulture));
        }

        #endregion

        #region Kurulum

        /// <summary>Kurulum paketini geçici klasöre sessizce kurar, uygulamayı açar, üzerine yeniden kurar ve kaldırır.
        /// Bu kullanıcıda gerçek bir kurulum varsa atlanır.</summary>
        internal static void Test_V_Setup(IllustratorBridge ai)
        {
            // The package is expected in dist, three folders above the program folder. If it is
            // missing, the test logs a skip and records no check.
            string paket = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\dist\Illustrator2BrisaRa-Setup.exe"));
            if (!File.Exists(paket)) { Log("   (atlandı: dist\\Illustrator2BrisaRa-Setup.exe yok; Build-Package.ps1 çalıştırın)"); return; }
            string root = Path.Combine(Path.GetTempPath(), "i2m-setup-" + Guid.NewGuid().ToString("N"));
            string kurulu = Path.Combine(root, "kurulu");
            // The first path is in the Start menu Programs folder and the second on the desktop; a
            // shortcut of the same name is checked in each.
            string startMenuLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Illustrator2BrisaRa.lnk");
            string desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Illustrator2BrisaRa.lnk");
            // Existing shortcuts or an existing uninstall entry mean a real installation, so the
            // test returns before touching anything.
            bool hadStartMenuLink = File.Exists(startMenuLink), hadDesktopLink = File.Exists(desktopLink);
            bool kayitliydi;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath)) { kayitliydi = key != null; }
            if (hadStartMenuLink || hadDesktopLink || kayitliydi) { Log("   (atlandı: bu kullanıcıda gerçek bir kurulum var; test onu bozmasın)"); return; }
            try
            {
                // 1) sessiz kurulum (/S), hedef klasör (/D)
                var p = Process.Start(new ProcessStartInfo(paket, "/S /D=\"" + kurulu + "\"") { UseShellExecute = false });
                // Waits up to 60 s; a process still running counts as a failure, and ExitCode is
                // read only once the process has exited.
                bool ok = p.WaitForExit(60000) && p.ExitCode == 0;
                Check("sessiz kurulum çıkış kodu 0", ok, "çıkış " + (p.HasExited ? p.ExitCode.ToString() : "zaman aşımı"));
                // Each expected file is its own check, so the log names exactly which one is
                // missing.
                foreach (string f in new[] { "Illustrator2BrisaRa.exe", "Illustrator2BrisaRa.exe.config", "Corel2BrisaRa.ApiBridge.exe", "BrisaRa Ac.jsx" })
                    Check("kurulu dosya: " + f, File.Exists(Path.Combine(kurulu, f)));
                // The install folder must contain no .ps1 file.
                Check("PowerShell betiği YOK (tek exe)", !Directory.GetFiles(kurulu, "*.ps1").Any());
                Check("Başlat menüsü kısayolu oluştu", File.Exists(startMenuLink));
                Check("masaüstü kısayolu oluştu", File.Exists(desktopLink));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath))
                {
                    // DisplayName and InstallLocation must match, with the location exactly the
                    // target folder given with /D.
                    Check("Uygulamalar listesine kaydedildi", key != null && Convert.ToString(key.GetValue("DisplayName")) == "BrisaRa Illustrator Eklentisi" && Convert.ToString(key.GetValue("InstallLocation")) == kurulu);
                    // The uninstall command must point at the installed exe and end with
                    // "--uninstall".
                    Check("kaldırma komutu kurulu exe'yi gösterir", key != null && Convert.ToString(key.GetValue("UninstallString")).Contains(Path.Combine(kurulu, "Illustrator2BrisaRa.exe")) && Convert.ToString(key.GetValue("UninstallString")).EndsWith("--uninstall"));
                }

                // kurulu uygulama ayrı bir veri klasörüyle açılır ve pencere göstermelidir
                var run = Process.Start(new ProcessStartInfo(Path.Combine(kurulu, @"Illustrator2BrisaRa.exe")) { UseShellExecute = false, WorkingDirectory = kurulu,
                    EnvironmentVariables = { ["ILLUSTRATOR2BRISARA_DATA"] = Path.Combine(root, "veri") } });
                // Six seconds give the app time to start and show its window before it is
                // inspected.
                Thread.Sleep(6000);
                // Refresh discards cached process data; without it MainWindowHandle could still
                // read as zero.
                run.Refresh();
                Check("kurulu uygulama açıldı ve pencere gösterdi", !run.HasExited && run.MainWindowHandle != IntPtr.Zero);
                // The app is killed and awaited for up to 5 s before the reinstall runs.
                try { run.Kill(); run.WaitForExit(5000); } catch { }

                // 2) üzerine yeniden kurulum (/NODESKTOP)
                var up = Process.Start(new ProcessStartInfo(paket, "/S /D=\"" + kurulu + "\" /NODESKTOP") { UseShellExecute = false });
                // The second install into the same folder, with the extra switch, must also exit
                // with code 0.
                Check("üzerine yeniden kurulum çıkış kodu 0", up.WaitForExit(60000) && up.ExitCode == 0);

                // 3) sessiz kaldırma: --uninstall /S
                Process.Start(new ProcessStartInfo(Path.Combine(kurulu, "Illustrator2BrisaRa.exe"), "--uninstall /S") { UseShellExecute = false }).WaitForExit(30000);
                // Polls for up to 20 × 500 ms = 10 s, since the folder may still exist right after
                // the uninstall command returns.
                for (int i = 0; i < 20 && Directory.Exists(kurulu); i++) Thread.Sleep(500);
                Check("kaldırma: kurulum klasörü silindi", !Directory.Exists(kurulu));
                Check("kaldırma: Başlat menüsü ve masaüstü kısayolları silindi", !File.Exists(startMenuLink) && !File.Exists(desktopLink));
                // The uninstall entry must be gone.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(UninstallKeyPath)) { Check("kaldırma: Uygulamalar kaydı silindi", key == null); }
            }
            finally
            {
                // test klasöründen çalışan kopyalar yol karşılaştırmasıyla bulunup kapatılır
                foreach (Process run in Process.GetProcessesByName("Illustrator2BrisaRa").Where(x => { try { return x.MainModule.FileName.StartsWith(root, StringComparison.OrdinalIgnoreCase); } catch { return false; } }))
                    try { run.Kill(); } catch { }
                // The second argument false means no exception is raised if the key is already
                // absent.
                try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKeyPath, false); } catch { }
                // Each shortcut is deleted only if it did not exist before the test.
                if (!hadStartMenuLink) try { File.Delete(startMenuLink); } catch { }
                if (!hadDesktopLink) try { File.Delete(desktopLink); } catch { }
                // Waits briefly after killing processes, so any files they held are released
                // before the folder is deleted.
                Thread.Sleep(1500);
                try { Directory.Delete(root, true); } catch { }
            }
        }

        #endregion

        #region Kısayol testi (kısayolun sekme değiştirmesi)

        /// <summary>Dispatcher kuyruğunu verilen süre boyunca işler.</summary>
        private static void Pump(int ms)
        {
            // Pushes a nested dispatcher frame that processes messages, including hotkey messages,
            // until the timer stops it after ms milliseconds. This keeps the UI thread pumping
            // while the test waits.
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
            // Stopping the timer first keeps it from firing again; clearing Continue makes
            // PushFrame return.
            timer.Tick += (a, b) => { timer.Stop(); frame.Continue = false; };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Builds an off-screen window with three tabs and checks gesture validity, assignment,
        /// file format and reload. It then registers a global hotkey, sends the key chord, and
        /// checks that the tab switches.
        /// </summary>
        internal static void Test_P_Shortcuts(IllustratorBridge ai)
        {
            string dir = Path.Combine(Path.GetTempPath(), "i2m-shortcuts-" + Guid.NewGuid().ToString("N"));
            // ekran dışında gerçek pencere; sekmeler: Hesap, Araçlar, DTF
            var tabs = new System.Windows.Controls.TabControl();
            foreach (string h in new[] { "Hesap", "Araçlar", "DTF" }) tabs.Items.Add(new System.Windows.Controls.TabItem { Header = h });
            // A real window is needed to get a window handle. Placing it at −3000 keeps it off
            // screen, and it stays out of the taskbar.
            var wnd = new Window { Content = tabs, Width = 200, Height = 100, ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual, Left = -3000, Top = -3000 };
            try
            {
                // The service is static, so its folder, tabs and window are set before Load and
                // cleared again in finally.
                ShortcutService.Dir = dir;
                ShortcutService.Tabs = tabs;
                ShortcutService.Window = wnd;
                ShortcutService.Load();
                // A key with no modifier is invalid, and so is a modifier key on its own even when
                // its modifier flag is set.
                Check("değiştiricisiz kombinasyon geçersiz", !ShortcutService.IsValid(Key.F2, ModifierKeys.None));
                Check("yalnız değiştirici tuş geçersiz", !ShortcutService.IsValid(Key.LeftCtrl, ModifierKeys.Control));
                Check("Ctrl+Alt+F11 geçerli", ShortcutService.IsValid(Key.F11, ModifierKeys.Control | ModifierKeys.Alt));

                // The window is shown before hotkeys are applied, so it already has a handle.
                wnd.Show();
                ShortcutService.Assign("Araçlar", new KeyGesture(Key.F11, ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift));
                // aynı kombinasyon DTF'ye verilince Araçlar'dan alınır
                ShortcutService.Assign("DTF", new KeyGesture(Key.F11, ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift));
                // Assigning the same chord to DTF removes it from Araçlar, leaving exactly one
                // entry.
                Check("aynı kombinasyon ikinci sekmeye verilince ilkinden alınır", ShortcutService.Gestures.Count == 1 && ShortcutService.Gestures.ContainsKey("DTF"));
                Check("Format: Ctrl+Alt+Shift+F11", ShortcutService.Format(ShortcutService.Gestures["DTF"]) == "Ctrl+Alt+Shift+F11", ShortcutService.Format(ShortcutService.Gestures["DTF"]));
                // The file must hold a single line beginning "DTF|": the tab name, then the key
                // and the modifiers, separated by '|'.
                Check("tab-shortcuts.txt Corel biçimiyle yazıldı (Ad|tuş|değiştirici)", File.ReadAllLines(ShortcutService.FilePath).Single().StartsWith("DTF|"));
                ShortcutService.Load();
                // Reloading from the file must give back the same tab and key.
                Check("yeniden yüklenince aynı", ShortcutService.Gestures.ContainsKey("DTF") && ShortcutService.Gestures["DTF"].Key == Key.F11);

                // global kısayol kaydedilir; tuş basımı WM_HOTKEY ile sekmeyi değiştirir
                tabs.SelectedIndex = 0;
                // Apply returns a list of registration errors; an empty list means the chord was
                // registered.
                var errors = ShortcutService.Apply();
                Check("global kısayol Windows'a kaydedildi", errors.Count == 0, string.Join(";", errors));
                // Ctrl+Alt+Shift+F11 basılıp bırakılır
                keybd_event(0x11, 0, 0, UIntPtr.Zero); keybd_event(0x12, 0, 0, UIntPtr.Zero); keybd_event(0x10, 0, 0, UIntPtr.Zero);
                // Each key goes down then up, and the modifiers are released in reverse order, so
                // no modifier stays held after the test.
                keybd_event(0x7A, 0, 0, UIntPtr.Zero); keybd_event(0x7A, 0, 2, UIntPtr.Zero);
                keybd_event(0x10, 0, 2, UIntPtr.Zero); keybd_event(0x12, 0, 2, UIntPtr.Zero); keybd_event(0x11, 0, 2, UIntPtr.Zero);
                // 900 ms of message pumping lets the hotkey message reach the window and switch
                // the tab.
                Pump(900);
                Check("kısayol basımı DTF sekmesini açtı (WM_HOTKEY → sekme)", Convert.ToString(((System.Windows.Controls.TabItem)tabs.SelectedItem).Header) == "DTF",
                    Convert.ToString(((System.Windows.Controls.TabItem)tabs.SelectedItem).Header));
                // Index 1 is the second tab, Araçlar.
                ShortcutService.SelectByIndex(1);
                Check("SelectByIndex(1) → Araçlar", Convert.ToString(((System.Windows.Controls.TabItem)tabs.SelectedItem).Header) == "Araçlar");
                ShortcutService.Clear("DTF");
                // Clearing the last gesture must leave an empty file rather than delete it, since
                // ReadAllLines needs the file to exist.
                Check("Temizle: dosya boş, kayıt kalktı", ShortcutService.Gestures.Count == 0 && File.ReadAllLines(ShortcutService.FilePath).Length == 0);
            }
            finally
            {
                // Dispose releases what the service registered; the static fields are then nulled
                // so later code cannot reach this closed window.
                ShortcutService.Dispose();
                ShortcutService.Window = null;
                ShortcutService.Tabs = null;
                try { wnd.Close(); } catch { }
                try { Directory.Delete(dir, true); } catch { }
            }
        }

        #endregion

        #region Renkler, Boyut, Yapı

        /// <summary>JSX ifadesinin sonucunu invaryant kültürle sayıya çevirir.</summary>
        private static double Num(IllustratorBridge ai, string expression)
        {
            // Script numbers come back in invariant format, so parsing does not depend on the
            // thread culture. A non-numeric result throws and ends the calling test as a failure.
            return double.Parse(Js(ai, expression), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses one CMYK document with a filled and stroked rectangle, a gradient rectangle and an
        /// unselected CutContour path. Tests adding, replacing and setting colours, copying the
        /// fill to the stroke, selecting the cut path and picking a colour.
        /// </summary>
        internal static void Test_D_Colors(IllustratorBridge ai)
        {
            // düz renk dolgu + siyah çizgi, degrade dolgu, CutContour çizgili yol (seçili değil)
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 100 * MM, 100 * MM);
function cm(c,m,y,k){ var x = new CMYKColor(); x.cyan=c; x.magenta=m; x.yellow=y; x.black=k; return x; }
var a = doc.pathItems.rectangle(90 * MM, 10 * MM, 20 * MM, 20 * MM); a.fillColor = cm(10,20,30,40); a.stroked = true; a.strokeColor = cm(0,0,0,100);
var g = doc.gradients.add(); g.type = GradientType.LINEAR; g.gradientStops[0].color = cm(100,0,0,0); g.gradientStops[1].color = cm(0,0,100,0);
var gc = new GradientColor(); gc.gradient = g;
var b = doc.pathItems.rectangle(60 * MM, 10 * MM, 20 * MM, 20 * MM); b.fillColor = gc;
var sp = doc.spots.add(); sp.name = 'CutContour'; sp.colorType = ColorModel.SPOT; sp.color = cm(0,100,0,0);
var sc = new SpotColor(); sc.spot = sp; sc.tint = 100;
var c = doc.pathItems.rectangle(30 * MM, 10 * MM, 20 * MM, 10 * MM); c.filled = false; c.stroked = true; c.strokeColor = sc;
doc.selection = null; a.selected = true; b.selected = true; 'ok'");
            // Adds 10, 10, −5, 10 to C, M, Y, K. Five colour values change: the first rectangle's
            // fill and stroke, the two gradient stops, and the gradient rectangle's stroke.
            var r1 = ai.Call("addColor(10,10,-5,10)");
            Check("Renk Ekle: a dolgu+çizgi, b degrade 2 durak + varsayılan çizgi = 5", Convert.ToInt32(r1["changed"]) == 5, Convert.ToString(r1["changed"]));
            // pathItems runs front to back, so index 2 is the first rectangle created.
            string fill = Js(ai, "var f = app.activeDocument.pathItems[2].fillColor; Math.round(f.cyan) + ',' + Math.round(f.magenta) + ',' + Math.round(f.yellow) + ',' + Math.round(f.black)");
            // 10+10, 20+10, 30−5, 40+10 = 20, 30, 25, 50.
            Check("dolgu 20,30,25,50", fill == "20,30,25,50", fill);
            // Black 100 + 10 is clamped to 100.
            Check("çizgi siyah 100 üstüne eklenmez (sınırlı)", Js(ai, "app.activeDocument.pathItems[2].strokeColor.black") == "100");
            // Replaces exactly the new fill colour 20,30,25,50 with magenta 100; one item matches.
            var r2 = ai.Call("replaceColor([20,30,25,50],[0,100,0,0],1)");
            Check("Rengi Dönüştür: tek renk eşleşti", Convert.ToInt32(r2["changed"]) == 1, Convert.ToString(r2["changed"]));
            // Sets only strokes, to 5,5,5,5; cyan and black then read back as 5,5.
            ai.Call("setColor(5,5,5,5,\"stroke\")");
            string strk = Js(ai, "var s = app.activeDocument.pathItems[2].strokeColor; Math.round(s.cyan) + ',' + Math.round(s.black)");
            Check("Renk Ayarla (yalnız çizgi)", strk == "5,5", strk);
            ai.Call("outlineFromFill()");
            // After the fill is copied to the stroke, their magenta values must match.
            Check("Çizgi=Dolgu: çizgi rengi dolguyla aynı",
                Js(ai, "var p = app.activeDocument.pathItems[2]; (p.strokeColor.magenta === p.fillColor.magenta) + ''") == "true");
            Js(ai, "app.activeDocument.selection = null; 'ok'");
            // The selection is cleared first, so selectCutContour must find the cut path by its
            // spot anywhere in the document.
            var r5 = ai.Call("selectCutContour()");
            Check("CutContour Seç: 1 nesne", Convert.ToInt32(r5["count"]) == 1);
            Js(ai, "app.activeDocument.selection = null; app.activeDocument.pathItems[2].selected = true; 'ok'");
            var picked = ai.Call("pickColor()");
            // Only the presence of a cmyk entry is checked.
            Check("pickColor: seçimden CMYK alındı", picked.ContainsKey("cmyk"));
        }

        /// <summary>
        /// Resizes one rectangle through the size tool's modes in sequence, each step starting from
        /// the previous result. It then frames it, adds a size label, and checks that scaling also
        /// scales stroke width.
        /// </summary>
        internal static void Test_E_Size(IllustratorBridge ai)
        {
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var a = doc.pathItems.rectangle(90 * MM, 10 * MM, 50 * MM, 20 * MM); a.stroked = false; a.name = 'S1';
doc.selection = null; a.selected = true; 'ok'");
            // Width 100 with proportions kept: 50 × 20 becomes 100 × 40.
            ai.Call("setSize(\"width\",100,0,true)");
            Check("Aynı genişlik + oran: 100×40", Near(Num(ai, "var b = app.activeDocument.pathItems[0].visibleBounds; (b[2]-b[0])/MM"), 100, 0.05) &&
                Near(Num(ai, "var b2 = app.activeDocument.pathItems[0].visibleBounds; (b2[1]-b2[3])/MM"), 40, 0.05));
            // Height 10 without keeping proportions gives 100 × 10.
            ai.Call("setSize(\"height\",0,10,false)");
            Check("Aynı yükseklik, oran kapalı: genişlik 100 kalır, boy 10", Near(Num(ai, "var c = app.activeDocument.pathItems[0].visibleBounds; (c[2]-c[0])/MM"), 100, 0.05) &&
                Near(Num(ai, "var d = app.activeDocument.pathItems[0].visibleBounds; (d[1]-d[3])/MM"), 10, 0.05));
            // Add mode: 100 + 5 by 10 + 5 = 105 × 15.
            ai.Call("setSize(\"add\",5,5,false)");
            Check("Ölçü Ekle +5/+5 → 105×15", Near(Num(ai, "var e = app.activeDocument.pathItems[0].visibleBounds; (e[2]-e[0])/MM"), 105, 0.05) &&
                Near(Num(ai, "var f = app.activeDocument.pathItems[0].visibleBounds; (f[1]-f[3])/MM"), 15, 0.05));
            // Both dimensions set to 20 × 10; only the width is checked.
            ai.Call("setSize(\"both\",20,10,false)");
            Check("Ölçüye Ayarla 20×10", Near(Num(ai, "var g = app.activeDocument.pathItems[0].visibleBounds; (g[2]-g[0])/MM"), 20, 0.05));
            // 1% larger: 20 × 1.01 = 20.2 mm.
            ai.Call("scaleBy(1.01)");
            Check("%1 Büyüt: 20,2 mm", Near(Num(ai, "var i = app.activeDocument.pathItems[0].visibleBounds; (i[2]-i[0])/MM"), 20.2, 0.02));
            var fr = ai.Call("drawFrame(2,0.25)");
            // 2 mm of clearance per side: 20.2 + 2 × 2 = 24.2 mm.
            Check("Çerçeve: nesne + 2 mm boşluk iki yana → 24,2 mm", Near(Convert.ToDouble(fr["widthMm"]), 24.2, 0.05), Convert.ToString(fr["widthMm"]));
            // The new frame is frontmost at index 0, so the resized rectangle is now index 1.
            Js(ai, "app.activeDocument.selection = null; app.activeDocument.pathItems[1].selected = true; 'ok'");
            var st = ai.Call("sizeText()");
            // Exactly one size text, and its content must contain " x ".
            Check("Ölçü Metni: 1 metin", Convert.ToInt32(st["count"]) == 1 && Js(ai, "app.activeDocument.textFrames[0].contents").Contains(" x "), Js(ai, "app.activeDocument.textFrames[0].contents"));
            // pathItems[0] gets a 1 pt stroke and becomes the only selected item.
            Js(ai, "var s = app.activeDocument.pathItems[0]; s.stroked = true; s.strokeWidth = 1; app.activeDocument.selection = null; s.selected = true; 'ok'");
            ai.Call("scaleBy(2)");
            // Scaling by 2 must double the stroke from 1 pt to about 2 pt.
            Check("Büyütme çizgi kalınlığını da ölçekler (1 pt → ≈2 pt)", Near(Num(ai, "app.activeDocument.pathItems[0].strokeWidth"), 2, 0.1), Js(ai, "app.activeDocument.pathItems[0].strokeWidth"));
        }

        /// <summary>
        /// Tests each structure tool in its own document: break apart, release clip, left-to-right
        /// stacking, nearest cut order, clustering, numbering and grid duplication. Then, in one
        /// document, it tests inactive-object cleanup, winding and artboard arrangement.
        /// </summary>
        internal static void Test_F_Structure(IllustratorBridge ai)
        {
            // Parçalara ayır: grup çözülür, çocuklar seçilir
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var g = doc.groupItems.add(); g.pathItems.rectangle(90 * MM, 10 * MM, 10 * MM, 10 * MM); g.pathItems.rectangle(90 * MM, 30 * MM, 10 * MM, 10 * MM);
doc.selection = null; g.selected = true; 'ok'");
            var br = ai.Call("breakApart()");
            // The group is dissolved and its two paths end up selected.
            Check("Parçalara ayır: grup çözüldü, 2 yol seçili", Convert.ToInt32(br["selected"]) == 2, Convert.ToString(br["selected"]));
            CloseAll(ai);

            // Maske çıkar: kırpmalı grup çözülür
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var g = doc.groupItems.add(); var mask = g.pathItems.ellipse(90 * MM, 10 * MM, 30 * MM, 30 * MM); var inner = g.pathItems.rectangle(85 * MM, 5 * MM, 40 * MM, 20 * MM);
mask.moveToBeginning(g); g.clipped = true; doc.selection = null; g.selected = true; 'ok'");
            ai.Call("releaseClip()");
            // No group may remain clipped.
            Check("Maske çıkar: clipped grup çözüldü", Js(ai, @"var any = false; for (var i = 0; i < app.activeDocument.groupItems.length; i++) if (app.activeDocument.groupItems[i].clipped) any = true; any + ''") == "false");
            CloseAll(ai);

            // Soldan sağa: sol→sağ sıralanır, en sağdaki en üstte kalır
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var x = [70, 10, 40, 100];
for (var i = 0; i < x.length; i++) { var p = doc.pathItems.rectangle(90 * MM, x[i] * MM, 10 * MM, 10 * MM); p.name = 'O' + x[i]; p.selected = true; }
'ok'");
            // The squares are created in x order 70, 10, 40, 100; afterwards, front to back must
            // read 100, 70, 40, 10, with the rightmost on top.
            ai.Call("orderLeftToRight()");
            string order = Js(ai, @"var names = []; for (var i = 0; i < app.activeDocument.pathItems.length; i++) names.push(app.activeDocument.pathItems[i].name); names.join(',')");
            Check("Soldan sağa: en sağdaki en üstte", order == "O100,O70,O40,O10", order);
            CloseAll(ai);

            // En yakın kesim sırası
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 300 * MM, 100 * MM);
var pos = [[10,50],[200,50],[30,50],[100,50]];
for (var i = 0; i < pos.length; i++) { var p = doc.pathItems.rectangle(90 * MM, pos[i][0] * MM, 10 * MM, 10 * MM); p.name = 'N' + pos[i][0]; p.selected = true; }
'ok'");
            ai.Call("nearestCutOrder()");
            // Reading from the last index lists the items back to front.
            order = Js(ai, @"var n = []; for (var i = app.activeDocument.pathItems.length - 1; i >= 0; i--) n.push(app.activeDocument.pathItems[i].name); n.join(',')");
            // Nearest-neighbour order starting from the leftmost square: 10 → 30 → 100 → 200,
            // bottom to top.
            Check("En yakın kesim sırası: 10→30→100→200 (alttan üste)", order == "N10,N30,N100,N200", order);
            CloseAll(ai);

            // Kümeleme: birbirine değen çiftler kümelenir ve 2 sütuna dizilir
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 300 * MM, 200 * MM);
var cells = [[10,190],[20,190],[100,190],[110,190],[200,190],[210,190]]; // 3 çift, her çift birbirine değiyor (10 mm eninde)
for (var i = 0; i < cells.length; i++) { var p = doc.pathItems.rectangle(cells[i][1] * MM, cells[i][0] * MM, 10 * MM, 10 * MM); p.stroked = false; p.selected = true; }
'ok'");
            int found;
            // The six 10 mm squares form three touching pairs. Clustering is planned in C# from
            // the boxes read from the selection, and the script only applies the resulting jobs.
            string jobs = ToolsTab.PlanClusters(
                ((System.Collections.IEnumerable)ai.Call("selectionBoxes()")["boxes"]).Cast<Dictionary<string, object>>().Select(bx => ToolsTab.ToBox(bx)).ToList(),
                0.1, true, 2, 5, 5, out found);
            Check("3 küme bulundu", found == 3, found.ToString());
            var group = ai.Call("applyClusters(" + IllustratorBridge.JsString(jobs) + ")");
            // Expects three groups, and the document must hold exactly three.
            Check("3 grup oluştu ve 2 sütuna dizildi", Convert.ToInt32(group["groups"]) == 3 && Js(ai, "app.activeDocument.groupItems.length + ''") == "3");
            // üst kenarlar: ikinci satır ilkinden 15 mm aşağıda
            double secondRowTop = Num(ai, "var gs = app.activeDocument.groupItems, t = []; for (var i = 0; i < gs.length; i++) t.push(gs[i].geometricBounds[1]); t.sort(function(a,b){return b-a;}); t[2] / MM");
            // The tops are sorted in descending order, so index 0 is in the first row and index 2,
            // the lowest, is the group in the second row. The difference must be the 10 mm height
            // plus the 5 mm gap, 15 mm.
            double firstRowTop = Num(ai, "var gs2 = app.activeDocument.groupItems, t2 = []; for (var i = 0; i < gs2.length; i++) t2.push(gs2[i].geometricBounds[1]); t2.sort(function(a,b){return b-a;}); t2[0] / MM");
            Check("3. grup ikinci satıra indi (boy 10 + aralık 5)", Near(firstRowTop - secondRowTop, 15, 0.1), (firstRowTop - secondRowTop).ToString("0.###", CultureInfo.InvariantCulture));
            CloseAll(ai);

            // Numaralandırma: '#' 7'den başlayan 4 haneli sayıyla 2×2 ızgarada dolar
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var t = doc.textFrames.add(); t.contents = 'No #'; t.position = [10 * MM, 90 * MM]; t.selected = true; 'ok'");
            // Start 7, four digits, 2 × 2 copies: '#' is replaced by 0007, 0008, 0009 and 0010.
            ai.Call("numbering(7,4,2,2,40,20,false)");
            // Contents are sorted so the check does not depend on creation order.
            string texts = Js(ai, "var c = []; for (var i = 0; i < app.activeDocument.textFrames.length; i++) c.push(app.activeDocument.textFrames[i].contents); c.sort(); c.join('|')");
            Check("Numaralandırma 2×2: No 0007…No 0010", texts == "No 0007|No 0008|No 0009|No 0010", texts);
            CloseAll(ai);

            // Çoğalt: 3×2 ızgara, 2 mm aralık
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var p = doc.pathItems.rectangle(90 * MM, 10 * MM, 10 * MM, 10 * MM); p.stroked = false; p.selected = true; 'ok'");
            // 3 columns by 2 rows with 2 mm gaps gives 6 paths, counting the original.
            ai.Call("duplicateGrid(3,2,2,2)");
            Check("Çoğalt 3×2 = 6 nesne", Js(ai, "app.activeDocument.pathItems.length + ''") == "6");
            double sag = Num(ai, "var mx = -1e9; for (var i = 0; i < app.activeDocument.pathItems.length; i++) mx = Math.max(mx, app.activeDocument.pathItems[i].geometricBounds[2]); mx / MM");
            // Left edge 10, three 10 mm squares and two 2 mm gaps: 10 + 30 + 4 = 44 mm.
            Check("Çoğalt: sağ kenar 10 + 3·10 + 2·2 = 44 mm", Near(sag, 44, 0.05), sag.ToString("0.##", CultureInfo.InvariantCulture));
            CloseAll(ai);

            // Etkisiz nesneler: saydam yol + boş grup
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 100 * MM, 100 * MM);
var a = doc.pathItems.rectangle(90 * MM, 10 * MM, 10 * MM, 10 * MM); a.opacity = 0;
var b = doc.pathItems.rectangle(70 * MM, 10 * MM, 10 * MM, 10 * MM);
var e = doc.groupItems.add();
doc.selection = null; b.selected = true; 'ok'");
            // Preview mode with false finds the transparent path and the empty group, 2 in all;
            // the visible selected rectangle is not counted.
            var ce = ai.Call("cleanInactive(false)");
            Check("Etkisiz nesneler önizlemede bulundu (saydam yol + boş grup = 2)", Convert.ToInt32(ce["found"]) == 2, Convert.ToString(ce["found"]));
            ai.Call("cleanInactive(true)");
            // With true both are removed, leaving only the visible path.
            Check("silindi, geriye 1 yol", Js(ai, "app.activeDocument.pathItems.length + ''") == "1");
            // boşluk dolgusu ve artboard dizimi
            ai.Call("fixWinding()");
            // fixWinding must switch the remaining path to even-odd.
            Check("Boşluk dolgusu: even-odd açıldı", Js(ai, "app.activeDocument.pathItems[0].evenodd + ''") == "true");
            // Adds two more artboards, given in points, for three in all.
            Js(ai, "app.activeDocument.artboards.add([200, 100, 300, 0]); app.activeDocument.artboards.add([400, 100, 500, 0]); 'ok'");
            var ra = ai.Call("rearrangeArtboards(2,10)");
            Check("Artboard matrisi: 3 artboard dizildi", Convert.ToInt32(ra["artboards"]) == 3);
        }

        #endregion

        #region Aynı Nesneler, tek sembole dönüştür

        /// <summary>
        /// Duplicates a blue rectangle with a gap, then selects matching objects with and without
        /// colour criteria after a red rectangle is added. Finally it turns the four blue
        /// rectangles into symbol instances.
        /// </summary>
        internal static void Test_W_SameTools(IllustratorBridge ai)
        {
            // mavi 20×10 mm dikdörtgen
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 300 * MM, 200 * MM);
function cm(c,m,y,k){ var x = new CMYKColor(); x.cyan=c; x.magenta=m; x.yellow=y; x.black=k; return x; }
var a = doc.pathItems.rectangle(190 * MM, 10 * MM, 20 * MM, 10 * MM); a.fillColor = cm(100,0,0,0); a.stroked = false;
doc.selection = null; a.selected = true; 'ok'");
            // Aralıkla Çoğalt: 3 kopya, 5 mm aralık; kaynak ve kopyalar seçili kalır
            var dup = ai.Call("duplicateGap(true,4,5)");
            // 4 in total means 3 copies, with the source and the copies left selected.
            Check("Aralıkla Çoğalt: 3 kopya", Convert.ToInt32(dup["copies"]) == 3, Convert.ToString(dup["copies"]));
            Check("4 nesne seçili", Js(ai, "app.activeDocument.selection.length + ''") == "4");
            string d = Js(ai, "Math.round((app.activeDocument.pathItems[0].left - app.activeDocument.pathItems[3].left) / MM * 10) / 10 + ''");
            Check("kopya adımı 25 mm (20+5)", Math.Abs(Math.Abs(double.Parse(d, CultureInfo.InvariantCulture)) - 75) < 0.2 || Math.Abs(Math.Abs(double.Parse(d, CultureInfo.InvariantCulture)) - 25) < 0.2, d);
            double len = Convert.ToDouble(dup["length"], CultureInfo.InvariantCulture);
            // 4 × 20 + 3 × 5 = 95 mm.
            Check("toplam uzunluk 4*20+3*5 = 95 mm", Math.Abs(len - 95) < 0.2, len.ToString(CultureInfo.InvariantCulture));

            // kırmızı dikdörtgen eklenir; yalnız bir mavi seçilip Aynı Objeleri Seç çalıştırılır
            Js(ai, @"
var doc = app.activeDocument; function cm(c,m,y,k){ var x = new CMYKColor(); x.cyan=c; x.magenta=m; x.yellow=y; x.black=k; return x; }
var o = doc.pathItems.rectangle(150 * MM, 10 * MM, 20 * MM, 10 * MM); o.fillColor = cm(0,100,0,0); o.stroked = false;
doc.selection = null; doc.pathItems[doc.pathItems.length - 1].selected = true; 'ok'");
            // Selects exactly one blue rectangle: the loop stops at the first path with cyan 100.
            Js(ai, "var d = app.activeDocument; d.selection = null; d.pathItems[d.pathItems.length - 1].selected = false; for (var i = 0; i < d.pathItems.length; i++) { var f = d.pathItems[i].fillColor; if (Math.round(f.cyan) === 100) { d.pathItems[i].selected = true; break; } } 'ok'");
            // The criteria are passed as an object literal string. With size, stroke, fill and
            // type on, the four blue rectangles match and the red one does not.
            var sel = ai.Call("selectSame(\"{width:true,height:true,outlineWidth:true,outlineColor:true,fillColor:true,type:true,text:false,curve:false,group:false}\",false)");
            Check("Aynı Objeleri Seç: 4 mavi seçildi, kırmızı seçilmedi", Convert.ToInt32(sel["selected"]) == 4, Convert.ToString(sel["selected"]));
            sel = ai.Call("selectSame(\"{width:true,height:true,outlineWidth:false,outlineColor:false,fillColor:false,type:true,text:false,curve:false,group:false}\",false)");
            // Without colour criteria the red rectangle matches on size and type too, so all five
            // are selected.
            Check("renk işaretsizken 5 nesne eşleşir", Convert.ToInt32(sel["selected"]) == 5, Convert.ToString(sel["selected"]));

            // 4 örnek tek tanıma bağlanır, kırmızı dikdörtgen dokunulmaz
            Js(ai, "var d = app.activeDocument; d.selection = null; for (var i = 0; i < d.pathItems.length; i++) { if (Math.round(d.pathItems[i].fillColor.cyan) === 100) { d.pathItems[i].selected = true; break; } } 'ok'");
            var sym = ai.Call("sameToSymbol()");
            // The four blue rectangles become instances, leaving the red one as the only path.
            Check("Tek Sembole Dönüştür: 4 örnek", Convert.ToInt32(sym["instances"]) == 4, Convert.ToString(sym["instances"]));
            // Counts distinct symbol names across instances; "4/1" means four instances of one
            // symbol.
            Check("4 sembol örneği tek tanıma bağlı", Js(ai, @"var s = app.activeDocument.symbolItems, n = {}, c = 0; for (var i = 0; i < s.length; i++) { if (!n[s[i].symbol.name]) { n[s[i].symbol.name] = 1; c++; } } s.length + '/' + c") == "4/1");
            Check("kırmızı dikdörtgen yerinde kaldı", Js(ai, "app.activeDocument.pathItems.length + ''") == "1");
        }

        #endregion

        #region Renk diyalogları, PDF dosya adı, PDF dışa aktarma

        /// <summary>
        /// Exercises addColor2 and setColor2 with separate fill and stroke switches, CMYK and RGB
        /// inputs, and protection of spot colours. Then checks the PDF file name and quantity
        /// rules.
        /// </summary>
        internal static void Test_W_ColorDialogs(IllustratorBridge ai)
        {
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
function cm(c,m,y,k){ var x = new CMYKColor(); x.cyan=c; x.magenta=m; x.yellow=y; x.black=k; return x; }
var a = doc.pathItems.rectangle(90 * MM, 10 * MM, 20 * MM, 20 * MM); a.fillColor = cm(10,20,30,40); a.stroked = true; a.strokeColor = cm(0,0,0,50); a.strokeWidth = 1;
var sp = doc.spots.add(); sp.name = 'CutContour'; sp.colorType = ColorModel.SPOT; sp.color = cm(0,100,0,0);
var sc = new SpotColor(); sc.spot = sp; sc.tint = 100;
var c = doc.pathItems.rectangle(60 * MM, 10 * MM, 20 * MM, 10 * MM); c.filled = false; c.stroked = true; c.strokeColor = sc; c.strokeWidth = 1;
doc.selection = null; a.selected = true; c.selected = true; 'ok'");
            // Judging by the checks, the first flag true means CMYK values, and the third and
            // fourth flags select fill and stroke; here only the fill is changed.
            var add = ai.Call("addColor2(true,[5,-5,0,10],true,false)");
            // Only the first rectangle has a fill, since the CutContour path has none, so exactly
            // one value changes.
            Check("Renk Ekle (yalnız dolgu): 1 değişti, spot atlanmadı (dolgusuz)", Convert.ToInt32(add["changed"]) == 1, Convert.ToString(add["changed"]));
            // Index 1 is the first rectangle, because the CutContour path created after it is
            // frontmost.
            string fill = Js(ai, @"var x = app.activeDocument.pathItems[1].fillColor; Math.round(x.cyan)+','+Math.round(x.magenta)+','+Math.round(x.yellow)+','+Math.round(x.black)");
            // 10+5, 20−5, 30+0, 40+10 = 15, 15, 30, 50.
            Check("dolgu 15,15,30,50", fill == "15,15,30,50", fill);
            string strk = Js(ai, "Math.round(app.activeDocument.pathItems[1].strokeColor.black) + ''");
            Check("çizgiye dokunulmadı (50)", strk == "50", strk);
            // çizgiye ekleme: CutContour spot rengi atlanır
            add = ai.Call("addColor2(true,[0,0,0,20],false,true)");
            // Stroke only: the first rectangle's stroke changes, while the CutContour stroke is
            // skipped and counted.
            Check("çizgi: CutContour spot korundu", Convert.ToInt32(add["spotSkipped"]) == 1 && Convert.ToInt32(add["changed"]) == 1, add["spotSkipped"] + "/" + add["changed"]);
            // A first flag of false means three RGB values. After conversion to CMYK, yellow must
            // have moved away from 30.
            add = ai.Call("addColor2(false,[0,0,40],true,false)");
            string fill2 = Js(ai, @"var x = app.activeDocument.pathItems[1].fillColor; Math.round(x.yellow) + ''");
            Check("RGB farkı CMYK renge dönüştürülerek uygulandı (sarı arttı)", Convert.ToInt32(add["changed"]) == 1 && int.Parse(fill2) != 30, fill2);
            Js(ai, "var d = app.activeDocument; d.selection = null; d.pathItems[1].selected = true; 'ok'");
            // Sets the fill from RGB (10,200,30) in a CMYK document and the stroke from CMYK black
            // 100.
            ai.Call("setColor2(\"{cmyk:false,v:[10,200,30]}\",\"{cmyk:true,v:[0,0,0,100]}\")");
            string setc = Js(ai, "var p = app.activeDocument.pathItems[1]; Math.round(p.fillColor.cyan) + '/' + Math.round(p.fillColor.magenta) + '/' + Math.round(p.strokeColor.black)");
            int[] setValues = setc.Split('/').Select(int.Parse).ToArray();
            // The green converts to CMYK with cyan above 50 and magenta below 30, and the stroke
            // black must be exactly 100.
            Check("Renk Ayarla: RGB yesil dolgu (belge CMYK) + siyah cizgi", setValues[0] > 50 && setValues[1] < 30 && setValues[2] == 100, setc);
            // The name joins with underscores the first word of the company, the product text
            // before its first digit, the code, the quantity and "Adet".
            Check("dosya adı kuralı", PdfExportDialog.PrintFileName("ORNEK TASARIM AJANSI", "Hyundai 14 x 14 mm ebatında", "BMV01", "250") == "ORNEK_Hyundai_BMV01_250_Adet",
                PdfExportDialog.PrintFileName("ORNEK TASARIM AJANSI", "Hyundai 14 x 14 mm ebatında", "BMV01", "250"));
            // The trailing number before the extension is the quantity: "... - Baski - 480.ai"
            // gives "480".
            Check("adet addan okunur", PdfExportDialog.QuantityFromName("12.10.2026 - Baski - 480.ai") == "480");
        }

        /// <summary>
        /// Exports only the selection, then the whole document, each written to a temporary file
        /// and moved into place.
        /// </summary>
        internal static void Test_W_PdfExport(IllustratorBridge ai)
        {
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 200 * MM, 100 * MM);
var a = doc.pathItems.rectangle(90 * MM, 10 * MM, 20 * MM, 20 * MM); var b = doc.pathItems.rectangle(50 * MM, 100 * MM, 30 * MM, 10 * MM);
doc.selection = null; a.selected = true; 'ok'");
            string dir = Path.Combine(Path.GetTempPath(), "i2m-pdfx-" + Guid.NewGuid().ToString("N"));
            // This is the final target path; the callback receives a different, temporary path and
            // converts it to forward slashes for the script.
            string pdf = Path.Combine(dir, "sel.pdf");
            // PDF geçici dosyaya yazılır, sonra hedefe taşınır
            PdfExportDialog.PublishAtomically(pdf, t => ai.Call("exportPdfSelection(" + IllustratorBridge.JsString(t.Replace('\\', '/')) + ",\"auto\")"));
            Check("seçim PDF'i yazıldı", File.Exists(pdf) && new FileInfo(pdf).Length > 500);
            // No leftover file with ".tmp" appended to the target name may remain.
            Check(".tmp artığı kalmadı", !File.Exists(pdf + ".tmp"));
            var rep = PdfTools.Analyze(pdf);
            // A selection export must be a single page.
            Check("PDF tek sayfa", rep.PageCount == 1, rep.PageCount.ToString());
            // The export must not leave an extra document open.
            Check("özgün belge hâlâ açık/etkin", Js(ai, "app.documents.length + ''") == "1");
            string all = Path.Combine(dir, "all.pdf");
            PdfExportDialog.PublishAtomically(all, t => ai.Call("exportPdf(" + IllustratorBridge.JsString(t.Replace('\\', '/')) + ",\"auto\",true)"));
            Check("tüm belge PDF'i yazıldı", File.Exists(all));
            try { Directory.Delete(dir, true); } catch { }
        }

        #endregion

        #region Renk kartelası

        /// <summary>
        /// Draws a colour card around a CMYK 40/60/20/5 rectangle and checks the number of boxes,
        /// the selection, and that one box keeps the source colour.
        /// </summary>
        internal static void Test_W_ColorVariants(IllustratorBridge ai)
        {
            Js(ai, @"
var doc = app.documents.add(DocumentColorSpace.CMYK, 300 * MM, 200 * MM);
var c = new CMYKColor(); c.cyan = 40; c.magenta = 60; c.yellow = 20; c.black = 5;
var r = doc.pathItems.rectangle(190 * MM, 10 * MM, 20 * MM, 20 * MM); r.fillColor = c; r.stroked = false;
doc.selection = null; r.selected = true; 'ok'");
            // kaynak rengin çevresinde varyant kutuları gruplanarak çizilir
            int kutu = Convert.ToInt32(ai.Call("colorVariants(12,10,1,200,6)")["variants"]);
            // Expects the source plus at least 8 variants, and at most 12 boxes in all.
            Check("kartela: kaynak + en az 8 varyant", kutu >= 9 && kutu <= 12, kutu.ToString());
            // The result group is the selection, and its path count must equal the reported
            // variant count.
            Check("grup seçili, kutu sayısı eşleşti", Js(ai, "var g = app.activeDocument.selection[0]; g.pathItems.length + ''") == kutu.ToString());
            // kutulardan biri kaynak reçeteyi taşır
            Check("ilk kutu kaynakla aynı reçete", Js(ai, "var p = app.activeDocument.selection[0].pathItems; var f = p[p.length - 1].fillColor; Math.round(f.cyan) + ',' + Math.round(f.magenta)") == "40,60" ||
                Js(ai, "var p = app.activeDocument.selection[0].pathItems; var f = p[0].fillColor; Math.round(f.cyan) + ',' + Math.round(f.magenta)") == "40,60");
        }

        #endregion

        #region Otomatik Güncelleme (sağlama, sürüm, yerine koyma)

        /// <summary>
        /// Runs a local HTTP server that serves a manifest and a zip. Checks the URL policy,
        /// version comparison, manifest retrieval, download with hash verification, rejection of an
        /// entry escaping its folder, the apply script, and the URL override file.
        /// </summary>
        internal static void Test_Q_Update(IllustratorBridge ai)
        {
            string root = Path.Combine(Path.GetTempPath(), "i2m-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // Declared outside try so the finally block can stop the listener even if setup fails
            // midway.
            HttpListener listener = null;
            try
            {
                // paket: APP.txt ve alt/x.txt içeren zip
                string stage = Path.Combine(root, "stage");
                // The package holds one top-level file and one file in a subfolder, so copying
                // must keep the folder structure.
                Directory.CreateDirectory(Path.Combine(stage, "alt"));
                File.WriteAllText(Path.Combine(stage, "APP.txt"), "yeni-surum");
                File.WriteAllText(Path.Combine(stage, "alt", "x.txt"), "x");
                string zip = Path.Combine(root, "paket.zip");
                System.IO.Compression.ZipFile.CreateFromDirectory(stage, zip);
                // Computes the zip's SHA-256 as uppercase hex without dashes, which is
                // BitConverter's format with the separators removed.
                string goodHash;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var fs = File.OpenRead(zip))
                    goodHash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");

                // yerel HTTP sunucusu manifest ve zip dosyasını verir
                int port = 18700 + new Random().Next(200);
                listener = new HttpListener();
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // manifestHash is captured by the server lambda, so assigning it later changes what
                // the next manifest request returns.
                string manifestHash = goodHash, manifestVersion = "9.9.9";
                // Serves requests until the listener stops. GetContext then throws, the catch ends
                // the loop, and because the thread is a background thread it cannot keep the
                // process alive.
                new Thread(() =>
                {
                    try
                    {
                        while (listener.IsListening)
                        {
                            var ctx = listener.GetContext();
                            byte[] body;
                            // Any path ending with update.json gets the manifest; every other path
                            // gets the zip bytes.
                            if (ctx.Request.Url.AbsolutePath.EndsWith("update.json"))
                            {
                                ctx.Response.ContentType = "application/json";
                                body = Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Updater.Manifest
                                {
                                    Version = manifestVersion,
                                    DownloadUrl = "http://127.0.0.1:" + port + "/paket.zip",
                                    Sha256 = manifestHash
                                }));
                            }
                            else body = File.ReadAllBytes(zip);
                            // Closing each response completes the request for the client.
                            ctx.Response.OutputStream.Write(body, 0, body.Length);
                            ctx.Response.Close();
                        }
                    }
                    catch { }
                }) { IsBackground = true }.Start();
                string url = "http://127.0.0.1:" + port + "/update.json";
                // Loopback HTTP must be allowed, remote HTTP refused, and HTTPS allowed.
                Check("loopback http adresi izinli, uzak http değil", Updater.IsAllowedUrl(url) && !Updater.IsAllowedUrl("http://example.com/x.json") && Updater.IsAllowedUrl("https://brisara.tr/x.json"));
                // A non-numeric version must never count as newer.
                Check("sürüm karşılaştırma: 9.9.9 > 0.1.0, 0.0.1 değil", Updater.IsNewer("9.9.9", new Version(0, 1, 0)) && !Updater.IsNewer("0.0.1", new Version(0, 1, 0)) && !Updater.IsNewer("abc", new Version(0, 1, 0)));
                // The manifest is parsed, and 9.9.9 counts as newer than 0.1.0.0.
                var man = Updater.CheckAsync(url, new Version(0, 1, 0, 0)).GetAwaiter().GetResult();
                Check("manifest okundu, yeni sürüm bulundu", man != null && man.Version == "9.9.9");
                // An equal version must mean no update.
                Check("aynı/eski sürümde güncelleme yok", Updater.CheckAsync(url, new Version(9, 9, 9, 0)).GetAwaiter().GetResult() == null);
                // Nothing listens on port 1, so the check must return null rather than throw.
                Check("ulaşılamayan adreste sessizce null", Updater.CheckAsync("http://127.0.0.1:1/nope.json", new Version(0, 1)).GetAwaiter().GetResult() == null);

                // doğru hash: iner, doğrulanır
                string saved = Updater.Download(man, Path.Combine(root, "dl"));
                // After a hash match the returned path must exist.
                Check("zip indirildi ve SHA-256 doğrulandı", File.Exists(saved));
                // yanlış hash: indirme reddedilir
                manifestHash = new string('0', 64);
                // The new manifest carries a 64-character hash that does not match the zip.
                var man2 = Updater.CheckAsync(url, new Version(0, 1)).GetAwaiter().GetResult();
                string hataMesaji = null;
                try { Updater.Download(man2, Path.Combine(root, "dl2")); }
                catch (Exception ex) { hataMesaji = ex.Message; }
                // The message must say verification failed, and the versioned zip must not remain
                // in the target folder.
                Check("hash uyuşmazsa indirme reddedilir ve dosya silinir", hataMesaji != null && hataMesaji.Contains("doğrulanamadı") && !File.Exists(Path.Combine(root, @"dl2\Illustrator2BrisaRa-9.9.9.zip")), hataMesaji);

                // zip-slip: hedef klasör dışına çıkan girdi reddedilir
                string evil = Path.Combine(root, "evil.zip");
                // The archive holds a single entry whose name climbs one folder up.
                using (var za = System.IO.Compression.ZipFile.Open(evil, System.IO.Compression.ZipArchiveMode.Create))
                using (var w = new StreamWriter(za.CreateEntry("../disari.txt").Open())) w.Write("x");
                hataMesaji = null;
                try { Updater.Extract(evil, Path.Combine(root, "ex")); }
                catch (Exception ex) { hataMesaji = ex.Message; }
                // Extraction must throw with a message about an invalid path, and nothing may be
                // written outside the target folder.
                Check("zip-slip girdisi reddedilir", hataMesaji != null && hataMesaji.Contains("geçersiz yol") && !File.Exists(Path.Combine(root, "disari.txt")), hataMesaji);

                // yerine koyma betiği paket dosyalarını kurulum klasörüne kopyalar
                string top = Updater.Extract(saved, Path.Combine(root, "ex2"));
                // The target folder holds an old APP.txt and an extra file that the package does
                // not contain.
                string installDirDownload = Path.Combine(root, "kurulu");
                Directory.CreateDirectory(installDirDownload);
                File.WriteAllText(Path.Combine(installDirDownload, "APP.txt"), "eski-surum");
                File.WriteAllText(Path.Combine(installDirDownload, "kalan.txt"), "dokunma");
                // The generated script copies the extracted files over the install folder, and the
                // process is awaited for up to 15 s.
                var pr = Updater.StartScript(Updater.WriteApplyScript(top, installDirDownload, 999999, false, "Illustrator2BrisaRa.exe"));
                pr.WaitForExit(15000);
                // APP.txt must hold the new text and the subfolder file must exist; the exit code
                // goes into the detail.
                Check("betik dosyaları yerine kopyaladı (APP.txt yeni, alt klasör var)",
                    File.ReadAllText(Path.Combine(installDirDownload, "APP.txt")) == "yeni-surum" && File.Exists(Path.Combine(installDirDownload, "alt", "x.txt")), "çıkış " + pr.ExitCode);
                // Files that are not in the package must stay untouched.
                Check("pakette olmayan dosyaya dokunulmadı", File.ReadAllText(Path.Combine(installDirDownload, "kalan.txt")) == "dokunma");
                // An existing folder must be reported writable and a missing one not.
                Check("yazılabilirlik denetimi", Updater.IsWritable(installDirDownload) && !Updater.IsWritable(Path.Combine(root, "yok-boyle-klasor")));

                // update-url.txt ile adres değiştirilir
                Check("update-url.txt ile adres değiştirilir", UpdateUrlOverride(root, url));
            }
            finally { try { listener?.Stop(); } catch { } try { Directory.Delete(root, true); } catch { } }
        }

        private static bool UpdateUrlOverride(string dir, string url)
        {
            // The file holds the URL plus a newline, so ManifestUrl must trim it. A folder without
            // the file must give the built-in default address.
            File.WriteAllText(Path.Combine(dir, "update-url.txt"), url + "\n");
            return Updater.ManifestUrl(dir) == url && Updater.ManifestUrl(Path.Combine(dir, "yok")) == "https://brisara.tr/downloads/illustrator/illustrator2brisara-update.json";
        }

        #endregion
    }
}
