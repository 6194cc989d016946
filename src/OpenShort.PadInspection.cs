/*
 * Finds open defects along traced conductor lines by sampling gray levels across each line at
 * every skeleton point, first for all horizontal lines and then for all vertical lines. Each line
 * goes through two passes. A measuring pass shifts each skeleton point by its area offset and
 * calibrated skew, drops samples that fall outside the image, inspRange or the no-inspection mask,
 * and stores one average plus running sums per sample. A scan pass then hands those arrays to
 * OpenDefectCheck, with optional histogram and full checks to confirm each hit. Per-sample work
 * arrays are borrowed from the InspBuffer handle when it carries one, which is why every line
 * clears the part it uses. Defects collect in a per-line list that joins DefectList only while its
 * count stays within iLineMaxDefectCount.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Drawing;
using System.Linq;
using UTCommonDOTNET;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// Appends to DefectList and never clears it, so the caller owns its earlier contents.
        /// ptmShifts must have an entry for every value found in the reg lists, because each region
        /// index is used directly as an array index. infoNoInspect, when given, is read with the
        /// same x and y as infoInsp, so it must cover at least the same area. outputLineMask is
        /// written only when paraminfo.bCreateLineMask is set and the mask is not null. Any
        /// exception is shown through ShowException and then thrown again.
        /// </summary>
        public static unsafe void PadOpenWidthInspection(ImgInfo infoInsp, ROIInfo inspRange, LINEINFO lineinfo, Point[] ptmShifts, PARAMINFO paraminfo, ref List<DEFECTINFO> DefectList, ImgInfo outputLineMask, object handle, ImgInfo infoNoInspect = null)
        {
            // Created before the try so the finally block can always dispose them, even when
            // infoNoInspect is null or an exception is thrown.
            var infoNoInspectROI = new ImgInfo();
            // Starts empty and is filled only when the open inspection actually runs. It is still
            // disposed in the finally block either way.
            ImgInfo infoInspROI = new ImgInfo();
            // One histogram object is shared by every OpenDefectHistogramCheck call in both the
            // horizontal and vertical passes. It is disposed together with the two image copies.
            UTHistogramVector histfull = new UTHistogramVector();
            try
            {
                //---------------------------------------------------------------------------------
                // * Pad 補償 & Skew 補償
                // * infoNoInspect : 選擇性輸入,input 此 ImgInfo.pImgMem 相同大小的 Org image buffer,
                //                   做為不檢測區域,不檢測區域以 Gray==255 表示,不做補償,不做 Open,沒有不檢測區域,
                //                   input NULL
                //---------------------------------------------------------------------------------

                // Clear all levels for pad open                                                        // f0.1.544.0	// 2023/07/10
                paraminfo.bDentCheck = paraminfo.bExtraCheck = paraminfo.bExtra2Check = false;

                // Clear all levels for line light, width, skew                                         // f0.1.486.0	// 2023/03/13
                paraminfo.bLineLightCheck = paraminfo.bLineSkewCheck = paraminfo.bLineSkewDirectReport =
                    paraminfo.bLineShade = paraminfo.bWidthMinCheck = paraminfo.bWidthMaxCheck =
                      paraminfo.bLineWidthInsufficient = paraminfo.bLineWidthExcessive = false;

                // Clears bDent2Check on every entry of paramLineDent2, in addition to the scalar
                // flags cleared just above. This happens whether or not the open inspection below
                // runs.
                for (int t = 0; t < paraminfo.paramLineDent2.Length; t++)
                {
                    paraminfo.paramLineDent2[t].bDent2Check = false;
                }

                // The whole inspection needs the open check enabled and both golden-width tables
                // present. Without them the method only performs the flag clearing above and
                // returns through the finally block. Inside this block bOpenCheck is therefore
                // always true, so the later tests of bOpenCheck all pass.
                if (paraminfo.bOpenCheck && lineinfo.fwdh != null && lineinfo.fwdv != null)
                {
                    // Image size handed to OpenDefectHistogramCheck together with the ROI copy, so
                    // that check can keep its window inside the image.
                    int iw = infoInsp.width;
                    int ih = infoInsp.height;
                    // This copy is only used by the histogram check. It is flagged as an ROI and
                    // disposed in the finally block.
                    infoInspROI.CopyImgInfo(infoInsp);
                    infoInspROI.bROI = true;

                    // Passed by reference to the BoundaryProtection helpers and reset to false
                    // before each sample's geometry is built.
                    bool bBoundaryError = false;
                    // True at the start of a line and after any skipped sample. While it is true
                    // the speed-up shortcut cannot copy from the previous sample, so a copied
                    // value always follows a sample that was really measured.
                    bool bAreaAdjust = false;
                    bool bCalibrate = paraminfo.bCalibrate;
                    // Receives the return value of GrayLineAndAvgOpen for the current sample.
                    bool bWay = false;

                    // ptmpW holds the area shift looked up from ptmShifts; ptmpL is the skeleton
                    // point after that shift and the skew shift.
                    Point ptmpW = new Point();
                    Point ptmpL = new Point();

                    // ptmpL2 is the first pixel of the cross-line segment that gets measured, and
                    // ptmpW2 is its far end. Both ends are checked against inspRange before any
                    // pixel is read.
                    Point ptmpL2 = new Point();
                    Point ptmpW2 = new Point();

                    // iSkin is the memory stride in infoInsp between consecutive pixels of the
                    // cross segment. iSkin1 and iSkin2 are the x and y steps of that same stride
                    // and are used to locate the segment's far end in the no-inspection image.
                    int iSkin = 0;
                    int iLineIdx = 0;

                    // Length in pixels of the cross segment, about half of the camera-measured
                    // width. It is set per sample in the direction switch and may be changed by
                    // the BoundaryProtection helpers.
                    int iLength = 0;
                    int iAdj = 0;
                    // Center index returned by OpenDefectCheck. It is recorded only when it falls
                    // inside the open region of the current line.
                    int iDefCenIndex = -1;
                    int iChkCountLimit = paraminfo.iCalibrateLimit;
                    int iDefLength = 0;
                    int iSkeletonIdx = -1;
                    // Square root of two. On a 45 degree line one diagonal pixel step covers this
                    // distance.
                    float c45 = 1.41421356F;
                    // Gray limit handed to every GrayLineAndAvgOpen call in both passes.
                    byte openGrayMax = paraminfo.openGrayMax;                       // grayopenMax 改 全域

                    // Set to the sample index when the current sample matches the debug break
                    // position, and to -1 otherwise.
                    int iBreakLine2 = -1;

                    // Per-sample arrays indexed by the sample's position along the current line.
                    // In the borrowed-buffer case they keep data from earlier lines and calls, so
                    // only the first iLineSizeLimit entries are cleared per line.
                    bool[] bOpenInsp;
                    bool[] bWidthInsp;
                    byte[] avgs;
                    byte[] vGrays;
                    ushort[] usSide;
                    float[] fShiftAry;
                    float[] fPreShiftAry;
                    float[] fPreShiftSum;
                    int[] iPreShiftCount;
                    float[] fSkeleAdj;

                    // Running sum of sample averages and running count of nonzero averages. Each
                    // index holds the total of all earlier samples, so OpenDefectCheck can take
                    // the total of any window from two entries.
                    uint[] uiThresholdSum;
                    int[] iThresholdCount;
                    Point[] skeletonPoint;

                    List<DEFECTINFO> tmpDefectList;
                    List<float> cache_fwdh_i;
                    List<float> cache_fwdv_i;

                    // Is null when the handle is null or is not an InspBuffer, which leads to
                    // locally allocated arrays below.
                    InspBuffer Insp_buffer = handle as InspBuffer;
                    // The debug skeleton needs a LineBuffer, so without one from
                    // the handle a fresh one, sized like the local arrays, is used.
                    if (paraminfo.bDebugSkeleton && (Insp_buffer == null || Insp_buffer.openBuffer == null))
                    {
                        // A buffer created here exists only for this call, so its arrays are fresh
                        // and sized by lineinfo and paraminfo.
                        Insp_buffer = new InspBuffer();
                        Insp_buffer.openBuffer = new InspBuffer.LineBuffer(lineinfo, paraminfo, false);
                    }
                    // When a LineBuffer is available, every work array and list is taken from it,
                    // so no per-call allocation happens and the caller's buffer is overwritten
                    // line by line.
                    if (Insp_buffer != null && Insp_buffer.openBuffer != null)
                    {
                        bOpenInsp = Insp_buffer.openBuffer.bOpenInsp;
                        bWidthInsp = Insp_buffer.openBuffer.bWidthInsp2;
                        avgs = Insp_buffer.openBuffer.avgs;
                        vGrays = Insp_buffer.openBuffer.vGrays;
                        usSide = Insp_buffer.openBuffer.usSide;
                        fShiftAry = Insp_buffer.openBuffer.fShiftAry;
                        fPreShiftAry = Insp_buffer.openBuffer.fPreShiftAry;
                        fPreShiftSum = Insp_buffer.openBuffer.fPreShiftSum;
                        iPreShiftCount = Insp_buffer.openBuffer.fPreShiftCount;
                        fSkeleAdj = Insp_buffer.openBuffer.fSkeleAdj;

                        uiThresholdSum = Insp_buffer.openBuffer.uiThresholdSum;
                        iThresholdCount = Insp_buffer.openBuffer.uiThresholdCount;
                        skeletonPoint = Insp_buffer.openBuffer.calibrationPoint;

                        tmpDefectList = Insp_buffer.openBuffer.tmpDefectList;
                        cache_fwdh_i = Insp_buffer.openBuffer.cache_fwdh_i;
                        cache_fwdv_i = Insp_buffer.openBuffer.cache_fwdv_i;

                        //////////////////////////////// Debug Skeleton ////////////////////////////////
                        if (paraminfo.bDebugSkeleton == true)
                        {
                            // Prepares the debug image for the horizontal pass. It is saved after
                            // the horizontal lines and prepared again for the vertical lines.
                            DebugSkeletonPrepareImage(Insp_buffer.openBuffer, infoInsp);
                        }
                    }
                    else
                    {
                        // Fallback allocation. Per-sample arrays are sized by iBufferSize, vGrays
                        // holds lineMax plus 50 grays, and usSide holds two entries per possible
                        // width. Lines with more samples than iBufferSize make the CopyTo into
                        // skeletonPoint below throw.
                        bOpenInsp = new bool[lineinfo.iBufferSize];
                        bWidthInsp = new bool[lineinfo.iBufferSize];
                        avgs = new byte[lineinfo.iBufferSize];
                        vGrays = new byte[paraminfo.lineMax + 50];
                        usSide = new ushort[paraminfo.lineMax * 2];
                        fShiftAry = new float[lineinfo.iBufferSize];
                        fPreShiftAry = new float[lineinfo.iBufferSize];
                        fPreShiftSum = new float[lineinfo.iBufferSize];
                        iPreShiftCount = new int[lineinfo.iBufferSize];
                        fSkeleAdj = new float[lineinfo.iBufferSize];

                        uiThresholdSum = new uint[lineinfo.iBufferSize];
                        iThresholdCount = new int[lineinfo.iBufferSize];
                        skeletonPoint = new Point[lineinfo.iBufferSize];

                        tmpDefectList = new List<DEFECTINFO>();
                        cache_fwdh_i = new List<float>();
                        cache_fwdv_i = new List<float>();
                    }

                    // Turns the width percentages into ratios to the golden width. For example,
                    // WidthPercent 0.3 gives 0.7, and 0.8 after the 0.1 margin; WidthExtraPercent
                    // 0.2 gives 1.2, and 1.15 after the 0.05 margin.
                    float widthMinThreshold = 1f - 1f * paraminfo.WidthPercent;
                    float widthMaxThreshold = 1f + 1f * paraminfo.WidthExtraPercent;

                    float widthMinThreshold2 = widthMinThreshold + 0.1f;
                    float widthMaxThreshold2 = widthMaxThreshold - 0.05f;


                    // Same derivation for the insufficient and excessive width levels, except that
                    // both margins are 0.1. For example, 0.25 gives 0.75 and then 0.85.
                    var widthInsufficientPercent = 1f - 1f * paraminfo.wtLineWidthInsufficientPercent;     // Width insufficient
                    var widthExcessivePercent = 1f + 1f * paraminfo.wtLineWidthExcessivePercent;
                    var widthInsufficientPercent2 = widthInsufficientPercent + 0.1f;
                    var widthExcessivePercent2 = widthExcessivePercent - 0.1f;
                    // For example, a wtGoldenDentRatio of 0.4 gives 0.6.
                    float widthInspectRatio = 1f - paraminfo.wtGoldenDentRatio;

                    //----------------------------------------------------
                    // Golden no inspection area
                    if (infoNoInspect != null)
                    {
                        // The ROI copy is what the no-inspection lookups below read through
                        // pImgMem. It is filled only when infoNoInspect is given, and every lookup
                        // is guarded by the same null test.
                        infoNoInspectROI.CopyImgInfo(infoNoInspect);
                    }

                    // The stopwatches run across all lines of both passes, so their totals cover
                    // the whole call. They are reported only when bDebugCostTime is set.
                    Stopwatch StopWatch1 = new Stopwatch();
                    StopWatch1.Reset();
                    Stopwatch StopWatch2 = new Stopwatch();
                    StopWatch2.Reset();
                    Stopwatch StopWatch3 = new Stopwatch();
                    StopWatch3.Reset();
                    Stopwatch StopWatch4 = new Stopwatch();
                    StopWatch4.Reset();
                    Stopwatch StopWatch5 = new Stopwatch();
                    StopWatch5.Reset();

                    // Debug counters: total samples seen, samples that reached measurement, and
                    // width defects. All three go to the cost-time report.
                    int iDbgLineWidthTotalNum = 0;
                    int iDbgLineWidthCount = 0;
                    int iDbgLineWidthDefectCount = 0;
                    // Counts the horizontal lines from ph. The wdh, blwh, regh, dirh, fexth, fwdh
                    // and eph tables are indexed by the same line index, so each needs at least
                    // this many entries.
                    int iLineNum = lineinfo.ph.Count();
                    for (iLineIdx = 0; iLineIdx < iLineNum; iLineIdx++)
                    {
                        // Parallel per-sample lists for this line: width, validity flag, point,
                        // area index, direction and extension, all indexed by the same sample
                        // index.
                        List<int> wd = lineinfo.wdh[iLineIdx];
                        List<bool> blw = lineinfo.blwh[iLineIdx];
                        List<Point> p = lineinfo.ph[iLineIdx];
                        List<int> reg = lineinfo.regh[iLineIdx];
                        List<int> dirList = lineinfo.dirh[iLineIdx];
                        List<PointF> fext = lineinfo.fexth[iLineIdx];

                        int iLineSize = p.Count();
                        // Clearing past the line end by 20 entries removes leftovers from a longer
                        // earlier line, but never beyond the buffer. For example, 200 samples with
                        // a 256-entry buffer clear 220 entries, and 280 samples clear only 256.
                        int iLineSizeLimit = Math.Min(iLineSize + 20, lineinfo.iBufferSize);       // FOV=256, iLineSize can be larger than 256 array size. But it is actually less than 300.
                        int iInspCount = 0;
                        int iSkin1 = 0;
                        int iSkin2 = 0;
                        // The per-line list is cleared so that the per-line limit check counts
                        // only this line's defects.
                        tmpDefectList.Clear();

                        // Clear arrays 
                        Array.Clear(uiThresholdSum, 0, iLineSizeLimit);
                        // The running sums must start at zero, because the measuring loop builds
                        // each entry from its predecessor plus its own average.
                        Array.Clear(iThresholdCount, 0, iLineSizeLimit);

                        // Clear skeleton 
                        Array.Clear(fShiftAry, 0, iLineSizeLimit);
                        Array.Clear(fPreShiftAry, 0, iLineSizeLimit);           // Clear ary from 0 ~ size
                        Array.Clear(fPreShiftSum, 0, iLineSizeLimit);
                        Array.Clear(iPreShiftCount, 0, iLineSizeLimit);
                        Array.Clear(skeletonPoint, 0, iLineSizeLimit);
                        // Copies the raw points into the array starting at index 0. This throws if
                        // the line has more points than the array holds.
                        p.CopyTo(skeletonPoint);

                        // Golden widths for this line are copied into the cached list and read per
                        // sample as widthFactor and in the debug print.
                        cache_fwdh_i.Clear();
                        cache_fwdh_i.AddRange(lineinfo.fwdh[iLineIdx]);
                        // iSkeletonIdx goes back to -1 so that debug printing stays off until a
                        // sample matches the break position.
                        iAdj = 0;
                        iSkeletonIdx = -1;
                        iDbgLineWidthTotalNum += iLineSize;

                        StopWatch1.Start();
                        // Clamps the line's region to 1 through iLineSize-1, since sample 0 is
                        // never measured, then trims ep samples from each end. For example, a
                        // region (0, 500) on a 300-sample line with ep 5 gives ir1 1, ir2 299,
                        // iOpenStart 6 and iOpenEnd 294.
                        int ir1 = (lineinfo.eph[iLineIdx, 0] <= 0) ? 1 : lineinfo.eph[iLineIdx, 0];           // RegionH start
                        int ir2 = (lineinfo.eph[iLineIdx, 1] >= iLineSize - 1) ? (iLineSize - 1) : lineinfo.eph[iLineIdx, 1];
                        int iOpenStart = ir1 + paraminfo.ep;
                        int iOpenEnd = ir2 - paraminfo.ep;

                        if (bCalibrate)
                        {
                            // Runs on the freshly cleared shift arrays and fills fPreShiftAry,
                            // fPreShiftSum and iPreShiftCount for this line. Those arrays are
                            // passed by reference.
                            LineSkeletonCalibration(infoInsp,
                                inspRange, 
                                paraminfo,
                                ptmShifts,
                                p,
                                wd,
                                blw,
                                reg,
                                dirList,
                                usSide,
                                ref fPreShiftAry,
                                ref fPreShiftSum,
                                ref iPreShiftCount);

                        }

                        if (paraminfo.bSkeletonAdjust == true)
                        {
                            // Runs after calibration and reworks fPreShiftAry from the calibrated
                            // sums and counts, limited to the open range computed just above.
                            SkeletonShiftAdjust(p,
                                dirList,
                                iOpenStart,
                                iOpenEnd,
                                fPreShiftSum,
                                iPreShiftCount,
                                fSkeleAdj,
                                ref fPreShiftAry);
                        }

                        // Sample 0 is never measured, so sample 1 is measured, not copied.
                        bAreaAdjust = true;
                        // Walks samples 1 through iLineSize-2. The first and last samples are
                        // never measured.
                        for (int ip = 1; ip < iLineSize - 1; ip++)
                        {
                            ptmpL = p[ip];
                            // Carries the running totals forward before this sample adds its own
                            // average, so skipped samples repeat the previous total. For example,
                            // averages 40, skipped, 50 at samples 1 to 3 give sums 40, 40, 90 and
                            // counts 1, 1, 2.
                            uiThresholdSum[ip] += uiThresholdSum[ip - 1];
                            iThresholdCount[ip] += iThresholdCount[ip - 1];

                            // Debug trace: a sample matches either by line and sample index or by
                            // raw coordinate. On a match, iSkeletonIdx is set so that the prints
                            // below fire for this sample only.
                            if ((iLineIdx == ptBreakLineIndex.X && ip == ptBreakLineIndex.Y) || (ptmpL.X == ptBreakCoordinate.X && ptmpL.Y == ptBreakCoordinate.Y))
                            {
                                iSkeletonIdx = iBreakLine2 = ip;
                                Console.WriteLine("\nPadH,ptLW:" + ptmpL.ToString() + ",Line:" + iLineIdx + ",Index:" + ip);
                            }
                            else
                                iBreakLine2 = -1;

                            int iLineWidth = wd[ip];
                            // A width outside lineMin..lineMax, or a false blw flag, marks the
                            // sample as not inspected. Control falls to the loop end without a
                            // continue, and iInspCount is not incremented.
                            if (!(iLineWidth <= paraminfo.lineMax && iLineWidth >= paraminfo.lineMin && blw[ip]))
                            {
                                avgs[ip] = 0;
                                bWidthInsp[ip] = false;
                                bOpenInsp[ip] = false;
                                bAreaAdjust = true;
                            }
                            else
                            {
                                // reg[ip] picks the area shift for this sample's region, and that
                                // shift is added to the raw skeleton point.
                                ptmpW = ptmShifts[reg[ip]];     // 局部 x,y 座標內縮
                                ptmpL.X = ptmpL.X + ptmpW.X;
                                ptmpL.Y = ptmpL.Y + ptmpW.Y;

                                if (iSkeletonIdx == ip)
                                {
                                    Console.WriteLine("PadH,Idx:" + reg[ip] + ",ptAreaShift:" + ptmpW.ToString() + ",ptLW:" + ptmpL.ToString());
                                }

                                // Points on the outermost rows and columns are excluded too, not
                                // only those outside the image.
                                if (ptmpL.X <= 0 || ptmpL.X >= infoInsp.width - 1 || ptmpL.Y <= 0 || ptmpL.Y >= infoInsp.height - 1)
                                {
                                    avgs[ip] = 0;                 
                                    bWidthInsp[ip] = false;
                                    bOpenInsp[ip] = false;
                                    bAreaAdjust = true;
                                    continue;
                                }

                                // Host 座標跟 Camera 會依Global Shift做位移,此處獨立判斷besel之外的判定
                                if (ptmpL.X < inspRange.orgx || ptmpL.X >= inspRange.orgx + inspRange.width ||
                                    ptmpL.Y < inspRange.orgy || ptmpL.Y >= inspRange.orgy + inspRange.height)
                                {
                                    // The shifted skeleton point lies outside inspRange, whose
                                    // right and bottom edges are exclusive. The sample is dropped
                                    // the same way.
                                    avgs[ip] = 0;
                                    bWidthInsp[ip] = false;
                                    bOpenInsp[ip] = false;
                                    bAreaAdjust = true;
                                    continue;
                                }

                                if (infoNoInspect != null)
                                {
                                    //----------------------------------------------------
                                    // Golden no inspection area
                                    // Step 檢測要再次檢查此區
                                    byte* p0 = (byte*)(void*)infoNoInspectROI.pImgMem;
                                    // The mask is read at the point's own address: base plus Y
                                    // rows of rowpitch plus X. This relies on the point having
                                    // passed the image bounds check above.
                                    int rowpitch = infoNoInspectROI.rowpitch;
                                    byte* p1 = p0 + ptmpL.Y * rowpitch + ptmpL.X;
                                    // A gray level of 255 in the no-inspection image marks the
                                    // point as excluded.
                                    if (*p1 == 255)
                                    {
                                        avgs[ip] = 0;
                                        bWidthInsp[ip] = false;
                                        bOpenInsp[ip] = false;
                                        bAreaAdjust = true;
                                        continue;
                                    }
                                }

                                if (paraminfo.bDebugSkeleton == true)
                                {
                                    DebugSkeletonSetPoint(Insp_buffer.openBuffer, ptmpL, ip, 0, 0, 255);
                                }

                                ptmpL2 = ptmpL;
                                // The cross segment keeps the middle half of the measured width:
                                // iSide is width/4 and the length is width minus 2*iSide. For
                                // example, width 13 gives side 3 and length 7; width 12 gives side
                                // 3 and length 6.
                                int iSide = iLineWidth >> 2;

                                float widthFactor = 0;
                                // Both flags start true for a sample that passed the point checks.
                                // The segment checks below can still turn them off again.
                                bOpenInsp[ip] = true;
                                bWidthInsp[ip] = true;
                                bBoundaryError = false;
                                // Defaults to the golden width. The diagonal directions replace it
                                // with the golden width divided by c45.
                                widthFactor = cache_fwdh_i[ip];

                                StopWatch2.Start();

                                // Each direction moves the skeleton by the integer part of the
                                // calibrated shift and builds a segment across the line. For
                                // direction 1 the shift is (-iAdj, +iAdj), and the segment starts
                                // half a length up and right and walks down-left. For example,
                                // point (100,50) with shift 2 and length 7 gives skeleton (98,52),
                                // start (101,49) and end (94,56), before boundary protection.
                                switch (dirList[ip]) // 1=Left to right, 2=up right, 3=down right
                                {
                                    case 1:  // Left to right
                                        iAdj = (int)fPreShiftAry[ip];                                                                                       // float to int Shift
                                        ptmpL.X = ptmpL.X - iAdj;                                                                                            // Searching Start from left
                                        ptmpL.Y = ptmpL.Y + iAdj;                                                                                            // skeleton may shift by factor function
                                        // Records the integer shift actually applied, together
                                        // with the shifted skeleton point in skeletonPoint.
                                        fShiftAry[ip] = iAdj;                                                                                                    // Get Skeleton Array
                                        skeletonPoint[ip].X = ptmpL.X;
                                        skeletonPoint[ip].Y = ptmpL.Y;
                                        if (paraminfo.bOpenCheck == true)
                                        {
                                            iLength = iLineWidth - iSide * 2;
                                            ptmpL2 = ptmpL;
                                            ptmpL2.Y -= iLength >> 1;                                                                                       // Start from Skeleton Left Top(Golden Width shrink to half then find top corner)
                                            ptmpL2.X += iLength >> 1;
                                            // Start point and length go in by reference with the
                                            // image size, so the segment used from here on is
                                            // whatever this call leaves in them. The end point is
                                            // derived afterwards.
                                            BoundaryProtection45(ref ptmpL2, ref iLength, infoInsp.width, infoInsp.height, ref bBoundaryError);
                                            ptmpW2 = ptmpL2;
                                            ptmpW2.X -= iLength;                                                                                            // Search Top Right
                                            ptmpW2.Y += iLength;
                                        }
                                        // On a diagonal, one pixel step covers sqrt(2) in
                                        // distance, so the golden width is divided by c45.
                                        widthFactor = cache_fwdh_i[ip] / c45;                                                                              // used by full check
                                        // Stride of rowpitch - 1: one row down and one column left
                                        // per pixel, which matches the x step -1 and y step +1.
                                        iSkin = infoInsp.rowpitch - 1;
                                        iSkin1 = -1;
                                        iSkin2 = 1;
                                        break;
                                    case 2: // Up Right
                                        iAdj = (int)fPreShiftAry[ip];
                                        // Direction 2 shifts the skeleton only in y, and its
                                        // segment runs straight down from half a length above the
                                        // point, with a stride of one row.
                                        ptmpL.Y = ptmpL.Y + iAdj;                                                                             // skeleton may shift by factor function

                                        fShiftAry[ip] = iAdj;                                                                                     // Get Skeleton Array
                                        skeletonPoint[ip].X = ptmpL.X;
                                        skeletonPoint[ip].Y = ptmpL.Y;

                                        if (paraminfo.bOpenCheck == true)
                                        {
                                            iLength = iLineWidth - iSide * 2;
                                            ptmpL2 = ptmpL;
                                            ptmpL2.Y -= iLength >> 1;
                                            BoundaryProtectionH(ref ptmpL2, ref iLength, infoInsp.height, ref bBoundaryError);
                                            ptmpW2 = ptmpL2;
                                            ptmpW2.Y += iLength;
                                        }
                                        iSkin = infoInsp.rowpitch;
                                        iSkin1 = 0;
                                        iSkin2 = 1;
                                        break;
                                    case 3: // Down Right
                                        iAdj = (int)fPreShiftAry[ip];
                                        // Direction 3 shifts along (+iAdj, +iAdj). Its segment
                                        // starts half a length up and left, then walks down-right
                                        // with a stride of rowpitch + 1. For example, with length
                                        // 6 the start is 3 pixels up and left of the skeleton and
                                        // the end is 6 pixels down and right of the start.
                                        ptmpL.X = ptmpL.X + iAdj;
                                        ptmpL.Y = ptmpL.Y + iAdj;

                                        fShiftAry[ip] = iAdj;
                                        skeletonPoint[ip].X = ptmpL.X;
                                        skeletonPoint[ip].Y = ptmpL.Y;

                                        if (paraminfo.bOpenCheck == true)
                                        {
                                            iLength = iLineWidth - iSide * 2;
                                            ptmpL2 = ptmpL;
                                            ptmpL2.Y -= iLength >> 1;
                                            ptmpL2.X -= iLength >> 1;
                                            BoundaryProtection135(ref ptmpL2, ref iLength, infoInsp.width, infoInsp.height, ref bBoundaryError);
                                            ptmpW2 = ptmpL2;
                                            ptmpW2.X += iLength;
                                            ptmpW2.Y += iLength;
                                        }

                                        widthFactor = cache_fwdh_i[ip] / c45;
                                        iSkin = infoInsp.rowpitch + 1;
                                        iSkin1 = 1;
                                        iSkin2 = 1;
                                        break;
                                    default:
                                        break;
                                }

                                if (paraminfo.bDebugSkeleton == true)
                                {
                                    // Green marks the skeleton after the shift; the red mark set
                                    // earlier shows the point before it.
                                    DebugSkeletonSetPoint(Insp_buffer.openBuffer, skeletonPoint[ip], ip, 0, 255, 0);
                                }

                                if (iSkeletonIdx == ip)
                                {
                                    Console.WriteLine("PadH,Dir:" + dirList[ip] + ",Shift:" + iAdj);
                                    Console.WriteLine("PadH,ptSkeleton:" + skeletonPoint[ip].ToString());
                                    Console.WriteLine("PadH,ptOP:" + ptmpL2.ToString() + ",iLengthOP:" + iLength);
                                    Console.WriteLine("PadH,CAM Width:" + wd[ip] + ",Golden Width:" + cache_fwdh_i[ip].ToString("#0.00"));
                                }

                                StopWatch2.Stop();

                                // Both ends of the straight segment must lie inside inspRange.
                                // Otherwise the sample is dropped like the earlier skipped
                                // samples, and bAreaAdjust blocks the next sample from copying.
                                if (ptmpL2.X < inspRange.orgx || ptmpL2.X >= inspRange.orgx + inspRange.width ||
                                     ptmpL2.Y < inspRange.orgy || ptmpL2.Y >= inspRange.orgy + inspRange.height ||
                                     ptmpW2.X < inspRange.orgx || ptmpW2.X >= inspRange.orgx + inspRange.width ||
                                     ptmpW2.Y < inspRange.orgy || ptmpW2.Y >= inspRange.orgy + inspRange.height)
                                {
                                    avgs[ip] = 0;
                                    bWidthInsp[ip] = false;
                                    bOpenInsp[ip] = false;
                                    bAreaAdjust = true;
                                    continue;
                                }

                                // ok trace to this step simple geometry for inspection width area
                                // perfect only infoNoInspect==NULL
                                if (infoNoInspect != null)
                                {
                                    //----------------------------------------------------
                                    // Golden no inspection area
                                    // Step 檢測要再次檢查此區
                                    byte* p0 = (byte*)(void*)infoNoInspectROI.pImgMem;
                                    int rowpitch = infoNoInspectROI.rowpitch;
                                    // p1 is the segment's start in the no-inspection image and p2
                                    // its far end: the start plus iLength steps of (iSkin1,
                                    // iSkin2). For direction 1 with length 7 that is 7 rows down
                                    // and 7 columns left. Only these two ends are tested, not the
                                    // pixels between them.
                                    byte* p1 = p0 + ptmpL2.Y * rowpitch + ptmpL2.X;
                                    byte* p2 = p1;
                                    p2 += (rowpitch * iSkin2 + iSkin1) * iLength;
                                    if (*p1 == 255 || *p2 == 255)
                                    {
                                        avgs[ip] = 0;
                                        bWidthInsp[ip] = false;
                                        bOpenInsp[ip] = false;
                                        bAreaAdjust = true;
                                        continue;
                                    }
                                }
                                // Counts samples whose segment passed every geometric check, for
                                // the cost-time report.
                                iDbgLineWidthCount++;

                                // speedup first inspect width, leave open inspect first and sweep all region 
                                // then use the fact that success from width could imply success from open.    
                                if (paraminfo.bSpeedup && ip % paraminfo.iSpeedUpJump != 0 && !bAreaAdjust && dirList[ip] == dirList[ip - 1])
                                {
                                    // Speed-up copy. When ip is not a multiple of iSpeedUpJump,
                                    // the previous sample was measured and the direction is
                                    // unchanged, the previous flag and average are reused instead
                                    // of reading pixels. For example, with a jump of 4, samples 4
                                    // and 8 are measured and 5, 6 and 7 copy. bOpenInsp stays true
                                    // from above.
                                    bWidthInsp[ip] = bWidthInsp[ip - 1];
                                    avgs[ip] = avgs[ip - 1];
                                    // A copied average still advances the running sums, so window
                                    // totals treat it like a measured one.
                                    uiThresholdSum[ip] += avgs[ip];
                                    if (avgs[ip] > 0)
                                        iThresholdCount[ip] += 1;
                                }
                                else
                                {
                                    StopWatch4.Start();
                                    // GrayLineAndAvgOpen receives the start, stride and length of
                                    // the segment together with openGrayMax and the vGrays scratch
                                    // buffer, and writes this sample's average into avgs[ip] by
                                    // reference.
                                    if (paraminfo.bOpenCheck == true)
                                    {
                                        // Real check : inline OpenLine()
                                        bWay = GrayLineAndAvgOpen(infoInsp, iSkin, ptmpL2, iLength, openGrayMax, vGrays, ref avgs[ip]);
                                        if (iSkeletonIdx == ip)
                                        {
                                            Console.WriteLine("PadH,ptOP:" + ptmpL2.ToString() + ",iLengthOP:" + iLength + ",avgs:" + avgs[ip]);
                                        }

                                        // The line-usage mask is drawn only inside the open range,
                                        // only when a mask was requested and supplied, only for
                                        // samples still flagged for width, and only for segments
                                        // longer than one pixel.
                                        if (ip >= iOpenStart && ip < iOpenEnd && paraminfo.bCreateLineMask && outputLineMask != null && bWidthInsp[ip] == true && iLength > 1)
                                        {
                                            // Collect Line Usage Mask 
                                            int iOrthogonal = 0;
                                            switch (dirList[ip]) // 1=Left to right, 2=up right, 3=down right
                                            {
                                                case 1:  // Left to right
                                                    // The mask uses the same step directions as the gray
                                                    // walk, but with the mask image's own rowpitch, so
                                                    // its pitch may differ from infoInsp's.
                                                    iOrthogonal = outputLineMask.rowpitch - 1;
                                                    break;
                                                case 2: // Up Right
                                                    iOrthogonal = outputLineMask.rowpitch;
                                                    break;
                                                case 3: // Down Right
                                                    iOrthogonal = outputLineMask.rowpitch + 1;
                                                    break;
                                                default:
                                                    break;
                                            }

                                            // The mask is drawn from the same start point and
                                            // length that were just measured, following the
                                            // orthogonal stride.
                                            DrawLineMask(outputLineMask, ptmpL2, iOrthogonal, iLength);
                                        }

                                        // A zero average adds nothing to the sum and is not
                                        // counted, so it lowers no window mean that
                                        // OpenDefectCheck derives from sums and counts.
                                        uiThresholdSum[ip] += avgs[ip];
                                        if (avgs[ip] > 0)
                                            iThresholdCount[ip] += 1;
                                    }
                                    StopWatch4.Stop();
                                    // A measured sample allows the next sample of the same
                                    // direction to be copied under speed-up.
                                    bAreaAdjust = false;
                                }
                                // Counts samples that were either measured or copied. Samples that
                                // were dropped do not count.
                                iInspCount++;
                            }
                        }

                        // A line where nothing was measured skips the defect scan and adds no
                        // defects.
                        if (iInspCount == 0)
                            continue;

                        StopWatch1.Stop();
                        StopWatch5.Start();

                        #region Open Defect Scan

                        // Same region bounds as the measuring pass. iStart and iEnd are the region
                        // OpenDefectCheck may look at, and iOpenStart and iOpenEnd are where a
                        // scan may begin.
                        int ir3 = (lineinfo.eph[iLineIdx, 0] <= 0) ? 1 : lineinfo.eph[iLineIdx, 0];           // RegionH start
                        int ir4 = (lineinfo.eph[iLineIdx, 1] >= iLineSize - 1) ? (iLineSize - 1) : lineinfo.eph[iLineIdx, 1];
                        int iStart = ir3 + paraminfo.ep;
                        iOpenStart = iStart;
                        int iEnd = ir4 - paraminfo.ep;
                        iOpenEnd = iEnd;

                        // With the left/right difference check active, scan starts move inward by
                        // iOpenCheckPitch on each side, presumably so a check at the edge still
                        // has neighbors. For example, ep 5 and pitch 3 on a region of 1..299 gives
                        // iStart 6, iOpenStart 9, iOpenEnd 291 and iEnd 294.
                        if (paraminfo.iOpenLeftRightDiffTh != 255)
                        {
                            iOpenStart = iOpenStart + paraminfo.iOpenCheckPitch;
                            iOpenEnd = iOpenEnd - paraminfo.iOpenCheckPitch;
                        }

                        // it4 is the next index where OpenDefectCheck may run. The check advances
                        // it by reference past the samples it consumed, so a defect's samples are
                        // not scanned twice. When it is left unchanged, it4 follows it3 one step
                        // at a time.
                        int it4 = iOpenStart;
                        byte bt = 0;
                        float fDefArea = 0f;
                        for (int it3 = ir3; it3 < ir4; it3++)
                        {
                            if (it3 >= iOpenStart && it3 < iOpenEnd)
                            {
                                if (paraminfo.bOpenCheck == true && bOpenInsp[it3] == true && it3 == it4)
                                {
                                    // Returns a center index and, by reference, the defect's type
                                    // byte, its length and its area. Any center outside
                                    // iStart..iEnd-1, including -1, is treated as no defect.
                                    iDefCenIndex = OpenDefectCheck(paraminfo, bOpenInsp, bWidthInsp, avgs, uiThresholdSum, iThresholdCount, wd, iStart, iEnd, it3, ref it4, ref bt, ref iDefLength, ref fDefArea);
                                    if (iDefCenIndex >= iStart && iDefCenIndex < iEnd)
                                    {
                                        bool bFalseAlarm = false;
                                        // With the full check on, a defect is kept if the
                                        // histogram check returns true or OpenDefectFullCheck
                                        // returns true, and it is dropped only when both return
                                        // false. The full check is called only after the histogram
                                        // check has returned false.
                                        if (paraminfo.bOpenFullCheck)
                                        {
                                            var bPass1 = false;
                                            if (wd[iDefCenIndex] < 15)
                                            {
                                                // The histogram check runs only when the measured
                                                // width at the defect center is below 15 pixels. For
                                                // wider lines bPass1 stays false and the decision
                                                // rests on the full check.
                                                bPass1 = OpenDefectHistogramCheck(infoInspROI, iw, ih, p[iDefCenIndex], iDefLength, histfull);
                                            }
                                            // The full check gets the span from it3 to it3 +
                                            // iDefLength together with the line's points, widths,
                                            // averages and running sums. p.ToArray copies the
                                            // point list on every call.
                                            var bPass2 = (!bPass1) && !OpenDefectFullCheck(infoInsp, paraminfo, iStart, iEnd, it3, it3 + iDefLength, iDefLength, p.ToArray(), dirList, wd, avgs, uiThresholdSum, iThresholdCount);
                                            bFalseAlarm = !bPass1 && bPass2;
                                        }

                                        if (!paraminfo.bOpenFullCheck || bFalseAlarm == false)
                                        {
                                            // The fifth numeric argument is 0 for horizontal lines
                                            // and 1 for vertical lines. iDefLength, bt and fDefArea come from
                                            // OpenDefectCheck.
                                            RecordDefect(infoInsp, paraminfo, p, ptmShifts, reg, ref tmpDefectList, DEFECT_TYPE.OPEN, 0, 0f, bt, iDefLength, fDefArea, 0f, iLineIdx, iDefCenIndex, it3, 0);
                                        }
                                    }
                                }

                                // Keeps it4 at least one step ahead of it3 when no check moved it,
                                // so the next index becomes eligible.
                                if (it4 == it3)
                                    it4++;
                            }

                            // Exceeding the limit ends the scan of this line. The check below then
                            // drops all of the line's defects, not only the extra ones. For
                            // example, with a limit of 20, a 21st defect discards all 21.
                            if (tmpDefectList.Count > paraminfo.iLineMaxDefectCount)
                            {
                                // single line may have too many defects which take a long time.
                                // Drop them and pass to next line.
                                break;
                            }
                        }

                        #endregion
                        // Only lines within the limit contribute. The per-line list is a reused
                        // buffer, so its contents are copied into DefectList here.
                        if (tmpDefectList.Count <= paraminfo.iLineMaxDefectCount)
                            DefectList.AddRange(tmpDefectList);

                        StopWatch5.Stop();
                    }

                    // Writes the horizontal skeleton debug image to a file named from
                    // srcFileFolder and srcFileName.
                    if (paraminfo.bDebugSkeleton == true)
                    {
                        DebugSkeletonSaveImg(Insp_buffer.openBuffer, srcFileFolder + "\\_" + srcFileName + "_PadSkew_H.bmp");
                    }
                    if (paraminfo.bDebugSkeleton == true)
                    {
                        // Starts a fresh debug image from infoInsp for the vertical pass.
                        DebugSkeletonPrepareImage(Insp_buffer.openBuffer, infoInsp);
                    }

                    // Vertical lines use the pv, blwv, wdv, regv, dirv, fextv, fwdv and epv
                    // tables, indexed by this count.
                    iLineNum = lineinfo.pv.Count();

                    // Reset here for clarity. Every vertical line sets it to true again before its
                    // first sample.
                    bAreaAdjust = false;
                    for (iLineIdx = 0; iLineIdx < iLineNum; iLineIdx++)
                    {
                        List<Point> p = lineinfo.pv[iLineIdx];
                        List<bool> blw = lineinfo.blwv[iLineIdx];
                        List<int> wd = lineinfo.wdv[iLineIdx];
                        List<int> reg = lineinfo.regv[iLineIdx];
                        List<int> dirList = lineinfo.dirv[iLineIdx];
                        List<PointF> fext = lineinfo.fextv[iLineIdx];
                        int iLineSize = p.Count();
                        // Same capped clear limit as in the horizontal pass. For example, a
                        // 240-sample vertical line with a 256-entry buffer clears 256 entries,
                        // because 260 is capped.
                        int iLineSizeLimit = Math.Min(iLineSize + 20, lineinfo.iBufferSize);       // FOV=256, iLineSize can be larger than 256 array size. But it is actually less than 300.
                        int iInspCount = 0;
                        int iSkin1 = 0;
                        int iSkin2 = 0;
                        tmpDefectList.Clear();

                        // Clear arrays 
                        Array.Clear(uiThresholdSum, 0, iLineSizeLimit);
                        Array.Clear(iThresholdCount, 0, iLineSizeLimit);

                        // Clear skeleton 
                        Array.Clear(fShiftAry, 0, iLineSizeLimit);
                        Array.Clear(fPreShiftAry, 0, iLineSizeLimit);           // Clear ary from 0 ~ size
                        Array.Clear(fPreShiftSum, 0, iLineSizeLimit);
                        Array.Clear(iPreShiftCount, 0, iLineSizeLimit);
                        Array.Clear(skeletonPoint, 0, iLineSizeLimit);
                        // Shares the same precondition: the vertical line may not have more points
                        // than skeletonPoint holds.
                        p.CopyTo(skeletonPoint);

                        cache_fwdv_i.Clear();
                        // Vertical golden widths come from fwdv, so this list holds only the
                        // current vertical line.
                        cache_fwdv_i.AddRange(lineinfo.fwdv[iLineIdx]);
                        iAdj = 0;
                        iSkeletonIdx = -1;
                        iDbgLineWidthTotalNum += iLineSize;

                        StopWatch1.Start();
                        // Vertical region clamp. For example, an epv region of (12, 180) on a
                        // 150-sample line with ep 4 gives ir1 12, ir2 149, iOpenStart 16 and
                        // iOpenEnd 145.
                        int ir1 = (lineinfo.epv[iLineIdx, 0] <= 0) ? 1 : lineinfo.epv[iLineIdx, 0];           // RegionV start
                        int ir2 = (lineinfo.epv[iLineIdx, 1] >= iLineSize - 1) ? (iLineSize - 1) : lineinfo.epv[iLineIdx, 1];
                        int iOpenStart = ir1 + paraminfo.ep;
                        int iOpenEnd = ir2 - paraminfo.ep;

                        if (bCalibrate)
                        {
                            // Calibration takes the same arguments as in the horizontal pass, now
                            // with the vertical line's lists.
                            LineSkeletonCalibration(infoInsp,
                                inspRange,
                                paraminfo,
                                ptmShifts,
                                p,
                                wd,
                                blw,
                                reg,
                                dirList,
                                usSide,
                                ref fPreShiftAry,
                                ref fPreShiftSum,
                                ref iPreShiftCount);

                        }

                        if (paraminfo.bSkeletonAdjust == true)
                        {
                            // Skew adjustment restricted to this vertical line's open range.
                            SkeletonShiftAdjust(p,
                                dirList,
                                iOpenStart,
                                iOpenEnd,
                                fPreShiftSum,
                                iPreShiftCount,
                                fSkeleAdj,
                                ref fPreShiftAry);
                        }

                        // Sample 0 is never measured, so sample 1 is measured, not copied.
                        bAreaAdjust = true;
                        for (int ip = 1; ip < iLineSize - 1; ip++)
                        {
                            ptmpL = p[ip];
                            // Running totals carry forward exactly as in the horizontal pass, so
                            // skipped samples repeat the previous total.
                            uiThresholdSum[ip] += uiThresholdSum[ip - 1];
                            iThresholdCount[ip] += iThresholdCount[ip - 1];

                            // The debug match reuses the same break index and coordinate as the
                            // horizontal pass, so a single line index can trigger in both passes.
                            if ((iLineIdx == ptBreakLineIndex.X && ip == ptBreakLineIndex.Y) || (ptmpL.X == ptBreakCoordinate.X && ptmpL.Y == ptBreakCoordinate.Y))
                            {
                                iSkeletonIdx = iBreakLine2 = ip;
                                Console.WriteLine("\nPadV,ptLW:" + ptmpL.ToString() + ",Line:" + iLineIdx + ",Index:" + ip);
                            }
                            else
                                iBreakLine2 = -1;

                            int iLineWidth = wd[ip];
                            // Same width and validity filter as in the horizontal pass. Rejected
                            // samples clear their flags and do not increment iInspCount.
                            if (!(iLineWidth <= paraminfo.lineMax && iLineWidth >= paraminfo.lineMin && blw[ip]))
                            {
                                avgs[ip] = 0;
                                bWidthInsp[ip] = false;
                                bOpenInsp[ip] = false;
                                bAreaAdjust = true;
                            }
                            else
                            {
                                // The vertical sample's area index selects its shift from the same
                                // ptmShifts table.
                                ptmpW = ptmShifts[reg[ip]];     // 局部 x,y 座標內縮
                                ptmpL.X = ptmpL.X + ptmpW.X;
                                ptmpL.Y = ptmpL.Y + ptmpW.Y;

                                if (iSkeletonIdx == ip)
                                {
                                    Console.WriteLine("PadV,Idx:" + reg[ip] + ",ptAreaShift:" + ptmpW.ToString() + ",ptLW:" + ptmpL.ToString());
                                }

                                // The image-frame bound excludes the outermost rows and columns,
                                // as in the horizontal pass.
                                if (ptmpL.X <= 0 || ptmpL.X >= infoInsp.width - 1 || ptmpL.Y <= 0 || ptmpL.Y >= infoInsp.height - 1)
                                {
                                    avgs[ip] = 0;                 
                                    bWidthInsp[ip] = false;
                                    bOpenInsp[ip] = false;
                                    bAreaAdjust = true;
                                    continue;
                                }

                                // Host 座標跟 Camera 會依Global Shift做位移,此處獨立判斷besel之外的判定
                                if (ptmpL.X < inspRange.orgx || ptmpL.X >= inspRange.orgx + inspRange.width ||
                                    ptmpL.Y < inspRange.orgy || ptmpL.Y >= inspRange.orgy + inspRange.height)
                                {
                                    // Outside inspRange, with exclusive right and bottom edges:
                                    // the sample is dropped.
                                    avgs[ip] = 0;
                                    bWidthInsp[ip] = false;
                                    bOpenInsp[ip] = false;
                                    bAreaAdjust = true;
                                    continue;
                                }

                                if (infoNoInspect != null)
                                {
                                    //----------------------------------------------------
                                    // Golden no inspection area
                                    // Step 檢測要再次檢查此區
                                    byte* p0 = (byte*)(void*)infoNoInspectROI.pImgMem;
                                    int rowpitch = infoNoInspectROI.rowpitch;
                                    // Mask lookup at the shifted skeleton point, valid because
                                    // that point passed the image bounds check.
                                    byte* p1 = p0 + ptmpL.Y * rowpitch + ptmpL.X;
                                    if (*p1 == 255)
                                    {
                                        avgs[ip] = 0;
                                        bWidthInsp[ip] = false;
                                        bOpenInsp[ip] = false;
                                        bAreaAdjust = true;
                                        continue;
                                    }
                                }

                                if (paraminfo.bDebugSkeleton == true)
                                {
                                    DebugSkeletonSetPoint(Insp_buffer.openBuffer, ptmpL, ip, 0, 0, 255);
                                }

                                ptmpL2 = ptmpL;
                                // Same middle-half segment as in the horizontal pass. For example,
                                // width 9 gives iSide 2 and iLength 5.
                                int iSide = iLineWidth >> 2;

                                float widthFactor = 0;

                                bOpenInsp[ip] = true;
                                bWidthInsp[ip] = true;
                                bBoundaryError = false;
                                widthFactor = cache_fwdv_i[ip];

                                StopWatch2.Start();

                                // Vertical direction codes differ from the horizontal ones. Code 0
                                // shifts x only, and its segment runs left to right with stride 1
                                // from half a length left of the point. Code 1 shifts along
                                // (-iAdj, +iAdj) and walks down-left, and code 3 shifts along
                                // (+iAdj, +iAdj) and walks down-right, as in the horizontal pass.
                                switch (dirList[ip]) // 0=top to bottom, 1=up left, 2=up right, 3=down right
                                {
                                    case 0:  // top to bottom
                                        iAdj = (int)fPreShiftAry[ip];
                                        // For example, skeleton (40,120) with shift -1 and length
                                        // 5 gives (39,120), start (37,120) and end (42,120),
                                        // before boundary protection.
                                        ptmpL.X = ptmpL.X + iAdj;                                                                                            // Searching Start from top
                                        fShiftAry[ip] = iAdj;                                                                                                    // Get Skeleton Array
                                        skeletonPoint[ip].X = ptmpL.X;
                                        skeletonPoint[ip].Y = ptmpL.Y;
                                        if (paraminfo.bOpenCheck == true)
                                        {
                                            iLength = iLineWidth - iSide * 2;
                                            ptmpL2 = ptmpL;
                                            ptmpL2.X -= iLength >> 1;                                                                                       // Start from Skeleton Left (Golden Width shrink to half)
                                            // Boundary protection for a horizontal segment only
                                            // needs the image width. It may shorten the length or
                                            // move the start by reference.
                                            BoundaryProtectionV(ref ptmpL2, ref iLength, infoInsp.width, ref bBoundaryError);
                                            ptmpW2 = ptmpL2;
                                            ptmpW2.X += iLength;                                                                                            // Search Right
                                        }
                                        // One byte per pixel step along a row. The x step is 1 and
                                        // the y step is 0, so the far-end lookup in the mask moves
                                        // right by iLength.
                                        iSkin = 1;
                                        iSkin1 = 1;
                                        iSkin2 = 0;
                                        break;
                                    case 1: // up left
                                        iAdj = (int)fPreShiftAry[ip];
                                        ptmpL.X = ptmpL.X - iAdj;
                                        ptmpL.Y = ptmpL.Y + iAdj;
                                        fShiftAry[ip] = iAdj;
                                        skeletonPoint[ip].X = ptmpL.X;
                                        skeletonPoint[ip].Y = ptmpL.Y;
                                        if (paraminfo.bOpenCheck == true)
                                        {
                                            iLength = iLineWidth - iSide * 2;
                                            ptmpL2 = ptmpL;
                                            ptmpL2.Y -= iLength >> 1;
                                            ptmpL2.X += iLength >> 1;
                                            // Same 45 degree protection as horizontal direction 1,
                                            // with the end point derived afterwards from the
                                            // length it leaves.
                                            BoundaryProtection45(ref ptmpL2, ref iLength, infoInsp.width, infoInsp.height, ref bBoundaryError);
                                            ptmpW2 = ptmpL2;
                                            ptmpW2.X -= iLength;
                                            ptmpW2.Y += iLength;
                                        }
                                        widthFactor = cache_fwdv_i[ip] / c45;
                                        // Down-left stride, one row down and one column left per
                                        // pixel.
                                        iSkin = infoInsp.rowpitch - 1;
                                        iSkin1 = -1;
                                        iSkin2 = 1;
                                        break;
                                    case 2: // up right
                                        break;
                                    case 3: // Down Right
                                        iAdj = (int)fPreShiftAry[ip];
                                        ptmpL.X = ptmpL.X + iAdj;
                                        ptmpL.Y = ptmpL.Y + iAdj;
                                        fShiftAry[ip] = iAdj;
                                        skeletonPoint[ip].X = ptmpL.X;
                                        skeletonPoint[ip].Y = ptmpL.Y;
                                        if (paraminfo.bOpenCheck == true)
                                        {
                                            iLength = iLineWidth - iSide * 2;
                                            ptmpL2 = ptmpL;
                                            ptmpL2.Y -= iLength >> 1;
                                            ptmpL2.X -= iLength >> 1;
                                            // Same 135 degree protection as horizontal direction
                                            // 3.
                                            BoundaryProtection135(ref ptmpL2, ref iLength, infoInsp.width, infoInsp.height, ref bBoundaryError);
                                            ptmpW2 = ptmpL2;
                                            ptmpW2.X += iLength;
                                            ptmpW2.Y += iLength;
                                        }

                                        widthFactor = cache_fwdv_i[ip] / c45;
                                        // Down-right stride, one row down and one column right per
                                        // pixel.
                                        iSkin = infoInsp.rowpitch + 1;
                                        iSkin1 = 1;
                                        iSkin2 = 1;
                                        break;
                                    default:
                                        break;
                                }

                                if (paraminfo.bDebugSkeleton == true)
                                {
                                    DebugSkeletonSetPoint(Insp_buffer.openBuffer, skeletonPoint[ip], ip, 0, 255, 0);
                                }

                                if (iSkeletonIdx == ip)
                                {
                                    Console.WriteLine("PadV,Dir:" + dirList[ip] + ",Shift:" + iAdj);
                                    Console.WriteLine("PadV,ptSkeleton:" + skeletonPoint[ip].ToString());
                                    Console.WriteLine("PadV,ptOP:" + ptmpL2.ToString() + ",iLengthOP:" + iLength);
                                    Console.WriteLine("PadV,CAM Width:" + wd[ip] + ",Golden Width:" + cache_fwdv_i[ip].ToString("#0.00"));
                                }

                                StopWatch2.Stop();

                                // Both ends of the vertical pass's segment must lie in inspRange
                                // before any pixel is read.
                                if (ptmpL2.X < inspRange.orgx || ptmpL2.X >= inspRange.orgx + inspRange.width ||
                                     ptmpL2.Y < inspRange.orgy || ptmpL2.Y >= inspRange.orgy + inspRange.height ||
                                     ptmpW2.X < inspRange.orgx || ptmpW2.X >= inspRange.orgx + inspRange.width ||
                                     ptmpW2.Y < inspRange.orgy || ptmpW2.Y >= inspRange.orgy + inspRange.height)
                                {
                                    avgs[ip] = 0;
                                    bWidthInsp[ip] = false;
                                    bOpenInsp[ip] = false;
                                    bAreaAdjust = true;
                                    continue;
                                }

                                // ok trace to this step simple geometry for inspection width area
                                // perfect only infoNoInspect==NULL
                                if (infoNoInspect != null)
                                {
                                    //----------------------------------------------------
                                    // Golden no inspection area
                                    // Step 檢測要再次檢查此區
                                    byte* p0 = (byte*)(void*)infoNoInspectROI.pImgMem;
                                    int rowpitch = infoNoInspectROI.rowpitch;
                                    // Far end for code 0 is p1 + iLength, the same row. For
                                    // example, length 5 reads the mask 5 bytes to the right of the
                                    // start.
                                    byte* p1 = p0 + ptmpL2.Y * rowpitch + ptmpL2.X;
                                    byte* p2 = p1;
                                    p2 += (rowpitch * iSkin2 + iSkin1) * iLength;
                                    if (*p1 == 255 || *p2 == 255)
                                    {
                                        avgs[ip] = 0;
                                        bWidthInsp[ip] = false;
                                        bOpenInsp[ip] = false;
                                        bAreaAdjust = true;
                                        continue;
                                    }
                                }
                                iDbgLineWidthCount++;

                                // speedup first inspect width, leave open inspect first and sweep all region 
                                // then use the fact that success from width could imply success from open.                        
                                if (paraminfo.bSpeedup && ip % paraminfo.iSpeedUpJump != 0 && !bAreaAdjust && dirList[ip] == dirList[ip - 1])
                                {
                                    bWidthInsp[ip] = bWidthInsp[ip - 1];
                                    avgs[ip] = avgs[ip - 1];
                                    uiThresholdSum[ip] += avgs[ip];
                                    if (avgs[ip] > 0)
                                        iThresholdCount[ip] += 1;
                                }
                                else
                                {
                                    StopWatch4.Start();

                                    // Unlike the horizontal pass, a requested line mask alone also
                                    // triggers measuring. Within this block bOpenCheck is already
                                    // true, so both forms behave alike here.
                                    if (paraminfo.bOpenCheck == true || paraminfo.bCreateLineMask == true)
                                    {
                                        // Real check : inline OpenLine()
                                        bWay = GrayLineAndAvgOpen(infoInsp, iSkin, ptmpL2, iLength, openGrayMax, vGrays, ref avgs[ip]);
                                        if (iSkeletonIdx == ip)
                                        {
                                            Console.WriteLine("PadV,ptOP:" + ptmpL2.ToString() + ",iLengthOP:" + iLength + ",avgs:" + avgs[ip]);
                                        }

                                        if (ip >= iOpenStart && ip < iOpenEnd && paraminfo.bCreateLineMask && outputLineMask != null && bWidthInsp[ip] == true && iLength > 1)
                                        {
                                            // Collect Line Usage Mask 
                                            int iOrthogonal = 0;
                                            switch (dirList[ip]) // 0=top to bottom, 1=up left, 2=up right, 3=down right
                                            {
                                                case 0:  // top to bottom
                                                    // For top-to-bottom lines the mask is drawn along a
                                                    // row with stride 1, matching the gray walk.
                                                    iOrthogonal = 1;
                                                    break;
                                                case 1: // up left
                                                    iOrthogonal = outputLineMask.rowpitch - 1;
                                                    break;
                                                case 2: // up right
                                                    break;
                                                case 3: // Down Right
                                                    iOrthogonal = outputLineMask.rowpitch + 1;
                                                    break;
                                                default:
                                                    break;
                                            }

                                            DrawLineMask(outputLineMask, ptmpL2, iOrthogonal, iLength);
                                        }

                                        // Adds the measured average and counts it only when
                                        // nonzero, as in the horizontal pass.
                                        uiThresholdSum[ip] += avgs[ip];
                                        if (avgs[ip] > 0)
                                            iThresholdCount[ip] += 1;
                                    }

                                    StopWatch4.Stop();
                                    bAreaAdjust = false;
                                }
                                // Counts measured or copied vertical samples. A line with none
                                // skips the scan below.
                                iInspCount++;
                            }
                        }

                        if (iInspCount == 0)
                            continue;

                        StopWatch1.Stop();
                        StopWatch5.Start();

                        #region Open Defect Scan

                        // Recomputes the vertical region bounds used as the OpenDefectCheck
                        // window.
                        int ir3 = (lineinfo.epv[iLineIdx, 0] <= 0) ? 1 : lineinfo.epv[iLineIdx, 0];           // RegionV start
                        int ir4 = (lineinfo.epv[iLineIdx, 1] >= iLineSize - 1) ? (iLineSize - 1) : lineinfo.epv[iLineIdx, 1];
                        int iStart = ir3 + paraminfo.ep;
                        iOpenStart = iStart;
                        int iEnd = ir4 - paraminfo.ep;
                        iOpenEnd = iEnd;

                        // Same inward shift of the scan starts when the left/right difference
                        // check is active.
                        if (paraminfo.iOpenLeftRightDiffTh != 255)
                        {
                            iOpenStart = iOpenStart + paraminfo.iOpenCheckPitch;
                            iOpenEnd = iOpenEnd - paraminfo.iOpenCheckPitch;
                        }

                        int it4 = iOpenStart;
                        byte bt = 0;
                        float fDefArea = 0f;
                        for (int it3 = ir3; it3 < ir4; it3++)
                        {
                            if (it3 >= iOpenStart && it3 < iOpenEnd)
                            {
                                if (paraminfo.bOpenCheck == true && bOpenInsp[it3] == true && it3 == it4)
                                {
                                    // Same scan contract as in the horizontal pass: it4 is
                                    // advanced by reference, and the center must fall in
                                    // iStart..iEnd-1 to count.
                                    iDefCenIndex = OpenDefectCheck(paraminfo, bOpenInsp, bWidthInsp, avgs, uiThresholdSum, iThresholdCount, wd, iStart, iEnd, it3, ref it4, ref bt, ref iDefLength, ref fDefArea);
                                    if (iDefCenIndex >= iStart && iDefCenIndex < iEnd)
                                    {
                                        bool bFalseAlarm = false;
                                        if (paraminfo.bOpenFullCheck)
                                        {
                                            var bPass1 = false;
                                            // Histogram confirmation again applies only to centers
                                            // whose measured width is below 15.
                                            if (wd[iDefCenIndex] < 15)
                                            {
                                                bPass1 = OpenDefectHistogramCheck(infoInspROI, iw, ih, p[iDefCenIndex], iDefLength, histfull);
                                            }
                                            var bPass2 = (!bPass1) && !OpenDefectFullCheck(infoInsp, paraminfo, iStart, iEnd, it3, it3 + iDefLength, iDefLength, p.ToArray(), dirList, wd, avgs, uiThresholdSum, iThresholdCount);
                                            bFalseAlarm = !bPass1 && bPass2;

                                        }

                                        if (!paraminfo.bOpenFullCheck || bFalseAlarm == false)
                                        {
                                            // The fifth numeric argument is 1 here for vertical
                                            // lines, where the horizontal pass passes 0.
                                            RecordDefect(infoInsp, paraminfo, p, ptmShifts, reg, ref tmpDefectList, DEFECT_TYPE.OPEN, 1, 0f, bt, iDefLength, fDefArea, 0f, iLineIdx, iDefCenIndex, it3, 0);
                                        }
                                    }
                                }

                                // Moves the next eligible index along when the check did not move
                                // it.
                                if (it4 == it3)
                                    it4++;
                            }

                            // The same per-line cap applies. Breaking here leaves the list over
                            // the limit, so the check below discards the whole line.
                            if (tmpDefectList.Count > paraminfo.iLineMaxDefectCount)
                            {
                                // single line may have too many defects which take a long time.
                                // Drop them and pass to next line.
                                break;
                            }
                        }

                        #endregion
                        // Only vertical lines within the cap add their defects to DefectList.
                        if (tmpDefectList.Count <= paraminfo.iLineMaxDefectCount)
                            DefectList.AddRange(tmpDefectList);
                        StopWatch5.Stop();
                    }

                    if (paraminfo.bDebugSkeleton == true)
                    {
                        // Saves the vertical debug image next to the horizontal one, with a
                        // different suffix.
                        DebugSkeletonSaveImg(Insp_buffer.openBuffer, srcFileFolder + "\\_" + srcFileName + "_PadSkew_V.bmp");
                    }

                    if (paraminfo.bDebugSkeleton == true)
                    {
                        // Disposes the debug image that was prepared for the vertical pass.
                        DebugSkeletonDisposeImage(Insp_buffer.openBuffer);
                    }

                    if (paraminfo.bDebugCostTime == true)
                    {
                        // Reports image size, line counts, sample counters and the accumulated
                        // stopwatch times for both passes together.
                        DebugCostTimeShowLine(infoInsp.width, infoInsp.height, lineinfo.pv.Count(), lineinfo.ph.Count(), iDbgLineWidthTotalNum, iDbgLineWidthCount, iDbgLineWidthDefectCount, StopWatch1, StopWatch5, StopWatch2, StopWatch3, StopWatch4);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is shown first and then thrown on to the caller. The finally block
                // still disposes the copies.
                ShowException(ex);
                throw ex;
            }
            finally
            {
                // Runs on every exit path, including the path that skips the inspection, so the
                // three objects created before the try are always released.
                infoNoInspectROI.Dispose();
                infoInspROI.Dispose();
                histfull.Dispose();
            }
        }
    }
}
