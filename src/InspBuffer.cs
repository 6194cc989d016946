using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;

using UTCommonDOTNET;

namespace CyroTec
{
    /// <summary>
    /// Working arrays made once by OpenShort.Init and reused by AreaMatch and the inspections,
    /// which receive it as their handle. A part whose input was null stays null.
    /// </summary>
    public class InspBuffer
    {
        public MatchBuffer matchBuffer;
        public LineBuffer shortBuffer;
        public LineBuffer openBuffer;

        public InspBuffer()
        {
            matchBuffer = null;
            shortBuffer = null;
            openBuffer = null;
        }

        /// <summary>
        /// Failed tiles of the last AreaMatch, and per tile 1 matched, -1 accepted through image
        /// comparison, 0 failed or skipped.
        /// </summary>
        public class MatchBuffer
        {
            public List<int> failreg;
            public int[] bMatch;

            public MatchBuffer(List<Rectangle> lstRecs)
            {
                failreg = new List<int>();
                bMatch = new int[lstRecs.Count];
            }
        }

        /// <summary>
        /// Per-point arrays of iBufferSize entries and per-gauge arrays sized from lineMax (open)
        /// or spaceMax (short), as the inspections allocate them without a handle.
        /// </summary>
        public class LineBuffer
        {
            public bool[] bOpenInsp;
            public bool[] bWidthInsp;
            public bool[] bWidthInsp2;
            public bool[] bWdDeftDent;
            public bool[] bWdDeftExtra;
            public bool[] bSkewDeft;
            public bool[] bLineShade;
            public bool[] bWdInsufficient;
            public bool[] bWdExcessive;
            public int[] firder;

            public float[] fGdWdSum;
            public int[] fGdWdCount;
            public float[] fWd;
            public float[] fWdSum;
            public int[] fWdCount;
            public float[] fExtraWidth;
            public float[] fDentWidth;
            public float[] fWdInsufficient;
            public float[] fWdExcessive;

            public byte[] avgs;
            public byte[] vGrays;
            public float[] edgeArray;
            public int[] strArray;
            public ushort[] usSide;

            public float[] fShiftAry;
            public float[] fPreShiftAry;
            public float[] fPreShiftSum;
            public int[] fPreShiftCount;
            public float[] fSkeleAdj;

            public uint[] uiThresholdSum;
            public int[] uiThresholdCount;

            public Point[] calibrationPoint;
            public List<OpenShort.DEFECTINFO> tmpDefectList;
            public List<float> cache_fwdh_i;
            public List<float> cache_fwdv_i;

            // debug skeleton image
            public Point[] ptList;
            public ImgInfo dSkeletionInfo;

            public LineBuffer(OpenShort.LINEINFO lineinfo, OpenShort.PARAMINFO paraminfo, bool bShort)
            {
                int iSize = lineinfo.iBufferSize;
                int iMax = bShort ? paraminfo.spaceMax : paraminfo.lineMax;

                bOpenInsp = new bool[iSize];
                bWidthInsp = new bool[iSize];
                bWidthInsp2 = new bool[iSize];
                bWdDeftDent = new bool[iSize];
                bWdDeftExtra = new bool[iSize];
                bSkewDeft = new bool[iSize];
                bLineShade = new bool[iSize];
                bWdInsufficient = new bool[iSize];
                bWdExcessive = new bool[iSize];
                firder = new int[iMax + 50];

                fGdWdSum = new float[iSize];
                fGdWdCount = new int[iSize];
                fWd = new float[iSize];
                fWdSum = new float[iSize];
                fWdCount = new int[iSize];
                fExtraWidth = new float[iSize];
                fDentWidth = new float[iSize];
                fWdInsufficient = new float[iSize];
                fWdExcessive = new float[iSize];

                avgs = new byte[iSize];
                vGrays = new byte[iMax + 50];
                edgeArray = new float[iSize];
                strArray = new int[iSize];
                usSide = new ushort[iMax * 2];

                fShiftAry = new float[iSize];
                fPreShiftAry = new float[iSize];
                fPreShiftSum = new float[iSize];
                fPreShiftCount = new int[iSize];
                fSkeleAdj = new float[iSize];

                uiThresholdSum = new uint[iSize];
                uiThresholdCount = new int[iSize];

                calibrationPoint = new Point[iSize];
                tmpDefectList = new List<OpenShort.DEFECTINFO>();
                cache_fwdh_i = new List<float>();
                cache_fwdv_i = new List<float>();

                ptList = new Point[iSize];
                dSkeletionInfo = null;
            }

            /// <summary>
            /// Allocates a 24-bit BGR image for the debug skeleton; a previous one is freed first.
            /// </summary>
            public void DebugSkeletonCreateImg(int width, int height)
            {
                DebugSkeletonDisposeImg();
                dSkeletionInfo = new ImgInfo();
                dSkeletionInfo.width = width;
                dSkeletionInfo.height = height;
                dSkeletionInfo.rowpitch = width * 3;
                dSkeletionInfo.bitPerPixel = 24;
                dSkeletionInfo.pImgMem = Marshal.AllocHGlobal(width * 3 * height);
            }

            public void DebugSkeletonDisposeImg()
            {
                if (dSkeletionInfo == null)
                    return;
                Marshal.FreeHGlobal(dSkeletionInfo.pImgMem);
                dSkeletionInfo.Dispose();
                dSkeletionInfo = null;
            }
        }
    }
}
