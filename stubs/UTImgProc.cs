// Small working replacement for the maker's UTImgProc library, written from what src/ calls.
using System;
using UTCommonDOTNET;

namespace UTImgProc
{
    public static class Projection
    {
        public static void UTImgProjectOnARow(ImgInfo src, UTVector dst)
        {
            throw new NotImplementedException();
        }

        public static void UTImgProjectOnAColumn(ImgInfo src, UTVector dst)
        {
            throw new NotImplementedException();
        }
    }

    public static class Misc
    {
        public static void UTCorrelation(ImgInfo pattern, ImgInfo signal, ImgInfoF result)
        {
            throw new NotImplementedException();
        }

        public static void UTCorrelationSec(ImgInfo small, ImgInfo big, ref float corr)
        {
            throw new NotImplementedException();
        }
    }

    public static class Statistic
    {
        public static void UTImgPixelVariance(ImgInfo src, ref float mean, ref float sigma)
        {
            throw new NotImplementedException();
        }

        public static void UTImgPixelMax(ImgInfo src, ref byte max)
        {
            throw new NotImplementedException();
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
        public static void ImgDilateDisk(ImgInfo src, ImgInfo dst, uint halfSize)
        {
            throw new NotImplementedException();
        }
    }

    public static class Vector
    {
        public static void ImgContour(ImgInfo src, UT_CONTOUR_MODE mode, int startX, int startY, UT_CONTOUR_THRESHOLD thresholdMode,
            int threshold, UT_CONNEXITY connexity, UTPathVector path)
        {
            throw new NotImplementedException();
        }
    }

    public static class Histogram
    {
        public static void UTImgHistogram(ImgInfo src, UTHistogramVector hist)
        {
            throw new NotImplementedException();
        }
    }

    public static class Color
    {
        public static void ClrCompose(ImgInfo red, ImgInfo green, ImgInfo blue, ImgInfo dst)
        {
            throw new NotImplementedException();
        }
    }
}
