/*
 * Builds three modal WPF dialogs that turn color and size choices for the current selection into
 * script calls and report the returned counts on the status line. CreateInputs supplies a CMYK/RGB
 * tab pair whose boxes Restrict filters while the user types or pastes. Read turns the active
 * tab's boxes into a range-checked int array, and Arr renders that array as a bracketed literal.
 * AddColor uses one signed tab pair for a per-channel shift, SetColor uses two unsigned pairs
 * (fill and outline), and SetSide keeps its lock checkbox state in a small file between runs. Each
 * dialog closes only after a successful call; validation or call errors show a warning and leave
 * it open.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Illustrator2BrisaRa.App
{
    internal static class ColorSizeDialogs
    {
        /// <summary>
        /// Boxes for one CMYK/RGB tab pair; tab index 0 is CMYK and index 1 is RGB, and callers use
        /// SelectedIndex == 0 to pick both the array and the cmyk flag.
        /// </summary>
        private sealed class ColorInputs
        {
            internal TextBox[] Cmyk;
            internal TextBox[] Rgb;
            internal TabControl Tabs;
        }

        /// <summary>
        /// Her iki sekme için de aynı girdi kutuları oluşturulur; sekme geçişi
        /// kutulardaki değerleri kaybettirmez, kullanıcı yalnız aktif sekmenin
        /// değerlerini uygular. Kutular: sadece rakam (eksili süreçte tek başta
        /// '-' da).
        /// </summary>
        private static ColorInputs CreateInputs(bool signed)
        {
            // Each box starts at "0"; there are four CMYK boxes and three RGB boxes, matching the
            // label arrays passed to Grid below.
            ColorInputs inputs = new ColorInputs
            {
                Cmyk = Enumerable.Range(0, 4).Select(_ => Field()).ToArray(),
                Rgb = Enumerable.Range(0, 3).Select(_ => Field()).ToArray(),
                Tabs = new TabControl { MinHeight = 160 }
            };
            // signed decides whether a leading '-' is accepted; Read applies the matching numeric
            // range later.
            foreach (TextBox box in inputs.Cmyk) Restrict(box, signed);
            foreach (TextBox box in inputs.Rgb) Restrict(box, signed);
            inputs.Tabs.Items.Add(new TabItem
            {
                Header = "CMYK",
                Content = Grid(new[] { "C", "M", "Y", "K" }, inputs.Cmyk, signed ? "-100 – 100" : "0 – 100")
            });
            inputs.Tabs.Items.Add(new TabItem
            {
                Header = "RGB",
                Content = Grid(new[] { "R", "G", "B" }, inputs.Rgb, signed ? "-255 – 255" : "0 – 255")
            });
            return inputs;
        }

        private static TextBox Field()
        {
            return new TextBox
            {
                Text = "0",
                Height = 32,
                Margin = new Thickness(0, 3, 0, 3),
                Padding = new Thickness(6, 3, 6, 3)
            };
        }

        /// <summary>
        /// Checks the text the edit would produce, not just the typed characters: it removes the
        /// current selection, inserts the new text at SelectionStart, and cancels the edit unless
        /// the result is an optional leading '-' followed only by digits. For example, typing "a"
        /// after "12" gives "12a" and is refused, while typing "-" into an empty box gives "-",
        /// which is accepted only in signed mode.
        /// </summary>
        private static void Restrict(TextBox box, bool signed)
        {
            Func<string, bool> ok = value =>
            {
                // An empty box is allowed so the user can clear it; Read rejects it later.
                if (string.IsNullOrEmpty(value)) return true;
                int index = value[0] == '-' ? 1 : 0;
                if (index == 1 && !signed) return false;
                // A lone '-' is allowed in signed mode so the user can begin typing a negative
                // number.
                if (index == value.Length) return signed; // tek '-'
                for (int i = index; i < value.Length; i++)
                    if (!char.IsDigit(value[i])) return false;
                return true;
            };
            box.PreviewTextInput += (s, e) =>
            {
                string current = box.Text ?? "";
                string next = current
                    .Remove(box.SelectionStart, box.SelectionLength)
                    .Insert(box.SelectionStart, e.Text);
                e.Handled = !ok(next);
            };
            DataObject.AddPastingHandler(box, (s, e) =>
            {
                // A paste with no Unicode text, or with empty text, is cancelled.
                if (!(e.DataObject.GetData(DataFormats.UnicodeText) is string text) || text.Length == 0) { e.CancelCommand(); return; }
                string current = box.Text ?? "";
                string next = current
                    .Remove(box.SelectionStart, box.SelectionLength)
                    .Insert(box.SelectionStart, text.Trim());
                if (!ok(next)) e.CancelCommand();
            });
            // Selecting all on focus lets typing replace the current value, including the default
            // "0".
            box.GotKeyboardFocus += (s, e) => box.SelectAll();
        }

        /// <summary>
        /// Lays out one row per label, with the label in a 50-unit column and the box in the
        /// remaining column. inputs must have at least as many entries as labels.
        /// </summary>
        private static Grid Grid(string[] labels, TextBox[] inputs, string hint)
        {
            Grid grid = new Grid { Margin = new Thickness(12, 8, 12, 12) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            for (int i = 0; i < labels.Length; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                TextBlock label = new TextBlock { Text = labels[i], VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 8, 4) };
                // The full type name is needed here because, inside this class, the name Grid
                // refers to this method in expression context.
                System.Windows.Controls.Grid.SetRow(label, i);
                grid.Children.Add(label);
                System.Windows.Controls.Grid.SetRow(inputs[i], i);
                System.Windows.Controls.Grid.SetColumn(inputs[i], 1);
                inputs[i].ToolTip = hint;
                grid.Children.Add(inputs[i]);
            }
            return grid;
        }

        /// <summary>
        /// The upper bound is 100 for CMYK and 255 for RGB; the lower bound is -max when signed and
        /// 0 otherwise. For example, a signed RGB value of "-300" fails because it is below -255.
        /// Empty text or a lone "-" fails TryParse and raises the same message.
        /// </summary>
        private static int[] Read(TextBox[] inputs, bool cmyk, bool signed)
        {
            int max = cmyk ? 100 : 255;
            int[] values = new int[inputs.Length];
            for (int i = 0; i < inputs.Length; i++)
            {
                if (!int.TryParse(inputs[i].Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) || v < (signed ? -max : 0) || v > max)
                    throw new InvalidOperationException((cmyk ? "CMYK" : "RGB") + " değerleri " + (signed ? "-" + max + " ile " + max : "0 ile " + max) + " arasında tam sayı olmalıdır.");
                values[i] = v;
            }
            return values;
        }

        /// <summary>
        /// Formats with the invariant culture, so {10,-5,0,0} always becomes "[10,-5,0,0]".
        /// </summary>
        private static string Arr(int[] v) { return "[" + string.Join(",", v.Select(x => x.ToString(CultureInfo.InvariantCulture))) + "]"; }

        /// <summary>
        /// Shifts channels of the selection's fill and/or outline by signed amounts taken from
        /// whichever tab is active.
        /// </summary>
        internal static void AddColor(HostContext ctx)
        {
            ctx.Guard(() =>
            {
                ctx.Ai.Call("sizeOfSelection()");
                ColorInputs inputs = CreateInputs(true);
                CheckBox applyFill = new CheckBox { Content = "Dolguya uygula", IsChecked = true, Margin = new Thickness(0, 8, 0, 3) };
                CheckBox applyOutline = new CheckBox { Content = "Çizgiye uygula", IsChecked = true, Margin = new Thickness(0, 3, 0, 8) };
                StackPanel panel = new StackPanel { Margin = new Thickness(16) };
                panel.Children.Add(new TextBlock { Text = "Pozitif değerler kanalı artırır, negatif değerler azaltır. Değerler sınırlar içinde tutulur. Degradelerde fark her renk durağına uygulanır; spot renkler (ör. CutContour) korunur.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
                panel.Children.Add(inputs.Tabs);
                panel.Children.Add(applyFill); panel.Children.Add(applyOutline);
                Button apply = new Button { Content = "Rengi Ekle", Height = 40, IsDefault = true, Margin = new Thickness(16, 8, 16, 16) };
                DockPanel body = new DockPanel();
                DockPanel.SetDock(apply, Dock.Bottom); body.Children.Add(apply);
                body.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                Window dialog = new Window { Title = "Renk Ekle", Width = 440, Height = 450, MinHeight = 360, Content = body };
                apply.Click += (s, e) =>
                {
                    // Only the active tab is read; values typed in the other tab are ignored.
                    bool cmyk = inputs.Tabs.SelectedIndex == 0;
                    int[] values;
                    try { values = Read(cmyk ? inputs.Cmyk : inputs.Rgb, cmyk, true); }
                    catch (Exception ex) { Modal.Message(dialog, ex.Message, "Renk Ekle", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    // At least one target must be checked before anything is sent.
                    if (applyFill.IsChecked != true && applyOutline.IsChecked != true)
                    { Modal.Message(dialog, "Dolgu veya çizgi seçin.", "Renk Ekle", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    try
                    {
                        // Arguments are, in order, the cmyk flag, the values, the fill flag and
                        // the outline flag, for example addColor2(true,[10,0,0,-5],true,false).
                        System.Collections.Generic.Dictionary<string, object> done = ctx.Ai.Call("addColor2(" + (cmyk ? "true" : "false") + "," + Arr(values) + "," + (applyFill.IsChecked == true ? "true" : "false") + "," + (applyOutline.IsChecked == true ? "true" : "false") + ")");
                        // The result must contain spotSkipped, gradientStops and changed; a
                        // missing key throws, and the catch below shows it as a warning with the
                        // dialog still open.
                        int spotSkipped = Convert.ToInt32(done["spotSkipped"]), stops = Convert.ToInt32(done["gradientStops"]);
                        // The gradient-stop and spot-skip sentences are added only when their
                        // counts are above zero.
                        ctx.Status(done["changed"] + " renk kanalı güncellendi." + (stops > 0 ? " Degrade durağı: " + stops + "." : "") + (spotSkipped > 0 ? " " + spotSkipped + " spot renk (ör. CutContour) korunmak için atlandı." : ""), false);
                        // Setting DialogResult closes the modal window; it is reached only after
                        // the call succeeds.
                        dialog.DialogResult = true;
                    }
                    catch (Exception ex) { Modal.Message(dialog, ex.Message, "Renk Ekle", MessageBoxButton.OK, MessageBoxImage.Warning); }
                };
                Modal.Show(dialog, ctx.Owner);
            });
        }

        /// <summary>
        /// Sets absolute colors, with separate tab pairs for fill and outline, so the fill can be
        /// given in CMYK while the outline is given in RGB.
        /// </summary>
        internal static void SetColor(HostContext ctx)
        {
            ctx.Guard(() =>
            {
                ctx.Ai.Call("sizeOfSelection()");
                ColorInputs fill = CreateInputs(false), outline = CreateInputs(false);
                CheckBox applyFill = new CheckBox { Content = "Dolgu rengini ayarla", IsChecked = true, Margin = new Thickness(0, 0, 0, 5) };
                // Outline starts unchecked, so by default only the fill is set.
                CheckBox applyOutline = new CheckBox { Content = "Çizgi rengini ayarla", IsChecked = false, Margin = new Thickness(0, 0, 0, 5) };
                StackPanel panel = new StackPanel { Margin = new Thickness(16) };
                panel.Children.Add(applyFill); panel.Children.Add(fill.Tabs);
                panel.Children.Add(new Separator { Margin = new Thickness(0, 8, 0, 8) }); panel.Children.Add(applyOutline); panel.Children.Add(outline.Tabs);
                Button apply = new Button { Content = "Rengi Ayarla", Height = 40, IsDefault = true, Margin = new Thickness(16, 8, 16, 16) };
                DockPanel body = new DockPanel();
                DockPanel.SetDock(apply, Dock.Bottom); body.Children.Add(apply);
                body.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                Window dialog = new Window { Title = "Renk Ayarla", Width = 470, Height = 650, MinHeight = 560, Content = body };
                apply.Click += (s, e) =>
                {
                    if (applyFill.IsChecked != true && applyOutline.IsChecked != true)
                    { Modal.Message(dialog, "Dolgu veya çizgi seçin.", "Renk Ayarla", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    try
                    {
                        // Builds an object literal such as {cmyk:true,v:[0,100,100,0]} from the
                        // active tab and wraps it with IllustratorBridge.JsString. A range error
                        // from Read lands in the catch below.
                        Func<ColorInputs, string> js = c =>
                        {
                            bool cm = c.Tabs.SelectedIndex == 0;
                            return IllustratorBridge.JsString("{cmyk:" + (cm ? "true" : "false") + ",v:" + Arr(Read(cm ? c.Cmyk : c.Rgb, cm, false)) + "}");
                        };
                        // An unchecked side is sent as a bare null and its boxes are never read,
                        // so invalid text in that side does not block the call.
                        string jsFill = applyFill.IsChecked == true ? js(fill) : "null", jsOutline = applyOutline.IsChecked == true ? js(outline) : "null";
                        System.Collections.Generic.Dictionary<string, object> done = ctx.Ai.Call("setColor2(" + jsFill + "," + jsOutline + ")");
                        ctx.Status(done["changed"] + " renk atandı.", false);
                        dialog.DialogResult = true;
                    }
                    catch (Exception ex) { Modal.Message(dialog, ex.Message, "Renk Ayarla", MessageBoxButton.OK, MessageBoxImage.Warning); }
                };
                Modal.Show(dialog, ctx.Owner);
            });
        }

        // ---------------------------------------------------------- size sets

        private static string LockPath(HostContext ctx)
        {
            // The file holds "1" for proportional and "0" for not.
            return System.IO.Path.Combine(ctx.Dir, "size-tool-lock.txt");
        }

        /// <summary>
        /// Kilitliyken diğer kenar seçili nesnenin en-boy oranıyla orantılı
        /// değişir (6×3 → 12×6); kilit kapalıysa seçili nesnenin oranı korunmaz,
        /// yalnız verilen kenar değişir (6×3 → 12×3). Kilit durumu hatırlanır.
        /// </summary>
        internal static void SetSide(HostContext ctx, bool width)
        {
            ctx.Guard(() =>
            {
                ctx.Ai.Call("sizeOfSelection()");
                // Defaults to proportional when the file is missing, unreadable, or contains
                // anything other than "0"; read errors are ignored.
                bool keep = true;
                try
                {
                    string path = LockPath(ctx);
                    if (System.IO.File.Exists(path)) keep = System.IO.File.ReadAllText(path).Trim() != "0";
                }
                catch { }
                string title = width ? "Aynı Genişlik" : "Aynı Yükseklik";
                TextBox input = new TextBox { Text = "50", Height = 34, Margin = new Thickness(12, 5, 12, 6), Padding = new Thickness(7, 3, 7, 3), FontSize = 15 };
                CheckBox lockBox = new CheckBox { Content = "En-boy oranını koru (kilit)", IsChecked = keep, Margin = new Thickness(12, 0, 12, 10), ToolTip = "İşaretliyse diğer kenar orantılı değişir (6×3 → 12×6). İşaretli değilse yalnız verilen kenar değişir (6×3 → 12×3)." };
                Button apply = new Button { Content = "Uygula", Width = 100, Height = 34, Margin = new Thickness(12, 0, 12, 12), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
                StackPanel panel = new StackPanel();
                panel.Children.Add(new TextBlock { Text = width ? "Genişlik (mm)" : "Yükseklik (mm)", Margin = new Thickness(12, 12, 12, 0) });
                panel.Children.Add(input); panel.Children.Add(lockBox); panel.Children.Add(apply);
                Window dialog = new Window { Title = title, Width = 330, Height = 205, ResizeMode = ResizeMode.NoResize, Content = panel };
                // Focusing and selecting the default "50" on load lets the user type a new size
                // straight away.
                dialog.Loaded += (s, e) => { input.Focus(); Keyboard.Focus(input); input.SelectAll(); };
                apply.Click += (s, e) =>
                {
                    decimal mm = Ui.ParseNumber(input.Text);
                    // Zero and negative sizes are refused before any call is made.
                    if (mm <= 0) { Modal.Message(dialog, "Ölçü sıfırdan büyük olmalıdır.", title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    bool proportional = lockBox.IsChecked == true;
                    // The lock state is saved before setSize runs, so it is remembered even if the
                    // resize fails; errors while writing are ignored.
                    try { System.IO.Directory.CreateDirectory(ctx.Dir); System.IO.File.WriteAllText(LockPath(ctx), proportional ? "1" : "0"); }
                    catch { }
                    try
                    {
                        // The size goes on the chosen axis and 0 on the other. For example, width
                        // 120 with the lock on sends setSize("width",120,0,true).
                        ctx.Ai.Call("setSize(\"" + (width ? "width" : "height") + "\"," + (width ? Ui.Inv(mm) + ",0" : "0," + Ui.Inv(mm)) + "," + (proportional ? "true" : "false") + ")");
                        ctx.Status("Seçili objeler " + mm.ToString("0.###", CultureInfo.CurrentCulture) + " mm " + (width ? "genişliğe" : "yüksekliğe") + " ayarlandı" + (proportional ? (width ? " (boy orantılı)." : " (en orantılı).") : (width ? " (boy sabit)." : " (en sabit).")), false);
                        dialog.DialogResult = true;
                    }
                    catch (Exception ex) { Modal.Message(dialog, ex.Message, title, MessageBoxButton.OK, MessageBoxImage.Warning); }
                };
                Modal.Show(dialog, ctx.Owner);
            });
        }
    }
}
