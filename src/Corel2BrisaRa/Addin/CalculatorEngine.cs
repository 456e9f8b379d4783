/*
 * The keypad calculator's state machine: digits build an entry, + − × ÷ work left to right like a
 * pocket calculator, % takes a percentage of the first operand (in + and −) or of one (in × and ÷),
 * and errors such as division by zero show "Hata" until the next key. Value is the number on the
 * display, Display its text in the current culture, Expression the upper line ("12 + 3 =").
 */
using System;
using System.Globalization;

namespace Corel2BrisaRa.Addin;

internal sealed class CalculatorEngine
{
    private decimal _first, _value;
    /// <summary>Pending operator ("+", "-", "*", "/") or null.</summary>
    private string _op;
    /// <summary>The digits typed so far (invariant, '.' as separator); null when the display holds a result.</summary>
    private string _typed;
    /// <summary>True right after an operator, before the second operand is given.</summary>
    private bool _awaiting;
    private bool _error;

    public decimal Value => _error ? 0 : _value;
    public string Display => _error ? "Hata" : _typed != null ? _typed.Replace(".", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator) : Format(_value);
    public string Expression { get; private set; } = "";

    public void Process(string key)
    {
        if (_error) { Clear(); if (key != "Decimal" && (key.Length != 1 || !char.IsDigit(key[0]))) return; }
        try { Step(key); }
        catch (Exception ex) when (ex is DivideByZeroException || ex is OverflowException) { _error = true; _op = null; _typed = null; }
    }

    private void Step(string key)
    {
        switch (key)
        {
            case "C": Clear(); return;
            case "CE": _typed = null; _value = 0; _awaiting = false; return;
            case "Backspace":
                if (_typed == null) return;
                _typed = _typed.Substring(0, _typed.Length - 1);
                if (_typed == "" || _typed == "-") _typed = "0";
                _value = decimal.Parse(_typed, CultureInfo.InvariantCulture); return;
            case "Negate":
                if (_typed != null) { _typed = _typed.StartsWith("-") ? _typed.Substring(1) : _typed == "0" ? _typed : "-" + _typed; }
                _value = -_value; _awaiting = false; return;
            case "Decimal":
                StartEntry();
                if (_typed.IndexOf('.') < 0) _typed += "."; return;
            case "+": case "-": case "*": case "/":
                if (_op != null && !_awaiting) _first = Apply(_first, _op, _value);
                else if (_op == null) _first = _value;
                _op = key; _awaiting = true; _typed = null; _value = _first;
                Expression = Format(_first) + " " + Symbol(key); return;
            case "%":
                if (_op == "+" || _op == "-") _value = _first * _value / 100; else _value /= 100;
                _typed = null; _awaiting = false; return;
            case "=":
                if (_op == null) { Expression = ""; _typed = null; return; }
                decimal result = Apply(_first, _op, _value);
                Expression = Format(_first) + " " + Symbol(_op) + " " + Format(_value) + " =";
                _value = result; _op = null; _typed = null; _awaiting = false; return;
        }
        if (key.Length != 1 || !char.IsDigit(key[0])) return;
        StartEntry();
        if (_typed.Replace("-", "").Replace(".", "").Length >= 20) return;
        _typed = _typed == "0" ? key : _typed + key;
        _value = decimal.Parse(_typed, CultureInfo.InvariantCulture);
    }

    /// <summary>Starts a new entry unless one is being typed; after "=" it also starts a new calculation.</summary>
    private void StartEntry()
    {
        if (_typed != null) return;
        if (_op == null) Expression = "";
        _typed = "0"; _value = 0; _awaiting = false;
    }

    private void Clear() { _first = _value = 0; _op = null; _typed = null; _awaiting = _error = false; Expression = ""; }

    /// <summary>Replaces the displayed number (memory recall, paste); a pending operator stays.</summary>
    public void SetValue(decimal value) { if (_error) Clear(); _value = value; _typed = null; _awaiting = false; }

    /// <summary>Shows an outside result (a formula's) as a finished calculation with the given upper line.</summary>
    public void SetConvertedValue(decimal value, string expression) { Clear(); _value = value; Expression = expression ?? ""; }

    /// <summary>Multiplies the displayed number by factor (VAT in or out) and ends the calculation: "100 + KDV %20 =".</summary>
    public void ApplyFactor(decimal factor, string label)
    {
        if (_error) return;
        decimal before = _value;
        try { _value = before * factor; } catch (OverflowException) { _error = true; return; }
        _op = null; _typed = null; _awaiting = false;
        Expression = Format(before) + " " + label + " =";
    }

    /// <summary>Reads the number after the last "=" of a history line ("12:30   F1 = 42,5"), or the whole text.</summary>
    public static bool TryParseHistoryResult(string line, out decimal value)
    {
        string text = line ?? "";
        int eq = text.LastIndexOf('=');
        return TryParseNumber(eq >= 0 ? text.Substring(eq + 1) : text, out value);
    }

    /// <summary>Ui.ParseNumber's rule (either separator, the last one decimal) without the exception.</summary>
    internal static bool TryParseNumber(string text, out decimal value)
    {
        try { value = Illustrator2BrisaRa.App.Ui.ParseNumber(text); return true; }
        catch (InvalidOperationException) { value = 0; return false; }
    }

    private static decimal Apply(decimal a, string op, decimal b) =>
        op == "+" ? a + b : op == "-" ? a - b : op == "*" ? a * b : a / b;

    private static string Symbol(string op) => op == "*" ? "×" : op == "/" ? "÷" : op == "-" ? "−" : op;

    private static string Format(decimal v) => v.ToString("0.##########", CultureInfo.CurrentCulture);
}
