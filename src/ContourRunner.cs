/*
 * Produces cut contours from a rendered image of objects. A script call rasterizes the selection
 * or tagged objects to a temporary PNG along with its millimetre placement, and TraceRaster loads
 * it as BGRA bytes and passes them with a per-pixel mm scale to AlphaContourTracer before deleting
 * the file. DrawForSelection serializes the rings and draws them under the name "Kontur",
 * TraceOnly only returns them, and RegionForTag copies them into a NestRegion. The three differ in
 * rasterize margin, simplify tolerance and corner sharpening.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using Corel2BrisaRa.Addin;

namespace Illustrator2BrisaRa.App
{
    internal static class ContourRunner
    {
        internal static string TempPng()
        {
            // A GUID without dashes gives each call its own file name in the temp directory.
            return Path.Combine(Path.GetTempPath(), "i2m-contour-" + Guid.NewGuid().ToString("N") + ".png");
        }

        /// <summary>
        /// PNG'yi 32 bit ARGB bitmap'e çizer ve ham baytlarını döndürür.
        /// PixelFormat.Format32bppArgb belleği little-endian 0xAARRGGBB olarak
        /// tutar: baytlar B,G,R,A sırasındadır.
        /// </summary>
        internal static byte[] LoadBgra(string file, out int width, out int height)
        {
            using (Bitmap source = new Bitmap(file))
            using (Bitmap bmp = new Bitmap(source.Width, source.Height, PixelFormat.Format32bppArgb))
            {
                // Drawing onto a cleared transparent 32bpp canvas gives a fixed byte layout
                // whatever the source pixel format is.
                using (Graphics g = Graphics.FromImage(bmp)) { g.Clear(Color.Transparent); g.DrawImage(source, 0, 0, source.Width, source.Height); }
                width = bmp.Width; height = bmp.Height;
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Copying row by row drops any stride padding, so the output is tightly
                    // packed: pixel (x,y) starts at (y*width+x)*4, and a 100×50 image gives 20000
                    // bytes.
                    byte[] bgra = new byte[width * height * 4];
                    for (int y = 0; y < height; y++)
                        System.Runtime.InteropServices.Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * width * 4, width * 4);
                    return bgra;
                }
                finally { bmp.UnlockBits(data); }
            }
        }

        /// <summary>
        /// Raster dosyasını alfa kanalına göre izler; geçici dosya her durumda
        /// silinir.
        /// </summary>
        internal static ContourResult TraceRaster(Dictionary<string, object> raster, ContourOptions options)
        {
            // The file is deleted in finally even when loading or tracing throws; errors from the
            // delete are ignored.
            string file = System.Convert.ToString(raster["file"]);
            try
            {
                int width, height;
                byte[] frame = LoadBgra(file, out width, out height);
                double left = Convert.ToDouble(raster["leftMm"], CultureInfo.InvariantCulture);
                double top = Convert.ToDouble(raster["topMm"], CultureInfo.InvariantCulture);
                double wMm = Convert.ToDouble(raster["widthMm"], CultureInfo.InvariantCulture);
                double hMm = Convert.ToDouble(raster["heightMm"], CultureInfo.InvariantCulture);
                // Scale is millimetres per pixel on each axis; for example, widthMm 50 over 500 px
                // gives 0.1 mm per pixel.
                return AlphaContourTracer.Trace(frame, width, height, left, top, wMm / width, hMm / height, options);
            }
            finally { try { File.Delete(file); } catch { } }
        }

        /// <summary>Seçili nesnelerin konturunu izler ve "Kontur" adıyla çizer.</summary>
        internal static int DrawForSelection(IllustratorBridge ai, double offsetMm, double marginExtraMm, double pxPerMm, out ContourResult result)
        {
            // The rasterize margin is offset + extra + 1 mm, but never below 1; for example,
            // offset 2 with extra 0.5 gives 3.5. Backslashes in the temp path are turned into
            // forward slashes before it is passed to the script.
            Dictionary<string, object> raster = ai.Call("rasterizeSelection(" + Ui.Inv(Math.Max(1, offsetMm + marginExtraMm + 1)) + "," + Ui.Inv(pxPerMm) + "," + IllustratorBridge.JsString(ContourRunner.TempPng().Replace('\\', '/')) + ")");
            result = ContourRunner.TraceRaster(raster, new ContourOptions
            {
                Mode = ContourMode.Alpha,
                OffsetMm = Math.Max(0, offsetMm),
                SimplifyMm = 0.1,
                FillHoles = true,
                MinAreaMm2 = 1,
                SharpenCorners = true
            });
            // Nothing is drawn when the trace is empty, and the method returns 0.
            if (result.Empty) return 0;
            // Each ring is flattened to [x0,y0,x1,y1,...] for serialization.
            List<double[]> rings = result.Rings.Select(r => r.SelectMany(p => new[] { p.X, p.Y }).ToArray()).ToList();
            // MaxJsonLength is raised so that large ring sets can still be serialized.
            string array = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(rings);
            ai.Call("drawRings(" + IllustratorBridge.JsString(array) + ",\"Kontur\",0.25)");
            return rings.Count;
        }

        /// <summary>Yalnız izler (çizim yok).</summary>
        internal static int TraceOnly(IllustratorBridge ai, double offsetMm, double pxPerMm, out ContourResult result)
        {
            Dictionary<string, object> raster = ai.Call("rasterizeSelection(" + Ui.Inv(Math.Max(1, offsetMm + 1)) + "," + Ui.Inv(pxPerMm) + "," + IllustratorBridge.JsString(ContourRunner.TempPng().Replace('\\', '/')) + ")");
            result = ContourRunner.TraceRaster(raster, new ContourOptions
            {
                Mode = ContourMode.Alpha,
                OffsetMm = Math.Max(0, offsetMm),
                SimplifyMm = 0.05,
                FillHoles = true,
                MinAreaMm2 = 1,
                SharpenCorners = true
            });
            return result.Rings.Count;
        }

        /// <summary>
        /// Rasterizes only objects carrying tag and copies every traced ring into a new NestRegion,
        /// with corners left unsharpened; an empty trace gives a region with no rings.
        /// </summary>
        internal static NestRegion RegionForTag(IllustratorBridge ai, string tag, double offsetMm, double pxPerMm)
        {
            Dictionary<string, object> raster = ai.Call("rasterizeTagged(" + IllustratorBridge.JsString(tag) + "," + Ui.Inv(Math.Max(1, offsetMm + 1)) + "," + Ui.Inv(pxPerMm) + "," + IllustratorBridge.JsString(ContourRunner.TempPng().Replace('\\', '/')) + ")");
            ContourResult result = ContourRunner.TraceRaster(raster, new ContourOptions
            {
                Mode = ContourMode.Alpha,
                OffsetMm = Math.Max(0, offsetMm),
                SimplifyMm = 0.15,
                FillHoles = true,
                MinAreaMm2 = 1,
                SharpenCorners = false
            });
            NestRegion region = new NestRegion();
            foreach (List<NestPoint> r in result.Rings) region.Rings.Add(r);
            return region;
        }
    }
}
