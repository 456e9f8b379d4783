/*
 * Builds a WPF calculator panel and routes its on-screen keys, typed characters, shortcut keys and
 * clipboard pastes into a CalculatorEngine through Press or SetValue. After each change, Refresh
 * redraws the display, the memory and VAT combos and the history list from three in-memory
 * collections. Memory channels, VAT rates and history are loaded from text files in the given
 * directory at construction and rewritten in full by SaveState after each change. The constructor
 * must load state and apply defaults before BuildUi and Refresh, because Refresh assumes at least
 * one channel and one rate exist.
 */
using Corel2BrisaRa.Addin;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using HorizontalAlignment = System.Windows.HorizontalAlignment;

namespace Illustrator2BrisaRa.App;

internal sealed class CalcKeypad
{
    /// <summary>
    /// Folder holding the three state files; SaveState creates it if missing.
    /// </summary>
    private readonly string _dir;
    /// <summary>
    /// Holds the current value, display text and expression; the keypad only forwards keys and
    /// reads these back.
    /// </summary>
    internal readonly CalculatorEngine Engine = new();
    internal readonly StackPanel Panel = new();
    private readonly TextBlock _expression = new() { HorizontalAlignment = HorizontalAlignment.Right, Foreground = System.Windows.Media.Brushes.Gray, FontSize = 12, Text = " " };
    private readonly TextBlock _display = new() { HorizontalAlignment = HorizontalAlignment.Right, FontSize = 28, FontWeight = FontWeights.SemiBold, Text = "0" };
    private readonly ComboBox _memory = new() { Width = 70, Height = 30, Margin = new Thickness(0, 0, 6, 0) };
    private readonly ComboBox _vat = new() { Width = 70, Height = 30, IsEditable = true, Margin = new Thickness(0, 0, 6, 0) };
    private readonly ListBox _history = new() { Height = 110, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Channel name to value; Keys.First() is the fallback whenever the combo has no usable
    /// selection.
    /// </summary>
    private readonly Dictionary<string, decimal> _memorySlots = new();
    /// <summary>
    /// Sorted again after each addition from the keypad, but loaded in file order.
    /// </summary>
    private readonly List<decimal> _vatRates = new();
    /// <summary>
    /// Newest entry first, capped at 200 lines.
    /// </summary>
    private readonly List<string> _historyLines = new();
    /// <summary>
    /// Raised with the engine's current value by the function-input button; with no subscribers
    /// nothing happens.
    /// </summary>
    internal event Action<decimal> UseAsInput;
    internal CalcKeypad(string dir)
    {
        _dir = dir; LoadState();
        // Defaults apply only when the files gave nothing (M1 = 0; rates 1, 10, 20), so Refresh's
        // First() and [0] never meet an empty collection.
        if (_memorySlots.Count == 0) _memorySlots["M1"] = 0; if (_vatRates.Count == 0) _vatRates.AddRange(new[] { 1m, 10m, 20m });
        BuildUi(); Refresh();
    }
    internal decimal Value => Engine.Value;
    /// <summary>
    /// Pushes an outside result into the engine; unlike Press, the history line is the given
    /// expression alone, without the display value.
    /// </summary>
    internal void SetResult(decimal value, string expression) { Engine.SetConvertedValue(value, expression); AddHistory(expression); Refresh(); }
    private void BuildUi()
    {
        Border display = new() { Padding = new Thickness(10), MinHeight = 70, Background = System.Windows.Media.Brushes.White, BorderBrush = System.Windows.Media.Brushes.LightGray, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Margin = new Thickness(0,4,0,6), Cursor = Cursors.Hand, ToolTip = "Çift tıkla: işlem geçmişi • Sağ tık: değeri kopyala" };
        StackPanel displayStack = new(); displayStack.Children.Add(_expression); displayStack.Children.Add(_display); display.Child = displayStack;
        // A double click toggles the history list; single clicks do nothing here.
        display.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) _history.Visibility = _history.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; };
        // Clipboard exceptions are swallowed so a busy clipboard cannot crash the panel; the same
        // pattern recurs below.
        display.MouseRightButtonUp += (_, _) => { try { System.Windows.Clipboard.SetText(Engine.Display); } catch { } };
        Panel.Children.Add(display);

        WrapPanel memoryBar = new() { Margin = new Thickness(0,0,0,4) };
        memoryBar.Children.Add(_memory);
        // The label shows a typographic minus, but the key passed on stays "M-", which is what
        // Memory matches.
        foreach (string key in new[] { "M+", "M-", "MR", "MC" }) { Button b = Ui.Btn(key.Replace("-", "−"), () => Memory(key), null, 46, false); b.Margin = new Thickness(0,0,4,0); memoryBar.Children.Add(b); }
        // Picks the lowest unused number: with M1 and M3 present the new channel is M2, which then
        // becomes selected.
        Button add = Ui.Btn("+ Kanal", () => { int i = 1; while (_memorySlots.ContainsKey("M" + i)) i++; _memorySlots["M" + i] = 0m; SaveState(); Refresh("M" + i); }, "Yeni bellek kanalı");
        // At least one channel always remains; after removal Refresh falls back to the first
        // channel.
        Button remove = Ui.Btn("− Kanal", () => { string selected = _memory.SelectedItem as string; if (selected != null && _memorySlots.Count > 1) { _memorySlots.Remove(selected); SaveState(); Refresh(); } }, "Seçili kanalı sil");
        memoryBar.Children.Add(add); memoryBar.Children.Add(remove); Panel.Children.Add(memoryBar);

        WrapPanel vatBar = new() { Margin = new Thickness(0,0,0,4) };
        vatBar.Children.Add(Ui.Lbl("KDV %")); vatBar.Children.Add(_vat);
        vatBar.Children.Add(Ui.Btn("KDV Ekle", () => Vat(true))); vatBar.Children.Add(Ui.Btn("KDV'siz", () => Vat(false)));
        // A typed rate is added only if it parses in the current culture, is not negative and is
        // not already listed. For example, "8,5" under a comma-decimal culture gives 8.5, which is
        // inserted in sorted order and selected.
        vatBar.Children.Add(Ui.Btn("+ Oran", () => { if (decimal.TryParse(_vat.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal rate) && rate >= 0 && !_vatRates.Contains(rate)) { _vatRates.Add(rate); _vatRates.Sort(); SaveState(); Refresh(vat: rate); } }, "Yazılı oranı listeye ekle"));
        // Removal needs more than one rate left and a typed value equal to a listed rate.
        vatBar.Children.Add(Ui.Btn("− Oran", () => { if (_vatRates.Count > 1 && decimal.TryParse(_vat.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal rate) && _vatRates.Remove(rate)) { SaveState(); Refresh(); } }));
        Panel.Children.Add(vatBar);

        // Entries are engine commands; the next loop maps each one to its button glyph.
        string[][] map = { new[] { "%", "CE", "C", "Backspace" }, new[] { "7", "8", "9", "/" }, new[] { "4", "5", "6", "*" }, new[] { "1", "2", "3", "-" }, new[] { "Negate", "0", "Decimal", "+" } };
        UniformGrid grid = new() { Columns = 4, Rows = 5 };
        foreach (string[] row in map) foreach (string action in row)
        {
            // Only the caption changes; the click still sends the command name, and Decimal shows
            // the culture's separator.
            string text = action == "Backspace" ? "⌫" : action == "Negate" ? "±" : action == "Decimal" ? CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator : action == "*" ? "×" : action == "/" ? "÷" : action == "-" ? "−" : action;
            var button = new Button { Content = text, Height = 38, Margin = new Thickness(2), FontSize = 15 };
            button.Click += (_, _) => Press(action); grid.Children.Add(button);
        }
        Panel.Children.Add(grid);
        Button equals = new() { Content = "=", Height = 38, Margin = new Thickness(2), FontSize = 16, FontWeight = FontWeights.Bold };
        equals.Click += (_, _) => Press("="); Panel.Children.Add(equals);
        WrapPanel actions = new() { Margin = new Thickness(0,2,0,0) };
        actions.Children.Add(Ui.Btn("→ Fonksiyon girişi", () => UseAsInput?.Invoke(Engine.Value), "Ekrandaki değer, hesap fonksiyonunun {giris} alanına yazılır."));
        actions.Children.Add(Ui.Btn("Kopyala", () => { try { System.Windows.Clipboard.SetText(Engine.Display); } catch { } }));
        Panel.Children.Add(actions);
        Panel.Children.Add(_history);
        // Re-parses a history line's result into the engine; lines that fail to parse are ignored.
        _history.MouseDoubleClick += (_, _) => { if (_history.SelectedItem is string line && CalculatorEngine.TryParseHistoryResult(line, out decimal value)) { Engine.SetValue(value); Refresh(); } };

        Panel.Focusable = true;
        // Focusing the panel on any click lets the keyboard handlers below receive input.
        Panel.PreviewMouseDown += (_, _) => Panel.Focus();
        Panel.PreviewTextInput += (_, e) =>
        {
            // While the VAT box has focus, typing goes to it and not to the calculator.
            if (_vat.IsKeyboardFocusWithin) return;
            foreach (char ch in e.Text)
                if (char.IsDigit(ch)) Press(ch.ToString());
                else if (ch == '.' || ch == ',') Press("Decimal");
                else if (ch is '+' or '-' or '*' or '/') Press(ch.ToString());
                else if (ch == '%') Press("%"); else if (ch == '=') Press("=");
            // All text is marked handled, including unrecognised characters, so none reaches other
            // controls in the panel.
            e.Handled = true;
        };
        Panel.PreviewKeyDown += (_, e) =>
        {
            if (_vat.IsKeyboardFocusWithin) return;
            if (e.Key == Key.Return) { Press("="); e.Handled = true; }
            else if (e.Key == Key.Back) { Press("Backspace"); e.Handled = true; }
            else if (e.Key == Key.Escape) { Press("C"); e.Handled = true; }
            else if (e.Key == Key.Delete) { Press("CE"); e.Handled = true; }
            else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control) { PasteValue(); e.Handled = true; }
            else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control) { try { System.Windows.Clipboard.SetText(Engine.Display); } catch { } e.Handled = true; }
        };
    }
    /// <summary>
    /// Clipboard text goes through the history-result parser; non-numeric text leaves the value
    /// unchanged.
    /// </summary>
    private void PasteValue() { try { if (System.Windows.Clipboard.ContainsText() && CalculatorEngine.TryParseHistoryResult(System.Windows.Clipboard.GetText(), out decimal value)) { Engine.SetValue(value); Refresh(); } } catch { } }
    /// <summary>
    /// History is written only for "=" with a non-empty expression, as the expression followed by
    /// the displayed result.
    /// </summary>
    internal void Press(string key) { Engine.Process(key); if (key == "=" && !string.IsNullOrWhiteSpace(Engine.Expression)) AddHistory(Engine.Expression + " " + Engine.Display); Refresh(); }
    private string SelectedSlot() => _memory.SelectedItem as string ?? _memorySlots.Keys.First();
    private void Memory(string m)
    {
        string slot = SelectedSlot();
        // M+ and M− add or subtract the engine value in the selected slot (slot 5, value 3, M−
        // gives 2), MR loads the slot into the engine and MC zeroes it. State is saved even after
        // MR.
        if (m == "M+") _memorySlots[slot] += Engine.Value; else if (m == "M-") _memorySlots[slot] -= Engine.Value; else if (m == "MR") Engine.SetValue(_memorySlots[slot]); else if (m == "MC") _memorySlots[slot] = 0;
        SaveState(); Refresh(slot);
    }
    private void Vat(bool add)
    {
        // An unparsable or negative rate silently does nothing.
        if (!decimal.TryParse(_vat.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal rate) || rate < 0) return;
        // At rate 20, adding multiplies by 1.2 (100 → 120), and removing multiplies by 1/1.2 (120
        // → 100).
        decimal factor = add ? 1 + rate / 100 : 1 / (1 + rate / 100);
        Engine.ApplyFactor(factor, (add ? "+ KDV %" : "KDV'siz %") + rate.ToString());
        AddHistory(Engine.Expression + " " + Engine.Display); Refresh();
    }
    /// <summary>
    /// Prefixes the HH:mm time, trims everything past 200 and saves on every entry.
    /// </summary>
    private void AddHistory(string operation) { _historyLines.Insert(0, DateTime.Now.ToString("HH:mm") + "   " + operation); if (_historyLines.Count > 200) _historyLines.RemoveRange(200, _historyLines.Count - 200); SaveState(); }
    /// <summary>
    /// These properties expose the live collections; changes made through them are neither saved
    /// nor shown until SaveState or a later Refresh.
    /// </summary>
    internal IList<string> History => _historyLines;
    internal IDictionary<string, decimal> MemorySlots => _memorySlots;
    internal IList<decimal> VatRates => _vatRates;
    /// <summary>
    /// slot and vat choose what to select after rebuilding; null keeps the current selection or
    /// text.
    /// </summary>
    private void Refresh(string slot = null, decimal? vat = null)
    {
        _display.Text = Engine.Display; _expression.Text = string.IsNullOrEmpty(Engine.Expression) ? " " : Engine.Expression;
        string selected = slot ?? _memory.SelectedItem as string;
        // Resetting to null before assigning a fresh snapshot makes the combo rebuild, since plain
        // lists raise no change notifications.
        _memory.ItemsSource = null; _memory.ItemsSource = _memorySlots.Keys.ToList();
        _memory.SelectedItem = selected != null && _memorySlots.ContainsKey(selected) ? selected : _memorySlots.Keys.First();
        string currentVat = vat?.ToString("G", CultureInfo.CurrentCulture) ?? _vat.Text;
        _vat.ItemsSource = null; _vat.ItemsSource = _vatRates.Select(r => r.ToString("G", CultureInfo.CurrentCulture)).ToList();
        // Empty text falls back to 20 if listed, otherwise to the first rate.
        _vat.Text = string.IsNullOrWhiteSpace(currentVat) ? (_vatRates.Contains(20) ? "20" : _vatRates[0].ToString("G", CultureInfo.CurrentCulture)) : currentVat;
        decimal memory = _memorySlots[_memory.SelectedItem as string]; _memory.ToolTip = "Bellek kanalı • değer: " + memory.ToString("0.##########", CultureInfo.CurrentCulture);
        _history.ItemsSource = null; _history.ItemsSource = _historyLines.ToList();
    }
    private void LoadState()
    {
        // On any read failure, whatever was loaded so far is kept and the constructor fills in
        // defaults.
        try
        {
            string memoryFile = Path.Combine(_dir, "memory-slots.txt"), rateFile = Path.Combine(_dir, "vat-rates.txt"), historyFile = Path.Combine(_dir, "calculator-history.txt");
            // Lines use the form "name|value" with invariant-culture numbers; malformed lines are
            // skipped, and a repeated name keeps its last value.
            if (File.Exists(memoryFile)) foreach (string line in File.ReadAllLines(memoryFile)) { string[] p = line.Split('|'); if (p.Length == 2 && decimal.TryParse(p[1], NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)) _memorySlots[p[0]] = v; }
            // Duplicate rates in the file are kept as they are.
            if (File.Exists(rateFile)) foreach (string line in File.ReadAllLines(rateFile)) if (decimal.TryParse(line, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)) _vatRates.Add(v);
            if (File.Exists(historyFile)) _historyLines.AddRange(File.ReadAllLines(historyFile).Take(200));
        }
        catch { }
    }
    internal void SaveState()
    {
        // All three files are rewritten in full with invariant-culture numbers, so they read back
        // the same under any UI culture; write errors are ignored.
        try { Directory.CreateDirectory(_dir); File.WriteAllLines(Path.Combine(_dir, "memory-slots.txt"), _memorySlots.Select(kv => kv.Key + "|" + kv.Value.ToString(CultureInfo.InvariantCulture))); File.WriteAllLines(Path.Combine(_dir, "vat-rates.txt"), _vatRates.Select(r => r.ToString(CultureInfo.InvariantCulture))); File.WriteAllLines(Path.Combine(_dir, "calculator-history.txt"), _historyLines); }
        catch { }
    }
}
