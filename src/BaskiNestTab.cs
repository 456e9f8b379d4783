/*
 * Collects artboards from open documents as design rows, lets the user set a quantity and a
 * nominal size for each, packs their copies onto a print width and asks the host script to build
 * the result in a new document. The scan button fills one shared row list from baskiSources, and
 * the apply button edits the selected rows in place. The merge button first re-reads the sources
 * to check that every row still matches an open artboard. BaskiRunner.Plan then picks an
 * orientation per row and packs the blocks into pages, and BaskiRunner.Build turns those pages
 * into a JSON plan for baskiBuild. Each row travels through planning as the Tag of its item, which
 * is how Build finds the source doc, artboard and size for each placement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using Corel2BrisaRa.Addin; // BaskiNestEngine

namespace Illustrator2BrisaRa.App
{
    /// <summary>Listedeki bir tasarım: kaynak belge, artboard, ölçü ve adet.</summary>
    internal sealed class BaskiRow
    {
        /// <summary>
        /// Doc and Ab hold the doc and ab values the host reported. Together with Label, they form
        /// the key the merge button uses to recheck the open documents.
        /// </summary>
        public int Doc, Ab;
        public string Label;
        public double WidthMm, HeightMm;
        /// <summary>
        /// Quantity starts at 1. The apply button can set it to 0, which leaves the row out of the
        /// merge.
        /// </summary>
        public int Quantity = 1;
        public bool Selected = true;
        public string Text
        {
            // For example, label A at 50×30 with quantity 4 shows as "A  50×30 mm  ×4".
            get { return Label + "  " + WidthMm.ToString("0.#") + "×" + HeightMm.ToString("0.#") + " mm  ×" + Quantity; }
        }
        public override string ToString() { return Text; }
    }

    internal static class BaskiRunner
    {
        /// <summary>Her satır için blok boyu daha kısa olan yönü seçip (notlar <paramref name="notes"/> ile)
        /// blokları baskı alanına paketler.</summary>
        internal static List<BaskiNestPage> Plan(
            IList<BaskiRow> rows,
            double sheetWidth,
            double? sheetHeight,
            double gap,
            out List<string> notes)
        {
            // Each row becomes exactly one block plan, so all copies of a row share a single
            // orientation.
            notes = new List<string>();
            List<BaskiNestBlockPlan> plans = new List<BaskiNestBlockPlan>();
            foreach (BaskiRow row in rows)
            {
                // The row itself is kept as Tag so Build can recover its doc, ab and size after
                // packing.
                BaskiNestItem item = new BaskiNestItem
                {
                    Label = row.Label, Width = row.WidthMm, Height = row.HeightMm, Quantity = row.Quantity, Tag = row,
                };
                // Both orientations are fitted against the sheet width. A null option is treated
                // here as not fitting that way, and if both are null the row stops the whole plan.
                BaskiNestFitOption normal = BaskiNestEngine.ComputeFit(item, sheetWidth, false);
                BaskiNestFitOption rotated = BaskiNestEngine.ComputeFit(item, sheetWidth, true);
                if (normal == null && rotated == null)
                    throw new System.InvalidOperationException("'" + row.Label + "' (" + row.WidthMm.ToString("0.#") + "×"
                        + row.HeightMm.ToString("0.#") + " mm) hiçbir yönde baskı alanına (" + sheetWidth.ToString("0.#") + " mm) sığmıyor.");
                // Daha kısa blok boyuna göre yön; eşitlikte çevrilmeden.
                BaskiNestFitOption chosen = normal ?? rotated;
                // Rotation wins only when it makes the block shorter by more than 0.000001, so
                // equal heights keep the normal orientation. For example, block heights of 120
                // normal and 80 rotated pick rotated and add a note.
                if (normal != null && rotated != null && rotated.BlockHeight < normal.BlockHeight - 0.000001)
                {
                    chosen = rotated;
                    notes.Add(row.Label + ": 90° çevrildi (daha az uzunluk)");
                }
                else if (normal == null) notes.Add(row.Label + ": yalnız 90° çevrilince sığıyor");
                plans.Add(new BaskiNestBlockPlan
                {
                    Item = item, Rotated = chosen.Rotated, ColumnsPerRow = chosen.ColumnsPerRow, Rows = chosen.Rows,
                    BlockWidth = chosen.BlockWidth, BlockHeight = chosen.BlockHeight,
                });
            }
            // The optional sheet height and the gap go to Pack unchanged. A null height comes from
            // an empty height box.
            return BaskiNestEngine.Pack(plans, sheetWidth, sheetHeight, gap);
        }

        internal static Dictionary<string, object> Build(IllustratorBridge ai, List<BaskiNestPage> pages)
        {
            // Page width and height are raised to at least 1 before sending. The keys are the
            // names the baskiBuild script reads.
            Dictionary<string, object> plan = new Dictionary<string, object>
            {
                { "pages", pages.Select(delegate(BaskiNestPage p)
                    {
                        return new Dictionary<string, object>
                        {
                            { "w", Math.Max(1, p.Width) }, { "h", Math.Max(1, p.Height) },
                            { "placements", p.Placements.Select(delegate(BaskiNestPlacement pl)
                                {
                                    // The cast relies on Plan having stored each BaskiRow as its
                                    // item's Tag.
                                    BaskiRow row = (BaskiRow)pl.Item.Tag;
                                    // Rotated placements swap width and height, so a 50×30 row
                                    // placed rotated is sent as w 30, h 50. Its x and y come from
                                    // the packer unchanged.
                                    return new Dictionary<string, object>
                                    {
                                        { "doc", row.Doc }, { "ab", row.Ab }, { "x", pl.X }, { "y", pl.Y },
                                        { "w", pl.Rotated ? row.HeightMm : row.WidthMm },
                                        { "h", pl.Rotated ? row.WidthMm : row.HeightMm },
                                        { "rotated", pl.Rotated }, { "label", row.Label }
                                    };
                                }).ToList() }
                        };
                    }).ToList() }
            };
            // MaxJsonLength is raised to int.MaxValue so a plan with many placements is not
            // rejected by the serializer's length limit. The reply is returned whole, and the
            // caller reads placed, pages and document from it.
            return ai.Call("baskiBuild(" + IllustratorBridge.JsString(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(plan)) + ")");
        }
    }

    /// <summary>Baskı Birleştir: açık belgelerin artboard'larındaki tasarımları baskı alanına yuvalayıp
    /// yeni bir belgede birleştirir. Kaynak belgeler değişmez.</summary>
    internal sealed class BaskiNestTab : FeatureTab
    {
        internal override string Title { get { return "Baskı Birleştir"; } }
        internal override int Order { get { return 56; } }

        internal override UIElement Build(HostContext ctx)
        {
            return Modal.Launcher(ctx, "Baskı Birleştir", "Baskı Birleştir'i Aç",
                "Seçili tasarımları PDF/dosya listesinden baskı alanına yuvalayarak tek sayfada birleştirir.",
                700, 680, delegate { return BuildContent(ctx); });
        }

        private UIElement BuildContent(HostContext ctx)
        {
            ListBox list = new ListBox { Height = 170, SelectionMode = SelectionMode.Extended };
            // lines is the one list shared by the scan, apply and merge buttons. The list box only
            // ever shows a copy of it.
            List<BaskiRow> lines = new List<BaskiRow>();
            System.Windows.Controls.TextBox qty = Ui.Box("1", 60);
            System.Windows.Controls.TextBox wBox = Ui.Box("", 60), hBox = Ui.Box("", 60);
            System.Windows.Controls.TextBox sheetW = Ui.Box("980", 70), sheetH = Ui.Box("", 70), gap = Ui.Box("0", 50);
            TextBlock info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
            // BaskiRow fields raise no change notifications, so the list is re-bound to a fresh
            // copy to make edited rows show their new text.
            Action refresh = delegate { list.ItemsSource = null; list.ItemsSource = lines.ToList(); };

            Button scan = Ui.Btn("Açık Belgelerin Artboard'larını Listele", delegate
            {
                ctx.Guard(delegate
                {
                    // A new scan discards the earlier rows, including any quantities and sizes
                    // already applied to them.
                    lines.Clear();
                    // Sizes are read with the invariant culture and rounded to two decimals.
                    // Quantity keeps its default of 1.
                    foreach (Dictionary<string, object> s in ((System.Collections.IEnumerable)ctx.Ai.Call("baskiSources()")["sources"]).Cast<Dictionary<string, object>>())
                        lines.Add(new BaskiRow { Doc = Convert.ToInt32(s["doc"]), Ab = Convert.ToInt32(s["ab"]), Label = Convert.ToString(s["label"]),
                            WidthMm = Math.Round(Convert.ToDouble(s["widthMm"], CultureInfo.InvariantCulture), 2), HeightMm = Math.Round(Convert.ToDouble(s["heightMm"], CultureInfo.InvariantCulture), 2) });
                    refresh();
                    ctx.Status(lines.Count + " tasarım bulundu (kesim çizgisi varsa ölçü ondan).", false);
                });
            });
            Button apply = Ui.Btn("Seçililere Uygula", delegate
            {
                ctx.Guard(delegate
                {
                    foreach (BaskiRow r in list.SelectedItems.Cast<BaskiRow>())
                    {
                        // An empty box leaves that field unchanged, so one box can be applied on
                        // its own. Quantity is truncated to an int and negatives clamp to 0, so
                        // 2.7 becomes 2 and -3 becomes 0.
                        if (!string.IsNullOrWhiteSpace(qty.Text)) r.Quantity = Math.Max(0, (int)Ui.ParseNumber(qty.Text));
                        if (!string.IsNullOrWhiteSpace(wBox.Text)) r.WidthMm = (double)Ui.ParseNumber(wBox.Text);
                        if (!string.IsNullOrWhiteSpace(hBox.Text)) r.HeightMm = (double)Ui.ParseNumber(hBox.Text);
                    }
                    refresh();
                });
            }, "Adet / ölçü kutularındaki dolu alanlar seçili satırlara yazılır (ölçü: kullanıcı düzeltmeli nominal ölçü).");
            Button go = Ui.Primary("Birleştir (yeni belge)", delegate
            {
                ctx.Guard(delegate
                {
                    // The list selection does not limit the merge: every row with a quantity above
                    // zero takes part.
                    List<BaskiRow> mergeRows = lines.Where(delegate(BaskiRow r) { return r.Quantity > 0; }).ToList();
                    // Denetim, plan kurmadan önce: belge değiştiyse planın kendisi geçersiz.
                    List<string> current = ((System.Collections.IEnumerable)ctx.Ai.Call("baskiSources()")["sources"]).Cast<Dictionary<string, object>>()
                        .Select(delegate(Dictionary<string, object> x) { return Convert.ToInt32(x["doc"]) + ":" + Convert.ToInt32(x["ab"]) + ":" + Convert.ToString(x["label"]); }).ToList();
                    // Each row's doc:ab:label key must still appear among the current sources. A
                    // closed document, a removed artboard or a renamed one stops the merge before
                    // any planning.
                    foreach (BaskiRow r in mergeRows)
                        if (!current.Contains(r.Doc + ":" + r.Ab + ":" + r.Label))
                            throw new System.InvalidOperationException("Açık belgeler değişmiş (" + r.Label + "). Listeyi yeniden yükleyin.");
                    // With no qualifying rows, the check above has nothing to test and this
                    // throws.
                    if (mergeRows.Count == 0) throw new System.InvalidOperationException("Adedi sıfırdan büyük en az bir tasarım gerekir.");

                    List<string> notes;
                    // An empty height box passes null, which the form describes as unlimited
                    // length.
                    List<BaskiNestPage> pages = BaskiRunner.Plan(mergeRows, (double)Ui.ParseNumber(sheetW.Text),
                        string.IsNullOrWhiteSpace(sheetH.Text) ? (double?)null : (double)Ui.ParseNumber(sheetH.Text), (double)Ui.ParseNumber(gap.Text), out notes);
                    // Declining the prompt returns before Build, so no new document is created.
                    if (pages.Count > 1 && !Ui.Confirm(ctx.Owner, "İçerik tek sayfaya sığmıyor; " + pages.Count + " sayfa oluşturulacak. Devam?", "Baskı Birleştir")) return;
                    Dictionary<string, object> res = BaskiRunner.Build(ctx.Ai, pages);
                    // The status bar gets only the first line, while the orientation notes appear
                    // below it in the panel.
                    info.Text = res["placed"] + " kopya, " + res["pages"] + " sayfa (\"" + res["document"] + "\")."
                        + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : "");
                    ctx.Status(info.Text.Split('\n')[0], false);
                });
            });

            StackPanel root = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
            root.Children.Add(Ui.Head("Tasarımlar"));
            root.Children.Add(scan);
            root.Children.Add(list);
            root.Children.Add(Ui.Row(Ui.Lbl("Adet"), qty, Ui.Lbl("En"), wBox, Ui.Lbl("Boy"), hBox, apply));
            root.Children.Add(Ui.Head("Baskı alanı"));
            root.Children.Add(Ui.Row(Ui.Lbl("Genişlik mm"), sheetW, Ui.Lbl("Azami uzunluk (boş = sınırsız)"), sheetH, Ui.Lbl("Tasarımlar arası mm"), gap));
            root.Children.Add(Ui.Wrap(go));
            root.Children.Add(info);
            root.Children.Add(Ui.Note("Her artboard bir tasarımdır; adet kadar kopyası aynı ayak izindekilerle ortak ızgarada, satır satır paketlenir. Sığmayan içerik yeni artboard'a (sayfa) geçer. Kaynak belgeler değişmez."));
            return root;
        }
    }
}
