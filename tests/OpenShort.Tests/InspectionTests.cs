using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using UTCommonDOTNET;
using Xunit;

namespace CyroTec.Tests
{
    /// <summary>
    /// The inspections on the learned board of Boards.cs: each finds a defect drawn into the
    /// shifted good image, and nothing on the good image itself. Sample index = x − 20 on every
    /// horizontal trace; line 0 = trace A (y 25), 1 = B (y 45), 2 = pad P (y 70), pv 3 = V (x 165);
    /// space line 1 = the gap between A and B (y 35).
    /// </summary>
    public class InspectionTests
    {
        const int DX = 3, DY = 2;
        static readonly ROIInfo Whole = new ROIInfo(0, 0, Board.W, Board.H);

        // Type, ihv, line, index, ptPos, run start-end x, length, grey, area, width, rate.
        static string S(OpenShort.DEFECTINFO d) => FormattableString.Invariant(
            $"{d.eType} {d.ihv} {d.iLineIndex} {d.iPointIndex} ({d.ptPos.X},{d.ptPos.Y}) {d.ptPosCAMSt.X}-{d.ptPosCAMEd.X} {d.iLength} {d.bAvg} {d.fArea} {d.fWidth} {d.fRate}");

        static string[] S(List<OpenShort.DEFECTINFO> list) => list.Select(S).ToArray();

        /// <summary>
        /// The good board shifted by (DX, DY), with a rectangle (CAM coordinates) set to a grey.
        /// </summary>
        static TestImage Insp(params (int x0, int y0, int x1, int y1, byte v)[] spots)
        {
            TestImage im = Board.Render(DX, DY);
            foreach (var s in spots)
                im.Fill(s.x0 + DX, s.y0 + DY, s.x1 + DX, s.y1 + DY, s.v);
            return im;
        }

        // The handle is object-typed, so these bind to the handle overloads.
        static List<OpenShort.DEFECTINFO> LineOpen(Board b, TestImage im, OpenShort.PARAMINFO p, object handle,
            ImgInfo noInspect = null)
        {
            List<OpenShort.DEFECTINFO> list = new List<OpenShort.DEFECTINFO>();
            OpenShort.LineOpenWidthInspection(im.Info, b.LineLI, b.Match(im, handle), p, ref list, handle, noInspect);
            return list;
        }

        static List<OpenShort.DEFECTINFO> SpaceShort(Board b, TestImage im, OpenShort.PARAMINFO p, object handle)
        {
            List<OpenShort.DEFECTINFO> list = new List<OpenShort.DEFECTINFO>();
            OpenShort.SpaceShortWidthInspection(im.Info, b.SpaceLI, b.Match(im, handle), p, ref list, handle);
            return list;
        }

        [Fact]
        public void LineOpenFindsCutAndDentOnLearnedBoard()
        {
            Board b = Board.Shared;
            object handle = b.Init();
            using TestImage good = Insp();
            using TestImage bad = Insp((100, 20, 105, 29, Board.Base), (140, 45, 151, 49, Board.Base));

            Assert.Equal(new[] { new Point(DX, DY) }, b.Match(good, handle));
            Assert.Empty(LineOpen(b, good, new OpenShort.PARAMINFO(), handle));
            string[] expected =
            {
                "OPEN 0 0 83 (103,25) 100-105 6 30 60 0 0",
                "DENT 0 1 125 (145,45) 140-151 12 0 55 5 0",
            };
            List<OpenShort.DEFECTINFO> list = LineOpen(b, bad, new OpenShort.PARAMINFO(), handle);
            Assert.Equal(expected, S(list));
            Assert.Equal(new Point(106, 27), list[0].ptPosInspCen);
            // Local arrays, and the handle's buffers a second time, give the same.
            Assert.Equal(expected, S(LineOpen(b, bad, new OpenShort.PARAMINFO(), (object)null)));
            Assert.Equal(expected, S(LineOpen(b, bad, new OpenShort.PARAMINFO(), handle)));
        }

        [Fact]
        public void LineWidthRunOpenAtRangeEndIsReported()
        {
            // Trace B narrowed to rows 45..49 from x 150, and V to x 165..169 from y 90, up to
            // their ends: the narrow run lasts until the checked range ends. The start index
            // lies past the run, so start and end are clamped at the line end.
            Board b = Board.Shared;
            OpenShort.PARAMINFO p = new OpenShort.PARAMINFO();
            p.bDentCheck = false;
            p.bWidthMinCheck = true;
            p.WidthMinFloatHor = p.WidthMinFloatVer = 7;
            using TestImage h = Insp((150, 40, 199, 44, Board.Base));
            using TestImage v = Insp((160, 90, 164, 119, Board.Base));

            Assert.Equal(new[] { "LINE_WIDTH 0 1 151 (171,45) 193-199 43 0 0 5 0" }, S(LineOpen(b, h, p, b.Init())));
            Assert.Equal(new[] { "LINE_WIDTH 1 3 39 (165,101) 165-165 23 0 0 5 0" }, S(LineOpen(b, v, p, b.Init())));
        }

        [Fact]
        public void GoldenLineOpenSwitchesOffSamplesAroundGoldenCut()
        {
            using Board b = new Board();
            using TestImage golden = Board.Render(0, 0);
            golden.Fill(100, 20, 105, 29, Board.Base);
            OpenShort.PARAMINFO p = new OpenShort.PARAMINFO();

            OpenShort.GoldenLineOpenWidthInspection(golden.Info, b.LineLI, new Point[b.Recs.Count], p, b.Init());

            // iLength 6 at index 83 clears 83 ± 3.
            Assert.Equal(Enumerable.Range(80, 7), Enumerable.Range(0, 180).Where(i => !b.LineLI.blwh[0][i]));
            Assert.All(b.LineLI.blwh.Skip(1).Concat(b.LineLI.blwv), l => Assert.DoesNotContain(false, l));
            Assert.False(p.bCalibrate);
        }

        [Fact]
        public void LineDent2KeepsSeedAfterOneUninspectedSample()
        {
            // The overlap test must look at j−2..j−4, not three times at j−1.
            Board b = Board.Shared;
            object handle = b.Init();
            using TestImage bad = Insp((140, 45, 151, 49, Board.Base));
            using TestImage noInspect = new TestImage(Board.W, Board.H, 0, Board.Pitch);
            noInspect.Fill(139 + DX, 0, 139 + DX, Board.H - 1, 255);
            string[] expected = { "DENT2 0 1 126 (146,45) 140-151 12 0 48 5 1" };
            foreach (ImgInfo ni in new[] { null, noInspect.Info })
            {
                OpenShort.PARAMINFO p = new OpenShort.PARAMINFO();
                p.bDentCheck = false;
                p.paramLineDent2[0].bDent2Check = true;
                p.paramLineDent2[0].iDent2RefPitch = 3;
                Assert.Equal(expected, S(LineOpen(b, bad, p, handle, ni)));
            }
        }

        [Fact]
        public void LineSkewReportedForStretchMovedDownAsForUp()
        {
            // x 90..119 of trace A moved 4 px up or down. The learned centre (y 25)
            // lies 0.5 px below the middle of rows 20..29, so up measures 4 and down 3.
            // x 91..120 starts at the odd sample 71: without bSpeedup (the default) it is
            // measured itself, not given the shift of sample 70.
            Board b = Board.Shared;
            object handle = b.Init();
            foreach ((int x0, int dy, string expected) in new[]
            {
                (90, -4, "LINE_SKEW 0 0 85 (105,25) 90-119 30 0 0 4 0.4"),
                (90, 4, "LINE_SKEW 0 0 85 (105,25) 90-119 30 0 0 3 0.3"),
                (91, -4, "LINE_SKEW 0 0 86 (106,25) 91-120 30 0 0 4 0.4"),
            })
            {
                using TestImage bad = Insp((x0, 20, x0 + 29, 29, Board.Base), (x0, 20 + dy, x0 + 29, 29 + dy, Board.Trace));
                OpenShort.PARAMINFO p = new OpenShort.PARAMINFO();
                p.bLineSkewCheck = true;
                p.lineSkewPercent = 0.2f;
                Assert.Equal(new[] { expected }, S(LineOpen(b, bad, p, handle)));
            }
        }

        [Fact]
        public void VerticalLineShadeIsRecordedAsVertical()
        {
            // A black band across the vertical trace V (rows 90..101) gauges no edge,
            // so the 7-px shade probe around the centre has no bright run: LINE_SHADE on pv 3.
            // A grey of 0 ends an open run (OpenDefectCheck needs avg > 0), so no OPEN.
            Board b = Board.Shared;
            using TestImage bad = Insp((140, 90, 190, 101, 0));
            OpenShort.PARAMINFO p = new OpenShort.PARAMINFO();
            p.bLineShade = true;

            Assert.Equal(new[] { "LINE_SHADE 1 3 34 (165,96) 165-165 12 0 0 0 0" }, S(LineOpen(b, bad, p, b.Init())));
        }

        [Fact]
        public void PadOpenFindsCutAcrossWideTrace()
        {
            Board b = Board.Shared;
            object handle = b.Init();
            foreach ((TestImage im, string[] expected) in new[]
            {
                (Insp(), new string[0]),
                (Insp((60, 62, 65, 77, Board.Base)), new[] { "OPEN 0 2 43 (63,70) 60-65 6 30 96 0 0" }),
            })
            {
                using (im)
                {
                    List<OpenShort.DEFECTINFO> list = new List<OpenShort.DEFECTINFO>();
                    OpenShort.PARAMINFO p = new OpenShort.PARAMINFO();
                    OpenShort.PadOpenWidthInspection(im.Info, Whole, b.LineLI, b.Match(im, handle), p, ref list, null, handle);
                    Assert.Equal(expected, S(list));
                    Assert.False(p.bDentCheck);
                }
            }
        }

        const string Short = "SHORT 0 1 80 (100,35) 95-105 11 150 110 0 0";

        [Fact]
        public void SpaceShortFindsBridge()
        {
            Board b = Board.Shared;
            object handle = b.Init();
            using TestImage good = Insp();
            using TestImage bad = Insp((95, 30, 105, 39, Board.Trace));

            Assert.Empty(SpaceShort(b, good, new OpenShort.PARAMINFO(), handle));
            Assert.Equal(new[] { Short }, S(SpaceShort(b, bad, new OpenShort.PARAMINFO(), handle)));
            Assert.Equal(new[] { Short }, S(SpaceShort(b, bad, new OpenShort.PARAMINFO(), (object)null)));
        }

        [Fact]
        public void SpaceDarkSpotGivesOneRecord()
        {
            // An 11-sample dark spot in gap A-B is one SPACE_DARK, not 9. The dark
            // threshold is floored at spaceGrayMin (40 by default, above the base grey 30 of
            // every gap), so it is set to 0 here.
            Board b = Board.Shared;
            using TestImage bad = Insp((95, 30, 105, 39, 10));
            OpenShort.PARAMINFO p = new OpenShort.PARAMINFO();
            p.bShortCheck = false;
            p.bSpaceDarkCheck = true;
            p.spaceGrayMin = 0;

            Assert.Equal(new[] { "SPACE_DARK 0 1 80 (100,35) 95-105 11 10 110 0 0" }, S(SpaceShort(b, bad, p, b.Init())));
        }

        [Fact]
        public void SpaceWidthRunOpenAtRangeEndIsReported()
        {
            // Gap A-B narrowed to rows 30..34 from x 150 up to its end, as for LINE_WIDTH above.
            Board b = Board.Shared;
            using TestImage bad = Insp((150, 35, 199, 39, Board.Trace));
            OpenShort.PARAMINFO p = new OpenShort.PARAMINFO();
            p.bSpaceWidthMinCheck = true;
            p.WidthMinFloatHor = 7;

            Assert.Equal(new[] { "SPACE_WIDTH 0 1 152 (172,35) 194-199 44 0 0 0 0" }, S(SpaceShort(b, bad, p, b.Init())));
        }

        [Fact]
        public void GoldenSpaceShortSwitchesOffBridgeSample()
        {
            using Board b = new Board();
            using TestImage golden = Board.Render(0, 0);
            golden.Fill(95, 30, 105, 39, Board.Trace);

            OpenShort.GoldenSpaceShortWidthInspection(golden.Info, b.SpaceLI, new Point[b.Recs.Count], new OpenShort.PARAMINFO(), b.Init());

            // Only the centre index of the SHORT is cleared.
            Assert.Equal(new[] { 80 }, Enumerable.Range(0, 180).Where(i => !b.SpaceLI.blwh[1][i]));
            Assert.Equal(1, b.SpaceLI.blwh.Concat(b.SpaceLI.blwv).Sum(l => l.Count(f => !f)));
        }

        [Fact]
        public void SMShortFindsBridge()
        {
            Board b = Board.Shared;
            object handle = b.Init();
            foreach ((TestImage im, string[] expected) in new[]
            {
                (Insp(), new string[0]),
                (Insp((95, 30, 105, 39, Board.Trace)), new[] { Short }),
            })
            {
                using (im)
                {
                    List<OpenShort.DEFECTINFO> list = new List<OpenShort.DEFECTINFO>();
                    OpenShort.SMShortWidthInspection(im.Info, Whole, b.SpaceLI, b.Match(im, handle), new OpenShort.PARAMINFO(), ref list, null, handle);
                    Assert.Equal(expected, S(list));
                }
            }
        }

        [Fact]
        public void PCBOpenShortFindsCutAndBridge()
        {
            // Unshifted CAM points, last then first index of the run. A 3-column cut
            // (below PCB_iOpenLength) on the bridged trace must not hide its shorts. A trace
            // brighter than openGrayMax with a black streak has no open average (B, then V); the
            // inspection must go on.
            Board b = Board.Shared;
            object handle = b.Init();
            Point[] shorts = { new Point(105, 25), new Point(95, 25), new Point(105, 45), new Point(95, 45) };
            var bridge = (95, 30, 105, 39, Board.Trace);
            foreach ((TestImage im, Point[] opens, Point[] bridged) in new[]
            {
                (Insp(), new Point[0], new Point[0]),
                (Insp((60, 20, 64, 29, Board.Base)), new[] { new Point(64, 25), new Point(60, 25) }, new Point[0]),
                (Insp(bridge), new Point[0], shorts),
                (Insp((60, 20, 64, 29, Board.Base), bridge), new[] { new Point(64, 25), new Point(60, 25) }, shorts),
                (Insp((60, 20, 62, 29, Board.Base), bridge), new Point[0], shorts),
                (Insp((20, 40, 199, 49, 200), (20, 44, 199, 44, 0), bridge), new Point[0], shorts),
                (Insp((160, 62, 169, 119, 200), (164, 62, 164, 119, 0), (140, 90, 159, 95, Board.Trace)), new Point[0],
                    new[] { new Point(165, 95), new Point(165, 90) }),
            })
            {
                using (im)
                {
                    List<Point> openList = new List<Point>(), shortList = new List<Point>();
                    OpenShort.PCBOpenShort(im.Info, b.LineLI, b.Match(im, handle), new OpenShort.PARAMINFO(), ref openList, ref shortList);
                    Assert.Equal(opens, openList);
                    Assert.Equal(bridged, shortList);
                }
            }
        }

        [Fact]
        public void PCBOpenShortStaysInsideAShortImage()
        {
            // An 18-row image over a taller buffer, trace A on rows 5..14: a bright spur from the
            // trace to the last row is a short, and a bright patch past the last row is not read.
            Board b = Board.Shared;
            Point[] shifts = Enumerable.Repeat(new Point(DX, -15), b.Recs.Count).ToArray();
            foreach ((int y0, int y1, Point[] bridged) in new[]
            {
                (15, 17, new[] { new Point(105, 25), new Point(95, 25) }),
                (18, 27, new Point[0]),
            })
            {
                using TestImage im = Board.Render(DX, -15);
                im.Fill(98, y0, 108, y1, Board.Trace);
                im.Info.height = 18;
                List<Point> openList = new List<Point>(), shortList = new List<Point>();
                OpenShort.PCBOpenShort(im.Info, b.LineLI, shifts, new OpenShort.PARAMINFO(), ref openList, ref shortList);
                Assert.Empty(openList);
                Assert.Equal(bridged, shortList);
            }
        }
    }
}
