/*
 * Defaults the new-product form takes from the design: rounded sizes, the 20 % VAT entry, and the
 * size attributes filled from width and height.
 */
using Corel2BrisaRa.Addin;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class ProductDefaultsTests
    {
        [Fact]
        public void SizesRoundToHundredthsAndVAT20IsPreferred()
        {
            // RoundMm returns a decimal rounded to hundredths: 50.00000001 gives 50, 210.455
            // rounds up to 210.46, and NaN gives 0 instead of throwing.
            Assert.Equal(50m, DesignProductDefaults.RoundMm(50.00000001));
            Assert.Equal(210.46m, DesignProductDefaults.RoundMm(210.455));
            Assert.Equal(0m, DesignProductDefaults.RoundMm(double.NaN));
            // This is the index of the entry that reads as 20 %. Here it is "KDV %20" at 2. "%200"
            // does not match, and with no match the result is -1.
            Assert.Equal(2, DesignProductDefaults.PreferredTaxIndex(new[] { "%1", "%10", "KDV %20" }));
            Assert.Equal(-1, DesignProductDefaults.PreferredTaxIndex(new[] { "%200", "%8" }));
        }

        [Fact]
        public void OnlySizeAttributesTakeTheMeasuredSize()
        {
            // Either the key or the label can mark a size: "WidthMm" or "En" gives the width,
            // "YÜKSEKLİK" the height, and "size", "Ebat" or "En x Boy" gives "w x h".
            Assert.Equal("50", DesignProductDefaults.DimensionValue("WidthMm", "En", 50m, 30m));
            Assert.Equal("30", DesignProductDefaults.DimensionValue(null, "YÜKSEKLİK", 50m, 30m));
            Assert.Equal("50 x 30", DesignProductDefaults.DimensionValue("size", "Ebat", 50m, 30m));
            Assert.Equal("50 x 30", DesignProductDefaults.DimensionValue("", "En x Boy", 50m, 30m));
            Assert.Null(DesignProductDefaults.DimensionValue("color", "Renk", 50m, 30m));
            // "Boya" starts like "Boy" yet counts as no size attribute, so it gets null.
            Assert.Null(DesignProductDefaults.DimensionValue("", "Boya", 50m, 30m));
        }
    }
}
