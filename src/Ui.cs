/*
 * Factory helpers that the feature tabs use to build controls with the same margins, sizes and
 * theme brushes. Each helper returns a new, unparented element for the caller to place. The file
 * also holds a modal input dialog, a yes/no confirmation, and number parsing and formatting that
 * ignore the current culture.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Illustrator2BrisaRa.App
{
    internal static class Ui
    {
        internal static TextBlock Head(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13.5,
                Margin = new Thickness(0, 14, 0, 6),
            };
        }

        internal static TextBlock Note(string text)
        {
            return new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Theme.MutedBrush,
                FontSize = 11.5,
                Margin = new Thickness(0, 2, 0, 4),
            };
        }

        /// <summary>
        /// A NaN width means no minimum (MinWidth 0). The primary flag applies Theme.PrimaryStyle
        /// only when it is not null, otherwise the default button style stays.
        /// </summary>
        internal static Button Btn(string text, Action click, string tip = null, double width = double.NaN, bool primary = false)
        {
            var b = new Button
            {
                Content = text,
                Height = 32,
                Margin = new Thickness(0, 3, 8, 3),
                ToolTip = tip,
                MinWidth = double.IsNaN(width) ? 0 : width,
            };
            if (primary)
            {
                var style = Theme.PrimaryStyle;
                if (style != null) b.Style = style;
            }
            b.Click += (_, __) => click();
            return b;
        }

        internal static Button Primary(string text, Action click, string tip = null)
        {
            return Btn(text, click, tip, double.NaN, true);
        }

        internal static WrapPanel Wrap(params UIElement[] children)
        {
            var panel = new WrapPanel();
            foreach (var c in children) panel.Children.Add(c);
            return panel;
        }

        // Sade ızgara: iki sütun, her hücre eşit.
        internal static System.Windows.Controls.Primitives.UniformGrid Grid2(params UIElement[] children)
        {
            // Buttons passed in are changed in place: height 40 and margin 3 override what Btn
            // set. An odd child count leaves the last row half empty.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            foreach (var child in children)
            {
                if (child is Button b)
                {
                    b.Height = 40;
                    b.Margin = new Thickness(3);
                }
                grid.Children.Add(child);
            }
            return grid;
        }

        internal static WrapPanel Row(params UIElement[] children)
        {
            var panel = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            foreach (var c in children) panel.Children.Add(c);
            return panel;
        }

        internal static TextBlock Lbl(string text)
        {
            return new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        }

        internal static TextBox Box(string text, double width = 70)
        {
            return new TextBox { Text = text, Width = width, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, Height = 26 };
        }

        /// <summary>
        /// Callers fill Label and Value; Ask creates and assigns Box.
        /// </summary>
        internal sealed class Field
        {
            public string Label;
            public string Value;
            internal TextBox Box;
        }

        /// <summary>
        /// Shows one labeled box per field, in order, and returns their texts in the same order.
        /// Returns null when the dialog is cancelled or closed any other way. A null Value starts
        /// as an empty box.
        /// </summary>
        internal static string[] Ask(Window owner, string title, params Field[] fields)
        {
            var panel = new StackPanel { Margin = new Thickness(14) };
            foreach (var f in fields)
            {
                panel.Children.Add(new TextBlock { Text = f.Label, Margin = new Thickness(0, 4, 0, 2) });
                f.Box = new TextBox { Text = f.Value ?? string.Empty, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
                panel.Children.Add(f.Box);
            }
            // IsDefault makes Enter press OK, and IsCancel makes Esc close the dialog with a false
            // result.
            var ok = new Button { Content = "Tamam", Width = 90, Height = 30, IsDefault = true, Margin = new Thickness(0, 12, 6, 0) };
            var cancel = new Button { Content = "İptal", Width = 90, Height = 30, IsCancel = true, Margin = new Thickness(0, 12, 0, 0) };
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } };
            panel.Children.Add(row);
            var dialog = new Window
            {
                Title = title, Content = panel, Width = 360, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            };
            Modal.Prepare(dialog, owner, null);
            // Setting DialogResult to true closes the dialog; this is the only path that returns
            // the texts.
            ok.Click += (_, __) => dialog.DialogResult = true;
            dialog.Loaded += (_, __) =>
            {
                // With zero fields nothing is focused, and a confirmed dialog returns an empty
                // array.
                if (fields.Length > 0) { fields[0].Box.Focus(); fields[0].Box.SelectAll(); }
            };
            if (dialog.ShowDialog() != true) return null;
            return fields.Select(f => f.Box.Text).ToArray();
        }

        internal static bool Confirm(Window owner, string text, string title)
        {
            return MessageBox.Show(owner, text, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Treats the last comma or dot as the decimal separator and drops every other one as
        /// grouping. Spaces are removed first, so "1 000" gives 1000.
        /// </summary>
        internal static decimal ParseNumber(string text)
        {
            string s = (text ?? "").Trim().Replace(" ", "");
            int lastComma = s.LastIndexOf(',');
            int lastDot = s.LastIndexOf('.');
            int lastSep = Math.Max(lastComma, lastDot);
            if (lastSep >= 0)
            {
                // Example: in "1.234,5" the last separator sits at index 5, giving "1234" + "." +
                // "5" = 1234.5. "1,234" gives 1.234, not 1234. Blank or null input reaches
                // TryParse as "" and throws.
                s = s.Substring(0, lastSep).Replace(",", "").Replace(".", "") + "." + s.Substring(lastSep + 1);
            }
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal value))
            {
                return value;
            }
            throw new InvalidOperationException("Geçersiz sayı: " + text);
        }

        internal static string Inv(decimal value)
        {
            // Invariant culture always writes a dot, so ParseNumber reads the output back
            // unchanged.
            return value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string Inv(double value)
        {
            // "R" round-trips, so parsing the text back yields the same double.
            return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
