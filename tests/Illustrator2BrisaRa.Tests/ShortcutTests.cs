/*
 * The tab-shortcut file: lines `Title|Key|Modifiers`, read back as they were written, and lines
 * with a broken layout or an invalid chord (one that KeyGesture would refuse) skipped.
 */
using System.Windows.Input;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class ShortcutTests
    {
        [Fact]
        public void LineRoundTripsAndBadLinesAreRefused()
        {
            string line = ShortcutFile.FormatLine("DTF", Key.F11, ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift);
            Assert.StartsWith("DTF|F11|", line);
            Assert.True(ShortcutFile.TryParseLine(line, out string title, out Key key, out ModifierKeys mods));
            Assert.Equal(("DTF", Key.F11, ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Shift), (title, key, mods));
            Assert.False(ShortcutFile.TryParseLine("DTF|F2|None", out _, out _, out _));
            Assert.False(ShortcutFile.TryParseLine("DTF|LeftCtrl|Control", out _, out _, out _));
            Assert.False(ShortcutFile.TryParseLine("DTF|F2", out _, out _, out _));
            Assert.False(ShortcutFile.TryParseLine("DTF|Nokey|Control", out _, out _, out _));
            // Chords that KeyGesture refuses: Shift alone with a letter or digit, undefined numbers.
            Assert.False(ShortcutFile.TryParseLine("Araçlar|A|Shift", out _, out _, out _));
            Assert.False(ShortcutFile.TryParseLine("Ek|9999|Control", out _, out _, out _));
            Assert.False(ShortcutFile.TryParseLine("Ek|F2|16", out _, out _, out _));
        }
    }
}
