// Small working replacement for the maker's UTCommonDOTNET library, written from what src/ calls.
using System;
using System.Collections.Generic;

namespace UTCommonDOTNET
{
    /// <summary>
    /// Header over pixel memory that the caller owns. Pixel (x, y) is at pImgMem + y * rowpitch + x * bytes.
    /// </summary>
    public class ImgInfo : IDisposable
    {
        public int width;
        public int height;
        public int rowpitch;
        public int bitPerPixel;
        public IntPtr pImgMem;
        public bool bROI;
        public ROIInfo ROI;

        public ImgInfo()
        {
        }

        /// <summary>
        /// Shallow copy of the header; the pixels stay where they are.
        /// </summary>
        public void CopyImgInfo(ImgInfo src)
        {
            width = src.width;
            height = src.height;
            rowpitch = src.rowpitch;
            bitPerPixel = src.bitPerPixel;
            pImgMem = src.pImgMem;
            bROI = src.bROI;
            ROI = src.ROI;
        }

        public int GetWidth()
        {
            return width;
        }

        public int GetHeight()
        {
            return height;
        }

        public int GetRowPitch()
        {
            return rowpitch;
        }

        public int GetBitPerPixel()
        {
            return bitPerPixel;
        }

        public IntPtr GetImagePtr()
        {
            return pImgMem;
        }

        public IntPtr GetImagePtr(int x, int y)
        {
            return pImgMem + y * rowpitch + x * (bitPerPixel / 8);
        }

        /// <summary>
        /// The memory belongs to the caller, so nothing is freed.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// The processed rectangle: the ROI clipped to the image when bROI is set, else the whole image.
        /// </summary>
        internal ROIInfo Region()
        {
            if (!bROI)
                return new ROIInfo(0, 0, width, height);
            int l = Math.Max(ROI.orgx, 0);
            int t = Math.Max(ROI.orgy, 0);
            int r = Math.Min(ROI.orgx + ROI.width, width);
            int b = Math.Min(ROI.orgy + ROI.height, height);
            return new ROIInfo(l, t, Math.Max(r - l, 0), Math.Max(b - t, 0));
        }

        internal unsafe byte* Row(int y)
        {
            return (byte*)pImgMem + (long)y * rowpitch;
        }
    }

    /// <summary>
    /// Zero-mean normalised cross-correlation of two equally sized 8-bit rectangles; 0 when either
    /// is flat.
    /// </summary>
    internal static class Ncc
    {
        internal static unsafe double Score(byte* pat, int width, int height, int patPitch, byte* win, int winPitch)
        {
            double sumP = 0, sumW = 0, sumPP = 0, sumWW = 0, sumPW = 0;
            for (int y = 0; y < height; y++)
            {
                byte* p = pat + (long)y * patPitch;
                byte* w = win + (long)y * winPitch;
                for (int x = 0; x < width; x++)
                {
                    int a = p[x], b = w[x];
                    sumP += a;
                    sumW += b;
                    sumPP += a * a;
                    sumWW += b * b;
                    sumPW += a * b;
                }
            }
            double n = (double)width * height;
            double varP = sumPP - sumP * sumP / n;
            double varW = sumWW - sumW * sumW / n;
            if (n == 0 || varP <= 1e-9 || varW <= 1e-9)
                return 0;
            double r = (sumPW - sumP * sumW / n) / Math.Sqrt(varP * varW);
            return Math.Max(-1.0, Math.Min(1.0, r));
        }
    }

    /// <summary>
    /// Header of a 32-bit float image; owns no memory.
    /// </summary>
    public class ImgInfoF
    {
        public int width;
        public int height;
        public int rowpitch;
        public int bitPerPixel;
        public IntPtr pImgMem;

        public ImgInfoF()
        {
        }

        public void CopyImgInfo(ImgInfoF src)
        {
            width = src.width;
            height = src.height;
            rowpitch = src.rowpitch;
            bitPerPixel = src.bitPerPixel;
            pImgMem = src.pImgMem;
        }
    }

    /// <summary>
    /// Half-open rectangle [orgx, orgx + width) x [orgy, orgy + height) in image coordinates.
    /// </summary>
    public struct ROIInfo
    {
        public int orgx;
        public int orgy;
        public int width;
        public int height;

        public ROIInfo(int orgx, int orgy, int width, int height)
        {
            this.orgx = orgx;
            this.orgy = orgy;
            this.width = width;
            this.height = height;
        }
    }

    public class UTVector : IDisposable
    {
        internal List<int> lstValues = new List<int>();

        public UTVector()
        {
        }

        public int GetNumElements()
        {
            return lstValues.Count;
        }

        public int GetElement(int index)
        {
            return lstValues[index];
        }

        public void Dispose()
        {
            lstValues.Clear();
        }
    }

    public class UTHistogramVector : IDisposable
    {
        internal int[] iCounts = new int[256];

        public UTHistogramVector()
        {
        }

        public int GetCnt(int index)
        {
            return iCounts[index];
        }

        public void Dispose()
        {
        }
    }

    public struct UTPath
    {
        public int m_nX;
        public int m_nY;
    }

    public class UTPathVector : IDisposable
    {
        internal List<UTPath> lstPaths = new List<UTPath>();

        public UTPathVector()
        {
        }

        public int GetNumElements()
        {
            return lstPaths.Count;
        }

        public UTPath GetElement(int index)
        {
            return lstPaths[index];
        }

        public void Dispose()
        {
            lstPaths.Clear();
        }
    }

    /// <summary>
    /// Features of one blob, relative to the origin of the processed rectangle.
    /// </summary>
    public class UTObjectData
    {
        public const int AREA_ID = (int)UT_OBJECT_FEATURES.UT_OBJECT_AREA;

        public int n_Area;
        public float f_Limit_Left;
        public float f_Limit_Top;
        public float f_Limit_Width;
        public float f_Limit_Height;
        public float f_Limit_Center_X;
        public float f_Limit_Center_Y;
        public int n_Contour_X;
        public int n_Contour_Y;
    }

    [Flags]
    public enum UT_OBJECT_FEATURES
    {
        UT_OBJECT_AREA = 1,
        UT_OBJECT_LIMIT = 2,
        UT_OBJECT_CONTOUR = 4,
        UT_OBJECT_CENTER_TX = 8,
        UT_OBJECT_CENTER_TY = 16
    }

    public enum UT_SORT_OPTIONS
    {
        UT_SORT_DESCENDING
    }

    public enum UT_OBJECT_CONNEXITY
    {
        UT_OBJECT_CONNEXITY_8
    }

    public enum UT_CONTOUR_MODE
    {
        UT_CONTOUR_MODE_ALL
    }

    public enum UT_CONTOUR_THRESHOLD
    {
        UT_CONTOUR_THRESHOLD_AUTO
    }

    public enum UT_CONNEXITY
    {
        UT_CONNEXITY_8
    }

    public enum ROTATE_DEGREE
    {
        ROTATE0 = 0,
        ROTATE45 = 1,
        ROTATE90 = 2
    }
}
