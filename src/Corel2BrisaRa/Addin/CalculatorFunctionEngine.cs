/*
 * The Hesap tab's formula language. A formula is one or more statements (lines or ';'), each an
 * expression optionally assigned to a variable: "{sonuc} = {giris} * {seciliObjeGercekAlan} / 100".
 * Expressions use + - * /, unary minus, parentheses, numbers ('.' or ',' decimals) and {variables}
 * from CalculatorKeys.Build (case-insensitive). Execute returns {sonuc}, or the last statement's
 * value when nothing is assigned to it; Analyze checks the syntax and the variable names.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Corel2BrisaRa.Addin;

internal static class CalculatorFunctionEngine
{
    /// <summary>Every key CalculatorKeys.Build can give, plus the result variable.</summary>
    private static readonly string[] StandardKeys =
    {
        "sonuc", "giris", "doviz", "kdv", "seciliObjeEn_mm", "seciliObjeBoy_mm", "seciliObjeUzunluk_mm", "seciliObjeUzunluk_cm",
        "seciliObjeAlan_mm2", "seciliObjeAlan_cm2", "seciliObjeAdedi", "seciliObjeEnBoyAlan", "seciliObjeGercekAlan",
        "seciliObjeToplamKesim", "sayfaEn_mm", "sayfaBoy_mm",
    };

    /// <summary>
    /// Runs the formula over values. A variable missing from values is asked through
    /// prompt(title, numeric: true) when askForMissing is set and a prompt is given (null answer =
    /// cancelled); otherwise it is an error. values is not changed.
    /// </summary>
    public static decimal Execute(string formula, IDictionary<string, decimal> values, Func<string, bool, string> prompt, bool askForMissing = true)
    {
        var vars = new Dictionary<string, decimal>(values ?? new Dictionary<string, decimal>(), StringComparer.OrdinalIgnoreCase);
        decimal last = 0; bool any = false;
        foreach (string statement in Statements(formula))
        try
        {
            last = new Parser(statement, name =>
            {
                if (vars.TryGetValue(name, out decimal v)) return v;
                if (!askForMissing || prompt == null) throw new InvalidOperationException("Tanımsız değişken: {" + name + "}");
                string answer = prompt("{" + name + "} değeri", true);
                if (answer == null) throw new OperationCanceledException("Hesap iptal edildi.");
                return vars[name] = Illustrator2BrisaRa.App.Ui.ParseNumber(answer);
            }, true).Run(out string target);
            if (target != null) vars[target] = last;
            any = true;
        }
        catch (FormatException ex) { throw new InvalidOperationException("Formül hatası: " + ex.Message); }
        catch (OverflowException) { throw new InvalidOperationException("Formül sonucu çok büyük."); }
        if (!any) throw new InvalidOperationException("Formül boş.");
        return vars.TryGetValue("sonuc", out decimal sonuc) ? sonuc : last;
    }

    /// <summary>
    /// Null when the formula parses and uses only known variables (the standard keys, extraKeys and
    /// those assigned in an earlier statement); otherwise a message saying what is wrong.
    /// </summary>
    public static string Analyze(string formula, IEnumerable<string> extraKeys)
    {
        var known = new HashSet<string>(StandardKeys.Concat(extraKeys ?? Enumerable.Empty<string>()), StringComparer.OrdinalIgnoreCase);
        int line = 0;
        try
        {
            foreach (string statement in Statements(formula))
            {
                line++;
                new Parser(statement, name => known.Contains(name) ? 1m : throw new FormatException("bilinmeyen değişken {" + name + "}"), false).Run(out string target);
                if (target != null) known.Add(target);
            }
        }
        catch (FormatException ex) { return line + ". ifade: " + ex.Message; }
        return line == 0 ? "Formül boş." : null;
    }

    private static IEnumerable<string> Statements(string formula) =>
        (formula ?? "").Split('\n', '\r', ';').Select(s => s.Trim()).Where(s => s.Length > 0);

    /// <summary>Recursive descent over one statement; FormatException on a syntax error.</summary>
    private sealed class Parser
    {
        private readonly string _s;
        private readonly Func<string, decimal> _lookup;
        /// <summary>False while only analysing: no arithmetic, so no division by zero.</summary>
        private readonly bool _compute;
        private int _i;

        public Parser(string s, Func<string, decimal> lookup, bool compute) { _s = s; _lookup = lookup; _compute = compute; }

        /// <summary>Value of the statement; target is the assigned variable or null.</summary>
        public decimal Run(out string target)
        {
            target = null;
            int eq = _s.IndexOf('=');
            if (eq >= 0)
            {
                string left = _s.Substring(0, eq).Trim();
                if (left.Length < 3 || left[0] != '{' || left[left.Length - 1] != '}' || left.IndexOf('}') != left.Length - 1)
                    throw new FormatException("'=' solunda {değişken} olmalı");
                target = Name(left.Substring(1, left.Length - 2));
                _i = eq + 1;
            }
            decimal value = Sum();
            Skip();
            if (_i < _s.Length) throw new FormatException("beklenmeyen '" + _s[_i] + "'");
            return value;
        }

        private decimal Sum()
        {
            decimal v = Product();
            for (char c; (c = Peek()) == '+' || c == '-';) { _i++; decimal r = Product(); v = !_compute ? 0 : c == '+' ? v + r : v - r; }
            return v;
        }

        private decimal Product()
        {
            decimal v = Unary();
            for (char c; (c = Peek()) == '*' || c == '/';)
            {
                _i++; decimal r = Unary();
                if (!_compute) continue;
                if (c == '/' && r == 0) throw new InvalidOperationException("Formülde sıfıra bölme.");
                v = c == '*' ? v * r : v / r;
            }
            return v;
        }

        private decimal Unary()
        {
            char c = Peek();
            if (c == '-' || c == '+') { _i++; decimal v = Unary(); return c == '-' ? -v : v; }
            if (c == '(')
            {
                _i++; decimal v = Sum();
                if (Peek() != ')') throw new FormatException("')' eksik");
                _i++; return v;
            }
            if (c == '{')
            {
                int end = _s.IndexOf('}', _i);
                if (end < 0) throw new FormatException("'}' eksik");
                string name = Name(_s.Substring(_i + 1, end - _i - 1));
                _i = end + 1;
                return _lookup(name);
            }
            int start = _i;
            while (_i < _s.Length && (char.IsDigit(_s[_i]) || _s[_i] == '.' || _s[_i] == ',')) _i++;
            if (start == _i) throw new FormatException(c == '\0' ? "ifade eksik" : "beklenmeyen '" + c + "'");
            if (!CalculatorEngine.TryParseNumber(_s.Substring(start, _i - start), out decimal n)) throw new FormatException("geçersiz sayı");
            return n;
        }

        private static string Name(string name)
        {
            name = name.Trim();
            if (name.Length == 0 || !name.All(ch => char.IsLetterOrDigit(ch) || ch == '_')) throw new FormatException("geçersiz değişken adı {" + name + "}");
            return name;
        }

        private char Peek() { Skip(); return _i < _s.Length ? _s[_i] : '\0'; }
        private void Skip() { while (_i < _s.Length && char.IsWhiteSpace(_s[_i])) _i++; }
    }
}
