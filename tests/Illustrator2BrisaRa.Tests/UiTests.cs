/*
 * Number entry: Ui.ParseNumber reads a comma or a dot as the decimal separator, the last one
 * written wins and earlier ones group thousands, and text that is not a number is refused.
 */
using System;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class UiTests
    {
        [Fact]
        public void ParseNumberTakesEitherSeparator()
        {
            Assert.Equal(0.25m, Ui.ParseNumber("0,25"));
            Assert.Equal(0.25m, Ui.ParseNumber(" 0.25 "));
            Assert.Equal(1234.5m, Ui.ParseNumber("1.234,5"));
            Assert.Equal(1234.5m, Ui.ParseNumber("1,234.5"));
            Assert.Equal(-3m, Ui.ParseNumber("-3"));
            Assert.Throws<InvalidOperationException>(() => Ui.ParseNumber(""));
            Assert.Throws<InvalidOperationException>(() => Ui.ParseNumber("12a"));
        }
    }
}
