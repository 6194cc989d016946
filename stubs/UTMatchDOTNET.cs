// Small working replacement for the maker's UTMatchDOTNET library, written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.InteropServices;
using UTCommonDOTNET;
using UTImg;

namespace UTMatchDOTNET
{
    /// <summary>
    /// One match result: the pattern's top-left corner relative to the searched rectangle, and its score.
    /// </summary>
    public class MatchPos
    {
        public float fScore;
        public float xLeft;
        public float yTop;
    }

    /// <summary>
    /// Grey-level pattern matcher: learns a copy of a pattern and searches every position of the
    /// target rectangle by zero-mean normalised correlation, clipped to 0..1.
    /// </summary>
    public class UTMatch : IDisposable
    {
        private int minReducedArea = 128;
        private int maxPositions = 1;
        private byte[] pattern;
        private int patWidth;
        private int patHeight;
        private List<MatchPos> lstPositions = new List<MatchPos>();

        public UTMatch()
        {
        }

        /// <summary>
        /// Kept and returned only: the search is exhaustive at full resolution.
        /// </summary>
        public void SetMinReducedArea(int area)
        {
            minReducedArea = area;
        }

        public int GetMinReducedArea()
        {
            return minReducedArea;
        }

        public void SetMaxPositions(int count)
        {
            maxPositions = Math.Max(count, 1);
        }

        public int GetMaxPositions()
        {
            return maxPositions;
        }

        /// <summary>
        /// Copies the pixels of src's processed rectangle; an empty one leaves the matcher unlearned.
        /// </summary>
        public unsafe void LearnPattern(ImgInfo src)
        {
            Dispose();
            ROIInfo r = src.Region();
            if (r.width <= 0 || r.height <= 0)
                return;
            // Pinned, so that GetPatternImage can hand out its address.
            pattern = GC.AllocateArray<byte>(r.width * r.height, true);
            patWidth = r.width;
            patHeight = r.height;
            for (int y = 0; y < r.height; y++)
                new Span<byte>(src.Row(r.orgy + y) + r.orgx, r.width).CopyTo(new Span<byte>(pattern, y * r.width, r.width));
        }

        /// <summary>
        /// Scores every position of the pattern inside target's processed rectangle and keeps the
        /// best ones: the global maximum first (the first in raster order on ties), then the next
        /// best outside half a pattern of those already kept.
        /// </summary>
        public unsafe void Match(ImgInfo target)
        {
            lstPositions.Clear();
            ROIInfo r = target.Region();
            if (pattern == null || r.width < patWidth || r.height < patHeight)
                return;

            int n = patWidth * patHeight;
            double meanP = 0;
            foreach (byte b in pattern)
                meanP += b;
            meanP /= n;
            float[] patZero = new float[n];
            double varP = 0;
            for (int i = 0; i < n; i++)
            {
                patZero[i] = (float)(pattern[i] - meanP);
                varP += patZero[i] * (double)patZero[i];
            }

            float[] win = new float[r.width * r.height];
            for (int y = 0; y < r.height; y++)
            {
                byte* row = target.Row(r.orgy + y) + r.orgx;
                for (int x = 0; x < r.width; x++)
                    win[y * r.width + x] = row[x];
            }

            int nx = r.width - patWidth + 1, ny = r.height - patHeight + 1;
            float[] scores = new float[nx * ny];
            for (int y = 0; y < ny; y++)
            {
                for (int x = 0; x < nx; x++)
                {
                    double cross = 0, sumW = 0, sumWW = 0;
                    for (int py = 0; py < patHeight; py++)
                    {
                        ReadOnlySpan<float> w = new ReadOnlySpan<float>(win, (y + py) * r.width + x, patWidth);
                        ReadOnlySpan<float> p = new ReadOnlySpan<float>(patZero, py * patWidth, patWidth);
                        Sums(p, w, ref cross, ref sumW, ref sumWW);
                    }
                    double varW = sumWW - sumW * sumW / n;
                    double score = (varP <= 1e-6 || varW <= 1e-6) ? 0 : cross / Math.Sqrt(varP * varW);
                    scores[y * nx + x] = (float)Math.Min(Math.Max(score, 0), 1);
                }
            }

            while (lstPositions.Count < maxPositions)
            {
                int best = -1;
                for (int i = 0; i < scores.Length; i++)
                    if (scores[i] >= 0 && (best < 0 || scores[i] > scores[best]))
                        best = i;
                if (best < 0)
                    break;
                int bx = best % nx, by = best / nx;
                lstPositions.Add(new MatchPos { fScore = scores[best], xLeft = bx, yTop = by });
                for (int y = Math.Max(by - patHeight / 2 + 1, 0); y < Math.Min(by + patHeight / 2, ny); y++)
                    for (int x = Math.Max(bx - patWidth / 2 + 1, 0); x < Math.Min(bx + patWidth / 2, nx); x++)
                        scores[y * nx + x] = -1;
                scores[best] = -1;
            }
        }

        // Adds p . w, the sum of w and the sum of w * w over one pattern row.
        private static void Sums(ReadOnlySpan<float> p, ReadOnlySpan<float> w, ref double cross, ref double sumW, ref double sumWW)
        {
            int i = 0;
            if (Vector.IsHardwareAccelerated && p.Length >= Vector<float>.Count)
            {
                Vector<float> vCross = Vector<float>.Zero, vSum = Vector<float>.Zero, vSq = Vector<float>.Zero;
                for (; i <= p.Length - Vector<float>.Count; i += Vector<float>.Count)
                {
                    Vector<float> vp = new Vector<float>(p.Slice(i));
                    Vector<float> vw = new Vector<float>(w.Slice(i));
                    vCross += vp * vw;
                    vSum += vw;
                    vSq += vw * vw;
                }
                cross += Vector.Dot(vCross, Vector<float>.One);
                sumW += Vector.Dot(vSum, Vector<float>.One);
                sumWW += Vector.Dot(vSq, Vector<float>.One);
            }
            for (; i < p.Length; i++)
            {
                cross += p[i] * w[i];
                sumW += w[i];
                sumWW += w[i] * w[i];
            }
        }

        /// <summary>
        /// The same result as Match; the caller's scratch memory is not needed.
        /// </summary>
        public void MatchEx(ImgInfo target, IntPtr scratch, long scratchBytes)
        {
            Match(target);
        }

        public int GetNumPositions()
        {
            return lstPositions.Count;
        }

        public MatchPos GetPosition(int index)
        {
            MatchPos pos = lstPositions[index];
            return new MatchPos { fScore = pos.fScore, xLeft = pos.xLeft, yTop = pos.yTop };
        }

        /// <summary>
        /// Makes dst a header view of the learned pixels; nothing is allocated for it.
        /// </summary>
        public void GetPatternImage(ImgInfo dst)
        {
            dst.width = dst.rowpitch = patWidth;
            dst.height = patHeight;
            dst.bitPerPixel = 8;
            dst.pImgMem = pattern == null ? IntPtr.Zero : Marshal.UnsafeAddrOfPinnedArrayElement(pattern, 0);
            dst.bROI = false;
            dst.ROI = new ROIInfo(0, 0, patWidth, patHeight);
        }

        /// <summary>
        /// Writes the learned pattern as an 8-bit BMP file; an unlearned matcher writes nothing.
        /// </summary>
        public void Save(string path)
        {
            if (pattern == null)
                return;
            using (UTImage image = new UTImage())
            {
                image.SetImagePtr(patWidth, patHeight, Marshal.UnsafeAddrOfPinnedArrayElement(pattern, 0), patWidth, 8);
                image.Save(path);
            }
        }

        public void Dispose()
        {
            pattern = null;
            patWidth = patHeight = 0;
            lstPositions.Clear();
        }
    }
}
