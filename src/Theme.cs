/*
 * The window's look: shared brushes, the window style, the primary button style, and the
 * application-wide styles (the tab styles that the label form looks up by key, and the default
 * button and tab looks). Brushes are frozen, so every window and thread may share them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Illustrator2BrisaRa.App
{
    internal static class Theme
    {
        internal static readonly Brush AccentBrush = Make("#2563EB");
        internal static readonly Brush BadBrush = Make("#C62828");
        internal static readonly Brush GoodBrush = Make("#2E7D32");
        internal static readonly Brush MutedBrush = Make("#667085");
        internal static readonly Brush TextBrush = Make("#1F2937");
        private static readonly Brush BackBrush = Make("#F4F6FA");
        internal static readonly Brush LineBrush = Make("#DCE1EA");

        /// <summary>
        /// Accent-filled button for the main action of a panel.
        /// </summary>
        internal static readonly Style PrimaryStyle = MakePrimary();

        private static Brush Make(string hex)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
            return brush;
        }

        private static Style MakePrimary()
        {
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty, AccentBrush));
            style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, AccentBrush));
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 0, 12, 0)));
            return style;
        }

        /// <summary>
        /// Registers the application styles; call once after the Application object exists.
        /// </summary>
        internal static void Apply()
        {
            var app = Application.Current;
            if (app == null) return;
            var button = new Style(typeof(Button));
            button.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10, 0, 10, 0)));
            button.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            button.Setters.Add(new Setter(Control.BorderBrushProperty, LineBrush));
            app.Resources[typeof(Button)] = button;

            var tabControl = new Style(typeof(TabControl));
            tabControl.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.White));
            tabControl.Setters.Add(new Setter(Control.BorderBrushProperty, LineBrush));
            tabControl.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(10)));
            app.Resources["CorelTabControl"] = tabControl;
            app.Resources[typeof(TabControl)] = tabControl;

            var tabItem = new Style(typeof(TabItem));
            tabItem.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 5, 12, 5)));
            tabItem.Setters.Add(new Setter(Control.ForegroundProperty, TextBrush));
            tabItem.Setters.Add(new Setter(Control.BorderBrushProperty, LineBrush));
            var selected = new Trigger { Property = TabItem.IsSelectedProperty, Value = true };
            selected.Setters.Add(new Setter(Control.ForegroundProperty, AccentBrush));
            selected.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            tabItem.Triggers.Add(selected);
            app.Resources["CorelTabItem"] = tabItem;
            app.Resources[typeof(TabItem)] = tabItem;
        }

        /// <summary>
        /// The common window look: background, text colour and the Segoe UI font.
        /// </summary>
        internal static void Style(Window window)
        {
            window.Background = BackBrush;
            window.Foreground = TextBrush;
            window.FontFamily = new FontFamily("Segoe UI");
            window.FontSize = 13;
            window.UseLayoutRounding = true;
        }
    }
}
