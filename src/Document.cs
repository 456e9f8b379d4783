/*
 * Builds local folder and file names for company, customer, product and order-line design files,
 * finds the newest existing design in a folder, and reads a design file's font families from its
 * embedded metadata. Every name part passes through FileNameText so it carries no invalid
 * file-name characters. Each folder falls back to the record's Guid in "N" format when its text
 * comes out empty. DesignPath joins the company, customer and product folders with either an
 * order-line or a product file name. FindExisting searches by the same order-line stem that names
 * those files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using Corel2BrisaRa.Addin; // BrisaRaModels

namespace Illustrator2BrisaRa.App
{
    // Firma/müşteri/ürün/sipariş tasarım dosyalarının yerel yolları.
    internal static class LocalPaths
    {
        internal const string DesignExtension = ".ai";

        /// <summary>
        /// Each invalid file-name character is replaced with '_', so "A/B" becomes "A_B". A null
        /// value becomes empty.
        /// </summary>
        internal static string SanitizeFileName(string value)
        {
            value = value ?? string.Empty;
            foreach (char ch in Path.GetInvalidFileNameChars())
                value = value.Replace(ch, '_');
            return value;
        }

        /// <summary>
        /// Several Turkish letters are mapped to ASCII letters and two combining marks are removed
        /// before sanitising, then the text is trimmed. For example, "Ağ" becomes "Ag".
        /// </summary>
        internal static string FileNameText(string value)
        {
            return SanitizeFileName((value ?? string.Empty)
                .Replace("ç", "c").Replace('ğ', 'g').Replace('ş', 's')
                .Replace('Ş', 'S').Replace('Ğ', 'G').Replace('İ', 'I')
                .Replace('Ç', 'C').Replace("̇", string.Empty).Replace("̧", string.Empty)).Trim();
        }

        /// <summary>
        /// Keeps the first two space- or tab-separated words, so "Alpha Beta Gamma" gives "Alpha
        /// Beta".
        /// </summary>
        internal static string ShortenCompany(string companyName)
        {
            string trimmed = (companyName ?? string.Empty).Trim();
            return trimmed.Length == 0 ? string.Empty : string.Join(" ", trimmed
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Take(2));
        }

        /// <summary>
        /// The name is cut at its first digit and separators are stripped from the ends. For
        /// example, "Box - 10x20" becomes "Box - ", then "Box -", then "Box". A leading digit, or a
        /// base longer than 24 characters, yields empty.
        /// </summary>
        internal static string ShortenProductName(string productName)
        {
            string trimmed = (productName ?? string.Empty).Trim();
            if (trimmed.Length == 0) return string.Empty;
            int digit = -1;
            for (int i = 0; i < trimmed.Length; i++)
                if (char.IsDigit(trimmed[i])) { digit = i; break; }
            string baseText = digit < 0 ? trimmed : (digit == 0 ? string.Empty : trimmed.Substring(0, digit));
            baseText = baseText.Trim().Trim(new[] { '-', '_', ',', '.' }).Trim();
            return baseText.Length == 0 || baseText.Length > 24 ? string.Empty : baseText;
        }

        internal static string CompanyFolder(Guid companyId, string companyName)
        {
            string folder = FileNameText(ShortenCompany(companyName));
            return string.IsNullOrWhiteSpace(folder) ? companyId.ToString("N") : folder;
        }

        internal static string CustomerFolder(BrisaRaCustomer customer)
        {
            string folder = FileNameText(customer.Code);
            return string.IsNullOrWhiteSpace(folder) ? customer.CustomerId.ToString("N") : folder;
        }

        internal static string ProductFolder(BrisaRaCustomerProduct product)
        {
            string folder = FileNameText(product.ProductCode);
            return string.IsNullOrWhiteSpace(folder) ? product.ProductId.ToString("N") : folder;
        }

        internal static string ProductDirectory(string root, Guid companyId, string companyName,
            BrisaRaCustomer customer, BrisaRaCustomerProduct product)
        {
            return Path.Combine(root, CompanyFolder(companyId, companyName),
                CustomerFolder(customer), ProductFolder(product));
        }

        internal static string ProductFileName(BrisaRaCustomerProduct product)
        {
            // Code and short name are each cleaned, and empty parts are dropped. Code "P01" with
            // name "Box 10" gives "P01 Box.ai", and with neither the file is "tasarim.ai".
            List<string> parts = new[] { product.ProductCode, ShortenProductName(product.ProductName) }
                .Select(FileNameText).Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
            return (parts.Count > 0 ? string.Join(" ", parts) : "tasarim") + DesignExtension;
        }

        internal static string OrderLineStem(BrisaRaOrderLine line)
        {
            string head = FileNameText(line.VoucherNo);
            // Without a voucher number, the head is "FAT" for invoice lines and "SIP" for any
            // other kind, plus the yyyyMMdd date. The line number is always appended after a dash.
            if (string.IsNullOrWhiteSpace(head))
                head = (line.Kind == "invoice" ? "FAT" : "SIP") + "-" + line.Date.ToString("yyyyMMdd");
            return head + "-" + line.LineNo;
        }

        internal static string OrderLineFileName(BrisaRaOrderLine line)
        {
            string desc = FileNameText(line.ShortDescription);
            // The description is capped at 24 characters and retrimmed so the cut leaves no
            // trailing space.
            if (desc.Length > 24) desc = desc.Substring(0, 24).Trim();
            string stem = OrderLineStem(line);
            return (string.IsNullOrWhiteSpace(desc) ? stem : stem + " " + desc) + DesignExtension;
        }

        internal static string DesignPath(string root, Guid companyId, string companyName,
            BrisaRaCustomer customer, BrisaRaCustomerProduct product, BrisaRaOrderLine line)
        {
            return Path.Combine(ProductDirectory(root, companyId, companyName, customer, product),
                line != null ? OrderLineFileName(line) : ProductFileName(product));
        }

        /// <summary>
        /// Returns the most recently written match. An .ai file wins over any .cdr file, even a
        /// newer one, and isCdr tells the caller which kind came back. Without a line, any file of
        /// that type matches. Returns null, with isCdr false, when the directory is missing or
        /// nothing matches.
        /// </summary>
        internal static string FindExisting(string directory, BrisaRaOrderLine line, out bool isCdr)
        {
            isCdr = false;
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return null;
            string pattern = (line != null ? OrderLineStem(line) + "*" : "*") + DesignExtension;
            string ai = Directory.GetFiles(directory, pattern)
                .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            if (ai != null) return ai;
            string cdrPattern = (line != null ? OrderLineStem(line) + "*" : "*") + ".cdr";
            string cdr = Directory.GetFiles(directory, cdrPattern).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
            isCdr = cdr != null;
            return cdr;
        }
    }

    /// <summary>Bir .ai dosyasının XMP metadatasındaki (xmpTPg:Fonts) font ailelerini belgeyi açmadan okur.
    /// Salt okunur; okunamayan belgede boş liste döner.</summary>
    internal static class AiFontReader
    {
        /// <summary>
        /// Reads the whole file, finds the first Fonts element by a byte search and decodes only
        /// that span as UTF-8. If an exception occurs, the families collected before it are still
        /// returned.
        /// </summary>
        internal static List<string> UsedFamilies(string file)
        {
            List<string> result = new List<string>();
            try
            {
                byte[] data = File.ReadAllBytes(file);
                int start = IndexOf(data, Encoding.ASCII.GetBytes("<xmpTPg:Fonts>"), 0);
                if (start < 0) return result;
                // The closing-tag search starts at the opening tag, so the decoded span runs from
                // the opening tag up to the closing tag.
                int end = IndexOf(data, Encoding.ASCII.GetBytes("</xmpTPg:Fonts>"), start);
                if (end < 0) return result;
                foreach (Match m in Regex.Matches(Encoding.UTF8.GetString(data, start, end - start),
                    @"<stFnt:fontFamily>([^<]*)</stFnt:fontFamily>"))
                {
                    // Names are entity-decoded and trimmed, and empty ones are skipped. Names
                    // differing only in case keep their first spelling.
                    string fam = WebUtility.HtmlDecode(m.Groups[1].Value).Trim();
                    if (fam.Length > 0 && !result.Contains(fam, StringComparer.OrdinalIgnoreCase))
                        result.Add(fam);
                }
            }
            catch { /* okunamayan belge = güvenli tarafta bilgi yok */ }
            return result;
        }

        /// <summary>
        /// Compares the first byte and then the rest of the pattern at each position. The upper
        /// bound keeps i + j inside data, and a pattern longer than data returns -1 at once.
        /// </summary>
        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                if (data[i] != pattern[0]) continue;
                int j = 1;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
