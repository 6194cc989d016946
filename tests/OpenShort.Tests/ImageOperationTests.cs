/*
 * Xunit tests for OpenShort's image operations. CAMROIDefine splits a CAM image into pieces.
 * CorrelationAlign learns a reference and finds its position in a window, using either its own
 * memory or caller memory. CorrelationFilter scores repetition. CenterLinesSave and SaveImage
 * write BMP files, which the tests check by parsing their headers and pixels. AddLine builds the
 * parallel per-line lists of a LINEINFO. ReadBmp8 checks and decodes an 8-bit BMP, and CountSet
 * counts its non-zero pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UTCommonDOTNET;
using Xunit;

namespace CyroTec.Tests
{
    public class ImageOperationTests
    {
        [Fact]
        public void CAMROIDefineFindsTwoPieces()
        {
            List<Rectangle> pieces = new List<Rectangle>();
            using (TestImage cam = new TestImage(300, 200))
            {
                // Fill bounds are inclusive, so each block is 100 wide and 160 tall, with a
                // 50-column gap between them.
                cam.Fill(20, 20, 119, 179, 255);
                cam.Fill(170, 20, 269, 179, 255);
                // 10 is the iExt inset named in the comment below. The first 1000 is the band
                // width, as the third case of the next test shows when it uses 150.
                OpenShort.CAMROIDefine(cam.Info, 1000, 1000, 10, ref pieces);
                Assert.Equal(new[] { new Rectangle(20, 20, 100, 160), new Rectangle(170, 20, 100, 160) }, pieces);

                // No rise above the floor: the image inset by iExt.
                cam.Fill(0, 0, 299, 199, 255);
                OpenShort.CAMROIDefine(cam.Info, 1000, 1000, 10, ref pieces);
                // The inset on each side gives 300 − 2·10 = 280 and 200 − 2·10 = 180.
                Assert.Equal(new[] { new Rectangle(10, 10, 280, 180) }, pieces);
            }
        }

        [Fact]
        public void CAMROIDefineSplitsRowsMergesNarrowGapsAndThresholdsPerBand()
        {
            List<Rectangle> pieces = new List<Rectangle>();

            // Two rows of pieces: the first row is closed inside the row loop.
            using (TestImage cam = new TestImage(300, 300))
            {
                // A 50-row gap between rows 119 and 170 separates the top pair of blocks from the
                // bottom pair.
                cam.Fill(20, 20, 119, 119, 255);
                cam.Fill(170, 20, 269, 119, 255);
                cam.Fill(20, 170, 119, 269, 255);
                cam.Fill(170, 170, 269, 269, 255);
                OpenShort.CAMROIDefine(cam.Info, 1000, 1000, 10, ref pieces);
                Assert.Equal(new[]
                {
                    new Rectangle(20, 20, 100, 100), new Rectangle(170, 20, 100, 100),
                    new Rectangle(20, 170, 100, 100), new Rectangle(170, 170, 100, 100)
                }, pieces);
            }

            // A gap of 20 (< 30) does not split.
            using (TestImage cam = new TestImage(300, 200))
            {
                cam.Fill(20, 20, 119, 179, 255);
                cam.Fill(140, 20, 269, 179, 255);
                OpenShort.CAMROIDefine(cam.Info, 1000, 1000, 10, ref pieces);
                // The merged piece spans columns 20..269, so it is 250 wide.
                Assert.Equal(new[] { new Rectangle(20, 20, 250, 160) }, pieces);
            }

            // A bar over rows 0..4 of the right half lifts the column floor there to 7; with
            // bands of 150 columns the right gap still ends the second piece at x 270.
            using (TestImage cam = new TestImage(300, 200))
            {
                cam.Fill(20, 20, 119, 179, 255);
                cam.Fill(170, 20, 269, 179, 255);
                cam.Fill(150, 0, 299, 4, 255);
                OpenShort.CAMROIDefine(cam.Info, 150, 1000, 10, ref pieces);
                // In both bands the pieces now start at y 10 rather than 20 and still end at row
                // 179, so they are 170 tall.
                Assert.Equal(new[] { new Rectangle(20, 10, 100, 170), new Rectangle(170, 10, 100, 170) }, pieces);
            }
        }

        [Fact]
        public void CorrelationAlignFindsShiftWithOwnOrOutsideBuffer()
        {
            using (TestImage golden = TestImage.Profile(160, 160, x => new Point(0, 0)))
            using (TestImage insp = TestImage.Profile(160, 160, x => new Point(3, -2)))
            using (CorrelationAlign ca = new CorrelationAlign())
            {
                // The 64×64 reference sits 48 − 32 = 16 px into the 96×96 window. With the
                // inspection image shifted by (3, −2), the expected result is x = 16 + 3 = 19 and
                // y = 16 − 2 = 14.
                ca.Learn(TestImage.View(golden.Info, 48, 48, 64, 64));
                ImgInfo window = TestImage.View(insp.Info, 32, 32, 96, 96);

                int x = -1, y = -1;
                float score = ca.Align(window, ref x, ref y);
                Assert.Equal(19, x);
                Assert.Equal(14, y);
                Assert.True(score > 0.95f, "score " + score);

                // The needed size here is 1920 bytes: 4096 is used, 1536 is too small and left alone.
                foreach (int size in new[] { 4096, 1536 })
                {
                    // The block is filled with 0xAB, so any byte Align writes into it shows up in
                    // the comparison afterwards.
                    IntPtr mem = Marshal.AllocHGlobal(size);
                    try
                    {
                        byte[] sentinel = new byte[size];
                        Array.Fill(sentinel, (byte)0xAB);
                        Marshal.Copy(sentinel, 0, mem, size);
                        x = y = -1;
                        // Whether or not the caller's memory is used, the score and the shift
                        // equal those of the call that uses its own buffer.
                        Assert.Equal(score, ca.Align(window, ref x, ref y, mem, size));
                        Assert.Equal(19, x);
                        Assert.Equal(14, y);
                        byte[] after = new byte[size];
                        Marshal.Copy(mem, after, 0, size);
                        // The buffer is expected to be changed only when it is large enough; the
                        // 1536-byte one stays identical to the sentinel.
                        Assert.Equal(size < 1920, after.AsSpan().SequenceEqual(sentinel));
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(mem);
                    }
                }
            }
        }

        [Fact]
        public void CorrelationAlignGivesZeroForFlatAxisOrLargerReference()
        {
            using (TestImage golden = TestImage.Profile(160, 160, x => new Point(0, 0)))
            using (TestImage flat = new TestImage(160, 160, 128))
            using (TestImage rowsFlat = new TestImage(160, 160))
            using (CorrelationAlign ca = new CorrelationAlign())
            {
                ca.Learn(TestImage.View(golden.Info, 48, 48, 64, 64));
                int x = -1, y = -1;
                // A flat window scores 0 and resets x and y to 0 rather than leaving them at −1.
                Assert.Equal(0f, ca.Align(TestImage.View(flat.Info, 32, 32, 96, 96), ref x, ref y));
                Assert.Equal(0, x);
                Assert.Equal(0, y);

                // Columns still carry the profile, rows are all alike: the weaker axis wins.
                for (int yy = 0; yy < 160; yy++)
                    for (int xx = 0; xx < 160; xx++)
                        rowsFlat[xx, yy] = golden[xx, 0];
                x = y = -1;
                Assert.Equal(0f, ca.Align(TestImage.View(rowsFlat.Info, 32, 32, 96, 96), ref x, ref y));
                // x = 16 is the unshifted offset of 48 − 32, while y falls back to 0 with the
                // score.
                Assert.Equal(16, x);
                Assert.Equal(0, y);

                // A 100×100 reference does not fit an 80×80 window: the score is 0 and the outputs
                // are reset to 0 from 7.
                ca.Learn(TestImage.View(golden.Info, 20, 20, 100, 100));
                x = y = 7;
                Assert.Equal(0f, ca.Align(TestImage.View(golden.Info, 30, 30, 80, 80), ref x, ref y));
                Assert.Equal(0, x);
                Assert.Equal(0, y);
            }
        }

        [Fact]
        public void CorrelationFilterScoresRepetitionNotNoise()
        {
            ROIInfo range = new ROIInfo(0, 0, 200, 200);
            using (TestImage stripes = new TestImage(200, 200))
            using (TestImage noise = new TestImage(200, 200))
            using (TestImage flat = new TestImage(200, 200, 90))
            {
                // A fixed seed keeps the noise image, and so its score, the same on every run.
                Random rnd = new Random(7);
                for (int y = 0; y < 200; y++)
                    for (int x = 0; x < 200; x++)
                    {
                        // The stripes repeat every 20 columns: 10 columns at 200, then 10 at 40.
                        stripes[x, y] = (byte)(x % 20 < 10 ? 200 : 40);
                        noise[x, y] = (byte)rnd.Next(256);
                    }

                Assert.True(OpenShort.CorrelationFilter(stripes.Info, range, new Point(100, 100), 15, 50) >= 0.98f);
                float noiseScore = OpenShort.CorrelationFilter(noise.Info, range, new Point(100, 100), 15, 50);
                Assert.True(noiseScore < 0.5f, "noise " + noiseScore);
                // A flat image scores exactly 0.
                Assert.Equal(0f, OpenShort.CorrelationFilter(flat.Info, range, new Point(100, 100), 15, 50));

                // 5 px from the left edge both squares are clipped; the repetition is still found.
                Assert.True(OpenShort.CorrelationFilter(stripes.Info, range, new Point(5, 100), 15, 50) >= 0.98f);
            }
        }

        [Fact]
        public void CenterLinesSaveWritesChosenDirectionAsBmp()
        {
            // One joined horizontal line y 20, x 5..44, code 2; one vertical line x 25, y 5..34,
            // codes 0 then 3.
            OpenShort.LINEINFO li = new OpenShort.LINEINFO();
            List<Point> h = new List<Point>();
            for (int x = 5; x < 45; x++)
                h.Add(new Point(x, 20));
            List<Point> v = new List<Point>();
            for (int y = 5; y < 35; y++)
                v.Add(new Point(25, y));
            // AddLine appends one entry to every parallel list, so index 0 of each list describes
            // the same line.
            AddLine(li.ph, li.wdh, li.dirh, li.blwh, li.regh, li.fexth, li.grouph, h, 2);
            AddLine(li.pv, li.wdv, li.dirv, li.blwv, li.regv, li.fextv, li.groupv, v, 0);
            // Samples 15..29 of the vertical line are at y 20..34, so the line reads code 0 on y
            // 5..19 and code 3 on y 20..34.
            for (int j = 15; j < 30; j++)
                li.dirv[0][j] = 3;
            li.eph = new int[,] { { -1, 41 } };
            li.epv = new int[,] { { 0, 30 } };
            // 40 is the length of the longer line: the horizontal one has 40 points, x 5..44.
            li.iBufferSize = 40;

            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
            // The canvas is 50 wide with a stride of 52 and is filled with 99.
            using (TestImage canvas = new TestImage(50, 40, 99, 52))
            {
                try
                {
                    OpenShort.CenterLinesSave(li, 0, canvas.Info, path);
                    byte[,] img = ReadBmp8(path, 50, 40);
                    Assert.Equal(255, img[5, 20]);
                    Assert.Equal(255, img[44, 20]);
                    Assert.Equal(160, img[6, 20]);
                    Assert.Equal(160, img[25, 20]);
                    Assert.Equal(0, img[25, 10]);
                    // With direction 0 only the 40 horizontal points are written. The ends come
                    // out at 255 and the inner points at 160, including the crossing at x 25,
                    // while the vertical line at y 10 stays 0.
                    Assert.Equal(40, CountSet(img));
                    // The image passed in is drawn on as well, not only the file.
                    Assert.Equal(160, canvas[43, 20]);

                    OpenShort.CenterLinesSave(li, 1, canvas.Info, path);
                    img = ReadBmp8(path, 50, 40);
                    Assert.Equal(80, img[25, 5]);
                    Assert.Equal(80, img[25, 19]);
                    Assert.Equal(200, img[25, 20]);
                    Assert.Equal(200, img[25, 34]);
                    Assert.Equal(0, img[10, 20]);
                    // Direction 1 writes only the vertical line, 30 points: code 0 becomes 80 and
                    // code 3 becomes 200. No horizontal pixel is left in the file.
                    Assert.Equal(30, CountSet(img));
                }
                finally
                {
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void SaveImageWritesRoiOf24BitImageAsBmp()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bmp");
            // The image is 7 px of 3 bytes, which is 21 bytes per row, inside a stride of 24.
            using (TestImage img = new TestImage(7, 5, 0, 24, 24))
            {
                try
                {
                    // The indexer addresses bytes here, so b runs over all 21 bytes of a row.
                    for (int y = 0; y < 5; y++)
                        for (int b = 0; b < 21; b++)
                            img[b, y] = (byte)(y * 30 + b);
                    // The view is 3×2 px starting at pixel (2, 1).
                    ImgInfo view = TestImage.View(img.Info, 2, 1, 3, 2);
                    OpenShort.SaveImage(view, path);

                    byte[] file = File.ReadAllBytes(path);
                    Assert.Equal(24, BitConverter.ToInt16(file, 28));
                    // A positive height at offset 22 marks a bottom-up BMP.
                    Assert.Equal(3, BitConverter.ToInt32(file, 18));
                    Assert.Equal(2, BitConverter.ToInt32(file, 22));
                    int offset = BitConverter.ToInt32(file, 10);
                    // The data starts right after the 54-byte headers, because a 24-bit file has
                    // no palette.
                    Assert.Equal(54, offset);
                    // Each 9-byte row is padded to 12, the next multiple of 4.
                    Assert.Equal(54 + 2 * 12, file.Length);
                    // Bottom-up: file row 0 is image row 2; pixels x 2..4 are bytes 6..14.
                    for (int r = 0; r < 2; r++)
                        for (int b = 0; b < 9; b++)
                            Assert.Equal(img[6 + b, 2 - r], file[offset + r * 12 + b]);
                }
                finally
                {
                    File.Delete(path);
                }
            }
        }

        private static void AddLine(List<List<Point>> p, List<List<int>> wd, List<List<int>> dir, List<List<bool>> blw,
            List<List<int>> reg, List<List<PointF>> fext, List<List<int>> group, List<Point> points, int code)
        {
            // Every per-sample list gets n entries: width 6, flag true, region 0, group 0, and
            // fext (−1, −1). Only the dir code differs from line to line.
            int n = points.Count;
            p.Add(points);
            wd.Add(Enumerable.Repeat(6, n).ToList());
            dir.Add(Enumerable.Repeat(code, n).ToList());
            blw.Add(Enumerable.Repeat(true, n).ToList());
            reg.Add(Enumerable.Repeat(0, n).ToList());
            fext.Add(Enumerable.Repeat(new PointF(-1, -1), n).ToList());
            group.Add(Enumerable.Repeat(0, n).ToList());
        }

        // Parses an 8-bit grey-palette BMP of the expected size into [x, y], top-down.
        private static byte[,] ReadBmp8(string path, int width, int height)
        {
            byte[] file = File.ReadAllBytes(path);
            // BMP rows are padded to a multiple of 4 bytes; a width of 50 gives 52.
            int stride = (width + 3) & ~3;
            Assert.Equal((byte)'B', file[0]);
            Assert.Equal((byte)'M', file[1]);
            int offset = BitConverter.ToInt32(file, 10);
            // 40 is the size of the BITMAPINFOHEADER.
            Assert.Equal(40, BitConverter.ToInt32(file, 14));
            Assert.Equal(width, BitConverter.ToInt32(file, 18));
            Assert.Equal(height, BitConverter.ToInt32(file, 22));
            Assert.Equal(8, BitConverter.ToInt16(file, 28));
            Assert.Equal(offset + stride * height, file.Length);
            // Palette entry 200 must hold 200 in each of blue, green and red, which checks that
            // the palette is grey.
            Assert.Equal(0x00C8C8C8, BitConverter.ToInt32(file, 54 + 4 * 200));
            byte[,] img = new byte[width, height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    img[x, y] = file[offset + (height - 1 - y) * stride + x];
            return img;
        }

        private static int CountSet(byte[,] img)
        {
            int n = 0;
            foreach (byte b in img)
                if (b != 0)
                    n++;
            return n;
        }
    }
}
