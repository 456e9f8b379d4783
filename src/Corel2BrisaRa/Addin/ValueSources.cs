/*
 * The two value sources of Seri Etiket: a numbered serial (prefix, zero-padded number, suffix) and
 * the rows of a table file, one label per row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Corel2BrisaRa.Addin;

internal sealed class SerialSpec : IValueSource
{
    /// <summary>Text before the number (Ön).</summary>
    public string Prefix { get; set; }
    /// <summary>Text after the number (Son).</summary>
    public string Suffix { get; set; }
    public long Start { get; set; }
    public long End { get; set; }
    /// <summary>Width the number is padded to with leading zeros.</summary>
    public int Digits { get; set; }

    /// <summary>Padding width from a format such as "000000": the count of its zeros.</summary>
    public static int DigitsFromFormat(string format) => (format ?? "").Count(c => c == '0');

    public long Count => End >= Start ? End - Start + 1 : 0;

    public string ValueAt(long index) => Prefix + (Start + index).ToString(CultureInfo.InvariantCulture).PadLeft(Digits, '0') + Suffix;

    /// <summary>A serial has one column: the value itself.</summary>
    public string[] ColumnsAt(long index) => new[] { ValueAt(index) };
}

internal sealed class ListValueSource : IValueSource
{
    private readonly IList<string[]> rows;
    private readonly int column;

    /// <summary>Each row is one label; column (0-based) gives its value.</summary>
    public ListValueSource(IList<string[]> rows, int column, int maxCount)
    {
        if (rows.Count > maxCount) throw new InvalidOperationException("Tek seferde en çok " + maxCount.ToString("N0", CultureInfo.GetCultureInfo("tr-TR")) + " etiket üretilebilir.");
        this.rows = rows;
        this.column = column;
    }

    public long Count => rows.Count;

    public string ValueAt(long index) { string[] row = rows[(int)index]; return column < row.Length ? row[column] ?? "" : ""; }

    /// <summary>The whole row, for the {1} {2}… placeholders.</summary>
    public string[] ColumnsAt(long index) => rows[(int)index];
}
