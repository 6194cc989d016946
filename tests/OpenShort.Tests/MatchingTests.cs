/*
 * Checks OpenShort's tile matching: each tile's pattern is learned as a UTMatch, then the
 * AreaMatch and AreaMatchEx forms write one shift per tile into sh. TestImage.Profile builds
 * textured golden and inspection images, and its lambda gives the shift applied at each x.
 * Patterns come from CAMAreaLearn, which also cuts pieces into tiles and lists neighbours, or from
 * LearnTiles. A handle from OpenShort.Init holds an InspBuffer whose matchBuffer.bMatch records
 * each tile's outcome, and AreaMatchFailReg reads failed tiles from it. Neighbour lists (Nbs) feed
 * the fill-in of failed tiles and the shift check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using UTCommonDOTNET;
using UTMatchDOTNET;
using Xunit;

namespace CyroTec.Tests
{
    public class MatchingTests
    {
        /// <summary>
        /// The shift Profile applies to the inspection images and the result expected for every
        /// tile that matches.
        /// </summary>
        private static readonly Point Shift = new Point(3, -2);

        // One pattern per tile, learned from a header copy of the golden image.
        private static List<UTMatch> LearnTiles(ImgInfo golden, List<Rectangle> tiles)
        {
            List<UTMatch> lstPats = new List<UTMatch>();
            foreach (Rectangle r in tiles)
            {
                UTMatch pat = new UTMatch();
                pat.LearnPattern(TestImage.View(golden, r.X, r.Y, r.Width, r.Height));
                lstPats.Add(pat);
            }
            return lstPats;
        }

        /// <summary>
        /// Shift limit 10 admits Shift's 3 and -2; later checks lower it to 2 so the same shift is
        /// out of range.
        /// </summary>
        private static OpenShort.PARAMINFO MatchParam(bool bMatchOnly)
        {
            OpenShort.PARAMINFO p = new OpenShort.PARAMINFO();
            p.iMatchExt = 16;
            p.iMatchShiftLimit = 10;
            p.fMatchMinScore = 0.7f;
            p.bMatchOnly = bMatchOnly;
            return p;
        }

        /// <summary>
        /// Header copy of tmp with pImgMem set to zero; passing it selects the matching path that
        /// uses no scratch memory.
        /// </summary>
        private static ImgInfo NoMemory(ImgInfo tmp)
        {
            ImgInfo info = new ImgInfo();
            info.CopyImgInfo(tmp);
            info.pImgMem = IntPtr.Zero;
            return info;
        }

        /// <summary>
        /// One neighbour list per tile, in tile order, holding indices of other tiles.
        /// </summary>
        private static List<List<int>> Nbs(params int[][] lists)
        {
            List<List<int>> lstRecNbs = new List<List<int>>();
            foreach (int[] l in lists)
                lstRecNbs.Add(new List<int>(l));
            return lstRecNbs;
        }

        [Fact]
        public void CAMAreaLearnTilesPiecesLearnsPatternsAndFindsNeighbours()
        {
            // A 100 by 160 piece at (20, 20) cut into 50 by 50 tiles: columns start at 20 and 70.
            // Rows start at 20, 70 and 120, and the last row takes the remaining 60 rows
            // (120..179).
            List<Rectangle> lstRecPcs = new List<Rectangle> { new Rectangle(20, 20, 100, 160) };
            List<Rectangle> lstRecs = new List<Rectangle>();
            List<UTMatch> lstPats = new List<UTMatch>();
            List<List<int>> lstRecNbs = new List<List<int>>();
            using (TestImage cam = new TestImage(140, 200))
            using (TestImage lrn = TestImage.Profile(140, 200, x => Point.Empty))
            {
                cam.Fill(20, 20, 119, 179, 255);
                OpenShort.CAMAreaLearn(cam.Info, lrn.Info, lstRecPcs, 50, 50, ref lstRecs, ref lstPats, ref lstRecNbs);

                Assert.Equal(new[] { new Rectangle(20, 20, 50, 50), new Rectangle(70, 20, 50, 50), new Rectangle(20, 70, 50, 50),
                    new Rectangle(70, 70, 50, 50), new Rectangle(20, 120, 50, 60), new Rectangle(70, 120, 50, 60) }, lstRecs);
                Assert.Equal(new[] { new[] { 1, 3, 2 }, new[] { 3, 2, 0 }, new[] { 0, 1, 3, 5, 4 }, new[] { 0, 1, 5, 4, 2 },
                    new[] { 2, 3, 5 }, new[] { 2, 3, 4 } }, lstRecNbs.ConvertAll(l => l.ToArray()));
                Assert.Equal(6, lstPats.Count);
                // Each pattern holds the learn image's pixels of its tile.
                for (int k = 0; k < 6; k++)
                {
                    Rectangle r = lstRecs[k];
                    ImgInfo info = new ImgInfo();
                    // GetPatternImage fills info; the first and last pixels are compared with the
                    // learn image at the tile's corners, the last one found through the pattern's
                    // row pitch.
                    lstPats[k].GetPatternImage(info);
                    Assert.Equal(r.Width, info.width);
                    Assert.Equal(r.Height, info.height);
                    unsafe
                    {
                        byte* p = (byte*)info.pImgMem;
                        Assert.Equal(lrn[r.X, r.Y], p[0]);
                        Assert.Equal(lrn[r.Right - 1, r.Bottom - 1], p[(r.Height - 1) * info.rowpitch + r.Width - 1]);
                    }
                }

                // Long form with blob search: only the two tiles holding the trace get an entry,
                // cut to the blob box plus 20 px.
                cam.Fill(0, 0, 139, 199, 0);
                cam.Fill(20, 40, 119, 47, 255);
                OpenShort.CAMAreaLearn(cam.Info, lrn.Info, lstRecPcs, 50, 50, 128, 0, ref lstRecs, ref lstPats, ref lstRecNbs);
                // Height 48 runs from the tile top at 20 to row 67, the blob's last row 47 plus
                // 20; the blob's full 50-pixel width stays.
                Assert.Equal(new[] { new Rectangle(20, 20, 50, 48), new Rectangle(70, 20, 50, 48) }, lstRecs);
                // Neighbour indices refer to the two kept tiles, not the original six.
                Assert.Equal(new[] { new[] { 1 }, new[] { 0 } }, lstRecNbs.ConvertAll(l => l.ToArray()));
                Assert.Equal(2, lstPats.Count);
            }
        }

        [Fact]
        public void AreaMatchFindsTheShiftOfEveryTileThroughEachForm()
        {
            // Four 64 by 64 tiles, each learned as one piece the size of the tile.
            List<Rectangle> tiles = new List<Rectangle> { new Rectangle(48, 48, 64, 64), new Rectangle(144, 48, 64, 64),
                new Rectangle(48, 144, 64, 64), new Rectangle(144, 144, 64, 64) };
            Point[] expected = { Shift, Shift, Shift, Shift };
            List<Rectangle> lstRecs = new List<Rectangle>();
            List<UTMatch> lstPats = new List<UTMatch>();
            List<List<int>> lstRecNbs = new List<List<int>>();
            using (TestImage cam = new TestImage(256, 256))
            using (TestImage golden = TestImage.Profile(256, 256, x => Point.Empty))
            using (TestImage insp = TestImage.Profile(256, 256, x => Shift))
            using (TestImage tmp = new TestImage(256, 256))
            {
                // Each tile is lit on cam, so each is kept whole and lstRecs equals tiles.
                foreach (Rectangle r in tiles)
                    cam.Fill(r.Left, r.Top, r.Right - 1, r.Bottom - 1, 255);
                OpenShort.CAMAreaLearn(cam.Info, golden.Info, tiles, 64, 64, ref lstRecs, ref lstPats, ref lstRecNbs);
                Assert.Equal(tiles, lstRecs);
                ROIInfo range = new ROIInfo(0, 0, 256, 256);
                ImgInfo tmpMatch = NoMemory(tmp.Info);

                // AreaMatchEx works on private copies of the patterns.
                Point[] sh = new Point[4];
                OpenShort.AreaMatchEx(golden.Info, insp.Info, tmp.Info, range, lstRecs, lstPats, lstRecNbs, MatchParam(false), ref sh, null);
                Assert.Equal(expected, sh);
                sh = new Point[4];
                // The form without golden image and range, run with bMatchOnly set and no scratch
                // memory.
                OpenShort.AreaMatchEx(insp.Info, tmpMatch, lstRecs, lstPats, lstRecNbs, MatchParam(true), ref sh, null);
                Assert.Equal(expected, sh);

                // The caller's patterns still match afterwards: Match path (no scratch memory) and
                // MatchEx path, with and without CorrelationAlign, through the three forms.
                sh = new Point[4];
                OpenShort.AreaMatch(golden.Info, insp.Info, tmpMatch, range, lstRecs, lstPats, lstRecNbs, MatchParam(true), ref sh, null);
                Assert.Equal(expected, sh);
                sh = new Point[4];
                OpenShort.AreaMatch(golden.Info, insp.Info, tmp.Info, range, lstRecs, lstPats, lstRecNbs, MatchParam(false), ref sh, null);
                Assert.Equal(expected, sh);
                sh = new Point[4];
                OpenShort.AreaMatch(insp.Info, tmp.Info, lstRecs, lstPats, lstRecNbs, MatchParam(false), ref sh, null);
                Assert.Equal(expected, sh);
                sh = new Point[4];
                // Form taking the extension 16 and minimum score 0.7 as separate arguments instead
                // of a PARAMINFO.
                OpenShort.AreaMatch(insp.Info, tmpMatch, lstRecs, lstPats, lstRecNbs, 16, ref sh, null, 0.7f, true);
                Assert.Equal(expected, sh);
            }
        }

        [Fact]
        public void AreaMatchFillsAFailedTileFromItsNeighboursAndListsIt()
        {
            // Tiles A, B and C: B spans x 112..175.
            List<Rectangle> lstRecs = new List<Rectangle> { new Rectangle(16, 16, 64, 64), new Rectangle(112, 16, 64, 64),
                new Rectangle(208, 16, 64, 64) };
            using (TestImage golden = TestImage.Profile(288, 96, x => Point.Empty))
            using (TestImage insp = TestImage.Profile(288, 96, x => Shift))
            using (TestImage tmp = new TestImage(288, 96))
            {
                // B's search window is flat, so B cannot match.
                insp.Fill(96, 0, 191, 95, 128);
                List<UTMatch> lstPats = LearnTiles(golden.Info, lstRecs);
                OpenShort.PARAMINFO p = MatchParam(false);
                object handle = OpenShort.Init(lstRecs, null, null, p);
                Point[] sh = new Point[3];
                // B's neighbours are A and C, which both match Shift.
                OpenShort.AreaMatch(insp.Info, tmp.Info, lstRecs, lstPats, Nbs(new[] { 1 }, new[] { 0, 2 }, new[] { 1 }), p, ref sh, handle);

                Assert.Equal(new[] { Shift, Shift, Shift }, sh);
                // bMatch holds 1 for matched tiles and 0 for B, and AreaMatchFailReg lists only B.
                Assert.Equal(new[] { 1, 0, 1 }, ((InspBuffer)handle).matchBuffer.bMatch);
                Assert.Equal(new[] { 1 }, OpenShort.AreaMatchFailReg(handle));
            }
        }

        [Fact]
        public void AreaMatchShiftCheckPullsAnOutlyingAxisToTheNeighbours()
        {
            List<Rectangle> lstRecs = new List<Rectangle> { new Rectangle(16, 16, 64, 64), new Rectangle(112, 16, 64, 64),
                new Rectangle(208, 16, 64, 64) };
            List<List<int>> lstRecNbs = Nbs(new[] { 1, 2 }, new[] { 0, 2 }, new[] { 0, 1 });
            using (TestImage golden = TestImage.Profile(288, 96, x => Point.Empty))
            using (TestImage insp = TestImage.Profile(288, 96, x => x >= 96 && x < 192 ? new Point(9, 0) : Shift))
            using (TestImage tmp = new TestImage(288, 96))
            {
                List<UTMatch> lstPats = LearnTiles(golden.Info, lstRecs);
                OpenShort.PARAMINFO p = MatchParam(false);
                Point[] sh = new Point[3];
                OpenShort.AreaMatch(insp.Info, tmp.Info, lstRecs, lstPats, lstRecNbs, p, ref sh, null);
                // X is 6 from the neighbours' 3 and is replaced; Y is only 2 from -2 and stays.
                Assert.Equal(new[] { Shift, new Point(3, 0), Shift }, sh);

                // With the check off, B keeps its own (9, 0).
                p.bMatchShiftCheck = false;
                sh = new Point[3];
                OpenShort.AreaMatch(insp.Info, tmp.Info, lstRecs, lstPats, lstRecNbs, p, ref sh, null);
                Assert.Equal(new[] { Shift, new Point(9, 0), Shift }, sh);
            }
        }

        [Fact]
        public void AreaMatchWithGoldenDecidesByImageComparisonAndCropsToInspRange()
        {
            // A shift beyond the limit fails, unless bMatchRstComp finds the images agree there.
            List<Rectangle> one = new List<Rectangle> { new Rectangle(48, 48, 64, 64) };
            using (TestImage golden = TestImage.Profile(160, 160, x => Point.Empty))
            using (TestImage insp = TestImage.Profile(160, 160, x => Shift))
            using (TestImage tmp = new TestImage(160, 160))
            {
                ROIInfo range = new ROIInfo(0, 0, 160, 160);
                List<UTMatch> lstPats = LearnTiles(golden.Info, one);
                OpenShort.PARAMINFO p = MatchParam(true);
                // Shift's X of 3 is over this limit of 2, so the tile fails and sh is reset to (0,
                // 0).
                p.iMatchShiftLimit = 2;
                object handle = OpenShort.Init(one, null, null, p);
                Point[] sh = new Point[1];
                OpenShort.AreaMatch(golden.Info, insp.Info, tmp.Info, range, one, lstPats, Nbs(new int[0]), p, ref sh, handle);
                Assert.Equal(new[] { Point.Empty }, sh);
                Assert.Equal(new[] { 0 }, ((InspBuffer)handle).matchBuffer.bMatch);

                // The same handle is reused; bMatch -1 marks the tile as kept by image comparison,
                // and it is not listed as failed.
                p.bMatchRstComp = true;
                OpenShort.AreaMatch(golden.Info, insp.Info, tmp.Info, range, one, lstPats, Nbs(new int[0]), p, ref sh, handle);
                Assert.Equal(new[] { Shift }, sh);
                Assert.Equal(new[] { -1 }, ((InspBuffer)handle).matchBuffer.bMatch);
                Assert.Empty(OpenShort.AreaMatchFailReg(handle));
            }

            // On a smooth board the unshifted images agree nearly as well, so the shift falls back to 0.
            using (TestImage golden = TestImage.Profile(160, 160, x => Point.Empty, true))
            using (TestImage insp = TestImage.Profile(160, 160, x => Shift, true))
            using (TestImage tmp = new TestImage(160, 160))
            {
                List<UTMatch> lstPats = LearnTiles(golden.Info, one);
                OpenShort.PARAMINFO p = MatchParam(true);
                p.iMatchShiftLimit = 2;
                p.bMatchRstComp = true;
                object handle = OpenShort.Init(one, null, null, p);
                Point[] sh = new Point[1];
                OpenShort.AreaMatch(golden.Info, insp.Info, tmp.Info, new ROIInfo(0, 0, 160, 160), one, lstPats, Nbs(new int[0]),
                    p, ref sh, handle);
                Assert.Equal(new[] { Point.Empty }, sh);
                Assert.Equal(new[] { -1 }, ((InspBuffer)handle).matchBuffer.bMatch);
            }

            // bMatchShiftCandidateComp keeps a tile's own shift when the images agree there better
            // than at the neighbours' average.
            List<Rectangle> three = new List<Rectangle> { new Rectangle(16, 16, 64, 64), new Rectangle(112, 16, 64, 64),
                new Rectangle(208, 16, 64, 64) };
            using (TestImage golden = TestImage.Profile(288, 96, x => Point.Empty))
            using (TestImage insp = TestImage.Profile(288, 96, x => x >= 96 && x < 192 ? new Point(9, 0) : Shift))
            using (TestImage tmp = new TestImage(288, 96))
            {
                List<UTMatch> lstPats = LearnTiles(golden.Info, three);
                OpenShort.PARAMINFO p = MatchParam(false);
                // B's (9, 0) is kept, where the shift check alone replaced its X with 3.
                p.bMatchShiftCandidateComp = true;
                Point[] sh = new Point[3];
                OpenShort.AreaMatch(golden.Info, insp.Info, tmp.Info, new ROIInfo(0, 0, 288, 96), three, lstPats,
                    Nbs(new[] { 1, 2 }, new[] { 0, 2 }, new[] { 0, 1 }), p, ref sh, null);
                Assert.Equal(new[] { Shift, new Point(9, 0), Shift }, sh);
            }

            // Windows leaving inspRange are matched against the golden image inside it; one
            // under 200 px both ways is skipped, neither matched nor listed as failed.
            List<Rectangle> wide = new List<Rectangle> { new Rectangle(24, 16, 240, 64), new Rectangle(200, 16, 64, 64) };
            using (TestImage golden = TestImage.Profile(288, 96, x => Point.Empty))
            using (TestImage insp = TestImage.Profile(288, 96, x => Shift))
            using (TestImage tmp = new TestImage(288, 96))
            {
                List<UTMatch> lstPats = LearnTiles(golden.Info, wide);
                OpenShort.PARAMINFO p = MatchParam(false);
                object handle = OpenShort.Init(wide, null, null, p);
                Point[] sh = new Point[2];
                OpenShort.AreaMatch(golden.Info, insp.Info, tmp.Info, new ROIInfo(0, 0, 288, 88), wide, lstPats,
                    Nbs(new[] { 1 }, new[] { 0 }), p, ref sh, handle);
                // The skipped tile 1 keeps (0, 0), its bMatch stays 0, and AreaMatchFailReg
                // returns nothing.
                Assert.Equal(new[] { Shift, Point.Empty }, sh);
                Assert.Equal(new[] { 1, 0 }, ((InspBuffer)handle).matchBuffer.bMatch);
                Assert.Empty(OpenShort.AreaMatchFailReg(handle));
            }
        }
    }
}
