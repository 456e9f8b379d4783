/*
 * Builds the calculator tab's UI: a selection summary, a keypad, a formula box with three numeric
 * inputs, a run button, a document-link section and a list of saved formulas. Running a formula
 * first refreshes the metrics. It then builds the key set from those metrics and the three parsed
 * inputs and hands both to CalculatorFunctionEngine.Execute, which can ask the user for values
 * through a CalculatorInputBox. The result goes to the result line and to the shared Keypad. Saved
 * formulas live in one in-memory list that is loaded once from calculator-functions.json in
 * ctx.Dir and rewritten whole after every save, delete or import.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    internal sealed class CalcTab : FeatureTab
    {
        /// <summary>
        /// Each Build call overwrites this field, so the run handler always writes to the keypad of
        /// the most recently built tab.
        /// </summary>
        internal static CalcKeypad Keypad;

        public CalcTab() { }
        internal override string Title { get { return "Hesap"; } }
        internal override int Order { get { return 10; } }
        internal override UIElement Build(HostContext ctx)
        {
            var selection = new TextBlock { FontFamily = new FontFamily("Consolas"), Margin = new Thickness(0, 4, 0, 8) };
            var formula = new TextBox { AcceptsReturn = true, MinHeight = 90, Text = "{sonuc} = {seciliObjeEn_mm} * {seciliObjeBoy_mm} / 100", FontFamily = new FontFamily("Consolas") };
            var input = Ui.Box("1", 70); var currency = Ui.Box("1", 70); var vat = Ui.Box("20", 70);
            var result = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 8) };
            var link = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
            Action update = () =>
            {
                var f = formula.Text;
                // Sets the two host flags from whether the formula text uses these keys. The flags
                // are set again on every edit and once during build, so they match the default
                // formula before any typing.
                ctx.WantTrueArea = CalculatorKeys.Uses(f, "seciliObjeGercekAlan");
                ctx.WantCut = CalculatorKeys.Uses(f, "seciliObjeToplamKesim");
            };
            formula.TextChanged += (a, b) => update();
            update();
            // Seçim satırının yalnızca kendisi yenilenir; panel yeniden kurulmaz, sayı kutuları
            // ve odak korunur.
            ctx.MetricsRefreshed += () =>
            {
                selection.Text = DescribeMetrics(ctx.Metrics);
                // Any failure while reading the link is swallowed, so the previous link text
                // stays. A missing "link" value shows the no-link text instead.
                try { object l; ctx.Ai.Call("getLink()").TryGetValue("link", out l); link.Text = l == null ? "(bağlantı yok)" : Convert.ToString(l); } catch { }
            };

            var run = Ui.Primary("Çalıştır", () => ctx.Guard(() =>
            {
                // Refreshing first makes the keys reflect the current selection. With the default
                // formula, a width of 200 mm and a height of 50 mm give 200 * 50 / 100 = 100.
                ctx.RefreshMetrics();
                var keys = CalculatorKeys.Build(ctx.Metrics, Ui.ParseNumber(input.Text), Ui.ParseNumber(currency.Text), Ui.ParseNumber(vat.Text));
                var value = CalculatorFunctionEngine.Execute(formula.Text, keys, (title, numeric) =>
                {
                    // The prompt callback returns null when the dialog is cancelled or closed
                    // without confirming.
                    var box = new CalculatorInputBox(title, numeric) { Owner = ctx.Owner };
                    return box.ShowDialog() == true ? box.Answer : null;
                });
                // The result line shows at most four decimals in the current culture (3.14159
                // becomes "3.1416"), while the keypad gets the full "G" precision.
                result.Text = "= " + value.ToString("0.####", CultureInfo.CurrentCulture);
                Keypad.SetResult(value, "F = " + value.ToString("G", CultureInfo.CurrentCulture));
                ctx.Status("Hesaplandı.");
            }));
            // The sample JSON is escaped with JsString so it can be embedded in the script call.
            // The refresh afterwards fires MetricsRefreshed, which updates the link line.
            var demo = Ui.Btn("Deneme bağlantısı yaz", () => ctx.Guard(() => { ctx.Ai.Call("setLink(" + IllustratorBridge.JsString(SampleLinkJson()) + ")"); ctx.RefreshMetrics(); }));
            // Clearing writes an empty string literal as the link, then refreshes so the link line
            // shows the new state.
            var clear = Ui.Btn("Bağlantıyı sil", () => ctx.Guard(() => { ctx.Ai.Call("setLink(\"\")"); ctx.RefreshMetrics(); }));

            var body = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            body.Children.Add(Ui.Head("Seçim"));
            body.Children.Add(selection);
            var keypad = new CalcKeypad(ctx.Dir);
            // A keypad value replaces the "giriş" input text with up to ten decimals.
            keypad.UseAsInput += v => input.Text = v.ToString("0.##########", CultureInfo.CurrentCulture);
            Keypad = keypad;
            body.Children.Add(Ui.Head("Hesap Makinesi"));
            body.Children.Add(keypad.Panel);
            body.Children.Add(Ui.Head("Hesap Makinesi Fonksiyonu"));
            body.Children.Add(formula);
            body.Children.Add(Ui.Row(Ui.Lbl("giriş"), input, Ui.Lbl("döviz"), currency, Ui.Lbl("kdv"), vat));
            body.Children.Add(run);
            body.Children.Add(result);
            body.Children.Add(Ui.Head("Belge Bağlantısı (XMP)"));
            body.Children.Add(link);
            body.Children.Add(Ui.Row(demo, clear));

            var saved = new ListBox { Height = 90, DisplayMemberPath = "Name" };
            var functions = new List<CalculatorFunctionDefinition>();
            var file = Path.Combine(ctx.Dir, "calculator-functions.json");
            // Set when the file exists but could not be loaded: the first write copies it to
            // ".bozuk" beside it, so the formulas it holds are not lost.
            bool unreadable = false;
            Action persist = () =>
            {
                Directory.CreateDirectory(ctx.Dir);
                if (unreadable && File.Exists(file)) File.Copy(file, file + ".bozuk", true);
                unreadable = false;
                // The whole list is written as UTF-8 without a byte-order mark, and the folder is
                // created first in case it does not exist yet.
                File.WriteAllText(file, new JavaScriptSerializer().Serialize(functions), new UTF8Encoding(false));
            };
            // Resetting ItemsSource to null and then to a fresh copy forces the ListBox to re-read
            // items that changed in place, such as an overwritten formula.
            Action show = () => { saved.ItemsSource = null; saved.ItemsSource = functions.ToList(); };
            Action<string> load = path =>
            {
                try
                {
                    var loaded = new JavaScriptSerializer().Deserialize<List<CalculatorFunctionDefinition>>(File.ReadAllText(path));
                    // Loaded entries are appended, not swapped in, and entries without a name or
                    // formula are dropped.
                    if (loaded != null) functions.AddRange(loaded.Where(f => f != null && !string.IsNullOrWhiteSpace(f.Name) && !string.IsNullOrWhiteSpace(f.Formula)));
                }
                catch { unreadable = true; /* bozuk dosya sekmeyi düşürmez */ }
            };
            if (File.Exists(file)) load(file);
            show();
            var saveFunction = Ui.Btn("Kaydet", () => ctx.Guard(() =>
            {
                // The formula must pass Analyze before the name prompt opens. The thrown message
                // is handled by ctx.Guard.
                var issue = CalculatorFunctionEngine.Analyze(formula.Text, null);
                if (issue != null) throw new InvalidOperationException(issue);
                var selected = saved.SelectedItem as CalculatorFunctionDefinition;
                // The suggested name is the selected entry's name, or otherwise the next number:
                // with three saved functions it offers "F4".
                var a = Ui.Ask(ctx.Owner, "Fonksiyonu kaydet", new[] { new Ui.Field { Label = "Ad", Value = selected != null ? selected.Name : "F" + (functions.Count + 1) } });
                if (a == null || string.IsNullOrWhiteSpace(a[0])) return;
                // The trimmed name is matched without regard to case. A match only gets its
                // Formula replaced and keeps its Id and CurrencyCode; a new entry gets a fresh Id.
                var existing = functions.FirstOrDefault(f => string.Equals(f.Name, a[0].Trim(), StringComparison.OrdinalIgnoreCase));
                if (existing != null) existing.Formula = formula.Text;
                else functions.Add(new CalculatorFunctionDefinition { Id = Guid.NewGuid().ToString("N"), Name = a[0].Trim(), Formula = formula.Text, CurrencyCode = "TL" });
                persist(); show(); ctx.Status("Fonksiyon kaydedildi.");
            }), "Formül kutusundaki metin; yazım denetimi (Analyze) geçmeden kaydedilmez.");
            var open = Ui.Btn("Formülü Aç", () => { var f = saved.SelectedItem as CalculatorFunctionDefinition; if (f != null) formula.Text = f.Formula; });
            // The formula text is set first, which also fires the TextChanged flag update, and
            // then a click is raised on the run button so its guarded handler does the work.
            var invoke = Ui.Primary("Çalıştır", () => { var f = saved.SelectedItem as CalculatorFunctionDefinition; if (f != null) { formula.Text = f.Formula; run.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); } });
            // The entry is removed only after confirmation, and the file is rewritten at once.
            var remove = Ui.Btn("Sil", () => { var f = saved.SelectedItem as CalculatorFunctionDefinition; if (f != null && Ui.Confirm(ctx.Owner, "'" + f.Name + "' silinsin mi?", "Fonksiyon sil")) { functions.Remove(f); persist(); show(); } });
            var import = Ui.Btn("Corel'den İçe Aktar", () => ctx.Guard(() =>
            {
                var corel = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Corel2BrisaRa", "calculator-functions.json");
                if (!File.Exists(corel)) throw new InvalidOperationException("Corel2BrisaRa fonksiyon dosyası bulunamadı.");
                var before = functions.Count;
                var loaded = new JavaScriptSerializer().Deserialize<List<CalculatorFunctionDefinition>>(File.ReadAllText(corel)) ?? new List<CalculatorFunctionDefinition>();
                // Because the filter is evaluated lazily, each imported entry is checked against
                // the list as it grows. A name repeated inside the imported file is therefore kept
                // only once, the first time it appears.
                foreach (var f in loaded.Where(f => f != null && !string.IsNullOrWhiteSpace(f.Formula) && !functions.Any(x => string.Equals(x.Name, f.Name, StringComparison.OrdinalIgnoreCase)))) functions.Add(f);
                // The reported count is the growth of the list: five functions before and eight
                // after gives "3".
                persist(); show(); ctx.Status((functions.Count - before) + " fonksiyon içe aktarıldı.");
            }), "Corel2BrisaRa'de kayıtlı fonksiyonlar kopyalanır (aynı ada sahip olanlar atlanır).");
            body.Children.Add(Ui.Head("Kayıtlı fonksiyonlar"));
            body.Children.Add(saved);
            body.Children.Add(Ui.Wrap(saveFunction, open, invoke, remove, import));
            return body;
        }

        /// <summary>
        /// Returns the no-document message when "hasDocument" is missing or false. The zero-based
        /// "artboardIndex" is shown plus one, so index 0 of 3 reads "1/3".
        /// </summary>
        internal static string DescribeMetrics(Dictionary<string, object> m)
        {
            object has;
            if (!m.TryGetValue("hasDocument", out has) || !(bool)has) return "Açık belge yok.";
            var text = new StringBuilder();
            text.AppendLine("Belge: " + m["name"] + "  (artboard " + (Convert.ToInt32(m["artboardIndex"]) + 1) + "/" + m["artboardCount"] + ", " + m["colorSpace"] + ")");
            text.AppendLine("Artboard: " + F(m, "artboardWidthMm") + " × " + F(m, "artboardHeightMm") + " mm");
            text.AppendLine("Seçili nesne: " + m["count"]);
            // Size and area lines appear only when something is selected. True area also needs its
            // key to be present, while cut length prints whenever its key exists, even with no
            // selection.
            if (CalculatorKeys.Number(m, "count") > 0)
            {
                text.AppendLine("En × Boy: " + F(m, "widthMm") + " × " + F(m, "heightMm") + " mm");
                text.AppendLine("Alan: " + F(m, "areaMm2") + " mm²   Uzunluk: " + F(m, "lengthMm") + " mm");
                if (m.ContainsKey("trueAreaMm2")) text.AppendLine("Gerçek alan: " + F(m, "trueAreaMm2") + " mm²");
            }
            if (m.ContainsKey("cutLengthMm")) text.AppendLine("Toplam kesim: " + F(m, "cutLengthMm") + " mm");
            // TrimEnd removes the newline left by the last AppendLine.
            return text.ToString().TrimEnd();
        }
        /// <summary>
        /// Formats with at most two decimals in the current culture and no trailing zeros, so 10
        /// gives "10" and 12.5 gives "12.5".
        /// </summary>
        private static string F(Dictionary<string, object> m, string key) { return CalculatorKeys.Number(m, key).ToString("0.##", CultureInfo.CurrentCulture); }

        internal static string SampleLinkJson()
        {
            // Every call creates new GUIDs, so each sample link written is different while the
            // names and code stay fixed.
            var link = new AiDocumentLink { CompanyId = Guid.NewGuid(), CustomerId = Guid.NewGuid(), ProductId = Guid.NewGuid(), CustomerName = "Deneme Müşteri", ProductCode = "DNM001", ProductName = "Deneme Ürün" };
            return new JavaScriptSerializer().Serialize(link);
        }
    }
}
