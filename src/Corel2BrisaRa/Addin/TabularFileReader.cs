/*
 * Reads a table file (.txt, .csv or .xlsx) into rows of text with ExcelDataReader: the first
 * worksheet of a workbook; for text files the separator is detected and the encoding is taken from
 * the BOM, else UTF-8, else Windows-1254 (Turkish). Blank rows are dropped; the header stays.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDataReader;

namespace Corel2BrisaRa.Addin;

internal sealed class TabularData
{
    /// <summary>Rows in file order, each as long as its last non-empty cell.</summary>
    public List<string[]> Rows { get; } = new List<string[]>();
    /// <summary>The widest row's length.</summary>
    public int ColumnCount { get; set; }
}

internal static class TabularFileReader
{
    public static TabularData Read(string path)
    {
        var config = new ExcelReaderConfiguration { FallbackEncoding = Encoding.GetEncoding(1254), AutodetectSeparators = new[] { ';', ',', '\t', '|' } };
        var data = new TabularData();
        using (FileStream stream = File.OpenRead(path))
        using (IExcelDataReader reader = Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase)
            ? ExcelReaderFactory.CreateOpenXmlReader(stream, config) : ExcelReaderFactory.CreateCsvReader(stream, config))
        {
            while (reader.Read())
            {
                var cells = new List<string>();
                for (int i = 0; i < reader.FieldCount; i++) cells.Add(Text(reader.GetValue(i)));
                while (cells.Count > 0 && cells[cells.Count - 1].Length == 0) cells.RemoveAt(cells.Count - 1);
                if (cells.Count > 0) data.Rows.Add(cells.ToArray());
            }
        }
        data.ColumnCount = data.Rows.Count == 0 ? 0 : data.Rows.Max(r => r.Length);
        return data;
    }

    /// <summary>A cell as text: numbers in invariant culture, dates as dd.MM.yyyy.</summary>
    private static string Text(object value)
    {
        if (value is DateTime date) return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
    }
}
