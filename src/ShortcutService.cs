/*
 * Global tab shortcuts: each tab title may carry one key chord, kept in tab-shortcuts.txt in the
 * data folder as `Title|Key|Modifiers` lines. Apply registers the chords with Windows for the main
 * window (RegisterHotKey), so a press selects its tab even while Illustrator has the focus. Every
 * selection, by hotkey or by Ctrl+digit, reads LicenseOk at that moment: without a licence only the
 * tabs that stay enabled (Ayarlar, Güncelleme) can be reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Illustrator2BrisaRa.App
{
    internal static class ShortcutService
    {
        internal static string Dir;
        internal static Window Window;
        internal static TabControl Tabs;
        /// <summary>Asked at each press; null (no gate handed in) allows every tab.</summary>
        internal static Func<bool> LicenseOk;
        /// <summary>Tab title → chord, as loaded or assigned.</summary>
        internal static readonly Dictionary<string, KeyGesture> Gestures = new Dictionary<string, KeyGesture>();

        private const int WmHotkey = 0x0312;
        private static readonly Dictionary<int, string> Registered = new Dictionary<int, string>();
        private static HwndSource _source;
        private static IntPtr _handle;

        [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        internal static string FilePath => Path.Combine(Dir ?? string.Empty, "tab-shortcuts.txt");

        /// <summary>A chord needs at least one modifier and a key that is not itself a modifier.</summary>
        internal static bool IsValid(Key key, ModifierKeys modifiers) => ShortcutFile.IsValid(key, modifiers);

        /// <summary>"Ctrl+Alt+Shift+F11": modifiers in that order, then the key.</summary>
        internal static string Format(KeyGesture gesture)
        {
            var sb = new StringBuilder();
            if ((gesture.Modifiers & ModifierKeys.Control) != 0) sb.Append("Ctrl+");
            if ((gesture.Modifiers & ModifierKeys.Alt) != 0) sb.Append("Alt+");
            if ((gesture.Modifiers & ModifierKeys.Shift) != 0) sb.Append("Shift+");
            if ((gesture.Modifiers & ModifierKeys.Windows) != 0) sb.Append("Win+");
            return sb.Append(gesture.Key).ToString();
        }

        /// <summary>
        /// Replaces Gestures with the file's valid lines; a missing file means no shortcuts.
        /// </summary>
        internal static void Load()
        {
            Gestures.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8))
                if (ShortcutFile.TryParseLine(line, out string title, out Key key, out ModifierKeys modifiers))
                    Gestures[title] = new KeyGesture(key, modifiers);
        }

        /// <summary>
        /// Gives the chord to one tab, taking it from any other tab first, then saves and applies.
        /// </summary>
        internal static void Assign(string title, KeyGesture gesture)
        {
            foreach (string other in Gestures.Where(g => g.Value.Key == gesture.Key && g.Value.Modifiers == gesture.Modifiers).Select(g => g.Key).ToList())
                Gestures.Remove(other);
            Gestures[title] = gesture;
            Save();
        }

        internal static void Clear(string title)
        {
            Gestures.Remove(title);
            Save();
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllLines(FilePath, Gestures.Select(g => ShortcutFile.FormatLine(g.Key, g.Value.Key, g.Value.Modifiers)), new UTF8Encoding(false));
            if (_source != null) Apply();
        }

        /// <summary>
        /// Registers every chord with Windows for Window; returns one message for each chord that
        /// could not be registered (taken by another program), empty when all went through.
        /// </summary>
        internal static List<string> Apply()
        {
            var errors = new List<string>();
            Unregister();
            if (Window == null) return errors;
            if (_source == null)
            {
                _handle = new WindowInteropHelper(Window).EnsureHandle();
                _source = HwndSource.FromHwnd(_handle);
                _source.AddHook(Hook);
            }
            int id = 0xB000;
            foreach (var pair in Gestures)
            {
                uint mods = 0x4000; // MOD_NOREPEAT
                if ((pair.Value.Modifiers & ModifierKeys.Alt) != 0) mods |= 0x1;
                if ((pair.Value.Modifiers & ModifierKeys.Control) != 0) mods |= 0x2;
                if ((pair.Value.Modifiers & ModifierKeys.Shift) != 0) mods |= 0x4;
                if ((pair.Value.Modifiers & ModifierKeys.Windows) != 0) mods |= 0x8;
                if (RegisterHotKey(_handle, id, mods, (uint)KeyInterop.VirtualKeyFromKey(pair.Value.Key))) Registered[id++] = pair.Key;
                else errors.Add(pair.Key + ": " + Format(pair.Value) + " başka bir program tarafından kullanılıyor.");
            }
            return errors;
        }

        private static IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WmHotkey && Registered.TryGetValue(wParam.ToInt32(), out string title) && Tabs != null)
            {
                for (int i = 0; i < Tabs.Items.Count; i++)
                    if (Tabs.Items[i] is TabItem t && Convert.ToString(t.Header) == title)
                    {
                        SelectByIndex(i);
                        if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
                        Window.Activate();
                        break;
                    }
                handled = true;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Selects a tab by position; without a licence only a tab that is still enabled.
        /// </summary>
        internal static void SelectByIndex(int index)
        {
            if (Tabs == null || index < 0 || index >= Tabs.Items.Count) return;
            bool licensed = LicenseOk == null || LicenseOk();
            if (!licensed && Tabs.Items[index] is TabItem t && !t.IsEnabled) return;
            Tabs.SelectedIndex = index;
        }

        private static void Unregister()
        {
            foreach (int id in Registered.Keys) UnregisterHotKey(_handle, id);
            Registered.Clear();
        }

        /// <summary>Releases the hotkeys and the window hook.</summary>
        internal static void Dispose()
        {
            Unregister();
            if (_source != null) _source.RemoveHook(Hook);
            _source = null;
            _handle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// The file's line format, apart from the window code so that it needs no WPF to load.
    /// </summary>
    internal static class ShortcutFile
    {
        /// <summary>
        /// A chord needs at least one modifier and a key that is not itself a modifier; as
        /// KeyGesture requires, both are defined values and Shift alone takes no letter or digit.
        /// </summary>
        internal static bool IsValid(Key key, ModifierKeys modifiers)
        {
            const ModifierKeys all = ModifierKeys.Alt | ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Windows;
            if (modifiers == ModifierKeys.None || key <= Key.None || key > Key.OemClear || (modifiers & ~all) != 0) return false;
            if (modifiers == ModifierKeys.Shift && (key >= Key.A && key <= Key.Z || key >= Key.D0 && key <= Key.D9)) return false;
            switch (key)
            {
                case Key.LeftCtrl: case Key.RightCtrl: case Key.LeftAlt: case Key.RightAlt:
                case Key.LeftShift: case Key.RightShift: case Key.LWin: case Key.RWin: case Key.System:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// One file line, `Title|Key|Modifiers` with the enum names (modifiers comma-separated).
        /// </summary>
        internal static string FormatLine(string title, Key key, ModifierKeys modifiers)
        {
            return title + "|" + key + "|" + modifiers;
        }

        /// <summary>
        /// Reads one file line; false for a malformed line or an invalid chord.
        /// </summary>
        internal static bool TryParseLine(string line, out string title, out Key key, out ModifierKeys modifiers)
        {
            title = null; key = Key.None; modifiers = ModifierKeys.None;
            string[] parts = (line ?? string.Empty).Split('|');
            if (parts.Length != 3 || parts[0].Trim().Length == 0) return false;
            title = parts[0].Trim();
            return Enum.TryParse(parts[1].Trim(), true, out key) && Enum.TryParse(parts[2].Trim(), true, out modifiers)
                && IsValid(key, modifiers);
        }
    }
}
