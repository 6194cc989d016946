using System;
using System.Collections.Generic;
using System.Drawing;
using UTCommonDOTNET;
using UTMatchDOTNET;

namespace CyroTec.Tests
{
    /// <summary>
    /// A small synthetic board learned as a caller would: CAM of 255 traces on 0,
    /// golden of grey 150 traces on base 30 with the same geometry.
    /// </summary>
    internal sealed class Board : IDisposable
    {
        public const int W = 220, H = 130, Pitch = 224;
        public const byte Base = 30, Trace = 150;

        // Traces, inclusive: A and B horizontal with a 10-px space between, P a wide pad trace,
        // V a vertical trace.
        public static readonly Rectangle[] Traces =
        {
            Rectangle.FromLTRB(20, 20, 199, 29),
            Rectangle.FromLTRB(20, 40, 199, 49),
            Rectangle.FromLTRB(20, 62, 129, 77),
            Rectangle.FromLTRB(160, 62, 169, 119),
        };

        public readonly TestImage Cam = new TestImage(W, H, 0, Pitch);
        public readonly TestImage Golden;
        public List<Rectangle> Recs = new List<Rectangle>();
        public List<UTMatch> Pats = new List<UTMatch>();
        public List<List<int>> Nbs = new List<List<int>>();
        public OpenShort.LINEINFO LineLI = new OpenShort.LINEINFO();
        public OpenShort.LINEINFO SpaceLI = new OpenShort.LINEINFO();

        static readonly Lazy<Board> shared = new Lazy<Board>(() => new Board());

        /// <summary>
        /// One learned board for the read-only jobs; a job that changes the LINEINFO learns its own.
        /// </summary>
        public static Board Shared => shared.Value;

        public Board()
        {
            foreach (Rectangle r in Traces)
                Cam.Fill(r.Left, r.Top, r.Right, r.Bottom, 255);
            Golden = Render(0, 0);
            using TestImage inv = new TestImage(W, H, 0, Pitch);
            using TestImage mask = new TestImage(W, H, 0, Pitch);
            using TestImage tmp = new TestImage(W, H, 0, Pitch);
            using TestImage map = new TestImage(W, H, 0, 2 * W, 16);
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    inv[x, y] = (byte)(255 - Cam[x, y]);

            List<Rectangle> pieces = new List<Rectangle>();
            OpenShort.CAMROIDefine(Cam.Info, 1000, 1000, 10, ref pieces);
            OpenShort.CAMAreaLearn(Cam.Info, Golden.Info, pieces, 100, 100, ref Recs, ref Pats, ref Nbs);
            ImgInfo mapInfo = map.Info;
            OpenShort.AreaMapTable(Recs, 10, W, H, ref mapInfo);
            OpenShort.CAMLineLearning(Cam.Info, mask.Info, map.Info, ref LineLI);
            OpenShort.CAMLineLearning(inv.Info, mask.Info, map.Info, ref SpaceLI);
            OpenShort.GoldenOpenEndPointRecord(Golden.Info, tmp.Info, LineLI, 90);
            OpenShort.GoldenShortEndPointRecord(Golden.Info, tmp.Info, SpaceLI, 90);
            OpenShort.GoldenLineWidthMeasure(Cam.Info, Golden.Info, 0, 10, 10, 180, ref LineLI);
            OpenShort.GoldenSpaceWidthMeasure(Cam.Info, Golden.Info, 0, 10, ref SpaceLI);
        }

        /// <summary>
        /// The good board moved by (dx, dy); the caller draws defects into it.
        /// </summary>
        public static TestImage Render(int dx, int dy)
        {
            TestImage im = new TestImage(W, H, Base, Pitch);
            foreach (Rectangle r in Traces)
                im.Fill(r.Left + dx, r.Top + dy, r.Right + dx, r.Bottom + dy, Trace);
            return im;
        }

        public void Dispose()
        {
            foreach (UTMatch pat in Pats)
                pat.Dispose();
            Cam.Dispose();
            Golden.Dispose();
        }

        /// <summary>
        /// A handle for this board's tiles and lines.
        /// </summary>
        public object Init()
        {
            return OpenShort.Init(Recs, SpaceLI, LineLI, new OpenShort.PARAMINFO());
        }

        /// <summary>
        /// The tile shifts of AreaMatch for an inspection image.
        /// </summary>
        public Point[] Match(TestImage insp, object handle)
        {
            Point[] shifts = new Point[Recs.Count];
            OpenShort.PARAMINFO p = new OpenShort.PARAMINFO();
            p.iMatchExt = 6;
            using TestImage tmp = new TestImage(W, H, 0, Pitch);
            OpenShort.AreaMatch(Golden.Info, insp.Info, tmp.Info, new ROIInfo(0, 0, W, H), Recs, Pats, Nbs, p, ref shifts, handle);
            return shifts;
        }
    }
}
