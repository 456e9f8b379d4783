/*
 * Builds the update tab, which shows the installed version and checks the server when the panel
 * loads and when the button is pressed. On a confirmed install it downloads, verifies and unpacks
 * the package on pool threads, starts the apply script and shuts the application down. The shared
 * Updater.Available drives the label, the install button's enabled state and the host window's
 * title.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace Illustrator2BrisaRa.App;

// Güncelleme sekmesi: sunucu manifestinden sürüm denetimi ve kurulum.
internal sealed class UpdateTab : FeatureTab
{
    internal override string Title => "Güncelleme";
    internal override int Order => 93;

    internal override UIElement Build(HostContext ctx)
    {
        // ToString(3) shows major.minor.build and drops the revision.
        var current = new TextBlock { Text = "Kurulu sürüm: " + Updater.CurrentVersion.ToString(3), Margin = new Thickness(0, 4, 0, 4) };
        var info = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        // Declared before Show so that Show can refer to it. It stays null until the button is
        // created below, which is why Show checks for null.
        Button? install = null;

        void Show()
        {
            info.Text = Updater.Available == null
                ? "Güncelleme denetlenmedi ya da en yeni sürümdesiniz."
                : "Yeni sürüm var: " + Updater.Available.Version;
            if (install != null) install.IsEnabled = Updater.Available != null;
            // Sekme içinden kurulamasa da yeni sürüm fark edilsin: eklenti penceresi başlığı + durum.
            if (ShortcutService.Window != null)
                ShortcutService.Window.Title = "Illustrator2BrisaRa"
                    + (Updater.Available != null ? " — yeni sürüm " + Updater.Available.Version + " hazır" : "");
        }

        async System.Threading.Tasks.Task CheckAsync()
        {
            var url = Updater.ManifestUrl(ctx.Dir);
            var m = await Updater.CheckAsync(url, Updater.CurrentVersion);
            // Sunucuya ulaşıldıysa sonucu yaz: yeni sürüm yoksa önceki "yeni var" bilgisini temizle.
            if (m != null || Updater.LastCheckReached) Updater.Available = m;
            Show();
            ctx.Status(Updater.Available == null
                ? "Güncelleme yok (" + url + ")."
                : "Yeni sürüm: " + Updater.Available.Version + " — Güncelleme sekmesinden kurabilirsiniz.");
        }

        install = Ui.Primary("İndir ve Kur (uygulama yeniden başlar)", () => ctx.GuardAsync(async () =>
        {
            var m = Updater.Available;
            if (m == null) return;
            // The install folder is the folder of the running assembly, and the apply script
            // copies into it.
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;
            // Paket Temp'e indirilir; kurulum klasörünün yazılabilirliği onaydan önce denetlenir.
            if (!Updater.IsWritable(dir)) throw new InvalidOperationException(
                "Kurulum klasörüne yazılamıyor: " + dir + ". Paketi elle (Install.ps1) kurun.");
            if (!Ui.Confirm(ctx.Owner, "Sürüm " + m.Version + " indirilip kurulacak; uygulama kapanıp yeniden açılır. "
                          + "Illustrator'daki belgeler etkilenmez. Devam?", "Güncelle")) return;
            var temp = Path.Combine(Path.GetTempPath(), "Illustrator2BrisaRa", "Updates");
            ctx.Status("İndiriliyor…");
            var zip = await System.Threading.Tasks.Task.Run(() => Updater.Download(m, temp));
            var extract = await System.Threading.Tasks.Task.Run(() => Updater.Extract(zip, temp));
            // The script receives this process's ID so it waits until the process has exited
            // before copying.
            var script = Updater.WriteApplyScript(extract, dir, Process.GetCurrentProcess().Id, true);
            Updater.StartScript(script);
            ctx.Status("Kapanıyor, güncelleme uygulanacak…");
            // Shutting down ends this process, which the script's wait loop needs before the copy
            // can start.
            System.Windows.Application.Current.Shutdown();
        }));
        // Starts disabled; Show enables it once a check has set Available.
        install.IsEnabled = false;

        var root = new StackPanel { Margin = new Thickness(18, 10, 18, 18) };
        root.Children.Add(Ui.Head("Güncelleme"));
        root.Children.Add(current);
        root.Children.Add(info);
        root.Children.Add(Ui.Wrap(
            Ui.Btn("Güncellemeyi Denetle", () => ctx.GuardAsync(CheckAsync)), install));
        root.Children.Add(Ui.Note("Açılışta yalnız denetlenir; indirme ve kurulum sizin onayınızla başlar. "
            + "Paket SHA-256 ile doğrulanır. Adres: " + Updater.DefaultManifestUrl + " (update-url.txt ile değiştirilebilir)."));

        // Runs a check every time the panel loads. Exceptions are swallowed, so an offline start
        // shows no error.
        root.Loaded += async (_, _) => { try { await CheckAsync(); } catch { } };
        // Fills the label from any result of an earlier check while the new check is still
        // running.
        Show();
        return root;
    }
}
