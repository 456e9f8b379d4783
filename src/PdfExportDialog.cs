/*
 * Saves the open artwork, or only the current selection, as a PDF. The file name comes from the
 * customer, product and quantity, or from the document name when those are missing. Show prefills
 * the quantity from the document name. Its save handler builds the name and lets the script write
 * into PublishAtomically, so a failed export leaves any existing file in place.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    internal static class PdfExportDialog
    {
        /// <summary>
        /// Takes the digits that end the name once the extension is dropped, optionally followed by
        /// the word adet in any case, so "Kartvizit 500 Adet.ai" gives "500"; a name not ending in
        /// a number gives "0".
        /// </summary>
        internal static string QuantityFromName(string name) { var match = Regex.Match(System.IO.Path.GetFileNameWithoutExtension(name ?? "") ?? "", @"(\d+)\s*(?:adet)?\s*$", RegexOptions.IgnoreCase); return match.Success ? match.Groups[1].Value : "0"; }
        /// <summary>
        /// Maps several Turkish letters to ASCII, removes leftover combining dot-above and cedilla
        /// marks, turns each character the file system rejects into an underscore and trims; null
        /// gives an empty string.
        /// </summary>
        internal static string FileNameText(string value) { var clean = (value ?? string.Empty).Replace("ç", "c").Replace('ğ', 'g').Replace('ş', 's').Replace('Ş', 'S').Replace('Ğ', 'G').Replace('İ', 'I').Replace('Ç', 'C').Replace("\u0307", string.Empty).Replace("\u0327", string.Empty); foreach (var invalid in System.IO.Path.GetInvalidFileNameChars()) clean = clean.Replace(invalid, '_'); return clean.Trim(); }
        /// <summary>
        /// Parts that clean to blank are dropped, and a non-blank quantity adds itself plus the
        /// word Adet, so parts "Acme" and "Kartvizit" with "500" give "Acme_Kartvizit_500_Adet".
        /// </summary>
        internal static string PrintFileName(string customer, string product, string code, string quantity) { var parts = DesignProductDefaults.PrintFileNameParts(customer, product, code).Select(FileNameText).Where(part => !string.IsNullOrWhiteSpace(part)).ToList(); var cleanQuantity = FileNameText(quantity); if (!string.IsNullOrWhiteSpace(cleanQuantity)) { parts.Add(cleanQuantity); parts.Add("Adet"); } return string.Join("_", parts); }
        internal static void PublishAtomically(string target, Action<string> write)
        {
            // The script writes to a fresh file in the local temp folder, so a failing export
            // stops before the target folder is touched.
            var temporary = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "i2m-pdf-" + Guid.NewGuid().ToString("N") + ".pdf");
            try
            {
                write(temporary);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                // Copying beside the target first makes the last step a rename on the same volume;
                // the old file is deleted first because File.Move fails when the destination
                // exists.
                var targetTemp = target + ".tmp";
                File.Copy(temporary, targetTemp, true);
                if (File.Exists(target)) File.Delete(target);
                File.Move(targetTemp, target);
            }
            finally
            {
                try { File.Delete(temporary); }
                catch { }
            }
        }
        internal static void Show(HostContext ctx)
        {
            ctx.Guard(() =>
            {
                var document = ctx.Ai.Call("document()");
                var docName = Convert.ToString(document["name"]);
                var hasSelection = false;
                // A selection query that throws is read as no selection, leaving the
                // selection-only box unchecked and disabled.
                try { ctx.Ai.Call("sizeOfSelection()"); hasSelection = true; } catch (InvalidOperationException) { }

                var quantity = new TextBox { Text = QuantityFromName(docName), Height = 34, Padding = new Thickness(7, 3, 7, 3) };
                var selectedOnly = new CheckBox { Content = "Yalnızca seçili nesneler", IsChecked = hasSelection, IsEnabled = hasSelection, Margin = new Thickness(0, 8, 0, 8) };
                var save = new Button { Content = "PDF Olarak Kaydet", Height = 40, Margin = new Thickness(0, 8, 0, 0), IsDefault = true };
                var note = new TextBlock { Text = "PDF/X uyumlu CMYK ayarlarıyla (varsa PDF/X-1a, yoksa PDF/X-4) yayımlanır. Dosya önce yerelde üretilip hedefe tek adımda taşınır.", Foreground = Theme.MutedBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
                var panel = new StackPanel { Margin = new Thickness(16) };
                panel.Children.Add(new TextBlock { Text = "Adet", Margin = new Thickness(0, 0, 0, 4) });
                panel.Children.Add(quantity);
                panel.Children.Add(selectedOnly);
                panel.Children.Add(save);
                panel.Children.Add(note);
                var dialog = new Window { Title = "PDF'e Aktar", Width = 400, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize, Content = panel };
                dialog.Loaded += (_, args) => { quantity.Focus(); System.Windows.Input.Keyboard.Focus(quantity); quantity.SelectAll(); };
                save.Click += (_, args) =>
                {
                    try
                    {
                        var cleanQuantity = quantity.Text.Trim();
                        var fileName = ctx.Customer != null && ctx.Product != null ? PrintFileName(ctx.Customer.Name, ctx.Product.ProductName, ctx.Product.ProductCode, cleanQuantity) : "";
                        // Used when no customer or product is set or their parts clean to nothing;
                        // "Afis.ai" with an empty quantity gives "Afis_0_Adet".
                        if (string.IsNullOrWhiteSpace(fileName)) fileName = FileNameText(System.IO.Path.GetFileNameWithoutExtension(docName)) + "_" + (cleanQuantity.Length == 0 ? "0" : cleanQuantity) + "_Adet";
                        var root = ctx.Settings.LocalDesignRoot;
                        if (string.IsNullOrWhiteSpace(root)) root = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "BrisaRa Tasarımlar");
                        var pdfRoot = System.IO.Path.Combine(root, "pdf");
                        // A folder that cannot be created is tolerated; the save dialog then opens
                        // without a start folder.
                        try
                        {
                            Directory.CreateDirectory(pdfRoot);
                        }
                        catch
                        {
                        }
                        var sfd = new SaveFileDialog { Title = "PDF Kaydet", Filter = "Adobe PDF (*.pdf)|*.pdf", FileName = fileName, AddExtension = true, DefaultExt = ".pdf", OverwritePrompt = true, InitialDirectory = Directory.Exists(pdfRoot) ? pdfRoot : null };
                        // Cancelling returns without closing, so the quantity can be changed and
                        // saved again.
                        if (sfd.ShowDialog() != true) return;
                        var onlySelection = selectedOnly.IsChecked == true;
                        PublishAtomically(sfd.FileName, temp =>
                        {
                            // Backslashes become forward slashes inside the script string; the
                            // whole-document call takes an extra true argument that the selection
                            // call lacks.
                            ctx.Ai.Call((onlySelection ? "exportPdfSelection(" : "exportPdf(") + IllustratorBridge.JsString(temp.Replace('\\', '/')) + ",\"auto\"" + (onlySelection ? ")" : ",true)"));
                        });
                        // The dialog closes only after the file is in place; any failure above
                        // shows a warning and keeps it open.
                        ctx.Status("PDF oluşturuldu: " + sfd.FileName, false); dialog.DialogResult = true;
                    }
                    catch (Exception error) { Modal.Message(dialog, error.Message, "PDF'e Aktar", MessageBoxButton.OK, MessageBoxImage.Warning); }
                };
                Modal.Show(dialog, ctx.Owner); });
        }
    }
}
