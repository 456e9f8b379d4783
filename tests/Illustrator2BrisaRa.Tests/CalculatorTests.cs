/*
 * Hesap tab: formulas over the keys CalculatorKeys.Build makes, Analyze, and the keypad engine's
 * key sequences (the numbers of SelfTest's Test_A_Core and Test_O_Keypad).
 */
using System;
using System.Collections.Generic;
using Corel2BrisaRa.Addin;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class CalculatorTests
    {
        /// <summary>
        /// The selection map mixes boxed int and decimal values, and every formula below reads its
        /// keys from the dictionary Build returns; Keys(0) is used where a selection key must be
        /// asked for instead.
        /// </summary>
        private static Dictionary<string, decimal> Keys(int count) => CalculatorKeys.Build(new Dictionary<string, object>
        {
            ["count"] = count, ["widthMm"] = 200, ["heightMm"] = 50m, ["trueAreaMm2"] = 2500m, ["cutLengthMm"] = 80, ["artboardWidthMm"] = 210,
        }, 3m, 1m, 20m);

        [Fact]
        public void FormulasRunOverTheSelectionKeys()
        {
            var keys = Keys(3);
            // The numbers work out with {giris} at 3: 3 × 2500 / 100 + 80 = 155.
            Assert.Equal(155m, CalculatorFunctionEngine.Execute("{sonuc} = {giris} * {seciliObjeGercekAlan} / 100 + {seciliObjeToplamKesim}", keys, null, false));
            // 200 × 50 / 100 = 100.
            Assert.Equal(100m, CalculatorFunctionEngine.Execute("{sonuc} = {seciliObjeEn_mm} * {seciliObjeBoy_mm} / 100", keys, null));
            // Two statements split by a newline, a unary minus before a key, "1,5" read as 1.5 and
            // {SAYFAEN_MM} matched to the 210 artboard width: a = 2 − 9 = −7, then (−7 + 3) × 2 −
            // 210 / 210 = −9.
            Assert.Equal(-9m, CalculatorFunctionEngine.Execute("{a} = 2 + 3 * -{giris}\n{sonuc} = ({a} + 1,5 * 2) * 2 - {SAYFAEN_MM} / 210 * 1", keys, null));
        }

        [Fact]
        public void MissingValuesAreAskedOnceOrRefused()
        {
            var asked = new List<string>();
            // The key is used twice but the prompt runs once, and its "12,5" answer is read as
            // 12.5, so the sum is 25.
            decimal r = CalculatorFunctionEngine.Execute("{sonuc} = {seciliObjeEn_mm} + {seciliObjeEn_mm}", Keys(0), (title, numeric) => { asked.Add(title); return "12,5"; });
            Assert.Equal(25m, r);
            Assert.Contains("seciliObjeEn_mm", Assert.Single(asked));
            // A null answer from the prompt cancels the run.
            Assert.Throws<OperationCanceledException>(() => CalculatorFunctionEngine.Execute("{sonuc} = {fiyat} * 2", Keys(3), (t, n) => null));
            // With the last argument false, the unknown {fiyat} is refused by name even though the
            // prompt would answer "1".
            Assert.Contains("fiyat", Assert.Throws<InvalidOperationException>(() => CalculatorFunctionEngine.Execute("{sonuc} = {fiyat} * 2", Keys(3), (t, n) => "1", false)).Message);
            // Division by zero and a dangling operator both end in InvalidOperationException
            // rather than a number.
            Assert.Throws<InvalidOperationException>(() => CalculatorFunctionEngine.Execute("{sonuc} = {giris} / (1 - 1)", Keys(3), null));
            Assert.Throws<InvalidOperationException>(() => CalculatorFunctionEngine.Execute("{sonuc} = 2 *", Keys(3), null));
        }

        [Fact]
        public void AnalyzeKnowsTheKeysAndFindsFaults()
        {
            Assert.Null(CalculatorFunctionEngine.Analyze("{sonuc} = {seciliObjeEn_mm} + {sayfaEn_mm}", null));
            // A semicolon also splits statements, and {ara} is assigned before it is read.
            Assert.Null(CalculatorFunctionEngine.Analyze("{ara} = {kdv} / 100; {sonuc} = {giris} * (1 + {ara})", null));
            // Unclosed bracket, a key spelt {girsi}, trailing operator, target without braces,
            // empty text and two numbers side by side each give a message.
            foreach (string broken in new[] { "{sonuc} = {giris} * (2", "{sonuc} = {girsi}", "{sonuc} = 3 +", "sonuc = 3", "", "{sonuc} = 2 3" })
                Assert.NotNull(CalculatorFunctionEngine.Analyze(broken, null));
        }

        /// <summary>
        /// Returns the same engine, so state carries from one sequence into the next.
        /// </summary>
        private static CalculatorEngine Press(CalculatorEngine e, params string[] keys) { foreach (string k in keys) e.Process(k); return e; }

        [Fact]
        public void KeypadSequences()
        {
            var e = new CalculatorEngine();
            Assert.Equal(15m, Press(e, "1", "2", "+", "3", "=").Value);
            Assert.Equal("12 + 3 =", e.Expression);
            // 200 + 10 % gives 200 + 20 = 220.
            Assert.Equal(220m, Press(e, "C", "2", "0", "0", "+", "%", "1", "0", "%", "=").Value);
            Assert.Equal("Hata", Press(e, "C", "9", "/", "0", "=").Display);
            // A digit after the error starts a fresh entry.
            Assert.Equal(7m, Press(e, "7").Value);
            Assert.Equal(-20m, Press(e, "C", "5", "Negate", "*", "4", "=").Value);
            Assert.Equal(3.75m, Press(e, "C", "1", "Decimal", "5", "+", "2", "Decimal", "2", "5", "=").Value);
            Assert.Equal("9", Press(e, "C", "9", "9", "Backspace", "=").Display);
            // Keys are worked left to right: (2 + 3) × 4 = 20, not 14.
            Assert.Equal(20m, Press(e, "C", "2", "+", "3", "*", "4", "=").Value);
            Assert.Equal(50m, Press(e, "C", "5", "0").Value);
            // Continues from 50: CE drops the 3 just typed, so 50 + 8 = 58.
            Assert.Equal(58m, Press(e, "+", "3", "CE", "8", "=").Value);
        }

        [Fact]
        public void KeypadOutsideValuesAndHistory()
        {
            var e = new CalculatorEngine();
            e.Process("9"); e.Process("+");
            // SetValue fills the operand the pending + waits for: 9 + 100.
            e.SetValue(100m); e.Process("=");
            Assert.Equal(109m, e.Value);
            e.SetValue(100m);
            e.ApplyFactor(1.2m, "+ KDV %20");
            Assert.Equal(120m, e.Value);
            Assert.EndsWith("+ KDV %20 =", e.Expression);
            // The result comes back to exactly 100 and shows without decimals, although 1 / 1.2m
            // is itself a rounded decimal.
            e.ApplyFactor(1 / 1.2m, "KDV'siz %20");
            Assert.Equal(100m, e.Value);
            Assert.Equal("100", e.Display);
            e.SetConvertedValue(42.5m, "F1 = 42,5");
            Assert.Equal(42.5m, e.Value);
            // The number after the last "=" is taken, with a dot as thousands separator and a
            // comma as decimal mark; text with no number after a time gives false.
            Assert.True(CalculatorEngine.TryParseHistoryResult("12:30   F1 = 42,5", out decimal v) && v == 42.5m);
            Assert.True(CalculatorEngine.TryParseHistoryResult("1.234,5", out v) && v == 1234.5m);
            Assert.False(CalculatorEngine.TryParseHistoryResult("12:30", out _));
        }
    }
}
