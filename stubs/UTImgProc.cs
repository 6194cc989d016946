// Small working replacement for the maker's UTImgProc library, written from what src/ calls.
using System;
using System.Collections.Generic;
using UTCommonDOTNET;

namespace UTImgProc
{
    public static class Projection
    {
        /// <summary>
        /// One element per column of the processed rectangle: the column's mean grey, rounded up.
        /// </summary>
        public static unsafe void UTImgProjectOnARow(ImgInfo src, UTVector dst)
        {
            ROIInfo r = src.Region();
            dst.lstValues.Clear();
            if (r.width <= 0 || r.height <= 0)
                return;
            long[] sums = new long[r.width];
            for (int y = r.orgy; y < r.orgy + r.height; y++)
            {
                byte* row = src.Row(y) + r.orgx;
                for (int x = 0; x < r.width; x++)
                    sums[x] += row[x];
            }
            foreach (long sum in sums)
                dst.lstValues.Add((int)((sum + r.height - 1) / r.height));
        }

        /// <summary>
        /// One element per row of the processed rectangle: the row's mean grey, rounded up.
        /// </summary>
        public static unsafe void UTImgProjectOnAColumn(ImgInfo src, UTVector dst)
        {
            ROIInfo r = src.Region();
            dst.lstValues.Clear();
            if (r.width <= 0 || r.height <= 0)
                return;
            for (int y = r.orgy; y < r.orgy + r.height; y++)
            {
                byte* row = src.Row(y) + r.orgx;
                long sum = 0;
                for (int x = 0; x < r.width; x++)
                    sum += row[x];
                dst.lstValues.Add((int)((sum + r.width - 1) / r.width));
            }
        }
    }

    public static class Misc
    {
        /// <summary>
        /// Normalised correlation of a 1-row pattern at each offset of a 1-row signal, written as
        /// floats into row 0 of result, at most result.width of them.
        /// </summary>
        public static unsafe void UTCorrelation(ImgInfo pattern, ImgInfo signal, ImgInfoF result)
        {
            int m = pattern.width;
            int count = Math.Min(signal.width - m + 1, result.width);
            float* dst = (float*)result.pImgMem;
            byte* p = (byte*)pattern.pImgMem;
            byte* sig = (byte*)signal.pImgMem;
            for (int k = 0; k < count; k++)
                dst[k] = (float)Ncc.Score(p, m, 1, m, sig + k, signal.rowpitch);
        }

        /// <summary>
        /// Best correlation of the small rectangle inside the big one away from its own place:
        /// offsets within half the small size of the self position on both axes are skipped.
        /// </summary>
        public static unsafe void UTCorrelationSec(ImgInfo small, ImgInfo big, ref float corr)
        {
            ROIInfo s = small.Region();
            ROIInfo b = big.Region();
            corr = 0;
            if (s.width <= 0 || s.height <= 0 || s.width > b.width || s.height > b.height)
                return;
            int selfX = s.orgx - b.orgx;
            int selfY = s.orgy - b.orgy;
            byte* pat = small.Row(s.orgy) + s.orgx;
            double best = 0;
            for (int dy = 0; dy <= b.height - s.height; dy++)
            {
                for (int dx = 0; dx <= b.width - s.width; dx++)
                {
                    if (Math.Abs(dx - selfX) < s.width / 2 && Math.Abs(dy - selfY) < s.height / 2)
                        continue;
                    double r = Ncc.Score(pat, s.width, s.height, small.rowpitch, big.Row(b.orgy + dy) + b.orgx + dx, big.rowpitch);
                    if (r > best)
                        best = r;
                }
            }
            corr = (float)Math.Min(best, 1.0);
        }
    }

    public static class Statistic
    {
        /// <summary>
        /// Mean and population standard deviation of the processed rectangle.
        /// </summary>
        public static unsafe void UTImgPixelVariance(ImgInfo src, ref float mean, ref float sigma)
        {
            ROIInfo r = src.Region();
            mean = sigma = 0;
            if (r.width <= 0 || r.height <= 0)
                return;
            double sum = 0, sumSq = 0;
            for (int y = r.orgy; y < r.orgy + r.height; y++)
            {
                byte* row = src.Row(y) + r.orgx;
                for (int x = 0; x < r.width; x++)
                {
                    sum += row[x];
                    sumSq += row[x] * row[x];
                }
            }
            double n = (double)r.width * r.height;
            double m = sum / n;
            mean = (float)m;
            sigma = (float)Math.Sqrt(Math.Max(sumSq / n - m * m, 0));
        }

        public static unsafe void UTImgPixelMax(ImgInfo src, ref byte max)
        {
            ROIInfo r = src.Region();
            max = 0;
            for (int y = r.orgy; y < r.orgy + r.height; y++)
            {
                byte* row = src.Row(y) + r.orgx;
                for (int x = 0; x < r.width; x++)
                    if (row[x] > max)
                        max = row[x];
            }
        }
    }

    public static class ImgOper8
    {
        /// <summary>
        /// Fills every pixel of the whole image; the ROI is ignored and the row padding is left alone.
        /// </summary>
        public static unsafe void ImgCopy(byte value, ImgInfo dst)
        {
            for (int y = 0; y < dst.height; y++)
                new Span<byte>(dst.Row(y), dst.width).Fill(value);
        }
    }

    public static class ImgOper16
    {
        public static unsafe void ImgCopy(ushort value, ImgInfo dst)
        {
            for (int y = 0; y < dst.height; y++)
                new Span<ushort>(dst.Row(y), dst.width).Fill(value);
        }
    }

    public static class Morphology
    {
        /// <summary>
        /// Grey dilation of the whole image by the disk dx * dx + dy * dy &lt;= halfSize^2; src and
        /// dst may be the same image.
        /// </summary>
        public static unsafe void ImgDilateDisk(ImgInfo src, ImgInfo dst, uint halfSize)
        {
            int w = src.width, h = src.height, rad = (int)halfSize;
            byte[] copy = new byte[w * h];
            for (int y = 0; y < h; y++)
                new Span<byte>(src.Row(y), w).CopyTo(new Span<byte>(copy, y * w, w));

            for (int y = 0; y < h; y++)
            {
                byte* row = dst.Row(y);
                for (int x = 0; x < w; x++)
                {
                    byte max = 0;
                    for (int dy = Math.Max(-rad, -y); dy <= Math.Min(rad, h - 1 - y); dy++)
                        for (int dx = Math.Max(-rad, -x); dx <= Math.Min(rad, w - 1 - x); dx++)
                            if (dx * dx + dy * dy <= rad * rad && copy[(y + dy) * w + x + dx] > max)
                                max = copy[(y + dy) * w + x + dx];
                    row[x] = max;
                }
            }
        }
    }

    public static class Vector
    {
        public static void ImgContour(ImgInfo src, UT_CONTOUR_MODE mode, int startX, int startY, UT_CONTOUR_THRESHOLD thresholdMode,
            int threshold, UT_CONNEXITY connexity, UTPathVector path)
        {
            path.lstPaths.Clear();
            if (startX < 0 || startY < 0 || startX >= src.width || startY >= src.height || !IsObject(src, startX, startY, threshold))
                return;

            // The trace starts at the first pixel in raster order of the object holding the start
            // point, so its west neighbour is background.
            int sx = startX, sy = startY;
            bool[] seen = new bool[src.width * src.height];
            Stack<int> stack = new Stack<int>();
            stack.Push(startY * src.width + startX);
            seen[startY * src.width + startX] = true;
            while (stack.Count > 0)
            {
                int idx = stack.Pop();
                int x = idx % src.width, y = idx / src.width;
                if (y < sy || (y == sy && x < sx))
                {
                    sx = x;
                    sy = y;
                }
                for (int k = 0; k < 8; k++)
                {
                    int nx = x + DX[k], ny = y + DY[k];
                    if (nx < 0 || ny < 0 || nx >= src.width || ny >= src.height || seen[ny * src.width + nx] || !IsObject(src, nx, ny, threshold))
                        continue;
                    seen[ny * src.width + nx] = true;
                    stack.Push(ny * src.width + nx);
                }
            }

            // Moore-neighbour trace, clockwise from the background west of the start, until the
            // start would be left by its first step again.
            int cx = sx, cy = sy, back = 0, firstDir = -1;
            path.lstPaths.Add(new UTPath { m_nX = cx, m_nY = cy });
            while (true)
            {
                int k = 1;
                for (; k <= 8; k++)
                {
                    int d = (back + k) & 7;
                    int nx = cx + DX[d], ny = cy + DY[d];
                    if (nx >= 0 && ny >= 0 && nx < src.width && ny < src.height && IsObject(src, nx, ny, threshold))
                        break;
                }
                if (k > 8)
                    return;
                int dir = (back + k) & 7;
                if (cx == sx && cy == sy)
                {
                    if (firstDir == dir)
                    {
                        path.lstPaths.RemoveAt(path.lstPaths.Count - 1);
                        return;
                    }
                    if (firstDir < 0)
                        firstDir = dir;
                }
                // The last background neighbour checked becomes the backtrack of the next pixel.
                int px = cx + DX[(dir + 7) & 7], py = cy + DY[(dir + 7) & 7];
                cx += DX[dir];
                cy += DY[dir];
                back = Array.IndexOf(OFFSETS, (px - cx + 1) * 3 + (py - cy + 1));
                path.lstPaths.Add(new UTPath { m_nX = cx, m_nY = cy });
            }
        }

        // Neighbours clockwise from west (y grows downward); OFFSETS codes each as (dx + 1) * 3 + (dy + 1).
        private static readonly int[] DX = { -1, -1, 0, 1, 1, 1, 0, -1 };
        private static readonly int[] DY = { 0, -1, -1, -1, 0, 1, 1, 1 };
        private static readonly int[] OFFSETS = { 1, 0, 3, 6, 7, 8, 5, 2 };

        private static unsafe bool IsObject(ImgInfo src, int x, int y, int threshold)
        {
            return src.Row(y)[x] > threshold;
        }
    }

    public static class Histogram
    {
        public static unsafe void UTImgHistogram(ImgInfo src, UTHistogramVector hist)
        {
            ROIInfo r = src.Region();
            Array.Clear(hist.iCounts);
            for (int y = r.orgy; y < r.orgy + r.height; y++)
            {
                byte* row = src.Row(y) + r.orgx;
                for (int x = 0; x < r.width; x++)
                    hist.iCounts[row[x]]++;
            }
        }
    }

    public static class Color
    {
        /// <summary>
        /// Builds the 24-bit BGR image dst from three 8-bit planes.
        /// </summary>
        public static unsafe void ClrCompose(ImgInfo red, ImgInfo green, ImgInfo blue, ImgInfo dst)
        {
            for (int y = 0; y < dst.height; y++)
            {
                byte* d = dst.Row(y);
                byte* r = red.Row(y), g = green.Row(y), b = blue.Row(y);
                for (int x = 0; x < dst.width; x++)
                {
                    d[3 * x] = b[x];
                    d[3 * x + 1] = g[x];
                    d[3 * x + 2] = r[x];
                }
            }
        }
    }
}
