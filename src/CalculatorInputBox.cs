/*
 * The small prompt a Hesap formula opens for a value it lacks: one text box under the given title,
 * Tamam/İptal. With the numeric flag, Tamam accepts only a number (either decimal separator).
 * Answer is the text typed, read after ShowDialog() returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    internal sealed class CalculatorInputBox : Window
    {
        private readonly TextBox _box = new TextBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };

        public CalculatorInputBox(string title, bool numeric)
        {
            Title = title; Width = 340; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 13;
            var hint = new TextBlock { Foreground = Brushes.Firebrick, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed, Text = "Bir sayı girin (örnek: 12,5)." };
            var ok = new Button { Content = "Tamam", Width = 90, Height = 30, IsDefault = true, Margin = new Thickness(0, 12, 6, 0) };
            var cancel = new Button { Content = "İptal", Width = 90, Height = 30, IsCancel = true, Margin = new Thickness(0, 12, 0, 0) };
            ok.Click += (_, _) =>
            {
                if (numeric && !CalculatorEngine.TryParseNumber(_box.Text, out _)) { hint.Visibility = Visibility.Visible; _box.Focus(); _box.SelectAll(); return; }
                Answer = _box.Text.Trim(); DialogResult = true;
            };
            var panel = new StackPanel { Margin = new Thickness(14) };
            panel.Children.Add(new TextBlock { Text = title, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
            panel.Children.Add(_box);
            panel.Children.Add(hint);
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
            Content = panel;
            Loaded += (_, _) => _box.Focus();
        }

        /// <summary>The confirmed text; null until Tamam.</summary>
        public string Answer { get; private set; }
    }
}
