/*
 * Keeps per-field opening defaults in field-defaults.json inside ctx.Dir and lets the user edit
 * them by double-clicking a text box. Wire runs once per box: it remembers the box's text as the
 * built-in value, applies any saved value and hooks the double-click to Edit. Edit reloads the
 * file, shows current, built-in and saved values, validates a new number, writes the whole map
 * back with Save and updates the box at once; resetting removes the entry instead. Load and Save
 * swallow every error, so a missing, broken or unwritable file only means built-in values are
 * used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Illustrator2BrisaRa.App
{
    // Alttaki değer kutularına çift tıklayınca açılan varsayılan düzenleyicisi.
    internal static class FieldDefaults
    {
        private static string PathFor(string dir) { return Path.Combine(dir, "field-defaults.json"); }

        // Harita ekran adı -> kayıtlı varsayılan. Bozuk ya da yok ise boş döner
        // (uygulama yerleşik varsayılanla açılır).
        internal static Dictionary<string, string> Load(string dir)
        {
            // Keys are ordinal, so names must match exactly including case; entries with an empty
            // key or a null value are skipped while copying.
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(PathFor(dir))) return map;
                Dictionary<string, string> saved = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(PathFor(dir), Encoding.UTF8));
                if (saved != null)
                {
                    foreach (KeyValuePair<string, string> item in saved)
                        if (!string.IsNullOrEmpty(item.Key) && item.Value != null) map[item.Key] = item.Value;
                }
            }
            catch { /* bozuk dosya: yerleşik varsayılanlar geçerli */ }
            return map;
        }

        internal static void Save(string dir, Dictionary<string, string> map)
        {
            try
            {
                Directory.CreateDirectory(dir);
                // The whole map is written each time, as UTF-8 without a byte-order mark; the
                // folder is created first so saving works even when it doesn't exist yet.
                File.WriteAllText(PathFor(dir), new JavaScriptSerializer().Serialize(map), new UTF8Encoding(false));
            }
            catch { /* yazılamadı: bir dahaki açılışta yerleşik değer geçerli olur */ }
        }

        // Alana çift tıklandığında açılır düzenleyiciyi bağlar.
        internal static void Wire(HostContext ctx, string name, TextBox box, string caption, string tab)
        {
            // Captured before the saved value is applied, so it holds the text the box was built
            // with; Edit shows it and the reset button restores it.
            string builtIn = box.Text ?? string.Empty;
            string saved;
            // An empty saved string is ignored and the box keeps its built-in text.
            if (Load(ctx.Dir).TryGetValue(name, out saved) && !string.IsNullOrEmpty(saved)) box.Text = saved;
            // The hint is appended to an existing string tooltip; any other kind of tooltip is
            // replaced.
            box.ToolTip = (box.ToolTip is string ? box.ToolTip + "\n" : "") + "Çift tık: bu alanın açılış varsayılanını değiştir.";
            box.MouseDoubleClick += delegate (object s, MouseButtonEventArgs e)
            {
                Edit(ctx, name, box, caption, tab, builtIn);
                e.Handled = true;
            };
        }

        /// <summary>
        /// Fields listed here only accept whole numbers and are stored without decimals.
        /// </summary>
        private static readonly HashSet<string> IntegerNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "HorizontalCountText", "VerticalCountText", "NestQuantityText", "DamlaSmallRunText"
        };

        private static void Edit(HostContext ctx, string name, TextBox box, string caption, string tab, string builtIn)
        {
            // Read fresh on every open, so entries saved for other fields since wiring are kept
            // when this map is written back.
            Dictionary<string, string> map = Load(ctx.Dir);
            string current; map.TryGetValue(name, out current);
            bool integer = IntegerNames.Contains(name);

            StackPanel body = new StackPanel { Margin = new Thickness(18) };
            body.Children.Add(new TextBlock { Text = caption, FontSize = 16, FontWeight = FontWeights.SemiBold });
            if (!string.IsNullOrEmpty(tab))
                body.Children.Add(new TextBlock { Text = tab + " sekmesi", Foreground = Brushes.SlateGray, Margin = new Thickness(0, 2, 0, 10) });

            Grid info = new Grid { Margin = new Thickness(0, 0, 0, 10) };
            info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            info.ColumnDefinitions.Add(new ColumnDefinition());
            // Adds one label/value row to the info grid, using the current row count as the new
            // row's index.
            Action<string, string> Line = delegate (string label, string value)
            {
                int row = info.RowDefinitions.Count;
                info.RowDefinitions.Add(new RowDefinition());
                TextBlock l = new TextBlock { Text = label, Foreground = Brushes.SlateGray, Margin = new Thickness(0, 2, 8, 2) };
                TextBlock v = new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 2) };
                Grid.SetRow(l, row); Grid.SetRow(v, row); Grid.SetColumn(v, 1);
                info.Children.Add(l); info.Children.Add(v);
            };
            Line("Şu anki değer", string.IsNullOrEmpty(box.Text) ? "(boş)" : box.Text);
            Line("Yerleşik varsayılan", string.IsNullOrEmpty(builtIn) ? "(boş)" : builtIn);
            Line("Kayıtlı varsayılan", string.IsNullOrEmpty(current) ? "(yok — yerleşik kullanılıyor)" : current);
            body.Children.Add(info);

            body.Children.Add(new TextBlock { Text = "Yeni varsayılan" + (integer ? " (tam sayı)" : string.Empty) });
            // Prefill order: the saved default, otherwise the box's current text, otherwise the
            // built-in value.
            TextBox input = new TextBox
            {
                Text = string.IsNullOrEmpty(current) ? (string.IsNullOrEmpty(box.Text) ? builtIn : box.Text) : current,
                Height = 36,
                FontSize = 15,
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(8, 4, 8, 4)
            };
            TextBlock error = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 0, 0, 6)
            };
            body.Children.Add(input);
            body.Children.Add(error);
            body.Children.Add(new TextBlock
            {
                Text = "Uygulama her açılışta bu alanı kayıtlı varsayılanla başlatır. Kaydedince alan hemen bu değere geçer.",
                Foreground = Brushes.SlateGray,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 12)
            });

            Button save = new Button { Content = "Varsayılan olarak kaydet", Height = 36, MinWidth = 190, IsDefault = true };
            // Enabled only when a saved default exists, since otherwise there is nothing to reset.
            Button reset = new Button { Content = "Yerleşiğe dön", Height = 36, MinWidth = 120, Margin = new Thickness(8, 0, 0, 0), IsEnabled = !string.IsNullOrEmpty(current) };
            Button cancel = new Button { Content = "İptal", Height = 36, MinWidth = 90, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(save); buttons.Children.Add(reset); buttons.Children.Add(cancel);
            body.Children.Add(buttons);

            Window dialog = new Window { Title = "Varsayılan Değer", Width = 520, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Content = body };
            save.Click += delegate
            {
                string raw = (input.Text ?? string.Empty).Trim();
                double value;
                // Checks run in order: the text must parse, integer fields must have no fraction,
                // and the value may be zero but not negative; each failure shows its message and
                // keeps the dialog open.
                try { value = (double)Ui.ParseNumber(raw); }
                catch { error.Text = "Sayısal bir değer yazın (ör. 12,5)."; error.Visibility = Visibility.Visible; return; }
                if (integer && value != Math.Truncate(value)) { error.Text = "Bu alan tam sayı ister."; error.Visibility = Visibility.Visible; return; }
                if (value < 0) { error.Text = "Değer sıfırdan küçük olamaz."; error.Visibility = Visibility.Visible; return; }
                // Stored in normalised form with the current culture: 3.14159 becomes 3.1416 and
                // 12.50 becomes 12.5 (12,5 under a Turkish locale), while integer fields go
                // through long, so 7.0 becomes 7.
                string normalized = integer
                    ? ((long)value).ToString(CultureInfo.CurrentCulture)
                    : value.ToString("0.####", CultureInfo.CurrentCulture);
                map[name] = normalized;
                Save(ctx.Dir, map);
                box.Text = normalized;
                dialog.DialogResult = true;
            };
            reset.Click += delegate
            {
                // Removing the key and saving makes later launches use the built-in value.
                map.Remove(name);
                Save(ctx.Dir, map);
                box.Text = builtIn ?? string.Empty;   // bu oturumda da yerleşiğe dön
                dialog.DialogResult = true;
            };
            dialog.Loaded += delegate
            {
                // Focusing and selecting the prefilled text lets typing replace it straight away.
                input.Focus(); Keyboard.Focus(input); input.SelectAll();
            };
            Modal.Show(dialog, ctx.Owner);
        }
    }
}
