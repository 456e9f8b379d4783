/*
 * Two standalone entry points; each creates its own WPF Application, runs the dispatcher until
 * shutdown and returns 0. FormShot connects, prepares a selected artwork through a script, opens
 * the label duplication form, polls for it, saves it as PNG and cancels it. Run shows the main
 * window and saves one numbered PNG per tab, one per timer tick. It then opens extra detail and
 * form windows and saves every window other than the main one. All captures render the window with
 * RenderTargetBitmap at 96 DPI.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Illustrator2BrisaRa.App
{
    // Ekran görüntüsü araçları: uygulamanın tüm pencerelerini ya da
    // aktif CMYK belgesiyle açılan gerçek formu kaydeder.
    internal static class ScreenShots
    {
        // Etiket Çoğaltma formunu gerçek seçimle açıp kaydeder (kayıttan sonra
        // iptal edilir; ortada hiçbir iş çalışmaz).
        internal static int FormShot(string png)
        {
            // The Application must exist first so Theme.Apply and Application.Current.Windows have
            // an application to work with.
            var app = new Application();
            Theme.Apply();
            var ctx = new HostContext();
            ctx.Ai.Connect(true);
            // MM converts millimetres to points (72 / 25.4, about 2.835). The script makes a 300 ×
            // 200 mm CMYK document, a 'CutContour' spot colour, and a yellow-filled 40 × 30 mm
            // rectangle. It adds an unfilled rectangle of the same size stroked with that spot at
            // 0.25, then selects both. The trailing 'ok' is the script's result value.
            ctx.Ai.RunScript(
                "\nvar MM = 72 / 25.4;\n" +
                "var doc = app.documents.add(DocumentColorSpace.CMYK, 300 * MM, 200 * MM);\n" +
                "var sp = doc.spots.add(); sp.name = 'CutContour'; sp.colorType = ColorModel.SPOT; var cc = new CMYKColor(); cc.magenta = 100; sp.color = cc;\n" +
                "var sc = new SpotColor(); sc.spot = sp; sc.tint = 100;\n" +
                "var r = doc.pathItems.rectangle(190 * MM, 10 * MM, 40 * MM, 30 * MM); var c = new CMYKColor(); c.yellow = 100; r.fillColor = c; r.stroked = false;\n" +
                "var cp = doc.pathItems.rectangle(190 * MM, 10 * MM, 40 * MM, 30 * MM); cp.filled = false; cp.stroked = true; cp.strokeColor = sc; cp.strokeWidth = 0.25;\n" +
                "doc.selection = null; r.selected = true; cp.selected = true; 'ok'");
            // Polls every 1.5 s and gives up on the 21st tick, about 31.5 s after start.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
            int tries = 0;
            timer.Tick += (_, __) =>
            {
                tries++;
                foreach (System.Windows.Window w in Application.Current.Windows)
                {
                    // Matches the exact window title and requires IsLoaded, so a window is never
                    // rendered before its first layout.
                    if (w.Title != "Etiket Çoğaltma - ZennoTec" || !w.IsLoaded) continue;
                    timer.Stop();
                    w.UpdateLayout();
                    // The bitmap size is ActualWidth and ActualHeight truncated to whole pixels.
                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight,
                        96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render(w);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                    using (var f = File.Create(png))
                        encoder.Save(f);
                    // Closing the form as cancelled lets ShowAsync return, and the continuation
                    // below then shuts the application down.
                    w.DialogResult = false;
                    return;
                }
                if (tries > 20)
                {
                    timer.Stop();
                    // On timeout the reason goes into a text file named after the PNG path plus
                    // ".hata.txt".
                    File.WriteAllText(png + ".hata.txt", "form açılmadı");
                    Application.Current.Shutdown();
                }
            };
            timer.Start();
            // Queued with BeginInvoke, so the form opens only once app.Run starts the dispatcher.
            // Success or failure, the application shuts down afterwards.
            app.Dispatcher.BeginInvoke(new Action(async () =>
            {
                try { await LabelDuplicateForm.ShowAsync(ctx); }
                catch (Exception ex) { File.WriteAllText(png + ".hata.txt", ex.ToString()); }
                Application.Current.Shutdown();
            }));
            app.Run();
            return 0;
        }

        internal static int Run(string folder)
        {
            Directory.CreateDirectory(folder);
            Modal.NonBlocking = true; // ekran görüntüsü sırasında pencereleri modal yapma
            var app = new Application();
            Theme.Apply();
            // Created but not shown here; app.Run shows it and runs the loop.
            var window = new MainWindow();
            int index = 0;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            // index drives a sequence: values below the tab count capture tabs, the count opens
            // extra windows, count + 1 captures them, and anything larger stops. With 8 tabs,
            // ticks 1–8 write 01.png to 08.png, tick 9 opens windows, tick 10 writes
            // pencere-*.png, and tick 11 shuts down.
            timer.Tick += (_, __) =>
            {
                if (index == window.Tabs.Items.Count)
                {
                    // Belge Detayı, Yeni İşlem ve ürün kopyalama formları (yer tutucu verilerle)
                    var ctx = new HostContext { Owner = window };
                    var detail = new Corel2BrisaRa.Addin.BrisaRaDocumentDetail
                    {
                        DocumentId = Guid.NewGuid(), Kind = "order", VoucherNo = "SIP/2026-77", Date = DateTime.Today,
                        LedgerId = Guid.NewGuid(), LedgerName = "Deneme Ltd.", Status = "Açık",
                        NetAmounts = 250, TotalTax = 50, GrandTotal = 300,
                        Lines = new System.Collections.Generic.List<Corel2BrisaRa.Addin.BrisaRaDocumentLine>
                        {
                            new Corel2BrisaRa.Addin.BrisaRaDocumentLine { ProductId = Guid.NewGuid(), ProductCode = "STK1", ProductName = "Stok Ürün", Qty = 5, UnitName = "Adet", Rate = 10, NetAmount = 50 },
                            new Corel2BrisaRa.Addin.BrisaRaDocumentLine { ProductId = Guid.NewGuid(), ProductCode = "OZL", ProductName = "Özel Etiket 100", Qty = 100, UnitName = "Adet", Rate = 2, NetAmount = 200, IsCustomizable = true, LineId = "L-2", LineDescription = "Etiket Adı: Gül" },
                        },
                    };
                    DocumentWindow.Show(ctx, detail);
                    // Customer and Product are set just before the windows that follow, so each is
                    // in the context when its window opens.
                    ctx.Customer = new Corel2BrisaRa.Addin.BrisaRaCustomer { CustomerId = Guid.NewGuid(), Name = "Deneme Ltd." };
                    NewDocumentWindow.Show(ctx, "invoice", detail);
                    ctx.Product = new Corel2BrisaRa.Addin.BrisaRaCustomerProduct { ProductId = Guid.NewGuid(), ProductCode = "BMV", ProductName = "BMV 14 x 14 mm Damla Etiket" };
                    ProductWindows.ShowCopy(ctx);
                    index++;
                    return;
                }
                // Opening and capturing fall on separate ticks, which gives the new windows 900 ms
                // to load and render.
                if (index == window.Tabs.Items.Count + 1)
                {
                    // Açık tüm alt pencereler
                    int i = 0;
                    // Captures every open window except the main one, numbered in
                    // Application.Windows order from pencere-1.png.
                    foreach (Window w in Application.Current.Windows)
                    {
                        if (w == window) continue;
                        w.UpdateLayout();
                        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight,
                            96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                        rtb.Render(w);
                        var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
                        png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                        using (var file = File.Create(Path.Combine(folder, "pencere-" + (++i) + ".png")))
                            png.Save(file);
                    }
                    index++;
                    return;
                }
                if (index > window.Tabs.Items.Count)
                {
                    timer.Stop();
                    Application.Current.Shutdown();
                    return;
                }
                window.Tabs.SelectedIndex = index;
                // Forces layout after switching tabs so the new content is measured before it is
                // rendered.
                window.UpdateLayout();
                var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(window);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                // The tab index plus one, two digits: tab 0 becomes 01.png.
                using (var file = File.Create(Path.Combine(folder, (index + 1).ToString("00") + ".png")))
                    encoder.Save(file);
                index++;
            };
            // Starting on Loaded makes the first capture happen only after the window is shown.
            window.Loaded += (_, __) => timer.Start();
            app.Run(window);
            return 0;
        }
    }
}
