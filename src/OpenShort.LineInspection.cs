/*
 * Measures every sample along each line in lineinfo, then scans the results for open, light, skew,
 * shade, dent, extra and width defects. Lines in lineinfo.ph run first and are reported as
 * HORIZON, then lines in lineinfo.pv as VERTICAL. Each line gets two passes: a measurement pass
 * places a gauge across the line at every sample and fills per-sample widths, gray averages, flags
 * and running sums; a detection pass hands those arrays to the checker methods. A line's defects
 * gather in a scratch list and reach DefectList only if their count stays within
 * paraminfo.iLineMaxDefectCount. Work arrays come from the InspBuffer behind handle when it has
 * one, otherwise from local allocation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using UTCommonDOTNET;
using CyroTec.Extension;
using System.Diagnostics;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// infoInsp is handled as an ROI image, and inspRange bounds where a gauge may lie.
        /// ptmShifts is indexed by each sample's region value to move its skeleton point.
        /// outputLineMask receives drawn segments only when it is not null and bCreateLineMask is
        /// set. When infoNoInspect is given, any sample whose skeleton point or gauge end lands on
        /// a pixel of value 255 in it is skipped. DefectList is only appended to here; the ref
        /// never receives a new list.
        /// </summary>
        unsafe public static void LineOpenWidthInspection(ImgInfo infoInsp, ROIInfo inspRange,
            LINEINFO lineinfo, Point[] ptmShifts, PARAMINFO paraminfo, ref List<DEFECTINFO> DefectList,
            ImgInfo outputLineMask, object handle, ImgInfo infoNoInspect = null)
        {
            // These three objects are created before the try so the finally block can dispose them
            // on every exit, including the two early returns below. infoImageBestThreshold stays
            // empty unless infoNoInspect is given.
            ImgInfo infoImageBestThreshold = new ImgInfo();
            ImgInfo inspImgInfo = new ImgInfo();
            UTHistogramVector histogramVector = new UTHistogramVector();
            try
            {
                // Dent2 has one parameter set per paramLineDent2 entry, and the OR counts it as
                // enabled when any entry enables it. An empty paramLineDent2 leaves the flag false
                // and also makes the per-line Dent2 cursor array empty.
                bool bDent2Check = false;
                for (int i = 0; i < paraminfo.paramLineDent2.Length; i++)
                {
                    bDent2Check |= paraminfo.paramLineDent2[i].bDent2Check;
                }
                // With every check off and no line mask requested there is nothing to compute or
                // draw, so the method returns before any buffer is touched or allocated.
                if (paraminfo.bOpenCheck == false && paraminfo.bDentCheck == false && paraminfo.bExtraCheck == false
                    && bDent2Check == false && paraminfo.bExtra2Check == false && paraminfo.bLineLightCheck == false
                    && paraminfo.bLineSkewCheck == false && paraminfo.bLineSkewDirectReport == false && paraminfo.bLineShade == false
                    && paraminfo.bWidthMinCheck == false && paraminfo.bWidthMaxCheck == false
                    && paraminfo.bLineWidthInsufficient == false && paraminfo.bLineWidthExcessive == false && paraminfo.bCreateLineMask == false)
                {
                    return;
                }
                // Both reference width collections are read line by line in the two groups below,
                // so if either is missing the whole inspection is skipped instead of running only
                // one group.
                if (lineinfo.fwdh == null || lineinfo.fwdv == null)
                {
                    return;
                }
                #region -- initial value check --
                // Fractions are clamped to 0..1 before they form the width factors further down.
                // For example WidthPercent 1.3 becomes 1, which makes WidthMinFloat 0, so no
                // measured width can fall below the dent threshold; WidthPercent -0.2 becomes 0,
                // which puts the dent threshold at the full reference width.
                if (paraminfo.WidthPercent < 0)
                {
                    paraminfo.WidthPercent = 0;
                }
                else if (paraminfo.WidthPercent > 1)
                {
                    paraminfo.WidthPercent = 1;
                }

                if (paraminfo.WidthExtraPercent < 0)
                {
                    paraminfo.WidthExtraPercent = 0;
                }
                else if (paraminfo.WidthExtraPercent > 1)
                {
                    paraminfo.WidthExtraPercent = 1;
                }

                // Run lengths below 1 are raised to 1 because they go to WidthDefectCheck and
                // WidthExtraCheck as the run length parameter, and the bypass tests further down
                // compare the insufficient and excessive lengths against them.
                if (paraminfo.Widthlength < 1)
                {
                    paraminfo.Widthlength = 1;
                }
                if (paraminfo.WidthExtraLength < 1)
                {
                    paraminfo.WidthExtraLength = 1;
                }
                // Only the lower bound is enforced here; any positive fraction stays as given and
                // scales the reference width in the skew test of the measurement pass.
                if (paraminfo.lineSkewPercent < 0)
                {
                    paraminfo.lineSkewPercent = 0;
                }
                // The clamped ratio feeds WidthDentRatio = 1 - wtGoldenDentRatio, which therefore
                // also lies in 0..1 when it reaches LineEdgeWidthDecision.
                if (paraminfo.wtGoldenDentRatio < 0)
                {
                    paraminfo.wtGoldenDentRatio = 0;
                }
                else if (paraminfo.wtGoldenDentRatio > 1)
                {
                    paraminfo.wtGoldenDentRatio = 1;
                }
                #endregion
                int imgw = infoInsp.width;
                int imgh = infoInsp.height;
                // inspImgInfo is a copy of the inspected image used only by the histogram open
                // check, and its bROI flag is forced true on the copy alone. imgw and imgh are
                // passed with it to that check.
                inspImgInfo.CopyImgInfo(infoInsp);
                inspImgInfo.bROI = true; // Note! Because infoInsp is ROI image.

                bool ReverseHV = false;
                bool bShiftBoundary = false;
                // True when any width or skew check is on. It gates the whole dent, extra and
                // width section of each detection pass: when false, iLW1_44 and iLW2_44 keep their
                // per-line value 0, so the range test index >= 0 && index < 0 in that section can
                // never pass.
                bool bC45BoundaryProtection = paraminfo.bDentCheck || paraminfo.bExtraCheck || paraminfo.bWidthMinCheck || paraminfo.bWidthMaxCheck
                    || paraminfo.bLineSkewCheck || paraminfo.bLineSkewDirectReport || paraminfo.bLineWidthInsufficient || paraminfo.bLineWidthExcessive;

                bool bSkeletonCalibrate = paraminfo.bCalibrate;
                Point ptLW = new Point();
                Point ptOP = new Point();
                Point ptAreaShift = new Point();
                Point ptLineShade = new Point();
                Point ptLWPos = new Point();
                Point ptLWExt = new Point(); // GaugeExt rectangle information!

                int iRightLeftRange = 0;
                int iRangeH = 1, iRange = 1, iLengthLW = 0, iLengthOP = 0, iThCount = 0;
                // c45 is the square root of 2. A diagonal gauge steps one pixel in x and y at
                // once, so each step covers about 1.414 pixels of true distance; widths are
                // multiplied and reference widths and ranges are divided by this factor for the 45
                // and 135 directions.
                const float c45 = 1.41421356f; // for rounding
                int iShift = 0;
                int iCalibrateLimit = paraminfo.iCalibrateLimit;
                int iTarLW = 0, iBw = 0, iWidthDefectIdx = 0, iLineLWCount = 0;
                int iCurTestIdx = -1, iLastLineLWIdx = 0, iLastLineOPIdx = 0, iLastDentIdx = 0, iLastExtraIdx = 0, iLastLineWidthInsIdx = 0, iLastLineWidthExcIdx = 0;
                int iLastSkewOpenIdx = 0, iLineShadeCheckIndex = 0, iLastExtra2Idx = 0;
                int tmpStart = 0, tmpEnd = 0, iDefectPos = -1, preIndex = -1;
                int iShadeLength = 0;
                int iLWMinIdx = 0, iLineWMinNum = 0, iLineWMinIdx = 0;
                int iLWMaxIdx = 0, iLineWMaxNum = 0, iLineWMaxIdx = 0;
                float fLineWMinSum = 0.0f, fLineWMaxSum = 0.0f;
                byte iLineLWSum = 0;
                float fCurrentWidthAvg = 0.0f, fSkewShift = 0.0f;
                int[] fDent2IndexTmp;
                float target = 0.0f;
                float fWdValidMin = 0.1f;
                float fWdValidMax = 1.9f;
                byte openGrayMax = paraminfo.openGrayMax;
                float currentOpenOffsetAvg = 0.0f;
                float lastOpenOffsetAvg = 0.0f;
                bool bHistogramOpen = false;

                // The extension added at each end of the gauge beyond the line width. For diagonal
                // gauges it is divided by c45 and truncated: iGaugeExtRange 5 gives 5 / 1.414 =
                // 3.53, so iGaugeExtRange45 is 3 and iGaugeExtRange245 is 6, against 5 and 10 for
                // straight gauges.
                int iGaugeExtRange = paraminfo.iGaugeExtRange;
                int iGaugeExtRange2 = iGaugeExtRange * 2;
                int iGaugeExtRange45 = (int)(paraminfo.iGaugeExtRange / c45);
                int iGaugeExtRange245 = iGaugeExtRange45 * 2;
                int iGaugeExtRangeTmp, iGaugeExtRangeTmp2, iGaugeExtRangeTmp45, iGaugeExtRangeTmp245;
                //
                #region 直線檢測
                float[] fGaugeExtRange = new float[4];  // Line Skew Check Parameter
                // listLineSkew, together with fGaugeExtRange, currentOpenOffsetAvg and
                // lastOpenOffsetAvg, is created once per call and passed to LineSkewCalAvg for
                // every line of both groups, so whatever those calls store carries over from one
                // line to the next.
                List<float>[] listLineSkew = new List<float>[4]; // Line Skew Check Parameter
                for (int i = 0; i < 4; ++i)
                {
                    listLineSkew[i] = new List<float>();
                }

                // Per-sample arrays shared by both passes of every line. The bool arrays are flags
                // written in the measurement pass and read by the checkers in the detection pass;
                // the sum and count arrays become running totals along the line; fWd holds the
                // measured width of each sample.
                bool[] bOpenInspBuffer, bWdMinPara2, bWdMinPara, bWdDeftDent, bWdDeftExtra, bSkewDeft, bLineShade, bWdInsufficient, bWdExcessive;
                int[] firder, fGdWdCount, fWdCount, strArray, fPreShiftCount, uiThresholdCount;
                float[] fGdWdSum, fWd, fWdSum, fExtraWidth, fDentWidth, fWdInsufficient, fWdExcessive;
                byte[] avgs, vGrays;
                float[] edgeArray, fShiftAry, fPreShiftAry, fPreShiftSum, fSkeleAdj;
                ushort[] usSide;
                uint[] uiThresholdSum;
                Point[] ptDBLineSkeleton;
                List<DEFECTINFO> tmpDefectList;
                List<float> cache_fwdh_i, cache_fwdv_i;

                // handle may be any object; it is only used when it is an InspBuffer with an
                // openBuffer, and then every work array below is taken from that buffer so
                // repeated calls reuse the same memory.
                var inspBuffer = handle as InspBuffer;
                // The debug skeleton needs a LineBuffer, so without one from
                // the handle a fresh one, sized like the local arrays, is used.
                if (paraminfo.bDebugSkeleton && (inspBuffer == null || inspBuffer.openBuffer == null))
                {
                    inspBuffer = new InspBuffer();
                    inspBuffer.openBuffer = new InspBuffer.LineBuffer(lineinfo, paraminfo, false);
                }
                // On this path each array is the same object as the one held in openBuffer, so
                // everything this call writes stays in that buffer after return. The per-line
                // Array.Clear calls further down reset only the first dataNum entries, and the
                // arrays that are not cleared are fully rewritten for each measured sample.
                if (inspBuffer != null && inspBuffer.openBuffer != null)
                {
                    // Open(Buffer master)
                    bOpenInspBuffer = inspBuffer.openBuffer.bOpenInsp;

                    // Dent & Extra(Buffer master)
                    bWdMinPara2 = inspBuffer.openBuffer.bWidthInsp2;
                    bWdMinPara = inspBuffer.openBuffer.bWidthInsp;
                    bWdDeftDent = inspBuffer.openBuffer.bWdDeftDent;   //if it is dent defect
                    bWdDeftExtra = inspBuffer.openBuffer.bWdDeftExtra; //if it is extra defect
                    bSkewDeft = inspBuffer.openBuffer.bSkewDeft;   //if it is line skew
                    bLineShade = inspBuffer.openBuffer.bLineShade; //if it is line shade
                    bWdInsufficient = inspBuffer.openBuffer.bWdInsufficient; //if it is line width insufficient
                    bWdExcessive = inspBuffer.openBuffer.bWdExcessive; //if it is line width excessive
                    firder = inspBuffer.openBuffer.firder;  //first derivation value

                    // FG_Skew(Buffer master)
                    fGdWdSum = inspBuffer.openBuffer.fGdWdSum;
                    fGdWdCount = inspBuffer.openBuffer.fGdWdCount;
                    fWd = inspBuffer.openBuffer.fWd;
                    fWdSum = inspBuffer.openBuffer.fWdSum;
                    fWdCount = inspBuffer.openBuffer.fWdCount;
                    fExtraWidth = inspBuffer.openBuffer.fExtraWidth;
                    fDentWidth = inspBuffer.openBuffer.fDentWidth;
                    fWdInsufficient = inspBuffer.openBuffer.fWdInsufficient;
                    fWdExcessive = inspBuffer.openBuffer.fWdExcessive;

                    // GrayLine and AvgOpen(Buffer master)
                    avgs = inspBuffer.openBuffer.avgs;
                    vGrays = inspBuffer.openBuffer.vGrays;
                    edgeArray = inspBuffer.openBuffer.edgeArray;
                    strArray = inspBuffer.openBuffer.strArray;
                    usSide = inspBuffer.openBuffer.usSide; // length of dent and extra

                    // LineSkewCalibration(Buffer master)
                    fShiftAry = inspBuffer.openBuffer.fShiftAry;
                    fPreShiftAry = inspBuffer.openBuffer.fPreShiftAry;
                    fPreShiftSum = inspBuffer.openBuffer.fPreShiftSum;
                    fPreShiftCount = inspBuffer.openBuffer.fPreShiftCount;

                    // XLineSkeletonAdjust(Buffer master)
                    fSkeleAdj = inspBuffer.openBuffer.fSkeleAdj;

                    // EdgeSubPixel(Buffer master)
                    uiThresholdSum = inspBuffer.openBuffer.uiThresholdSum;
                    uiThresholdCount = inspBuffer.openBuffer.uiThresholdCount;

                    ptDBLineSkeleton = inspBuffer.openBuffer.calibrationPoint;
                    tmpDefectList = inspBuffer.openBuffer.tmpDefectList;

                    // cache code
                    cache_fwdh_i = inspBuffer.openBuffer.cache_fwdh_i;
                    cache_fwdv_i = inspBuffer.openBuffer.cache_fwdv_i;


                    if (paraminfo.bDebugSkeleton)
                    {
                        // The debug image is prepared before the first group runs, so the skeleton
                        // points drawn during the HORIZON group land on a fresh image.
                        DebugSkeletonPrepareImage(inspBuffer.openBuffer, infoInsp);
                    }

                }
                else
                {
                    // Open(Local)
                    bOpenInspBuffer = new bool[lineinfo.iBufferSize];

                    // Dent & Extra(Local)
                    bWdMinPara2 = new bool[lineinfo.iBufferSize];
                    // Locally the per-sample arrays are sized by lineinfo.iBufferSize, while
                    // firder and vGrays get lineMax + 50 entries and usSide gets lineMax * 2; with
                    // lineMax 40 that is 90, 90 and 80 entries.
                    bWdMinPara = new bool[lineinfo.iBufferSize];
                    bWdDeftDent = new bool[lineinfo.iBufferSize]; // if it is dent defect
                    bWdDeftExtra = new bool[lineinfo.iBufferSize]; // if it is extra defect
                    bSkewDeft = new bool[lineinfo.iBufferSize];
                    bLineShade = new bool[lineinfo.iBufferSize];
                    bWdInsufficient = new bool[lineinfo.iBufferSize];
                    bWdExcessive = new bool[lineinfo.iBufferSize];
                    firder = new int[paraminfo.lineMax + 50];

                    // FG_Skew(Local)
                    fGdWdSum = new float[lineinfo.iBufferSize];
                    fGdWdCount = new int[lineinfo.iBufferSize];
                    fWd = new float[lineinfo.iBufferSize];
                    fWdSum = new float[lineinfo.iBufferSize];
                    fWdCount = new int[lineinfo.iBufferSize];
                    fDentWidth = new float[lineinfo.iBufferSize];
                    fExtraWidth = new float[lineinfo.iBufferSize];
                    fWdInsufficient = new float[lineinfo.iBufferSize];
                    fWdExcessive = new float[lineinfo.iBufferSize];

                    // GrayLine and AvgOpen(Local)
                    avgs = new byte[lineinfo.iBufferSize];
                    vGrays = new byte[paraminfo.lineMax + 50];
                    edgeArray = new float[lineinfo.iBufferSize];
                    strArray = new int[lineinfo.iBufferSize];
                    usSide = new ushort[paraminfo.lineMax * 2];

                    // LineSkewCalibration(Local)
                    fShiftAry = new float[lineinfo.iBufferSize];
                    fPreShiftAry = new float[lineinfo.iBufferSize];
                    fPreShiftSum = new float[lineinfo.iBufferSize];
                    fPreShiftCount = new int[lineinfo.iBufferSize];

                    // XLineSkeletonAdjust(Local)
                    fSkeleAdj = new float[lineinfo.iBufferSize];

                    // EdgeSubPixel(Local)
                    uiThresholdSum = new uint[lineinfo.iBufferSize];
                    uiThresholdCount = new int[lineinfo.iBufferSize];

                    // ptDBLineSkeleton receives a full copy of each line's points, so
                    // lineinfo.iBufferSize must be at least the largest point count of any line;
                    // List.CopyTo throws otherwise, and that exception ends the call through the
                    // catch below.
                    ptDBLineSkeleton = new Point[lineinfo.iBufferSize];
                    tmpDefectList = new List<DEFECTINFO>();

                    // cache code
                    cache_fwdh_i = new List<float>();
                    cache_fwdv_i = new List<float>();
                }

                // Width factors relative to the reference width. With WidthPercent 0.2 and
                // WidthExtraPercent 0.3, WidthMinFloat 0.8 and WidthMaxFloat 1.3 set the
                // per-sample dent and extra thresholds, while WidthCloseToMin 0.9 and
                // WidthCloseToMax 1.25 are the looser bounds a run average must still meet against
                // its neighbour averages before a DENT or EXTRA is recorded.
                float WidthMinFloat = 1.0f - paraminfo.WidthPercent;
                float WidthMaxFloat = 1.0f + paraminfo.WidthExtraPercent;
                float WidthCloseToMin = WidthMinFloat + 0.1f;
                float WidthCloseToMax = WidthMaxFloat - 0.05f;
                float cgv1 = 0.0f;
                float fLastWidthAvg = 0.0f;
                float fNextWidthAvg = 0.0f;
                // Same scheme for the insufficient and excessive checks: a percent of 0.3 gives a
                // per-sample threshold of 0.7 or 1.3 times the reference width, and run-average
                // bounds of 0.8 or 1.2 times the neighbour averages.
                float WidthInsufficientFloat = 1.0f - paraminfo.wtLineWidthInsufficientPercent;  //for line width insufficient
                float WidthExcessiveFloat = 1.0f + paraminfo.wtLineWidthExcessivePercent;        //for line width excessive
                float WidthInsufficientCloseToMin = WidthInsufficientFloat + 0.1f;               //for line width insufficient
                float WidthExcessiveCloseToMax = WidthExcessiveFloat - 0.1f;                     //for line width excessive
                // WidthDentRatio is passed to LineEdgeWidthDecision for every fully measured
                // sample of both groups.
                float WidthDentRatio = 1.0f - paraminfo.wtGoldenDentRatio;

                // BufferTimeOverlay(PreView or PP)
                if (infoNoInspect != null)
                {
                    // Every pixel read from infoImageBestThreshold sits under the same
                    // infoNoInspect != null test, so the empty ImgInfo created above is only read
                    // after this copy has been made.
                    infoImageBestThreshold.CopyImgInfo(infoNoInspect);
                }

                // debug info only!!
                Stopwatch stopwatch = new Stopwatch();  // debug info only!!
                stopwatch.Reset();
                Stopwatch stopwatch2 = new Stopwatch(); // debug info only!!
                stopwatch2.Reset();
                Stopwatch stopwatch3 = new Stopwatch(); // debug info only!!
                stopwatch3.Reset();
                Stopwatch stopwatch4 = new Stopwatch(); // debug info only!!
                stopwatch4.Reset();
                Stopwatch stopwatch5 = new Stopwatch(); // debug info only!!
                stopwatch5.Reset();
                // dbTotalCount adds every line's sample count, dbLWCheckCount counts samples whose
                // gauge landed fully inside inspRange, and dbLWFailCount counts samples where the
                // gauge gave no width and BinaryWidth was used instead.
                int dbTotalCount = 0;      // debug info only!!
                int dbLWCheckCount = 0;    // debug info only!!
                int dbLWFailCount = 0;     // debug info only!!
                #endregion

                #region 橫向

                // iLineMax is the number of lines in the ph collection; the same variable is
                // reused for the pv collection in the second group.
                int iLineMax = lineinfo.ph.Count();

                #region 橫向_直線檢測
                for (int curH = 0; curH < iLineMax; curH++)
                {
                    // The per-line lists are parallel and indexed by sample. They are read at
                    // index - 1, index and index + 1, so each must hold at least as many entries
                    // as ph; fexth is read by GaugeExtRangeCheck at the current index.
                    List<int>  wdh   = lineinfo.wdh[curH];
                    List<bool> blwh  = lineinfo.blwh[curH];
                    List<Point> ph   = lineinfo.ph[curH];
                    List<int>  regh  = lineinfo.regh[curH];
                    List<int>  dirh  = lineinfo.dirh[curH];
                    List<PointF> fexth = lineinfo.fexth[curH];
                    int iEdgeMax = ph.Count();
                    // Only the part of each work array this line can touch is reset, plus 20 spare
                    // entries: a line of 100 samples clears 120 entries, or fewer if
                    // lineinfo.iBufferSize is smaller.
                    int dataNum = Math.Min(iEdgeMax + 20, lineinfo.iBufferSize);
                    int iEdgeNum = 0;
                    int iLW1 = 0, iLW2 = 0;
                    int iLWMin1 = 0, iLWMin2 = 0;
                    int iOPCheck1 = 0, iOPCheck2 = 0;
                    int iLW1_44 = 0, iLW2_44 = 0;
                    int iOPCheckIndex = 0;
                    int staggered = 0, staggered45 = 0;
                    int iMaskStep = 0;
                    //
                    tmpDefectList.Clear();
                    Array.Clear(fGdWdSum, 0, dataNum);
                    Array.Clear(fGdWdCount, 0, dataNum);
                    Array.Clear(fWd, 0, dataNum);
                    Array.Clear(fWdSum, 0, dataNum);
                    Array.Clear(fWdCount, 0, dataNum);
                    Array.Clear(uiThresholdSum, 0, dataNum);
                    Array.Clear(uiThresholdCount, 0, dataNum);
                    Array.Clear(fShiftAry, 0, dataNum);
                    Array.Clear(fPreShiftAry, 0, dataNum);
                    Array.Clear(fPreShiftSum, 0, dataNum);
                    Array.Clear(fPreShiftCount, 0, dataNum);
                    Array.Clear(ptDBLineSkeleton, 0, dataNum);
                    // ptDBLineSkeleton starts as the raw skeleton points. Measured samples
                    // overwrite their entry with the region-shifted and skew-shifted point, which
                    // the open fallback and the debug drawing then use.
                    ph.CopyTo(ptDBLineSkeleton);
                    cache_fwdh_i.Clear();
                    // The copy lets the etch scaling below change the reference widths for this
                    // call without altering lineinfo.fwdh itself.
                    cache_fwdh_i.AddRange(lineinfo.fwdh[curH]);
                    iShift = 0;
                    preIndex = -1;
                    // Sample 0 is never measured, so sample 1 is measured, not copied.
                    bShiftBoundary = true;
                    //
                    dbTotalCount += iEdgeMax; // debug info only!!
                    stopwatch.Start();
                    // Per-sample thresholds from the reference width. With reference 10,
                    // WidthMinFloat 0.8 and WidthMaxFloat 1.3, fDentWidth is 8 and fExtraWidth is
                    // 13. When fLineEtch is not 1 the reference is scaled first: 0.9 makes it 9
                    // and the thresholds 7.2 and 11.7. Samples 0 and iEdgeMax - 1 are not set by
                    // this loop.
                    for (int index = 1; index < iEdgeMax - 1; index++)
                    {
                        if (paraminfo.fLineEtch != 1)
                        {
                            cache_fwdh_i[index] *= paraminfo.fLineEtch;
                        }
                        fDentWidth[index] = cache_fwdh_i[index] * WidthMinFloat;
                        fExtraWidth[index] = cache_fwdh_i[index] * WidthMaxFloat;
                        fWdInsufficient[index] = cache_fwdh_i[index] * WidthInsufficientFloat;
                        fWdExcessive[index] = cache_fwdh_i[index] * WidthExcessiveFloat;
                    }
                    //
                    if (lineinfo.eph[curH, 0] <= 0) {
                        tmpStart = 1;
                    }
                    else {
                        tmpStart = lineinfo.eph[curH,0];
                    }
                    if (lineinfo.eph[curH, 1] >= (iEdgeMax-1)) {
                        tmpEnd = iEdgeMax-1;
                    }
                    else {
                        tmpEnd = lineinfo.eph[curH,1];
                    }
                    // This first pair of iLWMin bounds serves the measurement pass:
                    // SkeletonShiftAdjust gets it as its range and the line mask is drawn only
                    // between these bounds. Both are assigned again before the detection pass.
                    iLWMin1 = tmpStart + paraminfo.ep;
                    iLWMin2 = tmpEnd - paraminfo.ep;
                    // Calibration fills fPreShiftAry, fPreShiftSum and fPreShiftCount by ref. When
                    // neither this call nor SkeletonShiftAdjust runs, fPreShiftAry keeps the zeros
                    // from the clear above, so every sample's shift below is 0 and no skew flag
                    // can be set.
                    if (paraminfo.bCalibrate)
                    {
                        LineSkeletonCalibration(infoInsp, inspRange, paraminfo, ptmShifts, ph, wdh, blwh, regh, dirh, usSide, ref fPreShiftAry, ref fPreShiftSum, ref fPreShiftCount);
                    }
                    // Runs after calibration so it sees the calibration sums and counts; it may
                    // rewrite fPreShiftAry, which the direction switch below reads as each
                    // sample's shift.
                    if (paraminfo.bSkeletonAdjust)
                    {
                        SkeletonShiftAdjust(ph, dirh, iLWMin1, iLWMin2, fPreShiftSum, fPreShiftCount, fSkeleAdj, ref fPreShiftAry);
                    }
                    // The loop skips the first and last sample so that index - 1 and index + 1 are
                    // always valid indices in the neighbour tests below.
                    for (int index = 1; index < iEdgeMax - 1; index++)
                    {
                        ptLW = ph[index];
                        // Each running total first takes the previous sample's total, and the
                        // sample's own value is added further down, so after the loop
                        // uiThresholdSum[k] holds the sum of avgs over samples 1..k. For avgs 100,
                        // 0, 120 at samples 1..3 the sums are 100, 100, 220 and the counts 1, 1,
                        // 2; a span's sum is the difference of two entries. Rejected samples still
                        // carry the total forward because this step comes before every continue.
                        uiThresholdSum[index] += uiThresholdSum[index - 1];
                        uiThresholdCount[index] += uiThresholdCount[index - 1];
                        fGdWdSum[index] += fGdWdSum[index - 1];
                        fGdWdCount[index] += fGdWdCount[index - 1];
                        fWdSum[index] += fWdSum[index - 1];
                        fWdCount[index] += fWdCount[index - 1];

                        // Debug breakpoint by line index or skeleton pos.
                        if ((curH == ptBreakLineIndex.X && index == ptBreakLineIndex.Y) ||
                            (ptLW.X == ptBreakCoordinate.X && ptLW.Y == ptBreakCoordinate.Y))
                        {
                            // A sample matches the debug breakpoint either by line and sample
                            // index or by its raw skeleton point, before any region shift.
                            // iCurTestIdx then turns on the console traces for this sample only,
                            // and preIndex records it.
                            preIndex = iCurTestIdx = index;
                            Console.WriteLine("\nH,ptLW:"+ptLW.ToString()+ ",Line:" + curH + ",Index:" + index);
                        }
                        else
                        {
                            iCurTestIdx = -1;
                        }

                        // A sample whose width lies outside lineMin..lineMax, or whose blwh entry
                        // is false, is not measured: its gray average is zeroed and its open,
                        // width, shade and skew flags are cleared. bShiftBoundary forces the next
                        // sample to be measured in full instead of copied.
                        int tmpWidth = wdh[index];
                        iLW1 = -1;
                        if ((tmpWidth > paraminfo.lineMax) || (tmpWidth < paraminfo.lineMin) || !blwh[index])
                        {
                            avgs[index] = 0;
                            bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index]= bSkewDeft[index] = false;
                            bShiftBoundary = true;
                        }
                        else
                        {
                            // The skeleton point is moved by the offset of the sample's region, so
                            // regh values must be valid indices into ptmShifts.
                            ptAreaShift = ptmShifts[regh[index]];
                            ptLW.X += ptAreaShift.X;
                            ptLW.Y += ptAreaShift.Y;
                            if (iCurTestIdx != -1) {
                                Console.WriteLine("H,Idx:" + regh[index] + ",ptAreaShift:" + ptAreaShift.ToString() + ",ptLW:" + ptLW.ToString());
                            }
                            // The shifted point must lie at least one pixel inside the image and
                            // inside the half-open inspRange; a point on the outermost row or
                            // column is rejected like one outside.
                            if ((ptLW.X <= 0) || (ptLW.X >= (infoInsp.width - 1))  ||
                                (ptLW.Y <= 0) || (ptLW.Y >= (infoInsp.height - 1)))
                            {
                                avgs[index] = 0;
                                bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                                bShiftBoundary = true;
                            }
                            else if ((ptLW.X >= inspRange.orgx) && (ptLW.X < (inspRange.orgx + inspRange.width)) &&
                                     (ptLW.Y >= inspRange.orgy) && (ptLW.Y < (inspRange.orgy + inspRange.height)))
                            {
                                if (infoNoInspect != null)
                                {
                                    //
                                    // Dot'n Rebuild Comparison
                                    //
                                    #region 偵測像素 = 255
                                    byte* imgPt = (byte*)infoImageBestThreshold.pImgMem.ToPointer();
                                    int rpitch = infoImageBestThreshold.rowpitch;
                                    byte* ptnoinsp = (imgPt + ptLW.Y * rpitch + ptLW.X);
                                    if (*ptnoinsp == 255)
                                    {
                                        avgs[index] = 0;
                                        bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                                        bShiftBoundary = true;
                                        continue;
                                    }
                                    #endregion
                                }

                                if (paraminfo.bDebugSkeleton) {
                                    DebugSkeletonSetPoint(inspBuffer.openBuffer, ptLW, index, 0, 0, 255);
                                }
                                // The open segment is the inner part of the width: iRangeH is a
                                // quarter of it, so a width of 14 gives iRange 6 and, further
                                // down, an open length of 8 centred on the skeleton.
                                ptOP = ptLW;
                                iRangeH = tmpWidth >> 2;
                                iRange = iRangeH + iRangeH;
                                iLengthLW = tmpWidth;
                                // A sample that reaches this point starts as valid for the open
                                // and width checks; LineEdgeWidthDecision, the boundary helpers
                                // and the fallback below can clear bWdMinPara and bWdMinPara2
                                // again.
                                bOpenInspBuffer[index] = bWdMinPara[index] = bWdMinPara2[index] = true;

                                bWdDeftDent[index] = bWdDeftExtra[index] = bWdInsufficient[index] = bWdExcessive[index] = 
                                bSkewDeft[index] = bLineShade[index] = ReverseHV = false;
                                target = cache_fwdh_i[index];
                                // iTarLW is the width plus half of it for widths up to 20, else
                                // plus 10: a width of 14 gives 21 and a width of 30 gives 40.
                                if (tmpWidth <= 20)
                                {
                                    iTarLW = iLengthLW + (tmpWidth >> 1);
                                }
                                else
                                {
                                    iTarLW = iLengthLW + 10;
                                }
                                stopwatch2.Start();
                                // GaugeExtRangeCheck may change the extension per sample from
                                // fexth, so the temporaries are reset from the base values first;
                                // one sample's change does not carry over to the next.
                                iGaugeExtRangeTmp = iGaugeExtRange;
                                iGaugeExtRangeTmp45 = iGaugeExtRange45;
                                iGaugeExtRangeTmp2 = iGaugeExtRange2;
                                iGaugeExtRangeTmp245 = iGaugeExtRange245;
                                GaugeExtRangeCheck(paraminfo.bGaugeExtRange, paraminfo.bGaugeExtRangeProtect, fexth, index, ref iGaugeExtRangeTmp, ref iGaugeExtRangeTmp2, ref iGaugeExtRangeTmp45, ref iGaugeExtRangeTmp245);
                                // The case sets the shifted skeleton point, the gauge start ptLW
                                // and length iLengthLW, the far end ptLWPos, and the pointer step
                                // iRightLeftRange with its matching x and y steps staggered and
                                // staggered45, which the gray line, shade and mask code reuse.
                                switch (dirh[index])
                                {
                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_45:
                                        // For DIR_45 a shift s moves the skeleton point by (-s,
                                        // +s). The gauge starts up and to the right and steps one
                                        // row down and one column left: a reference width of 14
                                        // gives target 9.9, so with an extension of 3 the start
                                        // moves 4 + 3 = 7 right and 7 up, and the length is the
                                        // width plus 6.
                                        iShift = (int)fPreShiftAry[index];
                                        ptLW.X -= iShift;
                                        ptLW.Y += iShift;
                                        fShiftAry[index] = iShift;
                                        ptDBLineSkeleton[index].X = ptLW.X;
                                        ptDBLineSkeleton[index].Y = ptLW.Y;

                                        if (paraminfo.bOpenCheck)
                                        {
                                            iLengthOP = tmpWidth - iRange;
                                            ptOP = ptLW;
                                            ptOP.Y -= (iLengthOP >> 1);
                                            ptOP.X += (iLengthOP >> 1);
                                            BoundaryProtection45(ref ptOP, ref iLengthOP, infoInsp.width, infoInsp.height, ref ReverseHV);
                                        }
                                        //
                                        target = cache_fwdh_i[index] / c45;
                                        iLengthLW = tmpWidth + iGaugeExtRangeTmp245;
                                        ptLW.X += ((int)target >> 1) + iGaugeExtRangeTmp45;
                                        ptLW.Y -= ((int)target >> 1) + iGaugeExtRangeTmp45;
                                        ptLWExt.X = iGaugeExtRangeTmp45;
                                        ptLWExt.Y = iGaugeExtRangeTmp245 - iGaugeExtRangeTmp45;
                                        // The boundary helper may move the start and shorten the
                                        // length to stay inside the image, and either helper call
                                        // in this case can set ReverseHV; a set ReverseHV later
                                        // keeps this sample's width out of fWdSum by clearing
                                        // bWdMinPara2.
                                        BoundaryProtection45(ref ptLW, ref iLengthLW, infoInsp.width, infoInsp.height, ref ReverseHV);

                                        ptLWPos = ptLW;
                                        ptLWPos.X -= iLengthLW;
                                        ptLWPos.Y += iLengthLW;
                                        iRightLeftRange = infoInsp.rowpitch - 1;
                                        staggered = -1;
                                        staggered45 = 1;
                                        break;

                                    // For DIR_VERTICAL the gauge runs down one column, so the
                                    // pointer step is one rowpitch. A width of 14 with an
                                    // extension of 5 starts 7 + 5 = 12 rows above the skeleton
                                    // point and spans 24 rows.
                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_VERTICAL:
                                        iShift = (int)fPreShiftAry[index];
                                        ptLW.Y += iShift;
                                        fShiftAry[index] = iShift;
                                        ptDBLineSkeleton[index].X = ptLW.X;
                                        ptDBLineSkeleton[index].Y = ptLW.Y;

                                        if (paraminfo.bOpenCheck)
                                        {
                                            iLengthOP = tmpWidth - iRange;
                                            ptOP = ptLW;
                                            ptOP.Y -= (iLengthOP >> 1);
                                            BoundaryProtectionH(ref ptOP, ref iLengthOP, infoInsp.height, ref ReverseHV);
                                        }
                                        //
                                        iLengthLW = tmpWidth + iGaugeExtRangeTmp2;
                                        ptLW.Y -= ((tmpWidth >> 1) + iGaugeExtRangeTmp);
                                        ptLWExt.X = iGaugeExtRangeTmp;
                                        ptLWExt.Y = iGaugeExtRangeTmp2 - iGaugeExtRangeTmp;
                                        BoundaryProtectionH(ref ptLW, ref iLengthLW, infoInsp.height, ref ReverseHV);

                                        ptLWPos = ptLW;
                                        ptLWPos.Y += iLengthLW;
                                        iRightLeftRange = infoInsp.rowpitch;
                                        staggered = 0;
                                        staggered45 = 1;
                                        break;

                                    // For DIR_135 a shift s moves the point by (+s, +s), and the
                                    // gauge starts up and to the left and steps one row down and
                                    // one column right, so the pointer step is rowpitch + 1.
                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_135:
                                        iShift = (int)fPreShiftAry[index];
                                        ptLW.X += iShift;
                                        ptLW.Y += iShift;
                                        fShiftAry[index] = iShift;
                                        ptDBLineSkeleton[index].X = ptLW.X;
                                        ptDBLineSkeleton[index].Y = ptLW.Y;

                                        if (paraminfo.bOpenCheck)
                                        {
                                            iLengthOP = tmpWidth - iRange;
                                            ptOP = ptLW;
                                            ptOP.Y -= (iLengthOP >> 1);
                                            ptOP.X -= (iLengthOP >> 1);
                                            BoundaryProtection135(ref ptOP, ref iLengthOP, infoInsp.width, infoInsp.height, ref ReverseHV);
                                        }
                                        //
                                        target = cache_fwdh_i[index] / c45;
                                        iLengthLW = tmpWidth + iGaugeExtRangeTmp245;
                                        ptLW.X -= ((int)target >> 1) + iGaugeExtRangeTmp45;
                                        ptLW.Y -= ((int)target >> 1) + iGaugeExtRangeTmp45;
                                        ptLWExt.X = iGaugeExtRangeTmp45;
                                        ptLWExt.Y = iGaugeExtRangeTmp245 - iGaugeExtRangeTmp45;
                                        BoundaryProtection135(ref ptLW, ref iLengthLW, infoInsp.width, infoInsp.height, ref ReverseHV);
                                        //
                                        ptLWPos = ptLW;
                                        ptLWPos.X += iLengthLW;
                                        ptLWPos.Y += iLengthLW;
                                        iRightLeftRange = infoInsp.rowpitch + 1;
                                        staggered = 1;
                                        staggered45 = 1;
                                        break;
                                }
                                if (paraminfo.bDebugSkeleton)
                                {
                                    DebugSkeletonSetPoint(inspBuffer.openBuffer, ptDBLineSkeleton[index], index, 0, 255, 0);
                                }
                                if (iCurTestIdx != -1) {
                                    Console.WriteLine("H,Dir:" + dirh[index] + ",Shift:" + iShift);
                                    Console.WriteLine("H,GaugeExtRange:" + fexth[index].ToString()+","+ptLWExt.ToString());
                                    Console.WriteLine("H,ptSkeleton:" + ptDBLineSkeleton[index].ToString());
                                    Console.WriteLine("H,ptLW:" + ptLW.ToString() + ",iLengthLW:" + iLengthLW);
                                    Console.WriteLine("H,ptOP:" + ptOP.ToString() + ",iLengthOP:" + iLengthOP);
                                    Console.WriteLine("H,CAM Width:" + wdh[index] + ",Golden Width:" + cache_fwdh_i[index].ToString("#0.00"));
                                }
                                stopwatch2.Stop();  // debug info only!!

                                // Both gauge ends must lie inside inspRange; a gauge that leaves
                                // it on either end drops the sample like a skeleton point outside
                                // it.
                                if ((ptLW.X >= inspRange.orgx && ptLW.X < (inspRange.orgx + inspRange.width) && 
                                     ptLW.Y >= inspRange.orgy && ptLW.Y < (inspRange.orgy + inspRange.height)) &&
                                    (ptLWPos.X >= inspRange.orgx && ptLWPos.X < (inspRange.orgx + inspRange.width) && 
                                     ptLWPos.Y >= inspRange.orgy && ptLWPos.Y < (inspRange.orgy + inspRange.height)))
                                {
                                    if (infoNoInspect != null)
                                    {
                                        #region 检查插断路像素
                                        byte* imgPt = (byte*)infoImageBestThreshold.pImgMem.ToPointer();
                                        int rpitch = infoImageBestThreshold.rowpitch;
                                        // The far end address steps the gauge length times one
                                        // gauge step, e.g. for DIR_45 and length 16 it is 16 rows
                                        // down and 16 columns left. Only the two end pixels are
                                        // tested, not the pixels between them.
                                        byte* ptnoinsp = imgPt + ptLW.Y * rpitch + ptLW.X;
                                        byte* ptnoinspEnd = ptnoinsp + (staggered45 * rpitch + staggered) * iLengthLW;
                                        if (*ptnoinsp == 255 || *ptnoinspEnd == 255)
                                        {
                                            avgs[index] = 0;
                                            bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                                            bShiftBoundary = true;
                                            continue;
                                        }
                                        #endregion
                                    }

                                    dbLWCheckCount++; // debug info only!!
                                    // The reference width is summed for every sample whose gauge
                                    // passed the tests, but counted only when positive, so a
                                    // running average of it is not pulled down by zero references.
                                    fGdWdSum[index] += cache_fwdh_i[index];
                                    if (cache_fwdh_i[index] > 0)
                                    {
                                        fGdWdCount[index]++;
                                    }
                                    // When speedup is on, only samples whose index is a multiple
                                    // of iSpeedUpJump are measured; the others copy the previous
                                    // sample's width, flags and gray average if that sample was
                                    // measured and has the same direction. With iSpeedUpJump 3,
                                    // samples 4 and 5 copy from 3. Copied samples keep bSkewDeft
                                    // and bLineShade false since those were cleared above and are
                                    // not copied.
                                    if (paraminfo.bSpeedup && 
                                       (index % paraminfo.iSpeedUpJump != 0) && 
                                       !bShiftBoundary && (dirh[index] == dirh[index-1]))
                                    {
                                        #region for 加速測試用 : 利用前面的計算結果，避免多餘的計算
                                        int iPrevIdx = index - 1;
                                        fWd[index] = fWd[iPrevIdx];
                                        bWdMinPara2[index] = bWdMinPara2[iPrevIdx];
                                        bWdMinPara[index] = bWdMinPara[iPrevIdx];
                                        bWdDeftDent[index] = bWdDeftDent[iPrevIdx];
                                        bWdDeftExtra[index] = bWdDeftExtra[iPrevIdx];
                                        bWdInsufficient[index] = bWdInsufficient[iPrevIdx];
                                        bWdExcessive[index] = bWdExcessive[iPrevIdx];
                                        avgs[index] = avgs[iPrevIdx];
                                        uiThresholdSum[index] += avgs[index];
                                        if (avgs[index] > 0)
                                        {
                                            uiThresholdCount[index]++;
                                        }
                                        fWdSum[index] += fWd[index];
                                        if (fWd[index] > 0)
                                        {
                                            fWdCount[index]++;
                                        }
                                        #endregion
                                    }
                                    else
                                    {
                                        stopwatch3.Start();
                                        // EdgeSubPixel runs the gauge over the pixels from ptLW
                                        // and fills edgeArray, strArray and iThCount.
                                        // LineEdgeWidthDecision turns these into the width, sets
                                        // iLW1 and iLW2 to the chosen edge entries, and writes the
                                        // sample's width and dent and extra flags by ref.
                                        iOPCheckIndex = EdgeSubPixel(infoInsp, ptLW, iLengthLW, iRightLeftRange, true, 
                                                                      paraminfo.iGaugeCalcuMethod, paraminfo.GradThreshold, paraminfo.MinAmplitude, openGrayMax,
                                                                      vGrays, firder, ref edgeArray, ref strArray, ref iThCount);
                                        fWd[index] = LineEdgeWidthDecision(paraminfo, edgeArray, strArray, iThCount, iOPCheckIndex,
                                                                           ReverseHV, target, WidthDentRatio, WidthMaxFloat, 
                                                                           ref iLW1, ref iLW2, ref bWdMinPara[index], ref bWdDeftDent[index], ref bWdDeftExtra[index]);
                                        if (iCurTestIdx != -1)
                                        {
                                            Console.WriteLine("H,Insp Width(Gauge):" + fWd[index].ToString("#0.00"));
                                        }
                                        // A zero width falls back to BinaryWidth; the result still
                                        // feeds the dent and width tests, but bWdMinPara2 is
                                        // cleared so it stays out of fWdSum, the Dent2 and Extra2
                                        // checks and the line mask.
                                        if (fWd[index] == 0) {
                                            fWd[index] = BinaryWidth(infoInsp, ptLW, iLengthLW, tmpWidth, iRightLeftRange, openGrayMax, vGrays, ref iBw);
                                            bWdMinPara2[index] = false;
                                            dbLWFailCount++;   // debug info only!!
                                            if (iCurTestIdx != -1)
                                            {
                                                Console.WriteLine("H,Insp Width(Binary):" + fWd[index].ToString("#0.00"));
                                            }
                                        }
                                        if (ReverseHV) {
                                            bWdMinPara2[index] = false;
                                        }
                                        if (dirh[index] == (int)UTDEFINE.TYPE_DIRHV.DIR_45 ||
                                            dirh[index] == (int)UTDEFINE.TYPE_DIRHV.DIR_135)
                                        {
                                            // Diagonal gauges count steps of about 1.414 pixels,
                                            // so a measured 7 becomes a width of 9.9 before it is
                                            // compared with the reference thresholds.
                                            fWd[index] *= c45;
                                        }
                                        // The flags from LineEdgeWidthDecision are dropped and set
                                        // again here, and only where the sample and both
                                        // neighbours share a direction, so no width flag is set at
                                        // a direction change.
                                        bWdDeftDent[index] = bWdDeftExtra[index] = bWdInsufficient[index] = bWdExcessive[index] = false;
                                        if (dirh[index] == dirh[index - 1] && dirh[index] == dirh[index + 1])
                                        {
                                            // A dent flag needs the width below all three
                                            // neighbouring thresholds. With references 10, 10, 10
                                            // and WidthMinFloat 0.8 each threshold is 8, so a
                                            // width of 7.5 is flagged; if the next reference were
                                            // 9 its threshold would be 7.2 and 7.5 would not be
                                            // flagged.
                                            if (fWd[index] < fDentWidth[index] && fWd[index] < fDentWidth[index - 1] && fWd[index] < fDentWidth[index + 1])
                                            {
                                                bWdDeftDent[index] = true;
                                            }
                                            if (fWd[index] > fExtraWidth[index] && fWd[index] > fExtraWidth[index - 1] && fWd[index] > fExtraWidth[index + 1])
                                            {
                                                bWdDeftExtra[index] = true;
                                            }
                                            if (iCurTestIdx != -1)
                                            {
                                                Console.WriteLine("H,Dent:" + bWdDeftDent[index] + ",Extra:" + bWdDeftExtra[index]);
                                            }
                                            //
                                            if (fWd[index] < fWdInsufficient[index] && fWd[index] < fWdInsufficient[index - 1] && fWd[index] < fWdInsufficient[index + 1])
                                            {                             //for line width insufficient
                                                // The insufficient and excessive flags follow the
                                                // same three-sample rule as dent and extra, but
                                                // against their own per-sample thresholds, so a
                                                // sample can carry both a dent flag and an
                                                // insufficient flag.
                                                bWdInsufficient[index] = true;
                                            }
                                            if (fWd[index] > fWdExcessive[index] && fWd[index] > fWdExcessive[index - 1] && fWd[index] > fWdExcessive[index + 1])
                                            {                             //for line width excessive
                                                bWdExcessive[index] = true;
                                            }
                                            if (iCurTestIdx != -1)
                                            {
                                                Console.WriteLine("H,Insufficient:" + bWdInsufficient[index] + ",Excessive:" + bWdExcessive[index]);
                                            }
                                        }

                                        // Only widths within 0.1 to 1.9 times the reference enter
                                        // the running width sum: with reference 10 a width must
                                        // lie strictly between 1 and 19. This keeps gauge failures
                                        // out of the averages the Dent2 and Extra2 checks receive.
                                        if (bWdMinPara2[index] && fWd[index] > cache_fwdh_i[index] * fWdValidMin && fWd[index] < cache_fwdh_i[index] * fWdValidMax)
                                        {
                                            fWdSum[index] += fWd[index];
                                            if (fWd[index] > 0)
                                            {
                                                fWdCount[index]++;
                                            }
                                        }
                                        stopwatch3.Stop();  // debug info only!!
                                        stopwatch4.Start(); // debug info only!!
                                        #region OpenCheck AvgOpen
                                        // The gray average along the open segment is needed by the
                                        // open, light and shade checks and by the mask drawing, so
                                        // it is computed when any of them is enabled.
                                        if (paraminfo.bOpenCheck || paraminfo.bLineLightCheck || paraminfo.bLineShade || paraminfo.bCreateLineMask)
                                        {
                                            if (iLW1 > -1)
                                            {
                                                // The open segment runs between the two chosen
                                                // edges: with edgeArray entries 3.4 and 11.8, iLW1
                                                // becomes 4, the segment starts 4 gauge steps from
                                                // ptLW and its length is 11 - 4 = 7. A length of 0
                                                // is raised to 1 so at least one pixel is read.
                                                iLW1 = (int)Math.Ceiling(edgeArray[iLW1]);
                                                ptOP.X = ptLW.X + iLW1 * staggered;
                                                ptOP.Y = ptLW.Y + iLW1 * staggered45;

                                                iLengthOP = (int)edgeArray[iLW2] - iLW1;
                                                if (iLengthOP == 0)
                                                {
                                                    iLengthOP = 1;
                                                }
                                            }
                                            else if (paraminfo.bOpenSkeleCAMWidth && bWdMinPara2[index])
                                            {
                                                #region for 避免ptLW chafs參數設定過小時 交叉點會有不能實現狀況
                                                // Without usable edges and with bOpenSkeleCAMWidth
                                                // set, the segment is centred on the calibrated
                                                // skeleton point with the reference length: target
                                                // 9.9 gives length 9, and the start moves back 4
                                                // gauge steps.
                                                ptOP = ptDBLineSkeleton[index];
                                                iLengthOP = (int)target;
                                                if (iLengthOP > 1)
                                                {
                                                    ptOP.X = ptOP.X - staggered * (iLengthOP >> 1);
                                                    ptOP.Y = ptOP.Y - staggered45 * (iLengthOP >> 1);
                                                }
                                                #endregion
                                            }
                                            else if (fWd[index] == 0)
                                            {
                                                // When the width is still zero, a single pixel at
                                                // the calibrated skeleton point is read as the open
                                                // segment.
                                                ptOP = ptDBLineSkeleton[index];
                                                iLengthOP = 1;
                                            }

                                            // GrayLineAndAvgOpen reads iLengthOP pixels from ptOP
                                            // using the pointer step of this direction and writes
                                            // their average into avgs[index].
                                            bool bBoundaryCheck = GrayLineAndAvgOpen(infoInsp, iRightLeftRange, ptOP, iLengthOP, openGrayMax, 
                                                                                     vGrays, ref avgs[index]);
                                            if (iCurTestIdx != -1) {
                                                Console.WriteLine("H,ptOP:" + ptOP.ToString() + ",iLengthOP:" + iLengthOP + ",avgs:"+ avgs[index]);
                                            }
                                            if (paraminfo.bLineShade)
                                            {
                                                // The shade segment is the open segment extended by
                                                // iLineShadeExt at both ends: a length of 8 with an
                                                // extension of 3 gives 14, starting 3 gauge steps
                                                // earlier, and is then held inside the image by
                                                // BoundaryProtection.
                                                iShadeLength = iLengthOP + (paraminfo.iLineShadeExt << 1);
                                                ptLineShade.X = ptOP.X - staggered * paraminfo.iLineShadeExt;
                                                ptLineShade.Y = ptOP.Y - staggered45 * paraminfo.iLineShadeExt;
                                                BoundaryProtection(ref ptLineShade, ref iShadeLength, infoInsp.width, infoInsp.height, dirh[index], ref ReverseHV);
                                                bLineShade[index] = LineShade(infoInsp, iRightLeftRange, ptLineShade, iShadeLength, paraminfo, avgs[index]);
                                            }
                                            // The mask is drawn only for samples inside the first
                                            // iLWMin range, with a trusted gauge width and a
                                            // segment longer than one pixel; the mask step is the
                                            // pointer step of the direction in the mask's own
                                            // rowpitch.
                                            if (index >= iLWMin1 && index < iLWMin2 && paraminfo.bCreateLineMask && outputLineMask != null && bWdMinPara2[index] && iLengthOP > 1)
                                            {
                                                iMaskStep = 0; // value 0 is default value
                                                switch (dirh[index])
                                                {
                                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_45:
                                                        iMaskStep = outputLineMask.rowpitch - 1;
                                                        break;
                                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_VERTICAL:
                                                        iMaskStep = outputLineMask.rowpitch;
                                                        break;
                                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_135:
                                                        iMaskStep = outputLineMask.rowpitch + 1;
                                                        break;
                                                }
                                                DrawLineMask(outputLineMask, ptOP, iMaskStep, iLengthOP);
                                            }
                                            // A zero gray average adds nothing and is not counted,
                                            // so averages taken from these totals cover only
                                            // samples that gave a gray value.
                                            uiThresholdSum[index] += avgs[index];
                                            if (avgs[index] > 0)
                                            {
                                                uiThresholdCount[index]++;
                                            }
                                        }
                                        #endregion
                                        stopwatch4.Stop();      // debug info only!!
                                        // A zero reference width leaves the skew flag unset, so
                                        // the skew percent test never compares a shift against
                                        // zero.
                                        if (cache_fwdh_i[index] != 0)
                                        {
                                            if (paraminfo.bLineSkewCheck && Math.Abs(iShift) > 2) // line calibration procedure is repeated , it cause of bLineSkewCheck record defect twice. (this condition is a temporary solution.)
                                            {
                                                // With reference 10 and lineSkewPercent 0.3 the
                                                // limit is 3, so a shift of 4 sets the flag while 3
                                                // does not.
                                                if (Math.Abs(iShift) > (cache_fwdh_i[index] * paraminfo.lineSkewPercent))
                                                {
                                                    bSkewDeft[index] = true;
                                                }
                                            }
                                            if (paraminfo.bLineSkewDirectReport)
                                            {
                                                // Direct reporting flags the sample from the shift
                                                // alone, without the reference width: with
                                                // iLineSkewDRShiftTh 2, a shift of 2 or -2 is
                                                // enough.
                                                if (Math.Abs(iShift) >= paraminfo.iLineSkewDRShiftTh)
                                                {
                                                    bSkewDeft[index] = true;
                                                }
                                            }
                                        }
                                        // Clearing bShiftBoundary lets the next sample copy this
                                        // result when speedup is on.
                                        bShiftBoundary = false;
                                    }
                                    // iEdgeNum counts samples whose gauge stayed inside inspRange,
                                    // copied samples included; a line where it stays 0 gets no
                                    // detection pass and adds no defects.
                                    iEdgeNum++;
                                }
                                else
                                {
                                    avgs[index] = 0;
                                    bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                                    bShiftBoundary = true;
                                }
                            }
                            else
                            {
                                avgs[index] = 0;
                                bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                                bShiftBoundary = true;
                            }
                        }
                    } // index loop

                    if (iEdgeNum != 0)
                    {
                        #region skew calibration
                        if (paraminfo.bLineSkewCheck || paraminfo.bLineSkewDirectReport)
                        {
                            // LineSkewCalAvg gets the shift of every sample and the bWdMinPara
                            // flags and returns the current and last offset averages and
                            // fGaugeExtRange, which LineSkewCheck reads below.
                            LineSkewCalAvg(bWdMinPara, fShiftAry, dirh, iEdgeMax, fGaugeExtRange, listLineSkew, ref currentOpenOffsetAvg, ref lastOpenOffsetAvg);
                            // With bLineSkewOrgSkeltonPos the offset average and extension values
                            // are zeroed, so LineSkewCheck receives zeros for them on this line.
                            if (paraminfo.bLineSkewOrgSkeltonPos)
                            {
                                for (int i = 0; i < fGaugeExtRange.Length; i++)
                                {
                                    fGaugeExtRange[i] = 0;
                                }
                                currentOpenOffsetAvg = 0;
                            }
                        }
                        if (paraminfo.bDebugSkeleton)
                        {
                            DebugSkeletonLineSkew(inspBuffer.openBuffer, bSkewDeft, iEdgeMax);
                        }
                        #endregion
                        //
                        stopwatch.Stop();   // debug info only!!
                        stopwatch5.Start(); // debug info only!!
                        //
                        if (lineinfo.eph[curH, 0] <= 0) {
                            tmpStart = 1;
                        }
                        else {
                            tmpStart = lineinfo.eph[curH,0];
                        }
                        if (lineinfo.eph[curH, 1] >= (iEdgeMax-1)) {
                            tmpEnd = iEdgeMax-1;
                        }
                        else {
                            tmpEnd = lineinfo.eph[curH,1];
                        }
                        //
                        if (bC45BoundaryProtection)
                        {
                            // The width section range is trimmed by ep2 from the end markers but
                            // starts no lower than 2: eph (20, 80) with ep2 2 gives 22..78, while
                            // eph (-1, 101) on a line of 100 samples gives 2..98.
                            if (lineinfo.eph[curH, 0] != -1 && (tmpStart + paraminfo.ep2) >= 2)
                            {
                                iLW1_44 = tmpStart + paraminfo.ep2;
                            }
                            else
                            {
                                iLW1_44 = 2;
                            }
                            if (lineinfo.eph[curH, 1] != iEdgeMax + 1 && (iEdgeMax - tmpEnd + paraminfo.ep2) >= 2)
                            {
                                iLW2_44 = tmpEnd - paraminfo.ep2;
                            }
                            else
                            {
                                iLW2_44 = iEdgeMax - 2;
                            }
                            if (iEdgeMax >= 4)
                            {
                                // The first two and last two samples lose their width flags so no
                                // width run can start at a line end; the guard keeps iEdgeMax - 2
                                // from being a negative index.
                                bWdDeftDent[0] = bWdDeftDent[1] = bWdDeftDent[iEdgeMax - 2] = bWdDeftDent[iEdgeMax - 1] = false;
                                bWdDeftExtra[0] = bWdDeftExtra[1] = bWdDeftExtra[iEdgeMax - 2] = bWdDeftExtra[iEdgeMax - 1] = false;
                                bWdInsufficient[0] = bWdInsufficient[1] = bWdInsufficient[iEdgeMax - 2] = bWdInsufficient[iEdgeMax - 1] = false;
                                bWdExcessive[0] = bWdExcessive[1] = bWdExcessive[iEdgeMax - 2] = bWdExcessive[iEdgeMax - 1] = false;
                            }
                        }
                        //
                        if (lineinfo.eph[curH, 0] == -1)
                        {
                            // An end marker of -1 at the start, or iEdgeMax + 1 at the end, keeps
                            // the range at tmpStart or tmpEnd; any other marker trims it by ep.
                            // For eph (20, 80) and ep 3 the range is 23..77. iLW1 and iLW2 are
                            // reused from the measurement pass as the bounds a reported position
                            // must fall within.
                            iOPCheck1 = tmpStart;
                            iLWMin1 = tmpStart;
                            iLW1 = tmpStart;
                        }
                        else
                        {
                            iOPCheck1 = tmpStart + paraminfo.ep;
                            iLWMin1 = tmpStart + paraminfo.ep;
                            iLW1 = tmpStart + paraminfo.ep;
                        }
                        if (lineinfo.eph[curH, 1] == (iEdgeMax + 1))
                        {
                            iOPCheck2 = tmpEnd;
                            iLWMin2 = tmpEnd;
                            iLW2 = tmpEnd;
                        }
                        else
                        {
                            iOPCheck2 = tmpEnd - paraminfo.ep;
                            iLWMin2 = tmpEnd - paraminfo.ep;
                            iLW2 = tmpEnd - paraminfo.ep;
                        }

                        // A value of 255 for iOpenLeftRightDiffTh leaves the open and light range
                        // as is; any other value narrows it by iOpenCheckPitch at both ends, e.g.
                        // 23..77 becomes 25..75 with a pitch of 2.
                        if (paraminfo.iOpenLeftRightDiffTh != 255)
                        {
                            iLWMin1 += paraminfo.iOpenCheckPitch;
                            iLWMin2 -= paraminfo.iOpenCheckPitch;
                        }

                        // The width-min and width-max run trackers restart on each line, so a run
                        // never joins samples from two lines.
                        iLWMinIdx = iLineWMinNum = iLineWMinIdx = 0;
                        iLWMaxIdx = iLineWMaxNum = iLineWMaxIdx = 0;
                        fLineWMinSum = fLineWMaxSum = 0.0f;

                        // Each check keeps a cursor that starts at the first sample of its
                        // section. A check runs only when the loop index equals its cursor; if the
                        // checker moves the cursor ahead past a run, the samples it skipped are
                        // not checked again, and otherwise the cursor moves on by one after the
                        // sample.
                        iLastLineWidthExcIdx = iLastLineWidthInsIdx = iLastExtraIdx = iLastDentIdx = iLW1_44;
                        iLastSkewOpenIdx = iOPCheck1;
                        iLastLineLWIdx = iLastLineOPIdx = iLWMin1;
                        iLineShadeCheckIndex = iLastExtra2Idx = iOPCheck1;

                        iLineLWSum = 0;
                        fCurrentWidthAvg = fSkewShift = 0.0f;

                        // One cursor per Dent2 parameter set, so each set can skip its own runs
                        // independently of the others.
                        fDent2IndexTmp = new int[paraminfo.paramLineDent2.Length];
                        for (int i = 0; i < fDent2IndexTmp.Length; i++)
                        {
                            fDent2IndexTmp[i] = iOPCheck1;
                        }

                        // The detection loop walks the full range once and each section tests its
                        // own sub-range. iCurTestIdx keeps its last value here, so console traces
                        // in the checks are not driven by it.
                        for (int index = tmpStart; index < tmpEnd; index++)
                        {
                            if (preIndex == index)
                            {
                                preIndex = index;
                            }
                            #region detect open, width problem
                            if (index >= iLWMin1 && index < iLWMin2)
                            {
                                #region OpenCheck
                                if (paraminfo.bOpenCheck && bOpenInspBuffer[index] && index == iLastLineLWIdx)
                                {
                                    // OpenDefectCheck returns a defect position and fills the
                                    // run's gray sum, length and width average by ref; a position
                                    // outside iLW1..iLW2 means nothing is reported.
                                    iDefectPos = OpenDefectCheck(paraminfo, bOpenInspBuffer, bWdMinPara2, avgs, uiThresholdSum, uiThresholdCount, wdh,
                                                              iLW1, iLW2, index, ref iLastLineLWIdx, ref iLineLWSum, ref iLineLWCount, ref fCurrentWidthAvg);
                                    //
                                    if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                    {
                                        bool bOpenConfirmed = false;
                                        if (paraminfo.bOpenFullCheck)
                                        {
                                            bHistogramOpen = false;
                                            // Narrow lines, under 15 pixels at the defect
                                            // position, get the histogram test first; when it
                                            // confirms, OpenDefectFullCheck is not called.
                                            if (wdh[iDefectPos] < 15)
                                            {
                                                bHistogramOpen = OpenDefectHistogramCheck(inspImgInfo, imgw, imgh, ph[iDefectPos], iLineLWCount, histogramVector);
                                            }
                                            if (bHistogramOpen || OpenDefectFullCheck(infoInsp, paraminfo, iLW1, iLW2, index, index + iLineLWCount,
                                                                          iLineLWCount, ph.ToArray(), dirh, wdh,
                                                                          avgs, uiThresholdSum, uiThresholdCount))
                                            {
                                                bOpenConfirmed = true;
                                            }
                                        }
                                        // Without bOpenFullCheck every open found is recorded;
                                        // with it, only confirmed ones.
                                        if (!paraminfo.bOpenFullCheck || bOpenConfirmed)
                                        {
                                            RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.OPEN,
                                                         (int)UTDEFINE.TYPE_VH.HORIZON, 0, iLineLWSum, iLineLWCount, fCurrentWidthAvg, 0, curH, iDefectPos, index);
                                        }
                                    }
                                }
                                // After a check the cursor is moved on only if the checker left it
                                // at the current sample, which keeps it at least one past the
                                // index after each step.
                                if (iLastLineLWIdx == index)
                                {
                                    iLastLineLWIdx++;
                                }
                                #endregion

                                #region LineLightCheck
                                if (paraminfo.bLineLightCheck && bOpenInspBuffer[index] && index == iLastLineOPIdx)
                                {
                                    // The light check receives the whole line range
                                    // tmpStart..tmpEnd, while its position must still fall within
                                    // iLW1..iLW2 to be recorded.
                                    iDefectPos = LineLightDefectCheck(paraminfo, bOpenInspBuffer, avgs, 
                                                                   uiThresholdSum, uiThresholdCount, wdh, 
                                                                   tmpStart, tmpEnd, index, ref iLastLineOPIdx, ref iLineLWSum, ref iLineLWCount, ref fCurrentWidthAvg);
                                    if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                    {
                                        RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_LIGHT,
                                                     (int)UTDEFINE.TYPE_VH.HORIZON, 0, iLineLWSum, iLineLWCount, fCurrentWidthAvg, 0, curH, iDefectPos, index);
                                    }
                                }
                                if (iLastLineOPIdx == index)
                                {
                                    iLastLineOPIdx++;
                                }
                                #endregion
                            }
                            #endregion

                            #region detect skew sample-shifted, aka bSkewDeft
                            // Skew, shade, Dent2 and Extra2 use the ep-trimmed range, which is not
                            // narrowed by iOpenCheckPitch.
                            if (index >= iOPCheck1 && index < iOPCheck2)
                            {
                                if (bSkewDeft[index] && (paraminfo.bLineSkewCheck || paraminfo.bLineSkewDirectReport) && index == iLastSkewOpenIdx)
                                {
                                    // LineSkewCheck compares the shifts against the offset average
                                    // and extension values from LineSkewCalAvg and returns the run
                                    // value in cgv1 and the shift in fSkewShift for the record.
                                    iDefectPos = LineSkewCheck(paraminfo, bOpenInspBuffer, bSkewDeft, fShiftAry, currentOpenOffsetAvg, fGaugeExtRange, dirh, cache_fwdh_i, iLW2, index, ref iLastSkewOpenIdx, ref iLineLWCount, ref cgv1, ref fSkewShift);
                                    if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                    {
                                        RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_SKEW,
                                                     (int)UTDEFINE.TYPE_VH.HORIZON, cgv1, 0, iLineLWCount, 0, fSkewShift, curH, iDefectPos, index);
                                    }
                                }
                                if (iLastSkewOpenIdx == index)
                                {
                                    iLastSkewOpenIdx++;
                                }
                                // The shade check starts only at a flagged sample that matches its
                                // cursor, and returns the run length in iLineLWCount.
                                if (bLineShade[index] && paraminfo.bLineShade && index == iLineShadeCheckIndex)
                                {
                                    iDefectPos = LineShadeDefectCheck(paraminfo, bLineShade, iLW1, iLW2, index, ref iLineShadeCheckIndex, ref iLineLWCount);
                                    if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                    {
                                        RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_SHADE,
                                                     (int)UTDEFINE.TYPE_VH.HORIZON, 0, 0, iLineLWCount, 0, 0, curH, iDefectPos, index);
                                    }
                                }
                                if (iLineShadeCheckIndex == index)
                                {
                                    iLineShadeCheckIndex++;
                                }
                                #region Dent2 check
                                for (int i = 0; i < fDent2IndexTmp.Length; i++)
                                {
                                    if (paraminfo.paramLineDent2[i].bDent2Check && bWdMinPara2[index]  && index == fDent2IndexTmp[i])
                                    {
                                        // Each Dent2 set is checked against the running width and
                                        // reference sums, so the checker can compare local widths
                                        // with averages over any span of samples.
                                        iDefectPos = WidthDentDefectCheck2(paraminfo.paramLineDent2[i], bWdMinPara2, fWd, fWdSum, fWdCount, cache_fwdh_i,
                                                                        fGdWdSum, fGdWdCount, dirh, iEdgeMax,
                                                                        iLW1, iLW2, index, ref fDent2IndexTmp[i], ref cgv1, ref iLineLWCount, ref fCurrentWidthAvg, ref fSkewShift);
                                        if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                        {
                                            float fCorrScore = 0;
                                            if (paraminfo.paramLineDent2[i].bDent2CorrelationFilter)
                                            {
                                                // The correlation point is the raw skeleton point of
                                                // the current sample moved by its region offset, not
                                                // the calibrated point and not iDefectPos.
                                                Point ptCorr = new Point(ph[index].X + ptmShifts[regh[index]].X, ph[index].Y + ptmShifts[regh[index]].Y);
                                                fCorrScore = CorrelationFilter(infoInsp, inspRange, ptCorr, paraminfo.paramLineDent2[i].iDent2CorrelationSmallSize, paraminfo.paramLineDent2[i].iDent2CorrelationBigSize);
                                            }
                                            // With the filter on, a Dent2 defect is recorded only
                                            // when the correlation score is below the set's
                                            // threshold; with it off, every Dent2 found is
                                            // recorded, and the set index i goes into the record.
                                            if (!paraminfo.paramLineDent2[i].bDent2CorrelationFilter || fCorrScore < paraminfo.paramLineDent2[i].fDent2CorrelationScore)
                                            {
                                                RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.DENT2,
                                                             (int)UTDEFINE.TYPE_VH.HORIZON, cgv1, 0, iLineLWCount, fCurrentWidthAvg, fSkewShift, curH, iDefectPos, index, i);
                                            }
                                        }
                                    }
                                    if (fDent2IndexTmp[i] == index)
                                    {
                                        fDent2IndexTmp[i]++;
                                    }
                                }
                                #endregion
                                if (paraminfo.bExtra2Check && bWdMinPara2[index] && index == iLastExtra2Idx)
                                {
                                    // Extra2 uses one parameter set and one cursor, and records
                                    // only when the filter is off or the score is below
                                    // fExtra2CorrelationScore.
                                    iDefectPos = WidthExtraDefectCheck2(paraminfo, true, bWdMinPara2, fWd, fWdSum, fWdCount, cache_fwdh_i,
                                                                     fGdWdSum, fGdWdCount, dirh, iEdgeMax, 
                                                                     iLW1, iLW2, index, ref iLastExtra2Idx, ref cgv1, ref iLineLWCount, ref fCurrentWidthAvg);
                                    if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                    {
                                        float fCorrScore = 0;
                                        if (paraminfo.bExtra2CorrelationFilter)
                                        {
                                            Point ptCorr = new Point(ph[index].X + ptmShifts[regh[index]].X, ph[index].Y + ptmShifts[regh[index]].Y);
                                            fCorrScore = CorrelationFilter(infoInsp, inspRange, ptCorr, paraminfo.iExtra2CorrelationSmallSize, paraminfo.iExtra2CorrelationBigSize);
                                        }
                                        if (!paraminfo.bExtra2CorrelationFilter || fCorrScore < paraminfo.fExtra2CorrelationScore)
                                        {
                                            RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.EXTRA2,
                                                         (int)UTDEFINE.TYPE_VH.HORIZON, cgv1, 0, iLineLWCount, fCurrentWidthAvg, 0, curH, iDefectPos, index);
                                        }
                                    }
                                }
                                if (iLastExtra2Idx == index)
                                {
                                    iLastExtra2Idx++;
                                }
                            }
                            #endregion

                            #region detect dent, extra, insufficient, excessive problem
                            if (index >= iLW1_44 && index < iLW2_44)
                            {
                                #region DentCheck & ExtraCheck
                                // The width section needs a sample whose width flag survived the
                                // gauge and a positive reference, so samples without a reference
                                // cannot start a width defect.
                                if (bC45BoundaryProtection && bWdMinPara[index] && cache_fwdh_i[index] > 0)
                                {
                                    #region DentCheck
                                    if (bWdDeftDent[index] && paraminfo.bDentCheck && index == iLastDentIdx)
                                    {
                                        // WidthDefectCheck follows the dent run from this sample
                                        // and returns the run average in cgv1, the averages before
                                        // and after the run, the defect position and the run
                                        // length, and may move the dent cursor past the run.
                                        WidthDefectCheck(paraminfo, bWdMinPara, bWdDeftDent, fWd, cache_fwdh_i, 
                                                         iEdgeMax, paraminfo.Widthlength, ref cgv1, ref fLastWidthAvg, ref fNextWidthAvg, ref iLastDentIdx, ref iWidthDefectIdx, ref iLineLWCount, ref fCurrentWidthAvg);
                                        //
                                        if (cgv1 > 0 && cgv1 <= fLastWidthAvg * WidthCloseToMin && cgv1 <= fNextWidthAvg * WidthCloseToMin)
                                        {
                                            // Reached only when the run average is positive and at
                                            // most WidthCloseToMin times both neighbour averages,
                                            // e.g. at most 9 next to averages of 10 with
                                            // WidthCloseToMin 0.9. With Widthlength 3 and an
                                            // insufficient length of 10, a run of 6 is not
                                            // recorded as DENT while a run of 12 is.
                                            if (paraminfo.bLineWidthInsufficient && paraminfo.iLineWidthInsufficientLength > paraminfo.Widthlength &&
                                                iLineLWCount < paraminfo.iLineWidthInsufficientLength)
                                            {
                                                /* bypass to LINE_WIDTH_INSUFFICIENT */
                                            }
                                            else
                                            {
                                                RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.DENT,
                                                        (int)UTDEFINE.TYPE_VH.HORIZON, cgv1, 0, iLineLWCount, fCurrentWidthAvg, 0, curH, iWidthDefectIdx, index);
                                            }
                                        }
                                    }
                                    #endregion

                                    #region ExtraCheck
                                    if (bWdDeftExtra[index] && paraminfo.bExtraCheck && index == iLastExtraIdx)
                                    {
                                        // WidthExtraCheck works like the dent check but also
                                        // receives the directions; its run average must be at
                                        // least WidthCloseToMax times both neighbour averages,
                                        // e.g. 12.5 next to averages of 10 with 1.25.
                                        WidthExtraCheck(paraminfo, bWdMinPara, bWdDeftExtra, fWd, dirh, cache_fwdh_i,
                                                        iEdgeMax, paraminfo.WidthExtraLength, ref cgv1, ref fLastWidthAvg, ref fNextWidthAvg, ref iLastExtraIdx, ref iWidthDefectIdx, ref iLineLWCount, ref fCurrentWidthAvg);
                                        //
                                        if (cgv1 > 0 && cgv1 >= fLastWidthAvg * WidthCloseToMax && cgv1 >= fNextWidthAvg * WidthCloseToMax)
                                        {
                                            // As with dent, when the excessive check is on with a
                                            // longer required length, extra runs shorter than that
                                            // length are not recorded as EXTRA.
                                            if (paraminfo.bLineWidthExcessive && paraminfo.iLineWidthExcessiveLength > paraminfo.WidthExtraLength &&
                                                    iLineLWCount < paraminfo.iLineWidthExcessiveLength)
                                            {
                                                /* bypass to LINE_WIDTH_EXCESSIVE */
                                            }
                                            else
                                            {
                                                RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.EXTRA,
                                                        (int)UTDEFINE.TYPE_VH.HORIZON, cgv1, 0, iLineLWCount, fCurrentWidthAvg, 0, curH, iWidthDefectIdx, index);
                                            }
                                        }
                                    }
                                    #endregion

                                    #region LineWidthInsufficientCheck
                                    if (bWdInsufficient[index] && paraminfo.bLineWidthInsufficient && index == iLastLineWidthInsIdx)
                                    {
                                        // The insufficient run must be at most
                                        // WidthInsufficientCloseToMin times both neighbour
                                        // averages, e.g. 8 next to averages of 10 when the percent
                                        // is 0.3.
                                        WidthInsufficientCheck(paraminfo, bWdMinPara, bWdInsufficient, fWd, cache_fwdh_i,
                                                         iEdgeMax, paraminfo.iLineWidthInsufficientLength, ref cgv1, ref fLastWidthAvg, ref fNextWidthAvg, ref iLastLineWidthInsIdx, ref iWidthDefectIdx, ref iLineLWCount, ref fCurrentWidthAvg);
                                        //
                                        if (cgv1 > 0 && cgv1 <= fLastWidthAvg * WidthInsufficientCloseToMin && cgv1 <= fNextWidthAvg * WidthInsufficientCloseToMin)
                                        {
                                            RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH_INSUFFICIENT,
                                                         (int)UTDEFINE.TYPE_VH.HORIZON, cgv1, 0, iLineLWCount, fCurrentWidthAvg, 0, curH, iWidthDefectIdx, index);
                                        }
                                    }
                                    #endregion

                                    #region LineWidthExcessiveCheck
                                    if (bWdExcessive[index] && paraminfo.bLineWidthExcessive && index == iLastLineWidthExcIdx)
                                    {
                                        // The excessive run must be at least
                                        // WidthExcessiveCloseToMax times both neighbour averages,
                                        // e.g. 12 next to averages of 10 when the percent is 0.3.
                                        WidthExcessiveCheck(paraminfo, bWdMinPara, bWdExcessive, fWd, dirh, cache_fwdh_i,
                                                        iEdgeMax, paraminfo.iLineWidthExcessiveLength, ref cgv1, ref fLastWidthAvg, ref fNextWidthAvg, ref iLastLineWidthExcIdx, ref iWidthDefectIdx, ref iLineLWCount, ref fCurrentWidthAvg);
                                        //
                                        if (cgv1 > 0 && cgv1 >= fLastWidthAvg * WidthExcessiveCloseToMax && cgv1 >= fNextWidthAvg * WidthExcessiveCloseToMax)
                                        {
                                            RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH_EXCESSIVE,
                                                         (int)UTDEFINE.TYPE_VH.HORIZON, cgv1, 0, iLineLWCount, fCurrentWidthAvg, 0, curH, iWidthDefectIdx, index);
                                        }
                                    }
                                    #endregion

                                    #region WidthMin
                                    if (paraminfo.bWidthMinCheck)
                                    {
                                        // In this group the limit depends on direction:
                                        // DIR_VERTICAL samples use WidthMinFloatHor, diagonal ones
                                        // WidthMinFloatVer, and other directions never join a run.
                                        if ((dirh[index] == (int)UTDEFINE.TYPE_DIRHV.DIR_VERTICAL && fWd[index] < paraminfo.WidthMinFloatHor) ||
                                            ((dirh[index] == (int)UTDEFINE.TYPE_DIRHV.DIR_45 || dirh[index] == (int)UTDEFINE.TYPE_DIRHV.DIR_135) && fWd[index] < paraminfo.WidthMinFloatVer))
                                        {
                                            // A run grows only while below-limit samples are
                                            // adjacent. A sample that skips this block breaks
                                            // adjacency without closing the run; the next
                                            // below-limit sample then closes and reports the old
                                            // run and starts a new one.
                                            if (iLineWMinNum == 0)
                                            {
                                                iLineWMinNum = 1;
                                                iLineWMinIdx = iLWMinIdx = index;
                                                fLineWMinSum = fWd[index];
                                            }
                                            else if (iLineWMinIdx == (index - 1))
                                            {
                                                iLineWMinNum++;
                                                iLineWMinIdx = index;
                                                fLineWMinSum += fWd[index];
                                            }
                                            else
                                            {
                                                // A run of at least WidthMinLength is reported with
                                                // its average and its middle sample: samples 40..44
                                                // with a width sum of 30 give an average of 6 at
                                                // position 40 + 2 = 42.
                                                if (iLineWMinNum >= paraminfo.WidthMinLength)
                                                {
                                                    RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH,
                                                            (int)UTDEFINE.TYPE_VH.HORIZON, fLineWMinSum / iLineWMinNum, 0, iLineWMinNum, 0, 0, curH, iLWMinIdx + (iLineWMinNum >> 1), index);
                                                }
                                                iLineWMinNum = 1;
                                                fLineWMinSum = fWd[index];
                                                iLineWMinIdx = iLWMinIdx = index;
                                            }
                                        }
                                        else
                                        {
                                            // A sample within the limit closes the current run,
                                            // reporting it when long enough, and resets the
                                            // tracker.
                                            if (iLineWMinNum > 0)
                                            {
                                                if (iLineWMinNum >= paraminfo.WidthMinLength)
                                                {
                                                    RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH,
                                                            (int)UTDEFINE.TYPE_VH.HORIZON, fLineWMinSum / iLineWMinNum, 0, iLineWMinNum, 0, 0, curH, iLWMinIdx + (iLineWMinNum >> 1), index);
                                                }
                                                iLineWMinNum = 0;
                                                fLineWMinSum = 0.0f;
                                            }
                                        }
                                    }
                                    #endregion

                                    #region WidthMax
                                    if (paraminfo.bWidthMaxCheck)
                                    {
                                        // The width-max tracker mirrors the width-min one with the
                                        // upper limits and WidthMaxLength, and reports
                                        // LINE_WIDTH_EX.
                                        if ((dirh[index] == (int)UTDEFINE.TYPE_DIRHV.DIR_VERTICAL && fWd[index] > paraminfo.WidthMaxFloatHor) ||
                                            ((dirh[index] == (int)UTDEFINE.TYPE_DIRHV.DIR_45 || dirh[index] == (int)UTDEFINE.TYPE_DIRHV.DIR_135) && fWd[index] > paraminfo.WidthMaxFloatVer))
                                        {
                                            if (iLineWMaxNum == 0)
                                            {
                                                iLineWMaxNum = 1;
                                                iLineWMaxIdx = iLWMaxIdx = index;
                                                fLineWMaxSum = fWd[index];
                                            }
                                            else if (iLineWMaxIdx == (index - 1))
                                            {
                                                iLineWMaxNum++;
                                                iLineWMaxIdx = index;
                                                fLineWMaxSum += fWd[index];
                                            }
                                            else
                                            {
                                                if (iLineWMaxNum >= paraminfo.WidthMaxLength)
                                                {
                                                    RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH_EX,
                                                            (int)UTDEFINE.TYPE_VH.HORIZON, fLineWMaxSum / iLineWMaxNum, 0, iLineWMaxNum, 0, 0, curH, iLWMaxIdx + (iLineWMaxNum >> 1), index);
                                                }
                                                iLineWMaxNum = 1;
                                                fLineWMaxSum = fWd[index];
                                                iLineWMaxIdx = iLWMaxIdx = index;
                                            }
                                        }
                                        else
                                        {
                                            if (iLineWMaxNum > 0)
                                            {
                                                if (iLineWMaxNum >= paraminfo.WidthMaxLength)
                                                {
                                                    RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH_EX,
                                                            (int)UTDEFINE.TYPE_VH.HORIZON, fLineWMaxSum / iLineWMaxNum, 0, iLineWMaxNum, 0, 0, curH, iLWMaxIdx + (iLineWMaxNum >> 1), index);
                                                }
                                                iLineWMaxNum = 0;
                                                fLineWMaxSum = 0.0f;
                                            }
                                        }
                                    }
                                    #endregion


                                }
                                #endregion

                                #region LineWitdh iLastDentIdx iLastExtraIdx iLastLineWidthInsIdx iLastLineWidthExcIdx
                                // The width cursors are moved on here, outside the width gate, so
                                // they keep pace with the index even on samples the gate skipped.
                                if (iLastDentIdx == index)
                                {
                                    iLastDentIdx++;
                                }
                                if (iLastExtraIdx == index)
                                {
                                    iLastExtraIdx++;
                                }
                                if (iLastLineWidthInsIdx == index)
                                {
                                    iLastLineWidthInsIdx++;
                                }
                                if (iLastLineWidthExcIdx == index)
                                {
                                    iLastLineWidthExcIdx++;
                                }
                                #endregion
                            }
                            #endregion
                            // Once the scratch list holds more than iLineMaxDefectCount entries
                            // the scan stops; such a line then fails the count test below, so none
                            // of its defects is added.
                            if (tmpDefectList.Count > paraminfo.iLineMaxDefectCount)
                            {
                                break;
                            }
                        } // edge num loop
                        // A run still open at the end of the checked range is reported as if the
                        // next sample had ended it.
                        if (iLineWMinNum > 0 && iLineWMinNum >= paraminfo.WidthMinLength)
                        {
                            // The last argument is the sample after the run's last one, standing
                            // in for the index a closing sample would have passed.
                            RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH,
                                    (int)UTDEFINE.TYPE_VH.HORIZON, fLineWMinSum / iLineWMinNum, 0, iLineWMinNum, 0, 0, curH, iLWMinIdx + (iLineWMinNum >> 1), iLineWMinIdx + 1);
                        }
                        if (iLineWMaxNum > 0 && iLineWMaxNum >= paraminfo.WidthMaxLength)
                        {
                            RecordDefect(infoInsp, paraminfo, ph, ptmShifts, regh, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH_EX,
                                    (int)UTDEFINE.TYPE_VH.HORIZON, fLineWMaxSum / iLineWMaxNum, 0, iLineWMaxNum, 0, 0, curH, iLWMaxIdx + (iLineWMaxNum >> 1), iLineWMaxIdx + 1);
                        }

                        // With a maximum of 5, a line with 5 defects adds all of them, while a
                        // line that reached 6 adds none; defects recorded by the trailing run
                        // reports count too.
                        if (tmpDefectList.Count <= paraminfo.iLineMaxDefectCount)
                        {
                            DefectList.AddRange(tmpDefectList);
                        }
                        stopwatch5.Stop(); // debug info only!!
                        //
                    }
                } // curH loop ph count
                #endregion
                if (paraminfo.bDebugSkeleton)
                {
                    // The debug image for the HORIZON group is saved, then prepared again so the
                    // VERTICAL group draws on a fresh image.
                    DebugSkeletonSaveImg(inspBuffer.openBuffer, srcFileFolder + "\\_" + srcFileName + "_LineSkew_H.bmp");
                }
                // Reset DebugSkeleton Buffer
                if (paraminfo.bDebugSkeleton)
                {
                    DebugSkeletonPrepareImage(inspBuffer.openBuffer, infoInsp);
                }
                #endregion

                #region 直向
                // The second group repeats both passes for the lines in lineinfo.pv and reports
                // them as VERTICAL, with DIR_HORIZONTAL taking the place of DIR_VERTICAL among the
                // gauge directions.
                iLineMax = lineinfo.pv.Count();

                #region 直向_直線檢測
                bShiftBoundary = false;
                for (int curV = 0; curV < iLineMax; curV++)
                {
                    // As in the first group, the per-line lists are parallel and read at index -
                    // 1, index and index + 1, so each must hold at least as many entries as pv.
                    List<Point> pv   = lineinfo.pv[curV];
                    List<bool> blwv  = lineinfo.blwv[curV];
                    List<int>  wdv   = lineinfo.wdv[curV];
                    List<int>  regv  = lineinfo.regv[curV];
                    List<int>  dirv  = lineinfo.dirv[curV];
                    List<PointF> fextv = lineinfo.fextv[curV];
                    int iEdgeMax = pv.Count();
                    int dataNum = Math.Min(iEdgeMax + 20, lineinfo.iBufferSize);
                    int iEdgeNum = 0;
                    int iLW1 = 0, iLW2 = 0;
                    int iLWMin1 = 0, iLWMin2 = 0;
                    int iOPCheck1 = 0, iOPCheck2 = 0;
                    int iLW1_44 = 0, iLW2_44 = 0;
                    int iOPCheckIndex = 0;
                    int staggered = 0, staggered45 = 0;
                    int iMaskStep = 0;
                    //
                    tmpDefectList.Clear();
                    // The shared work arrays still hold the last line of the first group, so the
                    // same per-line clear is needed here before the running totals start again.
                    Array.Clear(fGdWdSum, 0, dataNum);
                    Array.Clear(fGdWdCount, 0, dataNum);
                    Array.Clear(fWd, 0, dataNum);
                    Array.Clear(fWdSum, 0, dataNum);
                    Array.Clear(fWdCount, 0, dataNum);
                    Array.Clear(uiThresholdSum, 0, dataNum);
                    Array.Clear(uiThresholdCount, 0, dataNum);
                    Array.Clear(fShiftAry, 0, dataNum);
                    Array.Clear(fPreShiftAry, 0, dataNum);
                    Array.Clear(fPreShiftSum, 0, dataNum);
                    Array.Clear(fPreShiftCount, 0, dataNum);
                    Array.Clear(ptDBLineSkeleton, 0, dataNum);
                    pv.CopyTo(ptDBLineSkeleton);
                    cache_fwdv_i.Clear();
                    // A fresh copy of this line's reference widths from lineinfo.fwdv, so the etch
                    // scaling changes only the copy.
                    cache_fwdv_i.AddRange(lineinfo.fwdv[curV]);
                    iShift = 0;
                    preIndex = -1;
                    // Sample 0 is never measured, so sample 1 is measured, not copied.
                    bShiftBoundary = true;
                    //
                    dbTotalCount += iEdgeMax; // debug info only!!
                    stopwatch.Start();
                    // The same threshold arrays as in the first group are rebuilt from this line's
                    // reference widths; with reference 12 and WidthMinFloat 0.8 the dent threshold
                    // is 9.6.
                    for (int index = 1; index < iEdgeMax - 1; index++)
                    {
                        if (paraminfo.fLineEtch != 1)
                        {
                            cache_fwdv_i[index] *= paraminfo.fLineEtch;
                        }
                        fDentWidth[index] = cache_fwdv_i[index] * WidthMinFloat;
                        fExtraWidth[index] = cache_fwdv_i[index] * WidthMaxFloat;
                        fWdInsufficient[index] = cache_fwdv_i[index] * WidthInsufficientFloat;
                        fWdExcessive[index] = cache_fwdv_i[index] * WidthExcessiveFloat;
                    }
                    //
                    if (lineinfo.epv[curV, 0] <= 0) {
                        tmpStart = 1;
                    }
                    else {
                        tmpStart = lineinfo.epv[curV,0];
                    }
                    if (lineinfo.epv[curV, 1] >= (iEdgeMax-1)) {
                        tmpEnd = iEdgeMax-1;
                    }
                    else {
                        tmpEnd = lineinfo.epv[curV,1];
                    }
                    iLWMin1 = tmpStart + paraminfo.ep;
                    iLWMin2 = tmpEnd - paraminfo.ep;
                    // Calibration and shift adjustment work on this line's pv data; without them
                    // fPreShiftAry stays zero and every shift is 0.
                    if (paraminfo.bCalibrate)
                    {
                        LineSkeletonCalibration(infoInsp, inspRange, paraminfo, ptmShifts, pv, wdv, blwv, regv, dirv, usSide, ref fPreShiftAry, ref fPreShiftSum, ref fPreShiftCount);
                    }
                    if (paraminfo.bSkeletonAdjust)
                    {
                        SkeletonShiftAdjust(pv, dirv, iLWMin1, iLWMin2, fPreShiftSum, fPreShiftCount, fSkeleAdj, ref fPreShiftAry);
                    }
                    for (int index = 1; index < iEdgeMax - 1; index++)
                    {
                        ptLW = pv[index];
                        // The running totals are carried forward before the sample's own values
                        // are added, so a rejected or skipped sample still holds the previous
                        // total.
                        uiThresholdSum[index] += uiThresholdSum[index - 1];
                        uiThresholdCount[index] += uiThresholdCount[index - 1];
                        fGdWdSum[index] += fGdWdSum[index - 1];
                        fGdWdCount[index] += fGdWdCount[index - 1];
                        fWdSum[index] += fWdSum[index - 1];
                        fWdCount[index] += fWdCount[index - 1];

                        // Debug breakpoint by line index or skeleton pos.
                        if ((curV == ptBreakLineIndex.X && index == ptBreakLineIndex.Y) ||
                            (ptLW.X == ptBreakCoordinate.X && ptLW.Y == ptBreakCoordinate.Y))
                        {
                            preIndex = iCurTestIdx = index;
                            Console.WriteLine("\nV,ptLW:"+ptLW.ToString()+ ",Line:" + curV + ",Index:" + index);
                        }
                        else
                        {
                            iCurTestIdx = -1;
                        }

                        int tmpWidth = wdv[index];
                        iLW1 = -1;
                        // Samples outside lineMin..lineMax or with a false blwv entry are dropped
                        // and force the next sample to be measured in full.
                        if ((tmpWidth > paraminfo.lineMax) || (tmpWidth < paraminfo.lineMin) || !blwv[index])
                        {
                            avgs[index] = 0;
                            bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                            bShiftBoundary = true;
                        }
                        else
                        {
                            ptAreaShift = ptmShifts[regv[index]];
                            ptLW.X += ptAreaShift.X;
                            ptLW.Y += ptAreaShift.Y;
                            if (iCurTestIdx != -1) {
                                Console.WriteLine("V,Idx:" + regv[index] + ",ptAreaShift:" + ptAreaShift.ToString() + ",ptLW:" + ptLW.ToString());
                            }
                            // The region-shifted point must lie at least one pixel inside the
                            // image and inside the half-open inspRange.
                            if ((ptLW.X <= 0) || (ptLW.X >= (infoInsp.width - 1)) ||
                                (ptLW.Y <= 0) || (ptLW.Y >= (infoInsp.height - 1)))
                            {
                                avgs[index] = 0;
                                bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                                bShiftBoundary = true;
                            }
                            else if ((ptLW.X >= inspRange.orgx) && (ptLW.X < (inspRange.orgx + inspRange.width)) &&
                                     (ptLW.Y >= inspRange.orgy) && (ptLW.Y < (inspRange.orgy + inspRange.height)))
                            {
                                if (infoNoInspect != null)
                                {
                                    //
                                    // Dot'n Rebuild Comparison
                                    //
                                    #region 插断路检查
                                    byte* imgPt = (byte*)infoImageBestThreshold.pImgMem.ToPointer();
                                    int rpitch = infoImageBestThreshold.rowpitch;
                                    byte* ptnoinsp = (imgPt + ptLW.Y * rpitch + ptLW.X);
                                    if (*ptnoinsp == 255)
                                    {
                                        avgs[index] = 0;
                                        bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                                        bShiftBoundary = true;
                                        continue;
                                    }
                                    #endregion
                                }

                                if (paraminfo.bDebugSkeleton) {
                                    DebugSkeletonSetPoint(inspBuffer.openBuffer, ptLW, index, 0, 0, 255);
                                }
                                ptOP = ptLW;
                                // A width of 20 gives iRangeH 5, iRange 10 and an open length of
                                // 10 centred on the skeleton.
                                iRangeH = tmpWidth >> 2;
                                iRange = iRangeH + iRangeH;
                                iLengthLW = tmpWidth;
                                bOpenInspBuffer[index] = bWdMinPara[index] = bWdMinPara2[index] = true;

                                bWdDeftDent[index] = bWdDeftExtra[index] = bWdInsufficient[index] = bWdExcessive[index] = 
                                bSkewDeft[index] = bLineShade[index] = ReverseHV = false;
                                target = cache_fwdv_i[index];
                                if (tmpWidth <= 20)
                                {
                                    iTarLW = iLengthLW + (tmpWidth >> 1);
                                }
                                else
                                {
                                    iTarLW = iLengthLW + 10;
                                }
                                stopwatch2.Start();
                                iGaugeExtRangeTmp = iGaugeExtRange;
                                iGaugeExtRangeTmp45 = iGaugeExtRange45;
                                iGaugeExtRangeTmp2 = iGaugeExtRange2;
                                iGaugeExtRangeTmp245 = iGaugeExtRange245;
                                // The extension temporaries are reset from the base values and
                                // then may be changed per sample from fextv.
                                GaugeExtRangeCheck(paraminfo.bGaugeExtRange, paraminfo.bGaugeExtRangeProtect, fextv, index, ref iGaugeExtRangeTmp, ref iGaugeExtRangeTmp2, ref iGaugeExtRangeTmp45, ref iGaugeExtRangeTmp245);
                                switch (dirv[index])
                                {
                                    // For DIR_HORIZONTAL a shift s moves the point along x and the
                                    // gauge runs along one row with a pointer step of 1: a width
                                    // of 14 with extension 5 starts 12 pixels left of the skeleton
                                    // and spans 24 pixels.
                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_HORIZONTAL:
                                        iShift = (int)fPreShiftAry[index];
                                        ptLW.X += iShift;
                                        fShiftAry[index] = iShift;
                                        ptDBLineSkeleton[index].X = ptLW.X;
                                        ptDBLineSkeleton[index].Y = ptLW.Y;

                                        if (paraminfo.bOpenCheck)
                                        {
                                            iLengthOP = tmpWidth - iRange;
                                            ptOP = ptLW;
                                            ptOP.X -= (iLengthOP >> 1);
                                            BoundaryProtectionV(ref ptOP, ref iLengthOP, infoInsp.width, ref ReverseHV);
                                        }
                                        //
                                        iLengthLW = tmpWidth + iGaugeExtRangeTmp2;
                                        ptLW.X -= ((tmpWidth >> 1) + iGaugeExtRangeTmp);
                                        ptLWExt.X = iGaugeExtRangeTmp;
                                        ptLWExt.Y = iGaugeExtRangeTmp2 - iGaugeExtRangeTmp;
                                        BoundaryProtectionV(ref ptLW, ref iLengthLW, infoInsp.width, ref ReverseHV);
                                        //
                                        ptLWPos = ptLW;
                                        ptLWPos.X += iLengthLW;
                                        iRightLeftRange = 1;
                                        staggered = 1;
                                        staggered45 = 0;
                                        break;

                                    // DIR_45 is handled as in the first group: a shift moves the
                                    // point by (-s, +s), the gauge starts up and to the right and
                                    // steps one row down and one column left.
                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_45:
                                        iShift = (int)fPreShiftAry[index];
                                        ptLW.X -= iShift;
                                        ptLW.Y += iShift;
                                        fShiftAry[index] = iShift;
                                        ptDBLineSkeleton[index].X = ptLW.X;
                                        ptDBLineSkeleton[index].Y = ptLW.Y;

                                        if (paraminfo.bOpenCheck)
                                        {
                                            iLengthOP = tmpWidth - iRange;
                                            ptOP = ptLW;
                                            ptOP.Y -= (iLengthOP >> 1);
                                            ptOP.X += (iLengthOP >> 1);
                                            BoundaryProtection45(ref ptOP, ref iLengthOP, infoInsp.width, infoInsp.height, ref ReverseHV);
                                        }
                                        //
                                        target = cache_fwdv_i[index] / c45;
                                        iLengthLW = tmpWidth + iGaugeExtRangeTmp245;
                                        ptLW.X += ((int)target >> 1) + iGaugeExtRangeTmp45;
                                        ptLW.Y -= ((int)target >> 1) + iGaugeExtRangeTmp45;
                                        ptLWExt.X = iGaugeExtRangeTmp45;
                                        ptLWExt.Y = iGaugeExtRangeTmp245 - iGaugeExtRangeTmp45;
                                        BoundaryProtection45(ref ptLW, ref iLengthLW, infoInsp.width, infoInsp.height, ref ReverseHV);
                                        //
                                        ptLWPos = ptLW;
                                        ptLWPos.X -= iLengthLW;
                                        ptLWPos.Y += iLengthLW;
                                        //
                                        iRightLeftRange = infoInsp.rowpitch - 1;
                                        staggered = -1;
                                        staggered45 = 1;
                                        break;

                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_VERTICAL:
                                        break;

                                    // DIR_135 is handled as in the first group: a shift moves the
                                    // point by (+s, +s), and the gauge steps one row down and one
                                    // column right.
                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_135:
                                        iShift = (int)fPreShiftAry[index];
                                        ptLW.X += iShift;
                                        ptLW.Y += iShift;
                                        fShiftAry[index] = iShift;
                                        ptDBLineSkeleton[index].X = ptLW.X;
                                        ptDBLineSkeleton[index].Y = ptLW.Y;

                                        if (paraminfo.bOpenCheck)
                                        {
                                            iLengthOP = tmpWidth - iRange;
                                            ptOP = ptLW;
                                            ptOP.Y -= (iLengthOP >> 1);
                                            ptOP.X -= (iLengthOP >> 1);
                                            BoundaryProtection135(ref ptOP, ref iLengthOP, infoInsp.width, infoInsp.height, ref ReverseHV);
                                        }
                                        //
                                        target = cache_fwdv_i[index] / c45;
                                        iLengthLW = tmpWidth + iGaugeExtRangeTmp245;
                                        ptLW.X -= ((int)target >> 1) + iGaugeExtRangeTmp45;
                                        ptLW.Y -= ((int)target >> 1) + iGaugeExtRangeTmp45;
                                        ptLWExt.X = iGaugeExtRangeTmp45;
                                        ptLWExt.Y = iGaugeExtRangeTmp245 - iGaugeExtRangeTmp45;
                                        BoundaryProtection135(ref ptLW, ref iLengthLW, infoInsp.width, infoInsp.height, ref ReverseHV);
                                        //
                                        ptLWPos = ptLW;
                                        ptLWPos.X += iLengthLW;
                                        ptLWPos.Y += iLengthLW;
                                        //
                                        iRightLeftRange = infoInsp.rowpitch + 1;
                                        staggered = 1;
                                        staggered45 = 1;
                                        break;
                                }

                                if (paraminfo.bDebugSkeleton)
                                {
                                    DebugSkeletonSetPoint(inspBuffer.openBuffer, ptDBLineSkeleton[index], index, 0, 255, 0);
                                }
                                if (iCurTestIdx != -1) {
                                    Console.WriteLine("V,Dir:" + dirv[index] + ",Shift:" + iShift);
                                    Console.WriteLine("V,GaugeExtRange:" + fextv[index].ToString()+","+ptLWExt.ToString());
                                    Console.WriteLine("V,ptSkeleton:" + ptDBLineSkeleton[index].ToString());
                                    Console.WriteLine("V,ptLW:" + ptLW.ToString() + ",iLengthLW:" + iLengthLW);
                                    Console.WriteLine("V,ptOP:" + ptOP.ToString() + ",iLengthOP:" + iLengthOP);
                                    Console.WriteLine("V,CAM Width:" + wdv[index] + ",Golden Width:" + cache_fwdv_i[index].ToString("#0.00"));
                                }
                                stopwatch2.Stop();  // debug info only!!

                                // Both gauge ends must lie inside inspRange, otherwise the sample
                                // is dropped.
                                if ((ptLW.X >= inspRange.orgx && ptLW.X < (inspRange.orgx + inspRange.width) && 
                                     ptLW.Y >= inspRange.orgy && ptLW.Y < (inspRange.orgy + inspRange.height)) &&
                                    (ptLWPos.X >= inspRange.orgx && ptLWPos.X < (inspRange.orgx + inspRange.width) && 
                                     ptLWPos.Y >= inspRange.orgy && ptLWPos.Y < (inspRange.orgy + inspRange.height)))
                                {
                                    if (infoNoInspect != null)
                                    {
                                        #region 插断路像素检查
                                        byte* imgPt = (byte*)infoImageBestThreshold.pImgMem.ToPointer();
                                        int rpitch = infoImageBestThreshold.rowpitch;
                                        // For DIR_HORIZONTAL the far end is iLengthLW pixels to
                                        // the right on the same row; only the two end pixels are
                                        // compared with 255.
                                        byte* ptnoinsp = imgPt + ptLW.Y * rpitch + ptLW.X;
                                        byte* ptnoinspEnd = ptnoinsp + (staggered45 * rpitch + staggered) * iLengthLW;
                                        if (*ptnoinsp == 255 || *ptnoinspEnd == 255)
                                        {
                                            avgs[index] = 0;
                                            bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                                            bShiftBoundary = true;
                                            continue;
                                        }
                                        #endregion
                                    }

                                    dbLWCheckCount++; // debug info only!!
                                    // The reference sum takes every sample whose gauge passed,
                                    // while the count skips zero references.
                                    fGdWdSum[index] += cache_fwdv_i[index];
                                    if (cache_fwdv_i[index] > 0)
                                    {
                                        fGdWdCount[index]++;
                                    }
                                    // The speedup copy follows the same rule as in the first
                                    // group, reusing the previous sample only when it was measured
                                    // and has the same direction.
                                    if (paraminfo.bSpeedup && 
                                       (index % paraminfo.iSpeedUpJump != 0) &&
                                       !bShiftBoundary && (dirv[index] == dirv[index-1]))
                                    {
                                        #region for 加速測試用 : 利用前面的計算結果，避免多餘的計算
                                        int iPrevIdx = index - 1;
                                        fWd[index] = fWd[iPrevIdx];
                                        bWdMinPara2[index] = bWdMinPara2[iPrevIdx];
                                        bWdMinPara[index] = bWdMinPara[iPrevIdx];
                                        bWdDeftDent[index] = bWdDeftDent[iPrevIdx];
                                        bWdDeftExtra[index] = bWdDeftExtra[iPrevIdx];
                                        bWdInsufficient[index] = bWdInsufficient[iPrevIdx];
                                        bWdExcessive[index] = bWdExcessive[iPrevIdx];
                                        avgs[index] = avgs[iPrevIdx];
                                        uiThresholdSum[index] += avgs[index];
                                        if (avgs[index] > 0)
                                        {
                                            uiThresholdCount[index]++;
                                        }
                                        fWdSum[index] += fWd[index];
                                        if (fWd[index] > 0)
                                        {
                                            fWdCount[index]++;
                                        }
                                        #endregion
                                    }
                                    else
                                    {
                                        stopwatch3.Start();
                                        // The gauge and width decision are the same calls as in
                                        // the first group, run with this sample's start, length
                                        // and pointer step.
                                        iOPCheckIndex = EdgeSubPixel(infoInsp, ptLW, iLengthLW, iRightLeftRange, true,
                                                                     paraminfo.iGaugeCalcuMethod, paraminfo.GradThreshold, paraminfo.MinAmplitude, openGrayMax,
                                                                     vGrays, firder, ref edgeArray, ref strArray, ref iThCount);
                                        fWd[index] = LineEdgeWidthDecision(paraminfo, edgeArray, strArray, iThCount, iOPCheckIndex,
                                                                           ReverseHV, target, WidthDentRatio, WidthMaxFloat, 
                                                                           ref iLW1, ref iLW2, ref bWdMinPara[index], ref bWdDeftDent[index], ref bWdDeftExtra[index]);
                                        if (iCurTestIdx != -1)
                                        {
                                            Console.WriteLine("V,Insp Width(Gauge):" + fWd[index].ToString("#0.00"));
                                        }
                                        // A zero gauge width falls back to BinaryWidth and clears
                                        // bWdMinPara2, keeping the value out of the width sum,
                                        // Dent2, Extra2 and the mask.
                                        if (fWd[index] == 0)
                                        {
                                            fWd[index] = BinaryWidth(infoInsp, ptLW, iLengthLW, tmpWidth, iRightLeftRange, openGrayMax, vGrays, ref iBw);
                                            bWdMinPara2[index] = false;
                                            dbLWFailCount++;   // debug info only!!
                                            if (iCurTestIdx != -1)
                                            {
                                                Console.WriteLine("V,Insp Width(Binary):" + fWd[index].ToString("#0.00"));
                                            }
                                        }
                                        if (ReverseHV) {
                                            bWdMinPara2[index] = false;
                                        }
                                        if (dirv[index] == (int)UTDEFINE.TYPE_DIRHV.DIR_45 ||
                                            dirv[index] == (int)UTDEFINE.TYPE_DIRHV.DIR_135)
                                        {
                                            // Diagonal widths are scaled by c45; horizontal ones
                                            // stay as measured, since their gauge steps one pixel
                                            // at a time.
                                            fWd[index] *= c45;
                                        }
                                        bWdDeftDent[index] = bWdDeftExtra[index] = bWdInsufficient[index] = bWdExcessive[index] = false;
                                        // Width flags are set only where the sample and both
                                        // neighbours share a direction, each against all three
                                        // neighbouring thresholds.
                                        if (dirv[index] == dirv[index - 1] && dirv[index] == dirv[index + 1])
                                        {
                                            if (fWd[index] < fDentWidth[index] && fWd[index] < fDentWidth[index - 1] && fWd[index] < fDentWidth[index + 1])
                                            {
                                                bWdDeftDent[index] = true;
                                            }
                                            if (fWd[index] > fExtraWidth[index] && fWd[index] > fExtraWidth[index - 1] && fWd[index] > fExtraWidth[index + 1])
                                            {
                                                bWdDeftExtra[index] = true;
                                            }
                                            if (iCurTestIdx != -1)
                                            {
                                                Console.WriteLine("V,Dent:" + bWdDeftDent[index] + ",Extra:" + bWdDeftExtra[index]);
                                            }
                                            //
                                            if (fWd[index] < fWdInsufficient[index] && fWd[index] < fWdInsufficient[index - 1] && fWd[index] < fWdInsufficient[index + 1])
                                            {                             //for line width insufficient
                                                bWdInsufficient[index] = true;
                                            }
                                            if (fWd[index] > fWdExcessive[index] && fWd[index] > fWdExcessive[index - 1] && fWd[index] > fWdExcessive[index + 1])
                                            {                             //for line width excessive
                                                bWdExcessive[index] = true;
                                            }
                                            if (iCurTestIdx != -1)
                                            {
                                                Console.WriteLine("V,Insufficient:" + bWdInsufficient[index] + ",Excessive:" + bWdExcessive[index]);
                                            }
                                        }

                                        // With reference 12, a width enters the running sum only
                                        // if it lies strictly between 1.2 and 22.8 and bWdMinPara2
                                        // is set.
                                        if (bWdMinPara2[index] && fWd[index] > cache_fwdv_i[index] * fWdValidMin && fWd[index] < cache_fwdv_i[index] * fWdValidMax)
                                        {
                                            fWdSum[index] += fWd[index];
                                            if (fWd[index] > 0)
                                            {
                                                fWdCount[index]++;
                                            }
                                        }
                                        stopwatch3.Stop();  // debug info only!!
                                        stopwatch4.Start(); // debug info only!!
                                        #region OpenCheck AvgOpen
                                        if (paraminfo.bOpenCheck || paraminfo.bLineLightCheck || paraminfo.bLineShade || paraminfo.bCreateLineMask)
                                        {
                                            if (iLW1 > -1)
                                            {
                                                // The open segment runs between the chosen edges:
                                                // edges 2.2 and 9.6 give a start 3 steps along the
                                                // gauge and a length of 9 - 3 = 6.
                                                iLW1 = (int)Math.Ceiling(edgeArray[iLW1]);
                                                ptOP.X = ptLW.X + iLW1 * staggered;
                                                ptOP.Y = ptLW.Y + iLW1 * staggered45;
                                                //
                                                iLengthOP = (int)edgeArray[iLW2] - iLW1;
                                                if (iLengthOP == 0)
                                                {
                                                    iLengthOP = 1;
                                                }
                                            }
                                            else if (paraminfo.bOpenSkeleCAMWidth && bWdMinPara2[index])
                                            {
                                                #region for 避免ptLW chafs參數設定過小時 交叉點會有不能實現狀況
                                                // With bOpenSkeleCAMWidth and a trusted width but no
                                                // usable edges, the segment is centred on the
                                                // calibrated point with the reference length.
                                                ptOP = ptDBLineSkeleton[index];
                                                iLengthOP = (int)target;
                                                if (iLengthOP > 1)
                                                {
                                                    ptOP.X = ptOP.X - staggered * (iLengthOP >> 1);
                                                    ptOP.Y = ptOP.Y - staggered45 * (iLengthOP >> 1);
                                                }
                                                #endregion
                                            }
                                            else if (fWd[index] == 0)
                                            {
                                                ptOP = ptDBLineSkeleton[index];
                                                iLengthOP = 1;
                                            }
                                            // The gray average is written into avgs[index]; the
                                            // shade segment then extends the open segment by
                                            // iLineShadeExt at each end.
                                            bool bBoundaryCheck = GrayLineAndAvgOpen(infoInsp, iRightLeftRange, ptOP, iLengthOP, openGrayMax, 
                                                                                     vGrays, ref avgs[index]);
                                            if (iCurTestIdx != -1) {
                                                Console.WriteLine("V,ptOP:" + ptOP.ToString() + ",iLengthOP:" + iLengthOP + ",avgs:"+ avgs[index]);
                                            }
                                            if (paraminfo.bLineShade)
                                            {
                                                iShadeLength = iLengthOP + (paraminfo.iLineShadeExt << 1);
                                                ptLineShade.X = ptOP.X - staggered * paraminfo.iLineShadeExt;
                                                ptLineShade.Y = ptOP.Y - staggered45 * paraminfo.iLineShadeExt;
                                                BoundaryProtection(ref ptLineShade, ref iShadeLength, infoInsp.width, infoInsp.height, dirv[index], ref ReverseHV);
                                                bLineShade[index] = LineShade(infoInsp, iRightLeftRange, ptLineShade, iShadeLength, paraminfo, avgs[index]);
                                            }
                                            // The mask step per direction is 1 for DIR_HORIZONTAL,
                                            // rowpitch - 1 for DIR_45 and rowpitch + 1 for
                                            // DIR_135, in the mask image's own rowpitch.
                                            if (index >= iLWMin1 && index < iLWMin2 && paraminfo.bCreateLineMask && outputLineMask != null && bWdMinPara2[index] && iLengthOP > 1)
                                            {
                                                iMaskStep = 0; // value 0 is default value
                                                switch (dirv[index])
                                                {
                                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_HORIZONTAL:
                                                        iMaskStep = 1;
                                                        break;
                                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_45:
                                                        iMaskStep = outputLineMask.rowpitch - 1;
                                                        break;
                                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_VERTICAL:
                                                        break;
                                                    case (int)UTDEFINE.TYPE_DIRHV.DIR_135:
                                                        iMaskStep = outputLineMask.rowpitch + 1;
                                                        break;
                                                }
                                                DrawLineMask(outputLineMask, ptOP, iMaskStep, iLengthOP);
                                            }
                                            // Only non-zero gray averages are counted, so averages
                                            // drawn from these totals leave out samples with no
                                            // gray value.
                                            uiThresholdSum[index] += avgs[index];
                                            if (avgs[index] > 0)
                                            {
                                                uiThresholdCount[index]++;
                                            }
                                        }
                                        #endregion
                                        stopwatch4.Stop();      // debug info only!!
                                        if (cache_fwdv_i[index] != 0)
                                        {
                                            // With reference 12 and lineSkewPercent 0.25 the limit
                                            // is 3, so a shift of 4 sets the flag.
                                            if (paraminfo.bLineSkewCheck && Math.Abs(iShift) > 2) // line calibration procedure is repeated , it cause of bLineSkewCheck record defect twice. (this condition is a temporary solution.)
                                            {
                                                if (Math.Abs(iShift) > (cache_fwdv_i[index] * paraminfo.lineSkewPercent))
                                                {
                                                    bSkewDeft[index] = true;
                                                }
                                            }
                                            if (paraminfo.bLineSkewDirectReport)
                                            {
                                                if (Math.Abs(iShift) >= paraminfo.iLineSkewDRShiftTh)
                                                {
                                                    bSkewDeft[index] = true;
                                                }
                                            }
                                        }
                                        bShiftBoundary = false;
                                    }
                                    // Samples counted here include copied ones; a line with none
                                    // gets no detection pass.
                                    iEdgeNum++;
                                }
                                else
                                {
                                    avgs[index] = 0;
                                    bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                                    bShiftBoundary = true;
                                }
                            }
                            else
                            {
                                avgs[index] = 0;
                                bOpenInspBuffer[index] = bWdMinPara[index] = bLineShade[index] = bWdMinPara2[index] = bSkewDeft[index] = false;
                                bShiftBoundary = true;
                            }
                        }
                    } // index loop
                    
                    if (iEdgeNum != 0)
                    {
                        #region skew calibration
                        if (paraminfo.bLineSkewCheck || paraminfo.bLineSkewDirectReport)
                        {
                            // The skew averages are computed from this line's shifts; the values
                            // kept across lines continue from the first group.
                            LineSkewCalAvg(bWdMinPara, fShiftAry, dirv, iEdgeMax, fGaugeExtRange, listLineSkew, ref currentOpenOffsetAvg, ref lastOpenOffsetAvg);
                            if (paraminfo.bLineSkewOrgSkeltonPos)
                            {
                                for (int i = 0; i < fGaugeExtRange.Length; i++)
                                {
                                    fGaugeExtRange[i] = 0;
                                }
                                currentOpenOffsetAvg = 0;
                            }
                        }
                        if (paraminfo.bDebugSkeleton)
                        {
                            DebugSkeletonLineSkew(inspBuffer.openBuffer, bSkewDeft, iEdgeMax);
                        }
                        #endregion
                        //
                        stopwatch.Stop();   // debug info only!!
                        stopwatch5.Start(); // debug info only!!
                        //
                        if (lineinfo.epv[curV, 0] <= 0) {
                            tmpStart = 1;
                        }
                        else {
                            tmpStart = lineinfo.epv[curV,0];
                        }
                        if (lineinfo.epv[curV, 1] >= (iEdgeMax-1)) {
                            tmpEnd = iEdgeMax-1;
                        }
                        else {
                            tmpEnd = lineinfo.epv[curV,1];
                        }
                        //
                        if (bC45BoundaryProtection)
                        {
                            // The width section range is trimmed by ep2 from the epv markers,
                            // starting no lower than 2 and ending no higher than iEdgeMax - 2 when
                            // a marker is open.
                            if (lineinfo.epv[curV, 0] != -1 && (tmpStart + paraminfo.ep2) >= 2)
                            {
                                iLW1_44 = tmpStart + paraminfo.ep2;
                            }
                            else
                            {
                                iLW1_44 = 2;
                            }
                            if (lineinfo.epv[curV, 1] != iEdgeMax + 1 && (iEdgeMax - tmpEnd + paraminfo.ep2) >= 2)
                            {
                                iLW2_44 = tmpEnd - paraminfo.ep2;
                            }
                            else
                            {
                                iLW2_44 = iEdgeMax - 2;
                            }
                            if (iEdgeMax >= 4)
                            {
                                // The first two and last two samples lose their width flags so no
                                // width run starts at a line end.
                                bWdDeftDent[0] = bWdDeftDent[1] = bWdDeftDent[iEdgeMax - 2] = bWdDeftDent[iEdgeMax - 1] = false;
                                bWdDeftExtra[0] = bWdDeftExtra[1] = bWdDeftExtra[iEdgeMax - 2] = bWdDeftExtra[iEdgeMax - 1] = false;
                                bWdInsufficient[0] = bWdInsufficient[1] = bWdInsufficient[iEdgeMax - 2] = bWdInsufficient[iEdgeMax - 1] = false;
                                bWdExcessive[0] = bWdExcessive[1] = bWdExcessive[iEdgeMax - 2] = bWdExcessive[iEdgeMax - 1] = false;
                            }
                        }
                        //
                        if (lineinfo.epv[curV, 0] == -1)
                        {
                            // The open, skew and width bounds are trimmed by ep unless the marker
                            // is -1 at the start or iEdgeMax + 1 at the end; iLW1 and iLW2 become
                            // the bounds a reported position must fall within.
                            iOPCheck1 = tmpStart;
                            iLWMin1 = tmpStart;
                            iLW1 = tmpStart;
                        }
                        else
                        {
                            iOPCheck1 = tmpStart + paraminfo.ep;
                            iLWMin1 = tmpStart + paraminfo.ep;
                            iLW1 = tmpStart + paraminfo.ep;
                        }
                        if (lineinfo.epv[curV, 1] == (iEdgeMax + 1))
                        {
                            iOPCheck2 = tmpEnd;
                            iLWMin2 = tmpEnd;
                            iLW2 = tmpEnd;
                        }
                        else
                        {
                            iOPCheck2 = tmpEnd - paraminfo.ep;
                            iLWMin2 = tmpEnd - paraminfo.ep;
                            iLW2 = tmpEnd - paraminfo.ep;
                        }

                        // Any iOpenLeftRightDiffTh other than 255 narrows the open and light range
                        // by iOpenCheckPitch at both ends.
                        if (paraminfo.iOpenLeftRightDiffTh != 255)
                        {
                            iLWMin1 += paraminfo.iOpenCheckPitch;
                            iLWMin2 -= paraminfo.iOpenCheckPitch;
                        }

                        iLWMinIdx = iLineWMinNum = iLineWMinIdx = 0;
                        iLWMaxIdx = iLineWMaxNum = iLineWMaxIdx = 0;
                        fLineWMinSum = fLineWMaxSum = 0.0f;

                        // All cursors restart at the beginning of their section on each line.
                        iLastLineWidthExcIdx = iLastLineWidthInsIdx = iLastExtraIdx = iLastDentIdx = iLW1_44;
                        iLastSkewOpenIdx = iOPCheck1;
                        iLastLineLWIdx = iLastLineOPIdx = iLWMin1;
                        iLineShadeCheckIndex = iLastExtra2Idx = iOPCheck1;

                        iLineLWSum = 0;
                        fCurrentWidthAvg = fSkewShift = 0.0f;

                        // A fresh cursor array per line, with one entry for each Dent2 parameter
                        // set.
                        fDent2IndexTmp = new int[paraminfo.paramLineDent2.Length];
                        for (int i = 0; i < fDent2IndexTmp.Length; i++)
                        {
                            fDent2IndexTmp[i] = iOPCheck1;
                        }

                        for (int index = tmpStart; index < tmpEnd; index++)
                        {
                            if (preIndex == index)
                            {
                                preIndex = index;
                            }
                            #region detect open, width problem
                            if (index >= iLWMin1 && index < iLWMin2)
                            {
                                #region OpenCheck
                                if (paraminfo.bOpenCheck && bOpenInspBuffer[index] && index == iLastLineLWIdx)
                                {
                                    // OpenDefectCheck returns the position and run values; a
                                    // position outside iLW1..iLW2 means nothing is recorded.
                                    iDefectPos = OpenDefectCheck(paraminfo, bOpenInspBuffer, bWdMinPara2, avgs, uiThresholdSum, uiThresholdCount, wdv,
                                                              iLW1, iLW2, index, ref iLastLineLWIdx, ref iLineLWSum, ref iLineLWCount, ref fCurrentWidthAvg);
                                    //
                                    if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                    {
                                        bool bOpenConfirmed = false;
                                        if (paraminfo.bOpenFullCheck)
                                        {
                                            bHistogramOpen = false;
                                            // Lines under 15 pixels wide at the defect position
                                            // get the histogram test first, and a confirmed result
                                            // skips OpenDefectFullCheck.
                                            if (wdv[iDefectPos] < 15)
                                            {
                                                bHistogramOpen = OpenDefectHistogramCheck(inspImgInfo, imgw, imgh, pv[iDefectPos], iLineLWCount, histogramVector);
                                            }
                                            if (bHistogramOpen || OpenDefectFullCheck(infoInsp, paraminfo, iLW1, iLW2, index, index + iLineLWCount,
                                                                          iLineLWCount, pv.ToArray(), dirv, wdv,
                                                                          avgs, uiThresholdSum, uiThresholdCount))
                                            {
                                                bOpenConfirmed = true;
                                            }
                                        }
                                        if (!paraminfo.bOpenFullCheck || bOpenConfirmed)
                                        {
                                            RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.OPEN,
                                                         (int)UTDEFINE.TYPE_VH.VERTICAL, 0, iLineLWSum, iLineLWCount, fCurrentWidthAvg, 0, curV, iDefectPos, index);
                                        }
                                    }
                                }
                                if (iLastLineLWIdx == index)
                                {
                                    iLastLineLWIdx++;
                                }
                                #endregion

                                #region LineLightCheck
                                if (paraminfo.bLineLightCheck && bOpenInspBuffer[index] && index == iLastLineOPIdx)
                                {
                                    // As in the first group, the light check receives the whole
                                    // range tmpStart..tmpEnd but is recorded only inside
                                    // iLW1..iLW2.
                                    iDefectPos = LineLightDefectCheck(paraminfo, bOpenInspBuffer, avgs, 
                                                                   uiThresholdSum, uiThresholdCount, wdv, 
                                                                   tmpStart, tmpEnd, index, ref iLastLineOPIdx, ref iLineLWSum, ref iLineLWCount, ref fCurrentWidthAvg);
                                    if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                    {
                                        RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_LIGHT,
                                                     (int)UTDEFINE.TYPE_VH.VERTICAL, 0, iLineLWSum, iLineLWCount, fCurrentWidthAvg, 0, curV, iDefectPos, index);
                                    }
                                }
                                if (iLastLineOPIdx == index)
                                {
                                    iLastLineOPIdx++;
                                }
                                #endregion
                            }
                            #endregion

                            #region detect skew sample-shifted, aka bSkewDeft
                            if (index >= iOPCheck1 && index < iOPCheck2)
                            {
                                if (bSkewDeft[index] && (paraminfo.bLineSkewCheck || paraminfo.bLineSkewDirectReport) && index == iLastSkewOpenIdx)
                                {
                                    // LineSkewCheck receives this line's shifts and references,
                                    // and returns the run value and shift for the record.
                                    iDefectPos = LineSkewCheck(paraminfo, bOpenInspBuffer, bSkewDeft, fShiftAry, currentOpenOffsetAvg, fGaugeExtRange, dirv, cache_fwdv_i, iLW2, index, ref iLastSkewOpenIdx, ref iLineLWCount, ref cgv1, ref fSkewShift);
                                    if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                    {
                                        RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_SKEW,
                                                     (int)UTDEFINE.TYPE_VH.VERTICAL, cgv1, 0, iLineLWCount, 0, fSkewShift, curV, iDefectPos, index);
                                    }
                                }
                                if (iLastSkewOpenIdx == index)
                                {
                                    iLastSkewOpenIdx++;
                                }
                                if (bLineShade[index] && paraminfo.bLineShade && index == iLineShadeCheckIndex)
                                {
                                    // The shade check runs at a flagged sample that matches its
                                    // cursor and returns the run length.
                                    iDefectPos = LineShadeDefectCheck(paraminfo, bLineShade, iLW1, iLW2, index, ref iLineShadeCheckIndex, ref iLineLWCount);
                                    if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                    {
                                        RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_SHADE,
                                                     (int)UTDEFINE.TYPE_VH.VERTICAL, 0, 0, iLineLWCount, 0, 0, curV, iDefectPos, index);
                                    }
                                }
                                if (iLineShadeCheckIndex == index)
                                {
                                    iLineShadeCheckIndex++;
                                }
                                #region Dent2 check
                                for (int i = 0; i < fDent2IndexTmp.Length; i++)
                                {
                                    if (paraminfo.paramLineDent2[i].bDent2Check && bWdMinPara2[index] && index == fDent2IndexTmp[i])
                                    {
                                        // Each Dent2 set uses its own cursor entry, passed by ref
                                        // so the checker can move it past a run.
                                        iDefectPos = WidthDentDefectCheck2(paraminfo.paramLineDent2[i], bWdMinPara2, fWd, fWdSum, fWdCount, cache_fwdv_i,
                                                                        fGdWdSum, fGdWdCount, dirv, iEdgeMax,
                                                                        iLW1, iLW2, index, ref fDent2IndexTmp[i], ref cgv1, ref iLineLWCount, ref fCurrentWidthAvg, ref fSkewShift);
                                        if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                        {
                                            float fCorrScore = 0;
                                            if (paraminfo.paramLineDent2[i].bDent2CorrelationFilter)
                                            {
                                                // The correlation point is the raw pv point of the
                                                // current sample moved by its region offset.
                                                Point ptCorr = new Point(pv[index].X + ptmShifts[regv[index]].X, pv[index].Y + ptmShifts[regv[index]].Y);
                                                fCorrScore = CorrelationFilter(infoInsp, inspRange, ptCorr, paraminfo.paramLineDent2[i].iDent2CorrelationSmallSize, paraminfo.paramLineDent2[i].iDent2CorrelationBigSize);
                                            }
                                            if (!paraminfo.paramLineDent2[i].bDent2CorrelationFilter || fCorrScore < paraminfo.paramLineDent2[i].fDent2CorrelationScore)
                                            {
                                                RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.DENT2,
                                                             (int)UTDEFINE.TYPE_VH.VERTICAL, cgv1, 0, iLineLWCount, fCurrentWidthAvg, fSkewShift, curV, iDefectPos, index, i);
                                            }
                                        }
                                    }
                                    if (fDent2IndexTmp[i] == index)
                                    {
                                        fDent2IndexTmp[i]++;
                                    }
                                }
                                #endregion
                                if (paraminfo.bExtra2Check && bWdMinPara2[index] && index == iLastExtra2Idx)
                                {
                                    // Extra2 follows the same rules as in the first group,
                                    // including the correlation filter.
                                    iDefectPos = WidthExtraDefectCheck2(paraminfo, true, bWdMinPara2, fWd, fWdSum, fWdCount, cache_fwdv_i,
                                                                     fGdWdSum, fGdWdCount, dirv, iEdgeMax, 
                                                                     iLW1, iLW2, index, ref iLastExtra2Idx, ref cgv1, ref iLineLWCount, ref fCurrentWidthAvg);
                                    if (iDefectPos >= iLW1 && iDefectPos < iLW2)
                                    {
                                        float fCorrScore = 0;
                                        if (paraminfo.bExtra2CorrelationFilter)
                                        {
                                            Point ptCorr = new Point(pv[index].X + ptmShifts[regv[index]].X, pv[index].Y + ptmShifts[regv[index]].Y);
                                            fCorrScore = CorrelationFilter(infoInsp, inspRange, ptCorr, paraminfo.iExtra2CorrelationSmallSize, paraminfo.iExtra2CorrelationBigSize);
                                        }
                                        if (!paraminfo.bExtra2CorrelationFilter || fCorrScore < paraminfo.fExtra2CorrelationScore)
                                        {
                                            RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.EXTRA2,
                                                         (int)UTDEFINE.TYPE_VH.VERTICAL, cgv1, 0, iLineLWCount, fCurrentWidthAvg, 0, curV, iDefectPos, index);
                                        }
                                    }
                                }
                                if (iLastExtra2Idx == index)
                                {
                                    iLastExtra2Idx++;
                                }
                            }
                            #endregion

                            #region detect dent, extra, insufficient, excessive problem
                            if (index >= iLW1_44 && index < iLW2_44)
                            {
                                #region DentCheck & ExtraCheck
                                if (bC45BoundaryProtection && bWdMinPara[index] && cache_fwdv_i[index] > 0)
                                {
                                    #region DentCheck
                                    if (bWdDeftDent[index] && paraminfo.bDentCheck && index == iLastDentIdx)
                                    {
                                        // The dent run here is recorded only when its average is
                                        // strictly below WidthCloseToMin times both neighbour
                                        // averages, e.g. below 9 next to averages of 10 with 0.9.
                                        WidthDefectCheck(paraminfo, bWdMinPara, bWdDeftDent, fWd, cache_fwdv_i,
                                                         iEdgeMax, paraminfo.Widthlength, ref cgv1, ref fLastWidthAvg, ref fNextWidthAvg, ref iLastDentIdx, ref iWidthDefectIdx, ref iLineLWCount, ref fCurrentWidthAvg);
                                        //
                                        if (cgv1 > 0 && cgv1 < fLastWidthAvg * WidthCloseToMin && cgv1 < fNextWidthAvg * WidthCloseToMin)
                                        {
                                            if (paraminfo.bLineWidthInsufficient && paraminfo.iLineWidthInsufficientLength > paraminfo.Widthlength &&
                                                iLineLWCount < paraminfo.iLineWidthInsufficientLength)
                                            {
                                                /* bypass to LINE_WIDTH_INSUFFICIENT */
                                            }
                                            else 
                                            {
                                                RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.DENT,
                                                        (int)UTDEFINE.TYPE_VH.VERTICAL, cgv1, 0, iLineLWCount, fCurrentWidthAvg, 0, curV, iWidthDefectIdx, index);
                                            }
                                        }
                                    }
                                    #endregion

                                    #region ExtraCheck
                                    if (bWdDeftExtra[index] && paraminfo.bExtraCheck && index == iLastExtraIdx)
                                    {
                                        // The extra run here must be strictly above
                                        // WidthCloseToMax times both neighbour averages, e.g.
                                        // above 12.5 next to averages of 10 with 1.25.
                                        WidthExtraCheck(paraminfo, bWdMinPara, bWdDeftExtra, fWd, dirv, cache_fwdv_i,
                                                        iEdgeMax, paraminfo.WidthExtraLength, ref cgv1, ref fLastWidthAvg, ref fNextWidthAvg, ref iLastExtraIdx, ref iWidthDefectIdx, ref iLineLWCount, ref fCurrentWidthAvg);
                                        //
                                        if (cgv1 > 0 && cgv1 > fLastWidthAvg * WidthCloseToMax && cgv1 > fNextWidthAvg * WidthCloseToMax)
                                        {
                                            if (paraminfo.bLineWidthExcessive && paraminfo.iLineWidthExcessiveLength > paraminfo.WidthExtraLength &&
                                                    iLineLWCount < paraminfo.iLineWidthExcessiveLength)
                                            {
                                                /* bypass to LINE_WIDTH_EXCESSIVE */
                                            }
                                            else
                                            {
                                                RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.EXTRA,
                                                        (int)UTDEFINE.TYPE_VH.VERTICAL, cgv1, 0, iLineLWCount, fCurrentWidthAvg, 0, curV, iWidthDefectIdx, index);
                                            }
                                        }
                                    }
                                    #endregion

                                    #region LineWidthInsufficientCheck
                                    if (bWdInsufficient[index] && paraminfo.bLineWidthInsufficient && index == iLastLineWidthInsIdx)
                                    {
                                        // The insufficient run here must be strictly below
                                        // WidthInsufficientCloseToMin times both neighbour
                                        // averages.
                                        WidthInsufficientCheck(paraminfo, bWdMinPara, bWdInsufficient, fWd, cache_fwdv_i, 
                                                         iEdgeMax, paraminfo.iLineWidthInsufficientLength, ref cgv1, ref fLastWidthAvg, ref fNextWidthAvg, ref iLastLineWidthInsIdx, ref iWidthDefectIdx, ref iLineLWCount, ref fCurrentWidthAvg);
                                        //
                                        if (cgv1 > 0 && cgv1 < fLastWidthAvg * WidthInsufficientCloseToMin && cgv1 < fNextWidthAvg * WidthInsufficientCloseToMin)
                                        {
                                            RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH_INSUFFICIENT,
                                                         (int)UTDEFINE.TYPE_VH.VERTICAL, cgv1, 0, iLineLWCount, fCurrentWidthAvg, 0, curV, iWidthDefectIdx, index);
                                        }
                                    }
                                    #endregion

                                    #region LineWidthExcessiveCheck
                                    if (bWdExcessive[index] && paraminfo.bLineWidthExcessive && index == iLastLineWidthExcIdx)
                                    {
                                        // The excessive run here must be strictly above
                                        // WidthExcessiveCloseToMax times both neighbour averages.
                                        WidthExcessiveCheck(paraminfo, bWdMinPara, bWdExcessive, fWd, dirv, cache_fwdv_i,
                                                        iEdgeMax, paraminfo.iLineWidthExcessiveLength, ref cgv1, ref fLastWidthAvg, ref fNextWidthAvg, ref iLastLineWidthExcIdx, ref iWidthDefectIdx, ref iLineLWCount, ref fCurrentWidthAvg);
                                        //
                                        if (cgv1 > 0 && cgv1 > fLastWidthAvg * WidthExcessiveCloseToMax && cgv1 > fNextWidthAvg * WidthExcessiveCloseToMax)
                                        {
                                            RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH_EXCESSIVE,
                                                         (int)UTDEFINE.TYPE_VH.VERTICAL, cgv1, 0, iLineLWCount, fCurrentWidthAvg, 0, curV, iWidthDefectIdx, index);
                                        }
                                    }
                                    #endregion

                                    #region WidthMin
                                    if (paraminfo.bWidthMinCheck)
                                    {
                                        // In this group every direction uses WidthMinFloatVer as
                                        // the width-min limit.
                                        if (fWd[index] < paraminfo.WidthMinFloatVer)
                                        {
                                            if (iLineWMinNum == 0)
                                            {
                                                iLineWMinNum = 1;
                                                iLineWMinIdx = iLWMinIdx = index;
                                                fLineWMinSum = fWd[index];
                                            }
                                            else if (iLineWMinIdx == (index - 1))
                                            {
                                                iLineWMinNum++;
                                                iLineWMinIdx = index;
                                                fLineWMinSum += fWd[index];
                                            }
                                            else
                                            {
                                                // A gap closes the old run and, when it reaches
                                                // WidthMinLength, reports its average at its middle
                                                // sample, e.g. 10..13 gives position 10 + 2 = 12.
                                                if (iLineWMinNum >= paraminfo.WidthMinLength)
                                                {
                                                    RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH,
                                                            (int)UTDEFINE.TYPE_VH.VERTICAL, fLineWMinSum / iLineWMinNum, 0, iLineWMinNum, 0, 0, curV, iLWMinIdx + (iLineWMinNum >> 1), index);
                                                }
                                                iLineWMinNum = 1;
                                                fLineWMinSum = fWd[index];
                                                iLineWMinIdx = iLWMinIdx = index;
                                            }
                                        }
                                        else
                                        {
                                            if (iLineWMinNum > 0)
                                            {
                                                if (iLineWMinNum >= paraminfo.WidthMinLength)
                                                {
                                                    RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH,
                                                            (int)UTDEFINE.TYPE_VH.VERTICAL, fLineWMinSum / iLineWMinNum, 0, iLineWMinNum, 0, 0, curV, iLWMinIdx + (iLineWMinNum >> 1), index);
                                                }
                                                iLineWMinNum = 0;
                                                fLineWMinSum = 0.0f;
                                            }
                                        }
                                    }
                                    #endregion

                                    #region WidthMax
                                    if (paraminfo.bWidthMaxCheck)
                                    {
                                        // In this group every direction uses WidthMaxFloatVer as
                                        // the width-max limit.
                                        if (fWd[index] > paraminfo.WidthMaxFloatVer)
                                        {
                                            if (iLineWMaxNum == 0)
                                            {
                                                iLineWMaxNum = 1;
                                                iLineWMaxIdx = iLWMaxIdx = index;
                                                fLineWMaxSum = fWd[index];
                                            }
                                            else if (iLineWMaxIdx == (index - 1))
                                            {
                                                iLineWMaxNum++;
                                                iLineWMaxIdx = index;
                                                fLineWMaxSum += fWd[index];
                                            }
                                            else
                                            {
                                                if (iLineWMaxNum >= paraminfo.WidthMaxLength)
                                                {
                                                    RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH_EX,
                                                            (int)UTDEFINE.TYPE_VH.VERTICAL, fLineWMaxSum / iLineWMaxNum, 0, iLineWMaxNum, 0, 0, curV, iLWMaxIdx + (iLineWMaxNum >> 1), index);
                                                }
                                                iLineWMaxNum = 1;
                                                fLineWMaxSum = fWd[index];
                                                iLineWMaxIdx = iLWMaxIdx = index;
                                            }
                                        }
                                        else
                                        {
                                            if (iLineWMaxNum > 0)
                                            {
                                                if (iLineWMaxNum >= paraminfo.WidthMaxLength)
                                                {
                                                    RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH_EX,
                                                            (int)UTDEFINE.TYPE_VH.VERTICAL, fLineWMaxSum / iLineWMaxNum, 0, iLineWMaxNum, 0, 0, curV, iLWMaxIdx + (iLineWMaxNum >> 1), index);
                                                }
                                                iLineWMaxNum = 0;
                                                fLineWMaxSum = 0.0f;
                                            }
                                        }
                                    }
                                    #endregion
                                }
                                #endregion

                                #region LineWitdh iLastDentIdx iLastExtraIdx iLastLineWidthInsIdx iLastLineWidthExcIdx
                                if (iLastDentIdx == index)
                                {
                                    iLastDentIdx++;
                                }
                                if (iLastExtraIdx == index)
                                {
                                    iLastExtraIdx++;
                                }
                                if (iLastLineWidthInsIdx == index)
                                {
                                    iLastLineWidthInsIdx++;
                                }
                                if (iLastLineWidthExcIdx == index)
                                {
                                    iLastLineWidthExcIdx++;
                                }
                                #endregion
                            }
                            #endregion
                            // More than iLineMaxDefectCount defects stop the scan, and the count
                            // test below then keeps the whole line out of DefectList.
                            if (tmpDefectList.Count > paraminfo.iLineMaxDefectCount)
                            {
                                break;
                            }
                        } // edge num loop
                        // A run still open at the end of the checked range is reported as if the
                        // next sample had ended it.
                        if (iLineWMinNum > 0 && iLineWMinNum >= paraminfo.WidthMinLength)
                        {
                            // A run still open at the end is reported with the sample after its
                            // last one as the closing index.
                            RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH,
                                    (int)UTDEFINE.TYPE_VH.VERTICAL, fLineWMinSum / iLineWMinNum, 0, iLineWMinNum, 0, 0, curV, iLWMinIdx + (iLineWMinNum >> 1), iLineWMinIdx + 1);
                        }
                        if (iLineWMaxNum > 0 && iLineWMaxNum >= paraminfo.WidthMaxLength)
                        {
                            RecordDefect(infoInsp, paraminfo, pv, ptmShifts, regv, ref tmpDefectList, DEFECT_TYPE.LINE_WIDTH_EX,
                                    (int)UTDEFINE.TYPE_VH.VERTICAL, fLineWMaxSum / iLineWMaxNum, 0, iLineWMaxNum, 0, 0, curV, iLWMaxIdx + (iLineWMaxNum >> 1), iLineWMaxIdx + 1);
                        }

                        // Only a line whose defect count stays within the maximum adds its defects
                        // to DefectList.
                        if (tmpDefectList.Count <= paraminfo.iLineMaxDefectCount)
                        {
                            DefectList.AddRange(tmpDefectList);
                        }
                        stopwatch5.Stop(); // debug info only!!
                        //
                    }
                } // curV loop pv count
                #endregion
                if (paraminfo.bDebugSkeleton) {
                   // The VERTICAL debug image is saved next to the HORIZON one, then the image is
                   // disposed since no further group follows.
                   DebugSkeletonSaveImg(inspBuffer.openBuffer,srcFileFolder+"\\_"+srcFileName+"_LineSkew_V.bmp");
                }
                if (paraminfo.bDebugSkeleton)
                {
                    DebugSkeletonDisposeImage(inspBuffer.openBuffer);
                }
                #endregion

                #region debug info only!!
                if (paraminfo.bDebugCostTime) // debug info only!!
                {
                    // The cost report receives both line counts, the sample counters and all five
                    // stopwatches.
                    DebugCostTimeShowLine(infoInsp.width, infoInsp.height, lineinfo.pv.Count(), lineinfo.ph.Count(), dbTotalCount, dbLWCheckCount, dbLWFailCount, stopwatch, stopwatch5, stopwatch2, stopwatch3, stopwatch4);
                }
                //
                #endregion

            }
            catch (Exception ex)
            {
                ShowException(ex);
                // The exception is shown first and then rethrown, so the caller still sees the
                // failure. The finally block disposes the copies and the histogram on every path.
                throw ex;
            }
            finally
            {
                infoImageBestThreshold.Dispose();
                inspImgInfo.Dispose();
                histogramVector.Dispose();
            }
        }
    }

}
