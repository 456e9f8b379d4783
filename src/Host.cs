/*
 * Shared state and the base type for the tabs. HostContext holds the bridge to the design
 * application, the settings and API client built from them, the chosen customer, product and order
 * line, the latest selection metrics and the licence flag, and it raises an event whenever one of
 * these changes. Tabs receive this one context in Build and report through Status, Guard and
 * GuardAsync. FeatureTab is the base type that Discover finds by reflection, creates and sorts by
 * Order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    internal sealed class HostContext
    {
        internal event Action BusinessSelectionChanged;
        internal event Action MetricsRefreshed;

        internal readonly IllustratorBridge Ai = new IllustratorBridge();
        /// <summary>
        /// The environment variable, when set, replaces the default per-user application data
        /// folder.
        /// </summary>
        internal string Dir = Environment.GetEnvironmentVariable("ILLUSTRATOR2BRISARA_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Illustrator2BrisaRa");
        internal BrisaRaApiSettings Settings;
        internal BrisaRaApiClient Api;
        internal Action<string, bool> StatusSink = delegate { };
        internal Dictionary<string, object> Metrics = new Dictionary<string, object>();
        internal Window Owner;
        internal BrisaRaCustomer Customer;
        internal BrisaRaCustomerProduct Product;
        internal BrisaRaOrderLine OrderLine;
        internal bool WantTrueArea, WantCut;
        internal bool LicenseActive;
        private bool _checkingLicense;
        private bool _shownLicenseError;
        /// <summary>
        /// Settings load in the constructor, so Settings and Api are never null once a context
        /// exists.
        /// </summary>
        internal HostContext()
        {
            ReloadSettings();
        }

        /// <summary>
        /// Settings and Api are replaced together, so the client always matches the settings just
        /// loaded from Dir.
        /// </summary>
        internal void ReloadSettings()
        {
            Settings = BrisaRaApiSettings.Load(Dir);
            Api = new BrisaRaApiClient(Settings);
        }

        internal void Status(string text, bool error = false)
        {
            StatusSink(text, error);
        }

        internal event Action LicenseChanged;
        internal async Task RefreshLicenseAsync()
        {
            // A second call made while a check is still pending returns at once. The finally block
            // clears the flag on every exit path, including the early return for a missing key.
            if (_checkingLicense) return;
            try
            {
                _checkingLicense = true;
                if (string.IsNullOrWhiteSpace(Settings.ApiKey))
                {
                    SetLicense(false, "API anahtarı girilmedi. Araçları kullanmak için Ayarlar sekmesine geçerli bir BrisaRa API anahtarı girin.", true);
                    return;
                }
                // The "verifying" message appears only when the licence is not already active, so
                // an active licence stays usable while it is checked again.
                if (!LicenseActive)
                    SetLicense(false, "Kullanım hakkı doğrulanıyor…", false);
                // ConfigureAwait(true) resumes on the caller's context, so SetLicense and the
                // message box below run on that context.
                BrisaRaLicenseStatus status = await Api.GetLicenseStatusAsync().ConfigureAwait(true);
                SetLicense(true, status.CompanyName + " — " + status.MembershipType + ", " + status.ValidUntil.ToLocalTime().ToString("dd.MM.yyyy") + " tarihine kadar aktif.", false);
            }
            catch (Exception ex)
            {
                bool wasActive = LicenseActive;
                SetLicense(false, "Kullanım hakkı doğrulanamadı; araçlar kilitli: " + ex.Message, true);
                // A dialog appears when an active licence has just been lost, or on the first
                // failure. Repeated failures while already inactive only update the status line.
                if (!Modal.NonBlocking && (wasActive || !_shownLicenseError))
                {
                    _shownLicenseError = true;
                    try { Modal.Message(Owner, ex.Message, "Kullanım hakkı", MessageBoxButton.OK, MessageBoxImage.Warning); }
                    catch { }
                }
            }
            finally { _checkingLicense = false; }
        }

        /// <summary>
        /// The flag is set before the status and the event, so LicenseChanged handlers already see
        /// the new value.
        /// </summary>
        private void SetLicense(bool active, string message, bool error)
        {
            LicenseActive = active;
            Status(message, error);
            if (LicenseChanged != null) LicenseChanged();
        }

        internal void SetBusinessSelection(BrisaRaCustomer customer, BrisaRaCustomerProduct product, BrisaRaOrderLine line)
        {
            Customer = customer;
            Product = product;
            OrderLine = line;
            if (BusinessSelectionChanged != null) BusinessSelectionChanged();
        }

        internal void Guard(Action action)
        {
            try { action(); }
            catch (Exception ex) { Status(ex.Message, true); }
        }

        /// <summary>
        /// This is async void, so callers cannot await it and get control back at the first await
        /// inside action. Every exception must therefore be caught here and shown as an error
        /// status.
        /// </summary>
        internal async void GuardAsync(Func<Task> action)
        {
            try { await action(); }
            catch (Exception ex) { Status(ex.Message, true); }
        }

        internal void RefreshMetrics()
        {
            if (!Ai.Connected) return;
            // The two flags are written as script literals true or false in the call text. The
            // whole Metrics dictionary is replaced, never merged.
            Metrics = Ai.Call("metrics(" + (WantTrueArea ? "true" : "false") + "," + (WantCut ? "true" : "false") + ")");
            if (MetricsRefreshed != null) MetricsRefreshed();
        }

        internal bool HasSelection
        {
            // True only when the metrics hold a "count" value greater than 0.
            get { return CalculatorKeys.Number(Metrics, "count") > 0; }
        }
    }

    internal abstract class FeatureTab
    {
        internal abstract string Title { get; }
        internal abstract UIElement Build(HostContext ctx);
        internal virtual int Order { get { return 100; } }

        /// <summary>
        /// Takes every non-abstract subclass in this assembly and creates it with a possibly
        /// non-public parameterless constructor. The results are sorted by ascending Order, so
        /// SerialTab (75) comes before tabs that keep the default 100.
        /// </summary>
        internal static List<FeatureTab> Discover()
        {
            return Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => typeof(FeatureTab).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (FeatureTab)Activator.CreateInstance(t, true))
                .OrderBy(t => t.Order).ToList();
        }
    }
}
