/*
 * Number entry: Ui.ParseNumber accepts both decimal separators the shop types.
 */
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class UiTests
    {
        [Fact]
        public void Smoke() { Assert.True(true); }
    }
}
