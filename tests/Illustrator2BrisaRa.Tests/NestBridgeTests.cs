/*
 * The nesting run's pure parts as NestRunner joins them: a nestRegions reply read by NestBridge,
 * nested by ShapeNestEngine and written back as placeCopies JSON; and ContourRunner.TraceRaster
 * on a PNG written here.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Corel2BrisaRa.Addin;
using Illustrator2BrisaRa.App;
using Xunit;

namespace Illustrator2BrisaRa.Tests
{
    public class NestBridgeTests
    {
        [Fact]
        public void RegionsReplyIsNestedAndPlacedAsCopyJson()
        {
            // A reply as the script writes it (integers and decimals, an odd trailing value).
            var reply = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(
                "{\"container\":{\"rings\":[[0,0,40,0,40,24,0,24]],\"open\":[],\"box\":[0,0,40,24]}," +
                "\"parts\":[{\"label\":\"A\",\"rings\":[[100,50,110.5,50,110.5,70,100,70,9]],\"open\":[[100,50,110.5,70]]}]}");
            Assert.Equal(new[] { 0.0, 0, 40, 24 }, NestBridge.Box((Dictionary<string, object>)reply["container"]));
            var part = new NestPart { Label = "A", Quantity = 3 };
            var p = (Dictionary<string, object>)((System.Collections.ArrayList)reply["parts"])[0];
            part.Regions.Add(NestBridge.ToRegion(p));
            Assert.Equal(4, part.Regions[0].Rings[0].Count);
            Assert.Single(part.Regions[0].OpenPaths);
            Assert.Equal(new double[] { 0, 90, 180, 270 }, NestBridge.Angles(90));
            Assert.Equal(new double[] { 0 }, NestBridge.Angles(0.01));

            NestResult r = ShapeNestEngine.Nest(new List<NestRegion> { NestBridge.ToRegion((Dictionary<string, object>)reply["container"]) },
                new List<NestPart> { part }, new NestSettings { RotationsDeg = NestBridge.Angles(90), TimeBudgetMs = 30 });
            Assert.Equal(3, r.Placements.Count);
            string json = NestBridge.PlacementJson(r.Placements.Select(pl => NestBridge.Place("nest:part:0", pl.AngleDeg, pl.CenterX, pl.CenterY, pl.DeltaX, pl.DeltaY)));
            var back = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(json);
            Assert.All(back, b => Assert.Equal("nest:part:0", b["tag"]));
            // The part's centre lands at centre + delta, inside the container.
            Assert.All(back, b => Assert.InRange(Convert.ToDouble(b["cx"]) + Convert.ToDouble(b["dx"]), 5, 35));
            Assert.All(back, b => Assert.InRange(Convert.ToDouble(b["cy"]) + Convert.ToDouble(b["dy"]), 5, 19));
        }

        [Fact]
        public void TraceRasterReadsThePngAtItsPlaceAndDeletesIt()
        {
            string file = ContourRunner.TempPng();
            using (var bmp = new Bitmap(100, 60))
            {
                using (Graphics g = Graphics.FromImage(bmp)) { g.Clear(Color.Transparent); g.FillRectangle(Brushes.Blue, 20, 10, 40, 30); }
                bmp.Save(file, System.Drawing.Imaging.ImageFormat.Png);
            }
            // 100×60 px over 50×30 mm with its top-left at (10, 90): the box is x 20..40, y 70..85.
            var raster = new Dictionary<string, object> { { "file", file }, { "leftMm", 10 }, { "topMm", 90m }, { "widthMm", 50 }, { "heightMm", 30 } };
            ContourResult r = ContourRunner.TraceRaster(raster, new ContourOptions { OffsetMm = 1, SharpenCorners = true });
            List<NestPoint> ring = Assert.Single(r.Rings);
            Assert.InRange(ring.Min(q => q.X), 18.9, 19.1);
            Assert.InRange(ring.Max(q => q.Y), 85.9, 86.1);
            Assert.False(File.Exists(file));
        }
    }
}
