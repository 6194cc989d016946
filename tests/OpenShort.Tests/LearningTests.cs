/*
 * Exercises OpenShort's line learning on small synthetic images: TestImage builds 8-bit fixtures,
 * CAMLineLearning turns bright traces into centre lines held in a LINEINFO, and later calls read
 * that same LINEINFO. GoldenLineWidthMeasure, GoldenSpaceWidthMeasure and the
 * GoldenOpen/ShortEndPointRecord methods take a LINEINFO that learning has already filled. They
 * add golden widths (fwdh) or end ranges (eph, epv). Map16 and MapInt paint tile maps through the
 * two AreaMapTable overloads, and Learn wires a CAM, a learn mask and a map into the 16-bit-map
 * learning form. Clone, Clear and MakeRoundMask are checked on the same fixtures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using UTCommonDOTNET;
using Xunit;

namespace CyroTec.Tests
{
    /// <summary>
    /// Learning jobs on the synthetic fixture FL and its variants.
    /// </summary>
    public class LearningTests
    {
        /// <summary>
        /// Width and height of every fixture here except the 400 by 400 images from DiskAndSquare.
        /// </summary>
        private const int Size = 200;

        /// <summary>
        /// FL CAM: traces of 255 at rows 50..57 and 70..77 over x 20..179.
        /// </summary>
        private static TestImage TwoTraces(byte trace = 255, byte background = 0, int rowpitch = 0)
        {
            // The arguments are width, height, fill value and row pitch, so background sets every
            // pixel before the traces are painted.
            TestImage cam = new TestImage(Size, Size, background, rowpitch);
            // Fill takes inclusive corners, so each trace is 160 columns (20..179) by 8 rows.
            cam.Fill(20, 50, 179, 57, trace);
            cam.Fill(20, 70, 179, 77, trace);
            return cam;
        }

        /// <summary>
        /// 16-bit region map painted by AreaMapTable; the default is FL's map1 (value 1 everywhere).
        /// </summary>
        private static TestImage Map16(params Rectangle[] tiles)
        {
            // With no tiles given, one tile from 10 to 189 covers both traces, which span x
            // 20..179 and rows 50..77.
            if (tiles.Length == 0)
                tiles = new[] { new Rectangle(10, 10, 180, 180) };
            // The trailing 16 makes the map 16 bits per pixel, which is the map form this
            // CAMLineLearning overload reads.
            TestImage map = new TestImage(Size, Size, 0, 0, 16);
            ImgInfo info = map.Info;
            // AreaMapTable paints through the header in info; asserting its result makes a failed
            // paint stop the fixture instead of yielding an empty map.
            Assert.True(OpenShort.AreaMapTable(tiles.ToList(), 10, Size, Size, ref info));
            return map;
        }

        /// <summary>
        /// Int counterpart of Map16: the same tiles painted into a Size*Size array. Here the tile
        /// index itself is stored, where the 16-bit map stores index + 1.
        /// </summary>
        private static int[] MapInt(params Rectangle[] tiles)
        {
            int[] map = new int[Size * Size];
            OpenShort.AreaMapTable(tiles.ToList(), 10, Size, Size, ref map);
            return map;
        }

        /// <summary>
        /// The default map1 is created on every call, even when a map is passed, and disposed as
        /// soon as CAMLineLearning returns; the filled LINEINFO is returned after that.
        /// </summary>
        private static OpenShort.LINEINFO Learn(TestImage cam, TestImage mask, TestImage map = null)
        {
            OpenShort.LINEINFO li = new OpenShort.LINEINFO();
            using (TestImage map1 = Map16())
            {
                OpenShort.CAMLineLearning(cam.Info, mask.Info, (map ?? map1).Info, ref li);
            }
            return li;
        }

        private static OpenShort.LINEINFO Learn(TestImage cam)
        {
            // The all-zero mask gets the CAM's row pitch so padded CAMs and their masks share one
            // layout. A zero mask switches no point off.
            using (TestImage mask0 = new TestImage(Size, Size, 0, cam.Info.rowpitch))
            {
                return Learn(cam, mask0);
            }
        }

        /// <summary>
        /// The line holds exactly the points (x0..x1, y) in order.
        /// </summary>
        private static void AssertRow(List<Point> line, int x0, int x1, int y, int step = 1)
        {
            // With step 2, x1 is reached only if it lies an even distance from x0: 20..178 gives
            // 80 points, which is how reduced lines are checked.
            List<Point> expected = new List<Point>();
            for (int x = x0; x <= x1; x += step)
                expected.Add(new Point(x, y));
            Assert.Equal(expected, line);
        }

        /// <summary>
        /// Shared check for the two-trace fixture: two horizontal centre lines and no vertical one.
        /// </summary>
        private static void AssertFlLines(OpenShort.LINEINFO li)
        {
            Assert.Equal(2, li.ph.Count);
            AssertRow(li.ph[0], 20, 179, 54);
            // Second trace: rows 70..77 give centre (70 + 78) >> 1 = 74.
            AssertRow(li.ph[1], 20, 179, 74);
            Assert.Empty(li.pv);
            // iBufferSize equals the 160 points of each line here.
            Assert.Equal(160, li.iBufferSize);
        }

        [Fact]
        public void CAMLineLearningFindsTraceCentreLines()
        {
            using (TestImage cam = TwoTraces())
            using (TestImage mask0 = new TestImage(Size, Size))
            {
                OpenShort.LINEINFO li = Learn(cam, mask0);

                // Centre (50 + 58) >> 1 = 54; the 8-pixel vertical stubs fall under the area filter.
                AssertFlLines(li);
                for (int i = 0; i < 2; i++)
                {
                    // Width 8 is the trace height (rows 50..57). blwh is true everywhere because
                    // the mask is 0, and region 0 comes from map1's value 1 (tile index + 1).
                    Assert.All(li.wdh[i], w => Assert.Equal(8, w));
                    Assert.All(li.blwh[i], Assert.True);
                    Assert.All(li.regh[i], r => Assert.Equal(0, r));
                    Assert.All(li.dirh[i], d => Assert.Equal(2, d));
                    Assert.All(li.grouph[i], g => Assert.Equal(0, g));
                }
                // Each line gets its own gauge extension pair, and the two lines' pairs mirror
                // each other.
                Assert.All(li.fexth[0], f => Assert.Equal(new PointF(-1, 15), f));
                Assert.All(li.fexth[1], f => Assert.Equal(new PointF(15, -1), f));
                // fwdh and eph stay empty or null until the golden measuring and end-point methods
                // run on this LINEINFO.
                Assert.Empty(li.fwdh);
                Assert.Null(li.eph);

                // The int[] map form learns the same points, without gauge extension.
                OpenShort.LINEINFO liInt = new OpenShort.LINEINFO();
                OpenShort.CAMLineLearning(cam.Info, mask0.Info, MapInt(new Rectangle(10, 10, 180, 180)), ref liInt);
                AssertFlLines(liInt);
                Assert.Equal(li.wdh, liInt.wdh);
                Assert.Equal(li.dirh, liInt.dirh);
                Assert.Equal(li.regh, liInt.regh);
                Assert.Empty(liInt.fexth);
            }
        }

        [Fact]
        public void CAMLineLearningWithBuffersFallsBackOrReduces()
        {
            using (TestImage cam = TwoTraces())
            using (TestImage mask0 = new TestImage(Size, Size))
            using (TestImage map = Map16())
            using (TestImage buf8 = new TestImage(Size, Size, 77))
            using (TestImage buf16 = new TestImage(Size, Size, 77, 0, 16))
            using (TestImage small8 = new TestImage(Size - 1, Size))
            {
                // A wrong-sized 8-bit buffer: the allocating form runs and drops the flags.
                OpenShort.LINEINFO fallback = new OpenShort.LINEINFO();
                // fallback still gets fexth for both lines even though the buffers were rejected.
                OpenShort.CAMLineLearning(cam.Info, mask0.Info, map.Info, small8.Info, buf16.Info, ref fallback, true, true, true);
                AssertFlLines(fallback);
                Assert.Equal(2, fallback.fexth.Count);

                // Matching (dirty) buffers with reduceLearnData keep every second point.
                OpenShort.LINEINFO reduced = new OpenShort.LINEINFO();
                OpenShort.CAMLineLearning(cam.Info, mask0.Info, map.Info, buf8.Info, buf16.Info, ref reduced, true, true, true);
                Assert.Equal(2, reduced.ph.Count);
                // Every second point from x 20 leaves 20, 22 .. 178; x 179 is dropped, giving 80
                // points per line.
                AssertRow(reduced.ph[0], 20, 178, 54, 2);
                AssertRow(reduced.ph[1], 20, 178, 74, 2);
                // wdh and fexth shrink in step with the points, so the per-point lists stay
                // parallel.
                Assert.Equal(80, reduced.wdh[0].Count);
                Assert.Equal(80, reduced.fexth[0].Count);
                Assert.Empty(reduced.pv);
                // iBufferSize keeps the unreduced 160.
                Assert.Equal(160, reduced.iBufferSize);
            }
        }

        [Fact]
        public void CAMLineLearningFollowsDiagonalTraces()
        {
            // 45 degrees: a staircase centre line that must stay one 8-connected object.
            using (TestImage cam = new TestImage(Size, Size))
            {
                // Column x is lit on rows x+20..x+31 (12 rows), so its centre is (x+20 + x+32) >>
                // 1 = x+26, matching the expected points.
                for (int x = 40; x <= 139; x++)
                    cam.Fill(x, x + 20, x, x + 31, 255);
                OpenShort.LINEINFO li = Learn(cam);

                Assert.Single(li.ph);
                // One line of 100 points, x 40..139, one per column.
                Assert.Equal(Enumerable.Range(40, 100).Select(x => new Point(x, x + 26)), li.ph[0]);
                Assert.All(li.dirh[0], d => Assert.Equal(1, d));
                // Index 50 is the point at x 90, y 116.
                Assert.Equal(6, li.wdh[0][50]);

                // A point added at the bottom-right corner clamps its profile to 0 samples: no
                // width there, not the previous point's.
                li.ph[0].Add(new Point(Size - 1, Size - 1));
                // The width and direction lists get an entry too, so ph, wdh and dirh stay the
                // same length.
                li.wdh[0].Add(6);
                li.dirh[0].Add(1);
                // Here the CAM doubles as the golden image; method 0 with upper limit 255, so the
                // 255 traces are not treated as saturated.
                OpenShort.GoldenLineWidthMeasure(cam.Info, cam.Info, 0, 10, 10, 255, ref li);
                // The golden width at index 50 equals 6·√2, about 8.485, compared to 3 decimal
                // places.
                Assert.Equal(6 * Math.Sqrt(2), li.fwdh[0][50], 3);
                // Index 99 is the last learned point and index 100 the corner point added above.
                Assert.NotEqual(0, li.fwdh[0][99]);
                Assert.Equal(0, li.fwdh[0][100]);
            }

            // 135 degrees: raster order runs from right to left, so the line relies on the X sort.
            using (TestImage cam = new TestImage(Size, Size))
            {
                // Column x is lit on rows 170-x..181-x, so its centre is (170-x + 182-x) >> 1 =
                // 176-x; y falls as x rises.
                for (int x = 40; x <= 139; x++)
                    cam.Fill(x, 170 - x, x, 181 - x, 255);
                OpenShort.LINEINFO li = Learn(cam);

                Assert.Single(li.ph);
                Assert.Equal(Enumerable.Range(40, 100).Select(x => new Point(x, 176 - x)), li.ph[0]);
                // Direction 3 here against 1 for the 45 degree trace and 2 for horizontal lines.
                Assert.All(li.dirh[0], d => Assert.Equal(3, d));
                Assert.Equal(6, li.wdh[0][50]);
            }
        }

        [Fact]
        public void CAMLineLearningLearnMaskSwitchesOffPoints()
        {
            // Padded rows and a CAM ROI, which learning must ignore.
            using (TestImage cam = TwoTraces(rowpitch: 208))
            using (TestImage mask = new TestImage(Size, Size, 0, 208))
            using (TestImage mask255 = new TestImage(Size, Size, 255))
            {
                // The ROI covers only x 100..149, y 60..109, yet AssertFlLines still expects the
                // full 160-point lines.
                cam.Info.bROI = true;
                cam.Info.ROI = new ROIInfo(100, 60, 50, 50);
                // 255 at the first 0 below the run, at the run's first pixel, and mid-run (no effect).
                mask.Fill(100, 58, 109, 58, 255);
                mask.Fill(120, 50, 129, 50, 255);
                // Row 54 is the centre row itself, yet these columns stay usable.
                mask.Fill(140, 54, 149, 54, 255);

                OpenShort.LINEINFO li = Learn(cam, mask);
                AssertFlLines(li);
                // Index i is x = 20 + i. Flags are false only at x 100..109 and 120..129; the mask
                // at x 140..149 leaves them true.
                Assert.Equal(Enumerable.Range(20, 160).Select(x => (x < 100 || x >= 110) && (x < 120 || x >= 130)), li.blwh[0]);
                Assert.All(li.blwh[1], Assert.True);

                // All excluded: the points stay, unusable; the int[] form (default blob
                // threshold) keeps them too.
                using (TestImage cam0 = TwoTraces())
                {
                    // mask255 is 255 everywhere, so every point is switched off.
                    OpenShort.LINEINFO masked = Learn(cam0, mask255);
                    AssertFlLines(masked);
                    Assert.All(masked.blwh.SelectMany(b => b), Assert.False);

                    OpenShort.LINEINFO maskedInt = new OpenShort.LINEINFO();
                    OpenShort.CAMLineLearning(cam0.Info, mask255.Info, MapInt(new Rectangle(10, 10, 180, 180)), ref maskedInt);
                    AssertFlLines(maskedInt);
                    Assert.All(maskedInt.blwh.SelectMany(b => b), Assert.False);
                }
            }
        }

        [Fact]
        public void CAMLineLearningDropsCentreLinesUnderTenPixels()
        {
            // A trace of 9 rows gives a 9-pixel vertical stub (dropped), one of 10 rows a kept one.
            using (TestImage cam9 = new TestImage(Size, Size))
            using (TestImage cam10 = new TestImage(Size, Size))
            {
                // Trace rows 50..58 give a 9-pixel vertical centre line; rows 50..59 give 10.
                cam9.Fill(20, 50, 179, 58, 255);
                cam10.Fill(20, 50, 179, 59, 255);

                OpenShort.LINEINFO li9 = Learn(cam9);
                // Only the horizontal centre line survives for the 9-row trace.
                Assert.Single(li9.ph);
                Assert.Empty(li9.pv);

                OpenShort.LINEINFO li10 = Learn(cam10);
                Assert.Single(li10.ph);
                Assert.Single(li10.pv);
                // The vertical line sits at x 100 = (20 + 180) >> 1 and holds the 10 rows 50..59.
                Assert.Equal(Enumerable.Range(50, 10).Select(y => new Point(100, y)), li10.pv[0]);
                // The vertical line's width is the trace's 160 columns.
                Assert.All(li10.wdv[0], w => Assert.Equal(160, w));
            }
        }

        [Fact]
        public void CAMLineLearningTakesTileFromTheMap()
        {
            using (TestImage cam = TwoTraces())
            using (TestImage mask0 = new TestImage(Size, Size))
            {
                // The halves meet at x 100; points at x 20..99 expect tile 0 and x 100..179 tile
                // 1.
                Rectangle[] halves = { new Rectangle(0, 0, 100, 200), new Rectangle(100, 0, 100, 200) };
                int[] expected = Enumerable.Range(20, 160).Select(x => x < 100 ? 0 : 1).ToArray();

                // 16-bit map: value k + 1 gives tile k; int[] map: the value itself.
                using (TestImage map = Map16(halves))
                {
                    OpenShort.LINEINFO li = Learn(cam, mask0, map);
                    Assert.Equal(expected, li.regh[0]);
                    Assert.Equal(expected, li.regh[1]);
                }
                OpenShort.LINEINFO liInt = new OpenShort.LINEINFO();
                OpenShort.CAMLineLearning(cam.Info, mask0.Info, MapInt(halves), ref liInt);
                Assert.Equal(expected, liInt.regh[0]);

                // A line starting outside every tile takes the nearest one (x 30 is nearer than x 4).
                using (TestImage map = Map16(new Rectangle(0, 0, 5, 200), new Rectangle(30, 0, 170, 200)))
                {
                    OpenShort.LINEINFO li = Learn(cam, mask0, map);
                    Assert.All(li.regh[0], r => Assert.Equal(1, r));
                }

                // Tile 1 straight above the first point, or in its row, is nearer than tile 0 at
                // x 0..4: (20,40), (30,54) for the line at y 54; (54,12), (64,20) for x 54.
                using (TestImage camV = new TestImage(Size, Size))
                {
                    // Vertical trace x 50..57, rows 20..179, so its centre line starts at (54,
                    // 20), which is 50 columns from tile 0.
                    camV.Fill(50, 20, 57, 179, 255);
                    // From (20, 54): the tile at (20, 40) is 14 away and the one at (30, 54) 10
                    // away, both under the 16 to x 4.
                    foreach (Rectangle near in new[] { new Rectangle(20, 40, 1, 1), new Rectangle(30, 54, 1, 1) })
                        using (TestImage map = Map16(new Rectangle(0, 0, 5, 200), near))
                            Assert.All(Learn(cam, mask0, map).regh[0], r => Assert.Equal(1, r));
                    // From (54, 20): the tile at (54, 12) is 8 away and the one at (64, 20) 10
                    // away.
                    foreach (Rectangle near in new[] { new Rectangle(54, 12, 1, 1), new Rectangle(64, 20, 1, 1) })
                        using (TestImage map = Map16(new Rectangle(0, 0, 5, 200), near))
                            Assert.All(Learn(camV, mask0, map).regv[0], r => Assert.Equal(1, r));
                }
            }
        }

        [Fact]
        public void GoldenEndPointRecordFindsConductorAndBase()
        {
            using (TestImage cam = TwoTraces())
            using (TestImage tmp = new TestImage(Size, Size))
            using (TestImage gold = new TestImage(Size, Size))
            using (TestImage goldInv = new TestImage(Size, Size, 255))
            {
                // Trace 1 is missing at x 20..39, trace 2 at x 160..179.
                gold.Fill(40, 50, 179, 57, 255);
                // Index i on each line is x = 20 + i, so x 40 is index 20 and x 159 is index 139.
                gold.Fill(20, 70, 159, 77, 255);
                goldInv.Fill(40, 50, 179, 57, 0);
                goldInv.Fill(20, 70, 159, 77, 0);
                OpenShort.LINEINFO li = Learn(cam);

                OpenShort.GoldenOpenEndPointRecord(gold.Info, tmp.Info, li, 128);
                Assert.Equal(new[,] { { 20, 160 }, { 0, 140 } }, li.eph);
                // No vertical lines, so epv is an empty 0 by 2 array rather than null.
                Assert.Equal(new int[0, 2], li.epv);
                // Against the CAM itself both 160-point lines are lit from index 0 to 160.
                OpenShort.GoldenOpenEndPointRecord(cam.Info, tmp.Info, li, 128);
                Assert.Equal(new[,] { { 0, 160 }, { 0, 160 } }, li.eph);

                // Short: where the golden is dark; none gives the empty range (Count - 1, 0).
                OpenShort.GoldenShortEndPointRecord(goldInv.Info, tmp.Info, li, 128);
                // goldInv is dark exactly where gold is bright, so the short record gives the same
                // ranges as the open one.
                Assert.Equal(new[,] { { 20, 160 }, { 0, 140 } }, li.eph);
                OpenShort.GoldenShortEndPointRecord(cam.Info, tmp.Info, li, 128);
                Assert.Equal(new[,] { { 159, 0 }, { 159, 0 } }, li.eph);
            }
        }

        [Fact]
        public void GoldenOpenEndPointRecordMarksJoinedLine()
        {
            // Letter H: the bar meets both legs.
            using (TestImage cam = new TestImage(Size, Size))
            using (TestImage tmp = new TestImage(Size, Size, 9))
            {
                // Legs x 40..46 and 150..156 over rows 20..179; the bar fills x 47..149 on rows
                // 99..101.
                cam.Fill(40, 20, 46, 179, 255);
                cam.Fill(150, 20, 156, 179, 255);
                cam.Fill(47, 99, 149, 101, 255);
                OpenShort.LINEINFO li = Learn(cam);

                OpenShort.GoldenOpenEndPointRecord(cam.Info, tmp.Info, li, 128);
                Assert.Equal(new[,] { { -1, 118 } }, li.eph);
                // Four vertical lines; the ends 79 and 78 equal the row counts of the leg parts
                // above (rows 20..98) and below (rows 102..179) the bar.
                Assert.Equal(new[,] { { 0, 79 }, { 0, 79 }, { 0, 78 }, { 0, 78 } }, li.epv);
                // Pixels on the legs at the bar's row get 255 and a bar pixel gets 160; pixels
                // beside a leg or away from the bar stay 0.
                Assert.Equal(255, tmp[40, 100]);
                Assert.Equal(255, tmp[156, 100]);
                Assert.Equal(160, tmp[100, 100]);
                Assert.Equal(0, tmp[39, 100]);
                Assert.Equal(0, tmp[100, 54]);
            }
        }

        [Fact]
        public void GoldenWidthMeasureGivesGoldenWidths()
        {
            using (TestImage cam = TwoTraces())
            using (TestImage space = TwoTraces(0, 255))
            {
                // Both measuring methods are run and must give the same widths.
                foreach (int method in new[] { 0, 1 })
                {
                    OpenShort.LINEINFO li = Learn(cam);
                    OpenShort.GoldenLineWidthMeasure(cam.Info, cam.Info, method, 10, 10, 255, ref li);
                    Assert.Equal(2, li.fwdh.Count);
                    // 8.0 is the trace height, rows 50..57.
                    Assert.All(li.fwdh.SelectMany(f => f), w => Assert.Equal(8.0f, w));
                    Assert.Empty(li.fwdv);

                    // The gap between the traces, learned from the inverted CAM: 12 rows.
                    OpenShort.LINEINFO spaceLi = Learn(space);
                    // The gap is rows 58..69, centre (58 + 70) >> 1 = 64, and 12 rows tall.
                    AssertRow(spaceLi.ph[1], 20, 179, 64);
                    // Measured on the bright-trace CAM, so the gap between traces reads as 12.
                    OpenShort.GoldenSpaceWidthMeasure(cam.Info, cam.Info, method, 10, ref spaceLi);
                    Assert.Equal(spaceLi.ph.Count, spaceLi.fwdh.Count);
                    Assert.All(spaceLi.fwdh[1], w => Assert.Equal(12.0f, w));
                }

                // A golden at 255 is over iUpLimit 250: saturated, no width.
                OpenShort.LINEINFO saturated = Learn(cam);
                OpenShort.GoldenLineWidthMeasure(cam.Info, cam.Info, 0, 10, 10, 250, ref saturated);
                Assert.All(saturated.fwdh.SelectMany(f => f), w => Assert.Equal(0.0f, w));
            }
        }

        private static TestImage DiskAndSquare(int radius, bool square)
        {
            // Disk centred at (120, 120); the optional square covers x and y 230..379, 150 pixels
            // a side.
            TestImage cam = new TestImage(400, 400);
            for (int y = 0; y < 400; y++)
                for (int x = 0; x < 400; x++)
                    if ((x - 120) * (x - 120) + (y - 120) * (y - 120) <= radius * radius)
                        cam[x, y] = 255;
            if (square)
                cam.Fill(230, 230, 379, 379, 255);
            return cam;
        }

        [Fact]
        public void MakeRoundMaskMarksRimsOfLargeRoundBlobs()
        {
            using (TestImage cam = DiskAndSquare(80, true))
            using (TestImage con = new TestImage(400, 400, 7))
            {
                // The disk's rim, dilated by 2; the square is not round enough for 5.
                OpenShort.MakeRoundMask(cam.Info, 5, 2, con.Info);
                Assert.Equal(255, con[200, 120]);
                Assert.Equal(255, con[198, 120]);
                Assert.Equal(255, con[40, 120]);
                Assert.Equal(0, con[203, 120]);
                Assert.Equal(0, con[120, 120]);
                Assert.Equal(0, con[230, 300]);

                // With 30 the square is accepted too; with dilation 0 the rim at x 200 stays
                // marked but x 198 does not.
                OpenShort.MakeRoundMask(cam.Info, 30, 0, con.Info);
                Assert.Equal(255, con[230, 300]);
                Assert.Equal(255, con[200, 120]);
                Assert.Equal(0, con[198, 120]);
            }

            // Area about 7850, not over 10000: nothing is marked.
            using (TestImage cam = DiskAndSquare(50, false))
            using (TestImage con = new TestImage(400, 400, 7))
            {
                OpenShort.MakeRoundMask(cam.Info, 30, 2, con.Info);
                // Every pixel is checked, so the prefilled 7 must be cleared everywhere.
                for (int y = 0; y < 400; y++)
                    for (int x = 0; x < 400; x++)
                        Assert.Equal(0, con[x, y]);
            }
        }

        [Fact]
        public void CloneKeepsPointsWithGaugeInsideRoi()
        {
            using (TestImage cam = TwoTraces())
            {
                OpenShort.LINEINFO li = Learn(cam);
                OpenShort.GoldenLineWidthMeasure(cam.Info, cam.Info, 0, 10, 10, 255, ref li);

                // The ROI spans x 50..149. Points there are kept and shifted by the ROI origin,
                // giving x 0..99 on both lines.
                OpenShort.LINEINFO sub = li.Clone(new ROIInfo(50, 0, 100, 200));
                Assert.Equal(2, sub.ph.Count);
                AssertRow(sub.ph[0], 0, 99, 54);
                AssertRow(sub.ph[1], 0, 99, 74);
                // Clone gives each line an eph of 0 and its last index 99.
                Assert.Equal(new[,] { { 0, 99 }, { 0, 99 } }, sub.eph);
                Assert.Equal(new int[0, 2], sub.epv);
                Assert.Equal(100, sub.iBufferSize);
                Assert.Equal(100, sub.fwdh[0].Count);
                Assert.Equal(100, sub.fexth[1].Count);
                Assert.Empty(sub.pv);

                // Gauge ends of line 0 are rows 50 and 58; the ROI is half-open.
                OpenShort.LINEINFO top = li.Clone(new ROIInfo(0, 0, 200, 59));
                Assert.Single(top.ph);
                AssertRow(top.ph[0], 20, 179, 54);
                Assert.Empty(li.Clone(new ROIInfo(0, 0, 200, 58)).ph);

                // Runs shorter than 10 points are dropped.
                Assert.Equal(10, li.Clone(new ROIInfo(20, 0, 10, 200)).ph[0].Count);
                Assert.Empty(li.Clone(new ROIInfo(20, 0, 9, 200)).ph);

                // Clear empties the lists, nulls eph and epv and resets iBufferSize, so li can be
                // learned into again.
                li.Clear();
                Assert.Empty(li.ph);
                Assert.Empty(li.wdh);
                Assert.Empty(li.fwdh);
                Assert.Empty(li.fexth);
                Assert.Null(li.eph);
                Assert.Null(li.epv);
                Assert.Equal(0, li.iBufferSize);

                // The int[] map form leaves fexth empty, which Clone cannot copy.
                using (TestImage mask0 = new TestImage(Size, Size))
                {
                    // The int[] map learning refills the cleared li, with fexth left empty.
                    OpenShort.CAMLineLearning(cam.Info, mask0.Info, MapInt(new Rectangle(10, 10, 180, 180)), ref li);
                    OpenShort.GoldenLineWidthMeasure(cam.Info, cam.Info, 0, 10, 10, 255, ref li);
                    Assert.Throws<ArgumentOutOfRangeException>(() => li.Clone(new ROIInfo(50, 0, 100, 200)));
                }
            }
        }
    }
}
