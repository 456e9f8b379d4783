/*
 * Barcode text for the Libre Barcode fonts (SIL OFL): the characters to typeset in FontFor(kind)
 * so that the font draws the bars. Code 128 picks code sets A/B/C (C for runs of digits) and adds
 * the checksum; Code 39 adds the * start/stop; EAN-13 uses the font's compatibility encoding
 * (first digit, left half in sets A/B, centre guard, right half in set C, end guard), which needs
 * no OpenType features. An invalid value throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Corel2BrisaRa.Addin;

internal static class BarcodeText
{
    public static string FontFor(BarcodeKind kind)
    {
        switch (kind)
        {
            case BarcodeKind.Code128: return "Libre Barcode 128";
            case BarcodeKind.Code39: return "Libre Barcode 39";
            case BarcodeKind.Ean13: return "Libre Barcode EAN13 Text";
            default: return null;
        }
    }

    public static string Encode(BarcodeKind kind, string value)
    {
        value ??= "";
        if (kind == BarcodeKind.PlainText) return value;
        if (value.Length == 0) throw new InvalidOperationException("Barkod değeri boş.");
        switch (kind)
        {
            case BarcodeKind.Code128: return Code128(value);
            case BarcodeKind.Code39: return Code39(value);
            default: return Ean13(value);
        }
    }

    private const string Code39Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%";

    private static string Code39(string value)
    {
        string v = value.ToUpperInvariant();
        foreach (char c in v)
            if (Code39Chars.IndexOf(c) < 0) throw new InvalidOperationException("Code 39 değerinde kullanılamayan karakter: '" + c + "' (" + value + ")");
        return "*" + v + "*";
    }

    private static string Ean13(string value)
    {
        if (!(value.Length == 12 || value.Length == 13) || value.Any(c => c < '0' || c > '9'))
            throw new InvalidOperationException("EAN-13 değeri 12 ya da 13 rakam olmalı: " + value);
        int sum = 0;
        for (int i = 0; i < 12; i++) sum += (value[i] - '0') * (i % 2 == 0 ? 1 : 3);
        char check = (char)('0' + (10 - sum % 10) % 10);
        if (value.Length == 13 && value[12] != check) throw new InvalidOperationException("EAN-13 kontrol hanesi yanlış: " + value + " (olması gereken " + check + ")");
        string digits = value.Substring(0, 12) + check;
        // Parity of the left half's six digits by the first digit: 'A' = set A (odd), 'B' = set B (even).
        string parity = new[] { "AAAAAA", "AABABB", "AABBAB", "AABBBA", "ABAABB", "ABBAAB", "ABBBAA", "ABABAB", "ABABBA", "ABBABA" }[digits[0] - '0'];
        var sb = new StringBuilder().Append(digits[0]);
        for (int i = 1; i <= 6; i++) sb.Append((char)((parity[i - 1] == 'A' ? 'A' : 'K') + digits[i] - '0'));
        sb.Append('*');
        for (int i = 7; i <= 12; i++) sb.Append((char)('a' + digits[i] - '0'));
        return sb.Append('+').ToString();
    }

    private static string Code128(string value)
    {
        foreach (char c in value)
            if (c == 0 || c > 127) throw new InvalidOperationException("Code 128 değerinde kullanılamayan karakter: '" + c + "' (" + value + ")");
        var codes = new List<int>();
        char set = '\0';
        int pos = 0;
        while (pos < value.Length)
        {
            int digits = DigitRun(value, pos);
            // Set C pays off for 4+ digits at the start or end, or 6+ in the middle.
            bool useC = digits >= 2 && (digits == value.Length || (digits >= 4 && (pos == 0 || pos + digits == value.Length)) || digits >= 6);
            if (set != 'C' && useC)
            {
                if (digits % 2 == 1)
                {
                    // An odd run: its first digit goes in set A/B, the rest in pairs.
                    if (set == '\0') { set = 'B'; codes.Add(104); }
                    codes.Add(value[pos++] - 32);
                }
                codes.Add(set == '\0' ? 105 : 99);
                set = 'C';
            }
            if (set == 'C' && DigitRun(value, pos) >= 2)
            {
                codes.Add((value[pos] - '0') * 10 + value[pos + 1] - '0');
                pos += 2;
                continue;
            }
            char c = value[pos];
            // Control characters need set A, lower case needs set B.
            char need = c < 32 ? 'A' : c >= 96 ? 'B' : set == 'A' ? 'A' : 'B';
            if (set != need)
            {
                if (set == '\0') codes.Add(need == 'A' ? 103 : 104);
                else codes.Add(need == 'A' ? 101 : 100);
                set = need;
            }
            codes.Add(c < 32 ? c + 64 : c - 32);
            pos++;
        }
        int check = codes[0];
        for (int i = 1; i < codes.Count; i++) check += i * codes[i];
        codes.Add(check % 103);
        var sb = new StringBuilder();
        // The font's characters: value 0 is Â, 1–94 are ASCII 33–126, 95–105 are Ã…Í; Î is the stop.
        foreach (int v in codes) sb.Append((char)(v == 0 ? 0xC2 : v <= 94 ? v + 32 : v + 100));
        return sb.Append('\u00CE').ToString();
    }

    private static int DigitRun(string s, int from)
    {
        int n = 0;
        while (from + n < s.Length && s[from + n] >= '0' && s[from + n] <= '9') n++;
        return n;
    }
}
