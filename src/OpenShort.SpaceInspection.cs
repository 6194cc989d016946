/*
 * Measures each gap between traced lines in the inspection image and turns width and gray-level
 * anomalies along it into defect records. The method handles the horizontal skeleton lists of
 * lineinfo first and the vertical ones second. For every skeleton point it applies the region
 * shift, gauges across the gap from edges, with a binary count as fallback, and stores per-point
 * width, gray average and running sums in shared work arrays. A second loop per line then runs the
 * enabled checks on those arrays. It adds that line's defects to DefectList only if their count
 * stays within iSpaceMaxDefectCount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Diagnostics;
using UTCommonDOTNET;

namespace CyroTec
{
    public partial class OpenShort
    {
        #region Space

        /// <summary>Space Width不足缺陷偵測</summary>
        /// <remarks>
        /// Space : Full detection of horizontal (Vertical) Space 的缺陷檢測。<br />
        /// (1)Dent 缺陷:沿 Spacing CAM 邊緣按一定距離進行 Space Width 測試,如果 Width < Spacing CAM 寬,就記錄為一個缺陷。
        /// </remarks>
        /// <param name="infoInsp">完整影像</param> 
        /// <param name="infoNoInspect">遮罩影像</param> 
        /// <param name="inspRange">要檢查的範圍</param> 
        /// <param name="lineinfo">線條資訊</param> 
        /// <param name="ptmShifts">position shift information</param> 
        /// <param name="paraminfo">參數資訊</param> 
        /// <param name="DefectList">檢查結果出來的缺陷List</param> 
        /// <param name="outputSpaceMask">保留為原圖大小的spacemask(把space部分給畫出來),為null代表不需另外輸出</param> 
        /// <param name="handle">記憶體管理</param>
        public static unsafe void SpaceShortWidthInspection(
            ImgInfo infoInsp,
            ROIInfo inspRange,
            LINEINFO lineinfo,
            Point[] ptmShifts,
            PARAMINFO paraminfo,
            ref List<DEFECTINFO> DefectList,
            ImgInfo outputSpaceMask,
            object handle,
            ImgInfo infoNoInspect = null
            )
        {
            // The mask copy lives in this local image, which the using block disposes when the
            // method exits, whether it returns or throws.
            using (ImgInfo mirrorNoInspect = new ImgInfo())
            {
                // Any exception from the gauging or check routines is passed to ShowException and
                // then thrown again, so the caller still sees the failure.
                try
                {
                    // Dent2 counts as enabled when any entry of paramSpaceDent2 has bDent2Check
                    // set; an empty array leaves it false.
                    bool bSpaceDent2Check = false;
                    // paramSpaceDent2 is dereferenced here and again when the judgement loops size
                    // dent2_start, so it must not be null even when no Dent2 check is wanted.
                    for (int idx2 = 0; idx2 < paraminfo.paramSpaceDent2.Length; idx2++)
                        bSpaceDent2Check |= paraminfo.paramSpaceDent2[idx2].bDent2Check;
                    // When no check and no mask output is requested, nothing below runs and
                    // DefectList is left as it was passed in.
                    if (paraminfo.bShortCheck || paraminfo.bSpaceDentCheck ||
                        paraminfo.bSpaceExtraCheck || bSpaceDent2Check || paraminfo.bSpaceExtra2Check ||
                        paraminfo.bSpaceDarkCheck || paraminfo.bSpaceWidthMinCheck ||
                        paraminfo.bCreateSpaceMask)
                    {
                        // Both golden-width tables are needed: fwdh feeds the horizontal pass and
                        // fwdv the vertical pass, and the whole inspection is skipped if either is
                        // null.
                        if (lineinfo.fwdh != null && lineinfo.fwdv != null)
                        {
                            #region Prepare Parameter

                            // The percentages are forced into the range 0 to 1, so a value of 1.3
                            // becomes 1 and -0.2 becomes 0; paraminfo is handed to every check
                            // routine below, which then sees the clamped value.
                            if (paraminfo.SpacePercent < 0)
                                paraminfo.SpacePercent = 0;
                            else if (paraminfo.SpacePercent > 1)
                                paraminfo.SpacePercent = 1;

                            // Same clamp for the extra percentage: a value above 1 becomes 1 and a
                            // negative value becomes 0.
                            if (paraminfo.SpaceExtraPercent < 0)
                                paraminfo.SpaceExtraPercent = 0;
                            else if (paraminfo.SpaceExtraPercent > 1)
                                paraminfo.SpaceExtraPercent = 1;

                            // Spacelength is raised to at least 1, so a zero or negative setting
                            // behaves as 1 in the routines that read it.
                            if (paraminfo.Spacelength < 1)
                                paraminfo.Spacelength = 1;

                            // bFail is reset at every gauged point and set through the
                            // BoundaryProtection calls when they adjust a segment; a set bFail
                            // later clears bWidthInsp2 for that point.
                            bool bFail = false;
                            // While bNeedTtoM is true, the speed-up copy path is blocked, so the
                            // next point is measured instead of copying its neighbour. Every
                            // skipped point sets it, and a fully measured point clears it.
                            bool bNeedTtoM = false;
                            // The dent, extra and minimum-width checks share one width-check
                            // range, which is computed, and whose end flags are cleared, only when
                            // one of them is on.
                            bool bNeedWidthCheck = paraminfo.bSpaceDentCheck || paraminfo.bSpaceExtraCheck || paraminfo.bSpaceWidthMinCheck;

                            Point ptGaugeExt = new Point();
                            Point ptSP = new Point(), ptLW = new Point(), ptLW2 = new Point();
                            Point ptAreaShift;
                            int iLengthSP = 0, iLengthLW = 0, iLengthCAM;
                            int iPos = 0;
                            int iQuarterWd = 1;
                            int iPitchX = 0;
                            int iHalfWd = 0;
                            int iSkeletonShift = 0;
                            int iEdgeCount = 0;
                            int iAreaShift = 0;
                            int iSkeletonToLWLength = 0;
                            int iWidthDefectStart = 0;
                            int gapWidth = 0;
                            int iDebugIndex = -1;

                            // For the 45 and 135 degree directions, one gauge step moves one pixel
                            // in x and in y. A step count is multiplied by this to get a length,
                            // and a golden width is divided by it to get steps.
                            const float SQRT2 = 1.4142135f;
                            // Only measured widths strictly between 0.5 and 1.5 times the golden
                            // width enter the running width sums used by the Dent2 and Extra2
                            // checks.
                            float insp_ratio1 = 0.5f;
                            float insp_ratio2 = 1.5f;
                            // The gauge is extended by gaugeExtRngS pixels on each side of the CAM
                            // width, so the full extension is twice that. For diagonals it is
                            // divided by SQRT2 and rounded: 7 becomes 5, giving a total of 10
                            // steps.
                            int gaugeExtRngS = paraminfo.iGaugeExtRangeS;
                            int iGaugeExtRngLengthHS = gaugeExtRngS * 2;
                            int gaugeExtRngS45 = (int)Math.Round(gaugeExtRngS / SQRT2);
                            int iGaugeExtRngLengthHS45 = gaugeExtRngS45 * 2;
                            bool[] bWidthInsp, bWidthInsp2, bDeftDent, bDeftExtra;
                            byte[] avgs, vGrays;
                            ushort[] usSide;
                            int[] spaceStr, firder;
                            uint[] uiThresholdSum;
                            float[] fWd, fWdSum, fGdWdSum, edgeArray, fShiftAry, fPreShiftAry, fPreShiftSum, fSkeleAdj;
                            int[] fGdWdCount, fWdCount, uiThresholdCount, fPreShiftCount;
                            float[] fExtraWidth, fDentWidth;
                            Point[] calibrationPoint;

                            // One line's defects are gathered here first, so the whole line can be
                            // accepted or dropped against iSpaceMaxDefectCount.
                            List<DEFECTINFO> tmpDefectList;
                            List<float> cache_fwdh_i, cache_fwdv_i;

                            // The handle is used only if it is an InspBuffer; any other object, or
                            // null, leaves bufInsp null and the arrays are allocated below.
                            InspBuffer bufInsp = handle as InspBuffer;
                            // The debug skeleton needs a LineBuffer, so without one from
                            // the handle a fresh one, sized like the local arrays, is used.
                            if (paraminfo.bDebugSkeleton && (bufInsp == null || bufInsp.shortBuffer == null))
                            {
                                bufInsp = new InspBuffer();
                                bufInsp.shortBuffer = new InspBuffer.LineBuffer(lineinfo, paraminfo, true);
                            }
                            // With a buffer, the work arrays belong to it and keep their contents
                            // between calls and between lines. Only the accumulators cleared at
                            // the start of each line are reset; the rest are rewritten per point
                            // as the points are processed.
                            if (bufInsp != null && bufInsp.shortBuffer != null)
                            {
                                bWidthInsp = bufInsp.shortBuffer.bWidthInsp;
                                bWidthInsp2 = bufInsp.shortBuffer.bWidthInsp2;
                                bDeftDent = bufInsp.shortBuffer.bWdDeftDent;
                                bDeftExtra = bufInsp.shortBuffer.bWdDeftExtra;
                                firder = bufInsp.shortBuffer.firder;
                                fGdWdSum = bufInsp.shortBuffer.fGdWdSum;
                                fGdWdCount = bufInsp.shortBuffer.fGdWdCount;
                                fWd = bufInsp.shortBuffer.fWd;
                                fWdSum = bufInsp.shortBuffer.fWdSum;
                                fWdCount = bufInsp.shortBuffer.fWdCount;
                                fExtraWidth = bufInsp.shortBuffer.fExtraWidth;
                                fDentWidth = bufInsp.shortBuffer.fDentWidth;
                                avgs = bufInsp.shortBuffer.avgs;
                                vGrays = bufInsp.shortBuffer.vGrays;
                                edgeArray = bufInsp.shortBuffer.edgeArray;
                                spaceStr = bufInsp.shortBuffer.strArray;
                                usSide = bufInsp.shortBuffer.usSide;
                                fShiftAry = bufInsp.shortBuffer.fShiftAry;
                                fPreShiftAry = bufInsp.shortBuffer.fPreShiftAry;
                                fPreShiftSum = bufInsp.shortBuffer.fPreShiftSum;
                                fPreShiftCount = bufInsp.shortBuffer.fPreShiftCount;
                                fSkeleAdj = bufInsp.shortBuffer.fSkeleAdj;
                                uiThresholdSum = bufInsp.shortBuffer.uiThresholdSum;
                                uiThresholdCount = bufInsp.shortBuffer.uiThresholdCount;
                                calibrationPoint = bufInsp.shortBuffer.calibrationPoint;
                                tmpDefectList = bufInsp.shortBuffer.tmpDefectList;
                                cache_fwdh_i = bufInsp.shortBuffer.cache_fwdh_i;
                                cache_fwdv_i = bufInsp.shortBuffer.cache_fwdv_i;
                                // The debug image is prepared from the inspection image before the
                                // horizontal pass draws skeleton points into it.
                                if (paraminfo.bDebugSkeleton)
                                    DebugSkeletonPrepareImage(bufInsp.shortBuffer, infoInsp);
                            }
                            else
                            {
                                // Without a buffer, per-point arrays get iBufferSize entries and
                                // per-gauge profile arrays get spaceMax + 50. A line's point count
                                // must fit in iBufferSize, because calibrationPoint receives the
                                // whole point list.
                                bWidthInsp = new bool[lineinfo.iBufferSize];
                                bWidthInsp2 = new bool[lineinfo.iBufferSize];
                                bDeftDent = new bool[lineinfo.iBufferSize];
                                bDeftExtra = new bool[lineinfo.iBufferSize];
                                firder = new int[paraminfo.spaceMax + 50];
                                fGdWdSum = new float[lineinfo.iBufferSize];
                                fGdWdCount = new int[lineinfo.iBufferSize];
                                fWd = new float[lineinfo.iBufferSize];
                                fWdSum = new float[lineinfo.iBufferSize];
                                fWdCount = new int[lineinfo.iBufferSize];
                                fExtraWidth = new float[lineinfo.iBufferSize];
                                fDentWidth = new float[lineinfo.iBufferSize];
                                avgs = new byte[lineinfo.iBufferSize];
                                vGrays = new byte[paraminfo.spaceMax + 50];
                                edgeArray = new float[lineinfo.iBufferSize];
                                spaceStr = new int[lineinfo.iBufferSize];
                                usSide = new ushort[paraminfo.spaceMax << 1];
                                fShiftAry = new float[lineinfo.iBufferSize];
                                fPreShiftAry = new float[lineinfo.iBufferSize];
                                fPreShiftSum = new float[lineinfo.iBufferSize];
                                fPreShiftCount = new int[lineinfo.iBufferSize];
                                fSkeleAdj = new float[lineinfo.iBufferSize];
                                uiThresholdSum = new uint[lineinfo.iBufferSize];
                                uiThresholdCount = new int[lineinfo.iBufferSize];
                                calibrationPoint = new Point[lineinfo.iBufferSize];
                                tmpDefectList = new List<DEFECTINFO>();
                                cache_fwdh_i = new List<float>();
                                cache_fwdv_i = new List<float>();
                            }

                            // Dent and extra thresholds per point are the golden width times 0.6
                            // and times 1.5; a golden width of 10 flags widths below 6 or above
                            // 15. The 0.9 factor is applied to the neighbour averages when
                            // confirming a dent.
                            float WarningLength = 0.6f;
                            float WarningLength2 = 1.5f;
                            float WarningLength3 = 0.9f;
                            float WarningLengthExtra;
                            // These receive the results of the width checks through ref arguments
                            // and are reused from one check to the next.
                            float defectWidth = 0.0f;
                            float fLastWidthAvg = 0.0f;
                            float fNextWidthAvg = 0.0f;
                            // WarningLengthExtra is the larger of WarningLength2 - 0.2 and 1.1.
                            // With WarningLength2 at 1.5 it is 1.3.
                            if (WarningLength2 - 0.2f > 1.1f) WarningLengthExtra = WarningLength2 - 0.2f;
                            else WarningLengthExtra = 1.1f;

                            // The mask is copied once. Every later mask lookup reads this copy,
                            // treating a pixel value of 255 as excluded from inspection.
                            if (infoNoInspect != null)
                            {
                                mirrorNoInspect.CopyImgInfo(infoNoInspect);
                            }

                            // The stopwatches and counters accumulate over both passes and all
                            // lines, and are only reported when bDebugCostTime is set at the end.
                            Stopwatch timerTotal = new Stopwatch();
                            timerTotal.Reset();
                            Stopwatch timerDisp = new Stopwatch();
                            timerDisp.Reset();
                            Stopwatch timerGauge = new Stopwatch();
                            timerGauge.Reset();
                            Stopwatch timerWidthCheck = new Stopwatch();
                            timerWidthCheck.Reset();
                            Stopwatch timerAll = new Stopwatch();
                            timerAll.Reset();
                            int cntAll = 0, cntInsp = 0, cntBinarySpace = 0;

                            List<Point> lineCoordinateList;
                            List<bool> widthList;
                            List<int> regionList, dirList;
                            List<int> fwd;
                            List<PointF> extRngList;
                            int defectPos;
                            int exS, exE;
                            byte defectGray;
                            float defectArea, diffRatio;

                            // The ph, blwh, wdh, regh, dirh and fexth lists are parallel: entry
                            // sIndex of each describes the same horizontal line, and within it
                            // entry iPos describes the same point.
                            int sListCount = lineinfo.ph.Count();
                            #endregion

                            // Horizontal pass: for each line, the first loop measures every
                            // interior point and the second loop judges the line and reports its
                            // defects.
                            for (int sIndex = 0; sIndex < sListCount; sIndex++)
                            {
                                #region - 1 -

                                // Per line: the skeleton points, whether each point may be
                                // inspected, the integer CAM width, the region index into
                                // ptmShifts, the direction code and the gauge-extension range.
                                lineCoordinateList = lineinfo.ph[sIndex];
                                widthList = lineinfo.blwh[sIndex];
                                fwd = lineinfo.wdh[sIndex];
                                regionList = lineinfo.regh[sIndex];
                                dirList = lineinfo.dirh[sIndex];
                                extRngList = lineinfo.fexth[sIndex];

                                int pCount = lineCoordinateList.Count();
                                // Accumulators are cleared only over the first pCount + 20
                                // entries, capped at the buffer size: a 100-point line clears 120
                                // entries.
                                int bufferSize = Math.Min(pCount + 20, lineinfo.iBufferSize);
                                int cntIndex = 0;
                                int iEdgeStart = 0;
                                int iEdgeEnd = 0;
                                int skipStart = 0;
                                int skipEnd = 0;
                                int skipStartOri = 0;
                                int skipEndOri = 0;
                                int widthCheckStart = 0;
                                int widthCheckEnd = 0;
                                int iEdgeNum = 0;
                                int iDirX = 0;
                                int iDirY = 0;

                                tmpDefectList.Clear();
                                // These arrays become running sums in the point loop, so stale
                                // totals from an earlier line would leak into this one if they
                                // were not cleared.
                                Array.Clear(fWd, 0, bufferSize);
                                Array.Clear(fGdWdSum, 0, bufferSize);
                                Array.Clear(fGdWdCount, 0, bufferSize);
                                Array.Clear(fWdSum, 0, bufferSize);
                                Array.Clear(fWdCount, 0, bufferSize);
                                Array.Clear(uiThresholdSum, 0, bufferSize);
                                Array.Clear(uiThresholdCount, 0, bufferSize);
                                Array.Clear(fShiftAry, 0, bufferSize);
                                Array.Clear(fPreShiftAry, 0, bufferSize);
                                Array.Clear(fPreShiftSum, 0, bufferSize);
                                Array.Clear(fPreShiftCount, 0, bufferSize);
                                Array.Clear(calibrationPoint, 0, bufferSize);
                                // calibrationPoint starts as the raw skeleton. Gauged points
                                // overwrite their entry with the shifted skeleton point used later
                                // by the short full check and the segment fallback.
                                lineCoordinateList.CopyTo(calibrationPoint);
                                cache_fwdh_i.Clear();
                                // Golden widths for this line are copied into a float list that
                                // the point loop and every width check read by point index.
                                cache_fwdh_i.AddRange(lineinfo.fwdh[sIndex]);

                                iSkeletonShift = 0;
                                // Point 0 is never measured, so point 1 is gauged, not copied.
                                bNeedTtoM = true;

                                // cntAll counts every point, including the two end points that are
                                // never measured.
                                cntAll += pCount;
                                timerTotal.Start();
                                // Per-point dent and extra thresholds, built before the loop
                                // because each point is compared against its neighbours'
                                // thresholds too.
                                for (int j = 1; j < pCount - 1; j++)
                                {
                                    fDentWidth[j] = cache_fwdh_i[j] * WarningLength;   //-- = width * 0.6
                                    fExtraWidth[j] = cache_fwdh_i[j] * WarningLength2; //-- = width * 1.5
                                }
                                // exS and exE clamp the line's end-point pair into 1 to pCount -
                                // 1: a start of -1 becomes 1, and an end of pCount + 1 becomes
                                // pCount - 1.
                                if (lineinfo.eph[sIndex, 0] > 0)
                                    exS = lineinfo.eph[sIndex, 0];
                                else
                                    exS = 1;

                                if (lineinfo.eph[sIndex, 1] < pCount - 1)
                                    exE = lineinfo.eph[sIndex, 1];
                                else
                                    exE = pCount - 1;

                                // The calibration adjustment covers only points at least ep inside
                                // the ends: with exS 1, exE 99 and ep 3 it spans 4 to 96.
                                skipStart = exS + paraminfo.ep;
                                skipEnd = exE - paraminfo.ep;
                                // Calibration fills the pre-shift arrays for this line from the
                                // image. Without it they stay cleared, so every skeleton shift
                                // below is zero.
                                if (paraminfo.bCalibrateS)
                                    SpaceSkeletonCalibration(infoInsp, inspRange, paraminfo, ptmShifts, "H", lineCoordinateList, fwd, widthList, regionList, dirList, usSide, ref fPreShiftAry, ref fPreShiftSum, ref fPreShiftCount);

                                // The shift adjustment reworks fPreShiftAry within skipStart to
                                // skipEnd using the summed shifts and counts from calibration.
                                if (paraminfo.bSkeletonAdjustS)
                                    SkeletonShiftAdjust(lineCoordinateList, dirList, skipStart, skipEnd, fPreShiftSum, fPreShiftCount, fSkeleAdj, ref fPreShiftAry);

                                #endregion

                                // Points 0 and pCount - 1 are excluded because each measured point
                                // reads both neighbours' direction and thresholds.
                                for (iPos = 1; iPos < pCount - 1; iPos++)
                                {
                                    #region - 2 -

                                    // ptLW starts at the raw skeleton point and becomes the gauge
                                    // start once the direction case has placed it.
                                    ptLW = lineCoordinateList[iPos];

                                    // Running sums: each index first takes the total from the
                                    // index before, then adds its own contribution. Because this
                                    // happens before any continue, a skipped point carries the
                                    // total forward. Contributions 3, 0 and 5 at points 1 to 3
                                    // give totals 3, 3 and 8, so the sum over a range is a
                                    // difference of two entries.
                                    uiThresholdSum[iPos] += uiThresholdSum[iPos - 1];
                                    uiThresholdCount[iPos] += uiThresholdCount[iPos - 1];
                                    fGdWdSum[iPos] += fGdWdSum[iPos - 1];
                                    fGdWdCount[iPos] += fGdWdCount[iPos - 1];
                                    fWdSum[iPos] += fWdSum[iPos - 1];
                                    fWdCount[iPos] += fWdCount[iPos - 1];

                                    // The break index or break coordinate turns on console tracing
                                    // for this one point; iDebugIndex stays -1 for all other
                                    // points.
                                    if ((sIndex == ptBreakSpaceIndex.X && iPos == ptBreakSpaceIndex.Y) ||
                                        (ptLW.X == ptBreakCoordinate.X && ptLW.Y == ptBreakCoordinate.Y))
                                    {
                                        iDebugIndex = iPos;
                                        System.Console.WriteLine("\nSH,ptLW:" + ptLW.ToString() + ",Line:" + sIndex + ",Index:" + iPos);
                                    }
                                    else
                                        iDebugIndex = -1;

                                    // iLengthCAM is the integer CAM width at this point.
                                    // iEdgeStart is reset to -1, which later means no edge pair
                                    // was found.
                                    iLengthCAM = fwd[iPos];
                                    iEdgeStart = -1;
                                    // Points whose CAM width is outside spaceMin to spaceMax, or
                                    // that are marked not inspectable, get a zero gray average and
                                    // cleared flags, and force the next point to be measured.
                                    if (iLengthCAM > paraminfo.spaceMax || iLengthCAM < paraminfo.spaceMin || !widthList[iPos])
                                    {
                                        avgs[iPos] = 0;
                                        bWidthInsp[iPos] = bWidthInsp2[iPos] = false;
                                        bNeedTtoM = true;
                                        continue;
                                    }
                                    // The region shift moves the skeleton point from CAM
                                    // coordinates into the inspected image before any bounds test.
                                    ptAreaShift = ptmShifts[regionList[iPos]];
                                    ptLW.X += ptAreaShift.X;
                                    ptLW.Y += ptAreaShift.Y;

                                    if (iDebugIndex != -1)
                                        Console.WriteLine("SH,Idx:" + regionList[iPos] + ",ptAreaShift:" + ptAreaShift.ToString() + ",ptLW:" + ptLW.ToString());

                                    // The point must lie at least one pixel inside the image and
                                    // inside inspRange. The same three resets as for a skipped
                                    // point apply otherwise.
                                    if (ptLW.X <= 0 || ptLW.X >= infoInsp.width - 1 || ptLW.Y <= 0 || ptLW.Y >= infoInsp.height - 1 ||
                                        ptLW.X < inspRange.orgx || ptLW.X >= inspRange.orgx + inspRange.width ||
                                        ptLW.Y < inspRange.orgy || ptLW.Y >= inspRange.orgy + inspRange.height)
                                    {
                                        avgs[iPos] = 0;
                                        bWidthInsp[iPos] = bWidthInsp2[iPos] = false;
                                        bNeedTtoM = true;
                                        continue;
                                    }
                                    // The mask is read as one byte per pixel, rows rowpitch bytes
                                    // apart, at the shifted skeleton point itself.
                                    if (infoNoInspect != null)
                                    {
                                        byte* pPtr, pPtr2;
                                        int pPitch = mirrorNoInspect.rowpitch;
                                        pPtr = (byte*)mirrorNoInspect.pImgMem;
                                        pPtr2 = pPtr + ptLW.Y * pPitch + ptLW.X;
                                        if (*pPtr2 == 255)
                                        {
                                            avgs[iPos] = 0;
                                            bWidthInsp[iPos] = bWidthInsp2[iPos] = false;
                                            bNeedTtoM = true;
                                            continue;
                                        }
                                    }

                                    // The debug image marks the shifted skeleton point in one
                                    // colour here, and the calibrated point in another after the
                                    // direction case.
                                    if (paraminfo.bDebugSkeleton) DebugSkeletonSetPoint(bufInsp.shortBuffer, ptLW, iPos, 0, 0, 255);

                                    // Until a direction case moves it, the short-check segment is
                                    // just the skeleton point.
                                    ptSP = ptLW;
                                    iLengthLW = iLengthCAM;
                                    // Derived lengths, for example with CAM width 20: iQuarterWd 5,
                                    // iHalfWd 10, iAreaShift 10 and iSkeletonToLWLength 5. The
                                    // short-check segment ptSP then starts 5 before the skeleton
                                    // and runs 10 pixels, covering the middle half of the space.
                                    iQuarterWd = iLengthCAM >> 2;
                                    iHalfWd = iQuarterWd << 1;
                                    // The minimum of 3 matters only for a direction code outside 1
                                    // to 3, because each handled direction recomputes iLengthLW
                                    // from the CAM width plus extension.
                                    if (iLengthLW < 3)
                                        iLengthLW = 3;

                                    // Both validity flags start true and are cleared by later
                                    // steps if the width comes from the binary fallback, from a
                                    // clipped gauge, or from the edge decision.
                                    bWidthInsp[iPos] = bWidthInsp2[iPos] = true;
                                    bDeftDent[iPos] = bDeftExtra[iPos] = bFail = false;

                                    iAreaShift = iLengthCAM - iHalfWd;

                                    iSkeletonToLWLength = iAreaShift >> 1;

                                    // The golden width is in pixels along the gauge for direction
                                    // 2 and is converted to diagonal steps in cases 1 and 3.
                                    float fGdWd = cache_fwdh_i[iPos];

                                    timerGauge.Start();
                                    // Per-point copies let GaugeExtRangeCheck change the extension
                                    // for this point only, without altering the base values used
                                    // by the next point.
                                    int iiGaugeExtRngS = gaugeExtRngS, iiGaugeExtRngLengthHS = iGaugeExtRngLengthHS;
                                    int iiGaugeExtRngS45 = gaugeExtRngS45, iiGaugeExtRngLengthHS45 = iGaugeExtRngLengthHS45;

                                    // The check receives the point's extension range entry and may
                                    // rewrite the four extension values before the gauge is
                                    // placed.
                                    GaugeExtRangeCheck(paraminfo.bGaugeExtRangeS, paraminfo.bGaugeExtRangeProtectS, extRngList, iPos,
                                        ref iiGaugeExtRngS, ref iiGaugeExtRngLengthHS, ref iiGaugeExtRngS45, ref iiGaugeExtRngLengthHS45);

                                    // Horizontal lines use direction 1, 2 or 3, where the gauge
                                    // crosses the gap downward (2), down-left (1) or down-right
                                    // (3). The skeleton shift moves along that same gauge
                                    // direction.
                                    switch (dirList[iPos])
                                    {
                                        #region 横-45度

                                        case 1:
                                            {
                                                // In case 1 the skeleton shift moves the point one
                                                // row down and one column left per unit. It is kept
                                                // in fShiftAry for this point.
                                                iSkeletonShift = (int)fPreShiftAry[iPos];
                                                ptLW.Y = ptLW.Y + iSkeletonShift;
                                                ptLW.X = ptLW.X - iSkeletonShift;
                                                fShiftAry[iPos] = iSkeletonShift;

                                                // The calibrated skeleton is remembered separately,
                                                // because ptLW is moved to the gauge start just
                                                // below.
                                                calibrationPoint[iPos].X = ptLW.X;
                                                calibrationPoint[iPos].Y = ptLW.Y;

                                                // The short-check segment starts iSkeletonToLWLength
                                                // steps back, up-right, from the skeleton and runs
                                                // iAreaShift steps forward. The protection call may
                                                // move or shorten it and set bFail.
                                                if (paraminfo.bShortCheck)
                                                {
                                                    iLengthSP = iAreaShift;
                                                    ptSP = ptLW;
                                                    ptSP.Y = ptSP.Y - iSkeletonToLWLength;
                                                    ptSP.X = ptSP.X + iSkeletonToLWLength;
                                                    BoundaryProtection45(ref ptSP, ref iLengthSP, infoInsp.width, infoInsp.height, ref bFail);
                                                }
                                                // A diagonal golden width of 14.14 pixels becomes 10
                                                // steps. Half of that, 5, plus the extension is how
                                                // far the gauge start is moved back up-right.
                                                fGdWd = cache_fwdh_i[iPos] / SQRT2;
                                                // With CAM width 20 and a diagonal extension of 5,
                                                // the gauge starts 10 steps up-right of the skeleton
                                                // and runs 30 steps down-left.
                                                iLengthLW = iLengthCAM + iiGaugeExtRngLengthHS45;
                                                ptLW.X = ptLW.X + (((int)fGdWd >> 1) + iiGaugeExtRngS45);
                                                ptLW.Y = ptLW.Y - (((int)fGdWd >> 1) + iiGaugeExtRngS45);
                                                // ptGaugeExt only carries the two extension sides
                                                // for the debug trace.
                                                ptGaugeExt.X = iiGaugeExtRngS45;
                                                ptGaugeExt.Y = iiGaugeExtRngLengthHS45 - iiGaugeExtRngS45;
                                                BoundaryProtection45(ref ptLW, ref iLengthLW, infoInsp.width, infoInsp.height, ref bFail);
                                                // ptLW2 is the far end of the gauge. It is checked
                                                // against inspRange and the mask so that no sample
                                                // falls outside either.
                                                ptLW2 = ptLW;
                                                ptLW2.X -= iLengthLW;
                                                ptLW2.Y += iLengthLW;
                                                // iPitchX is the byte step between gauge samples:
                                                // rowpitch - 1 moves one row down and one column
                                                // left, matching iDirX -1 and iDirY 1.
                                                iPitchX = infoInsp.rowpitch - 1;
                                                iDirX = -1;
                                                iDirY = 1;
                                            }
                                            break;
                                        #endregion
                                        #region 横-水平
                                        // Case 2 gauges straight down across the gap. It offsets
                                        // the start by half the integer CAM width rather than the
                                        // golden width: CAM 20 with extension 4 starts 14 rows
                                        // above the skeleton and runs 28.
                                        case 2:
                                            {
                                                iSkeletonShift = (int)fPreShiftAry[iPos];
                                                ptLW.Y = ptLW.Y + iSkeletonShift;
                                                fShiftAry[iPos] = iSkeletonShift;
                                                calibrationPoint[iPos].X = ptLW.X;
                                                calibrationPoint[iPos].Y = ptLW.Y;
                                                if (paraminfo.bShortCheck)
                                                {
                                                    iLengthSP = iAreaShift;
                                                    ptSP = ptLW;
                                                    ptSP.Y = ptSP.Y - iSkeletonToLWLength;
                                                    BoundaryProtectionH(ref ptSP, ref iLengthSP, infoInsp.height, ref bFail);
                                                }
                                                iLengthLW = iLengthCAM + iiGaugeExtRngLengthHS;
                                                ptLW.Y = ptLW.Y - ((iLengthCAM >> 1) + iiGaugeExtRngS);
                                                ptGaugeExt.X = iiGaugeExtRngS;
                                                ptGaugeExt.Y = iiGaugeExtRngLengthHS - iiGaugeExtRngS;
                                                BoundaryProtectionH(ref ptLW, ref iLengthLW, infoInsp.height, ref bFail);
                                                ptLW2 = ptLW;
                                                ptLW2.Y = ptLW2.Y + iLengthLW;
                                                iPitchX = infoInsp.rowpitch;
                                                iDirX = 0;
                                                iDirY = 1;
                                            }
                                            break;
                                        #endregion

                                        #region 横-135度
                                        // Case 3 mirrors case 1 toward down-right. The segment and
                                        // the gauge start are moved back up-left, and each step is
                                        // rowpitch + 1 bytes.
                                        case 3:
                                            {
                                                iSkeletonShift = (int)fPreShiftAry[iPos];
                                                ptLW.Y = ptLW.Y + iSkeletonShift;
                                                ptLW.X = ptLW.X + iSkeletonShift;
                                                fShiftAry[iPos] = iSkeletonShift;
                                                calibrationPoint[iPos].X = ptLW.X;
                                                calibrationPoint[iPos].Y = ptLW.Y;
                                                if (paraminfo.bShortCheck)
                                                {
                                                    iLengthSP = iAreaShift;
                                                    ptSP = ptLW;
                                                    ptSP.Y = ptSP.Y - iSkeletonToLWLength;
                                                    ptSP.X = ptSP.X - iSkeletonToLWLength;
                                                    BoundaryProtection135(ref ptSP, ref iLengthSP, infoInsp.width, infoInsp.height, ref bFail);
                                                }

                                                fGdWd = cache_fwdh_i[iPos] / SQRT2;
                                                iLengthLW = iLengthCAM + iiGaugeExtRngLengthHS45;
                                                ptLW.X = ptLW.X - (((int)fGdWd >> 1) + iiGaugeExtRngS45);
                                                ptLW.Y = ptLW.Y - (((int)fGdWd >> 1) + iiGaugeExtRngS45);
                                                ptGaugeExt.X = iiGaugeExtRngS45;
                                                ptGaugeExt.Y = iiGaugeExtRngLengthHS45 - iiGaugeExtRngS45;
                                                BoundaryProtection135(ref ptLW, ref iLengthLW, infoInsp.width, infoInsp.height, ref bFail);
                                                ptLW2 = ptLW;
                                                ptLW2.X = ptLW2.X + iLengthLW;
                                                ptLW2.Y = ptLW2.Y + iLengthLW;
                                                iPitchX = infoInsp.rowpitch + 1;
                                                iDirX = 1;
                                                iDirY = 1;
                                            }
                                            break;
                                        #endregion
                                        default:
                                            break;
                                    }

                                    // The calibrated skeleton point is drawn in the debug image
                                    // whether or not the gauge later passes its range checks.
                                    if (paraminfo.bDebugSkeleton) DebugSkeletonSetPoint(bufInsp.shortBuffer, calibrationPoint[iPos], iPos, 0, 255, 0);
                                    if (iDebugIndex != -1)
                                    {
                                        Console.WriteLine("SH,Dir:" + dirList[iPos] + ",Shift:" + iSkeletonShift);
                                        Console.WriteLine("SH,GaugeExtRange:" + extRngList[iPos].ToString() + "," + ptGaugeExt.ToString());
                                        Console.WriteLine("SH,ptSkeleton:" + calibrationPoint[iPos].ToString());
                                        Console.WriteLine("SH,ptLW:" + ptLW.ToString() + ",iLengthLW:" + iLengthLW);
                                        Console.WriteLine("SH,ptSP:" + ptSP.ToString() + ",iLengthSP:" + iLengthSP);
                                        Console.WriteLine("SH,CAM Width:" + fwd[iPos] + ",Golden Width:" + cache_fwdh_i[iPos].ToString("#0.00"));
                                    }
                                    timerGauge.Stop();
                                    // Both gauge ends must lie inside inspRange, which guarantees
                                    // that every sample between them is inside the inspection
                                    // rectangle too.
                                    if (ptLW.X < inspRange.orgx || ptLW.X >= inspRange.orgx + inspRange.width ||
                                        ptLW.Y < inspRange.orgy || ptLW.Y >= inspRange.orgy + inspRange.height ||
                                        ptLW2.X < inspRange.orgx || ptLW2.X >= inspRange.orgx + inspRange.width ||
                                        ptLW2.Y < inspRange.orgy || ptLW2.Y >= inspRange.orgy + inspRange.height)
                                    {
                                        bWidthInsp[iPos] = bWidthInsp2[iPos] = false;
                                        bNeedTtoM = true;
                                        avgs[iPos] = 0;
                                        continue;
                                    }
                                    // Only the two gauge ends are looked up in the mask. The far
                                    // end is found by stepping iLengthLW times by one row times
                                    // iDirY plus iDirX.
                                    if (infoNoInspect != null)
                                    {
                                        byte* pPtr, pPtr2;
                                        int pPitch = mirrorNoInspect.rowpitch;
                                        pPtr = (byte*)mirrorNoInspect.pImgMem;
                                        pPtr2 = pPtr + ptLW.Y * pPitch + ptLW.X;
                                        byte* pPtr3 = pPtr2;
                                        pPtr3 = pPtr3 + (pPitch * iDirY + iDirX) * iLengthLW;
                                        if (*pPtr2 == 255 || *pPtr3 == 255)
                                        {
                                            bWidthInsp[iPos] = bWidthInsp2[iPos] = false;
                                            bNeedTtoM = true;
                                            avgs[iPos] = 0;
                                            continue;
                                        }
                                    }

                                    // cntInsp counts points that passed every gate, including
                                    // those filled by the speed-up copy.
                                    cntInsp++;
                                    // The golden sum takes every gauged point, but the golden
                                    // count only takes positive widths, so a zero golden width
                                    // adds nothing to either.
                                    fGdWdSum[iPos] += cache_fwdh_i[iPos];
                                    if (cache_fwdh_i[iPos] > 0)
                                    {
                                        fGdWdCount[iPos] += 1;
                                    }
                                    // Speed-up copies the previous point's results unless iPos is
                                    // a multiple of iSpeedUpJump, the previous point was skipped,
                                    // or the direction changed. With a jump of 3, points 3, 6 and
                                    // 9 are always measured. iSpeedUpJump must not be zero here,
                                    // or the modulo throws.
                                    if (paraminfo.bSpeedup && (iPos % paraminfo.iSpeedUpJump) != 0 && !bNeedTtoM && dirList[iPos] == dirList[iPos - 1])
                                    {
                                        int pre = iPos - 1;
                                        fWd[iPos] = fWd[pre];
                                        bWidthInsp[iPos] = bWidthInsp[pre];
                                        bWidthInsp2[iPos] = bWidthInsp2[pre];
                                        bDeftDent[iPos] = bDeftDent[pre];
                                        bDeftExtra[iPos] = bDeftExtra[pre];
                                        avgs[iPos] = avgs[pre];
                                        // Copied values still feed the running sums. The copied
                                        // width is added without the 0.5 to 1.5 ratio test that
                                        // the measured path applies.
                                        uiThresholdSum[iPos] += avgs[iPos];
                                        if (avgs[iPos] > 0) uiThresholdCount[iPos] += 1;
                                        fWdSum[iPos] += fWd[iPos];
                                        if (fWd[iPos] > 0) fWdCount[iPos] += 1;
                                    }
                                    else
                                    {
                                        timerWidthCheck.Start();

                                        #region get edge point to calculate width

                                        // The gauge samples iLengthLW pixels from ptLW, stepping
                                        // iPitchX bytes. Its outputs in edgeArray, spaceStr and
                                        // iEdgeCount go straight to the width decision below.
                                        iEdgeNum = EdgeSubPixel(infoInsp, ptLW, iLengthLW, iPitchX, false, paraminfo.iGaugeCalcuMethod, paraminfo.GradThreshold, paraminfo.MinAmplitude, paraminfo.openGrayMax, vGrays, firder, ref edgeArray, ref spaceStr, ref iEdgeCount);
                                        // The decision returns the width in gauge steps and
                                        // reports the edges it used as indices into edgeArray. A
                                        // returned width of zero selects the binary fallback.
                                        fWd[iPos] = SpaceEdgeWidthDecision(edgeArray, spaceStr, iEdgeCount, iEdgeNum, bFail, cache_fwdh_i[iPos], WarningLength, WarningLength2, ref iEdgeStart, ref iEdgeEnd, ref bWidthInsp[iPos], ref bDeftDent[iPos], ref bDeftExtra[iPos]);

                                        if (iDebugIndex != -1)
                                            Console.WriteLine("SH,Insp Width(Gauge):" + fWd[iPos].ToString("#0.00"));

                                        // When no edge width is found, the width is counted from
                                        // the gray profile. bWidthInsp2 is cleared so this width
                                        // stays out of the good-width sums, the Dent2 and Extra2
                                        // checks, and the space mask.
                                        if (fWd[iPos] == 0)
                                        {
                                            fWd[iPos] = BinarySpace(infoInsp, ptLW, iLengthLW, iLengthCAM, iPitchX, paraminfo.openGrayMax, vGrays);

                                            bWidthInsp2[iPos] = false;

                                            cntBinarySpace++;

                                            if (iDebugIndex != -1)
                                                Console.WriteLine("SH,Insp Width(Binary):" + fWd[iPos].ToString("#0.00"));
                                        }

                                        // A gauge or segment that needed boundary adjustment is
                                        // likewise kept out of the bWidthInsp2-based checks.
                                        if (bFail)
                                            bWidthInsp2[iPos] = false;

                                        // Diagonal step counts become pixel lengths: 10 steps
                                        // across a 45 degree gap give a width of 14.14.
                                        if (dirList[iPos] == 1 || dirList[iPos] == 3)
                                            fWd[iPos] = fWd[iPos] * SQRT2;

                                        // The flags set by the width decision are replaced here. A
                                        // point is flagged only when both neighbours share its
                                        // direction, so the point where a bend starts is never
                                        // flagged.
                                        bDeftDent[iPos] = false;
                                        bDeftExtra[iPos] = false;
                                        if (dirList[iPos] == dirList[iPos - 1] && dirList[iPos] == dirList[iPos + 1])
                                        {
                                            // A dent needs the width below its own threshold and
                                            // below at least one neighbour's. With neighbour
                                            // thresholds 6 and 7.2 and its own 6, a width of 5 is
                                            // flagged, but 6.5 is not.
                                            bool flagDent = (fWd[iPos] < fDentWidth[iPos]) && ((fWd[iPos] < fDentWidth[iPos - 1]) || (fWd[iPos] < fDentWidth[iPos + 1]));
                                            if (flagDent)
                                                bDeftDent[iPos] = true;

                                            // An extra is the mirror case: the width must be above
                                            // its own threshold and above at least one neighbour's
                                            // threshold.
                                            bool flagExtra = (fWd[iPos] > fExtraWidth[iPos]) && ((fWd[iPos] > fExtraWidth[iPos - 1]) || (fWd[iPos] > fExtraWidth[iPos + 1]));
                                            if (flagExtra)
                                                bDeftExtra[iPos] = true;

                                            if (iDebugIndex != -1)
                                                Console.WriteLine("SH,Dent:" + bDeftDent[iPos] + ",Extra:" + bDeftExtra[iPos]);
                                        }

                                        // With a golden width of 10, only edge-measured widths
                                        // strictly between 5 and 15 are added to the good-width
                                        // sum and count.
                                        if (bWidthInsp2[iPos] && fWd[iPos] > cache_fwdh_i[iPos] * insp_ratio1 && fWd[iPos] < cache_fwdh_i[iPos] * insp_ratio2)
                                        {
                                            fWdSum[iPos] += fWd[iPos];
                                            if (fWd[iPos] > 0)
                                                fWdCount[iPos] += 1;
                                        }

                                        timerWidthCheck.Stop();

                                        #endregion

                                        timerDisp.Start();

                                        #region Check defect and do shift adjust, mura adjust

                                        // A gray average along the gap segment is needed by the
                                        // short check, the dark check and the mask, so the segment
                                        // is placed and sampled only when one of them is enabled.
                                        if (paraminfo.bShortCheck || paraminfo.bSpaceDarkCheck || paraminfo.bCreateSpaceMask)
                                        {
                                            // In the default mode, the segment comes from the
                                            // measured edges when a pair was found.
                                            if (!paraminfo.bShortWidth3)
                                            {
                                                if (iEdgeStart > -1) //edge point has been founded
                                                {
                                                    // Edge positions become whole steps from the gauge
                                                    // start. Edges at 3.4 and 15.8 give a segment
                                                    // starting at step 4 that is 11 steps long. A zero
                                                    // length is raised to 1.
                                                    iEdgeStart = (int)Math.Ceiling(edgeArray[iEdgeStart]);
                                                    ptSP.X = ptLW.X + iDirX * iEdgeStart;
                                                    ptSP.Y = ptLW.Y + iDirY * iEdgeStart;
                                                    iLengthSP = (int)edgeArray[iEdgeEnd] - iEdgeStart;
                                                    if (iLengthSP == 0)
                                                        iLengthSP = 1;
                                                }
                                                else
                                                {
                                                    // With no edge pair and a width that is not
                                                    // edge-measured, this option centres a segment of
                                                    // the golden width on the calibrated point: a width
                                                    // of 9 starts 4 steps back.
                                                    if (paraminfo.bShortSkeleCAMWidth && !bWidthInsp2[iPos])
                                                    {
                                                        ptSP = calibrationPoint[iPos];
                                                        iLengthSP = (int)fGdWd;
                                                        if (iLengthSP > 1)
                                                        {
                                                            ptSP.X = ptSP.X - iDirX * (iLengthSP >> 1);
                                                            ptSP.Y = ptSP.Y - iDirY * (iLengthSP >> 1);
                                                        }
                                                    }
                                                    else//width gauge failed, in this case, double confirmation on line point.
                                                    {
                                                        // Otherwise the segment is replaced by the single
                                                        // calibrated pixel only when no width was found at
                                                        // all. Any other case keeps the segment set in the
                                                        // direction case.
                                                        if (fWd[iPos] == 0)
                                                        {
                                                            ptSP = calibrationPoint[iPos];
                                                            iLengthSP = 1;
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The three-pixel mode always samples the calibrated
                                                // point and one neighbour on each side along the
                                                // gauge, whatever the edges found.
                                                ptSP.X = calibrationPoint[iPos].X - iDirX;
                                                ptSP.Y = calibrationPoint[iPos].Y - iDirY;
                                                iLengthSP = 3;
                                            }
                                            // The segment is re-clipped for its direction, because
                                            // the edge-based or golden-width placement can reach
                                            // past the image border.
                                            switch (dirList[iPos])
                                            {
                                                case 1:
                                                    BoundaryProtection45(ref ptSP, ref iLengthSP, infoInsp.width, infoInsp.height, ref bFail);
                                                    break;
                                                case 2:
                                                    BoundaryProtectionH(ref ptSP, ref iLengthSP, infoInsp.height, ref bFail);
                                                    break;
                                                case 3:
                                                    BoundaryProtection135(ref ptSP, ref iLengthSP, infoInsp.width, infoInsp.height, ref bFail);
                                                    break;
                                                default:
                                                    break;
                                            }

                                            // The gray average of the segment, stepping iPitchX,
                                            // becomes this point's avgs entry, the basis of the
                                            // short and dark checks.
                                            GrayLineAndAvg(infoInsp, iPitchX, ptSP, iLengthSP, vGrays, ref avgs[iPos]);

                                            if (iDebugIndex != -1)
                                                Console.WriteLine("SH,ptSP:" + ptSP.ToString() + ",iLengthSP:" + iLengthSP + ",avgs:" + avgs[iPos]);

                                            // The mask is drawn only for points at least ep inside
                                            // the end points. The range is the one computed before
                                            // this loop.
                                            if (iPos >= skipStart && iPos < skipEnd && paraminfo.bCreateSpaceMask && outputSpaceMask != null) //additional space mask for wide space.
                                            {
                                                // Only edge-measured, unclipped widths with a
                                                // segment longer than one pixel mark the space in
                                                // the output mask.
                                                if (bWidthInsp2[iPos] && iLengthSP > 1) //only when space is sucess recognition, we draw its space mask.
                                                {
                                                    // The mask pitch uses the mask image's own row
                                                    // pitch, so the mask may be laid out differently
                                                    // from the inspection image.
                                                    int iMaskPitch = 0;
                                                    switch (dirList[iPos])
                                                    {
                                                        case 1:
                                                            iMaskPitch = outputSpaceMask.rowpitch - 1;
                                                            break;
                                                        case 2:
                                                            iMaskPitch = outputSpaceMask.rowpitch;
                                                            break;
                                                        case 3:
                                                            iMaskPitch = outputSpaceMask.rowpitch + 1;
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                    DrawLineMask(outputSpaceMask, ptSP, iMaskPitch, iLengthSP);
                                                }
                                            }

                                            // The running gray sum and count feed the local
                                            // threshold used by the short and dark checks. Zero
                                            // averages add nothing to the count.
                                            uiThresholdSum[iPos] += avgs[iPos];
                                            if (avgs[iPos] > 0)
                                                uiThresholdCount[iPos] += 1;
                                        }

                                        #endregion

                                        timerDisp.Stop();

                                        // A fully measured point allows the next point to be
                                        // copied under the speed-up rule.
                                        bNeedTtoM = false;
                                    }
                                    // cntIndex counts points that were measured or copied. A line
                                    // where every point was skipped is not judged at all.
                                    cntIndex++;

                                    #endregion
                                }
                                #region 判斷

                                // The continue comes before timerTotal.Stop, so a line with no
                                // measured point leaves that timer running into the next line.
                                if (cntIndex == 0) continue;

                                timerTotal.Stop();
                                timerAll.Start();

                                // The same end-point clamp as before the point loop, recomputed
                                // because exS and exE are shared with the other pass.
                                if (lineinfo.eph[sIndex, 0] > 0)
                                    exS = lineinfo.eph[sIndex, 0];
                                else
                                    exS = 1;

                                if (lineinfo.eph[sIndex, 1] < pCount - 1)
                                    exE = lineinfo.eph[sIndex, 1];
                                else
                                    exE = pCount - 1;

                                // The width-check range is inset by ep2 from the raw end points.
                                // With an end-point start of 5 and an ep2 of 3, it starts at 8. A
                                // start of -1 or a too-small sum falls back to 2.
                                if (bNeedWidthCheck)
                                {
                                    if (lineinfo.eph[sIndex, 0] != -1 && exS + paraminfo.ep2 >= 2)
                                        widthCheckStart = lineinfo.eph[sIndex, 0] + paraminfo.ep2;
                                    else
                                        widthCheckStart = 2;

                                    // The end is inset the same way: pCount 100, end point 90 and
                                    // ep2 3 give 87. A marker of pCount + 1 falls back to pCount -
                                    // 2.
                                    if (lineinfo.eph[sIndex, 1] != pCount + 1 && pCount - exE + paraminfo.ep2 >= 2)
                                        widthCheckEnd = lineinfo.eph[sIndex, 1] - paraminfo.ep2;
                                    else
                                        widthCheckEnd = pCount - 2;

                                    // The first two and last two points can never start a dent or
                                    // extra. These writes need at least four points to stay inside
                                    // the line.
                                    if (pCount >= 4)
                                    {
                                        bDeftDent[0] = false;
                                        bDeftDent[1] = false;
                                        bDeftDent[pCount - 2] = false;
                                        bDeftDent[pCount - 1] = false;
                                        bDeftExtra[0] = false;
                                        bDeftExtra[1] = false;
                                        bDeftExtra[pCount - 2] = false;
                                        bDeftExtra[pCount - 1] = false;
                                    }
                                }

                                // A marker of -1 at the start, or pCount + 1 at the end, means no
                                // ep inset. End points 10 and 80 with ep 4 give the range 14 to
                                // 76.
                                if (lineinfo.eph[sIndex, 0] == -1)
                                    skipStartOri = exS;
                                else
                                    skipStartOri = exS + paraminfo.ep;
                                skipStart = skipStartOri;

                                if (lineinfo.eph[sIndex, 1] == pCount + 1)
                                    skipEndOri = exE;
                                else
                                    skipEndOri = exE - paraminfo.ep;
                                skipEnd = skipEndOri;
                                // Unless iShortLeftRightDiffTh is 255, the short and dark checks
                                // are inset further by iShortCheckPitch: a pitch of 2 turns 14 to
                                // 76 into 16 to 74.
                                if (paraminfo.iShortLeftRightDiffTh != 255)
                                {
                                    skipStart = skipStart + paraminfo.iShortCheckPitch;
                                    skipEnd = skipEnd - paraminfo.iShortCheckPitch;
                                }
                                int iPreStart = 0, widthMinCount = 0, iPreEnd = 0;
                                defectPos = -1;
                                // Each check keeps a cursor and runs only when iPos equals it. The
                                // check takes the cursor by reference and can move it past what it
                                // consumed, so one region is reported once. Otherwise the cursor
                                // just advances with iPos.
                                int spaceStart = skipStart;
                                int emptyStart = skipStart;
                                int extra2_start = skipStartOri;
                                int dent_start = widthCheckStart, exend_start = widthCheckStart;
                                defectGray = 0;
                                defectArea = 0f;
                                diffRatio = 0f;
                                // Each Dent2 parameter set gets its own cursor, so the sets scan
                                // the line independently.
                                int[] dent2_start = new int[paraminfo.paramSpaceDent2.Length];
                                for (int temp = 0; temp < dent2_start.Length; temp++)
                                {
                                    dent2_start[temp] = skipStartOri;
                                }
                                // Judgement walks from exS to exE - 1 over the values stored by
                                // the point loop. Each check uses its own subrange within that
                                // span.
                                for (iPos = exS; iPos < exE; iPos++)
                                {
                                    #region 4

                                    if (iPos >= skipStart && iPos < skipEnd)
                                    {
                                        // The short check starts only at points with a non-zero
                                        // gray average, so skipped and out-of-range points never
                                        // start it.
                                        if (avgs[iPos] > 0 && paraminfo.bShortCheck && iPos == spaceStart)
                                        {
                                            // The check reads the running gray sums and CAM
                                            // widths, and returns a position plus gray, gap width
                                            // and area through refs. Only positions inside the
                                            // unpitched skip range are recorded.
                                            defectPos = ShortDefectCheck(paraminfo, bWidthInsp, avgs, uiThresholdSum, uiThresholdCount, fwd, skipStartOri, skipEndOri, iPos, ref spaceStart, ref defectGray, ref gapWidth, ref defectArea);

                                            if (defectPos >= skipStartOri && defectPos < skipEndOri)
                                            {
                                                bool bShortFullCheckFlag = false;
                                                // The full check re-examines the span from iPos to
                                                // iPos + gapWidth around the calibrated points,
                                                // using the raw end-point markers.
                                                if (paraminfo.bShortFullCheck)
                                                {
                                                    if (ShortDefectFullCheck(infoInsp, paraminfo, lineinfo.eph[sIndex, 0], lineinfo.eph[sIndex, 1], iPos, iPos + gapWidth, gapWidth, calibrationPoint, dirList, fwd, avgs, uiThresholdSum, uiThresholdCount))
                                                        bShortFullCheckFlag = true;
                                                }
                                                // A short is recorded when the full check is off, or
                                                // when it is on and confirmed. The 0 after the type
                                                // is what the vertical pass passes as 1.
                                                if (!paraminfo.bShortFullCheck || (paraminfo.bShortFullCheck && bShortFullCheckFlag))
                                                {
                                                    RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SHORT, 0, 0f, defectGray, gapWidth, defectArea, 0f, sIndex, defectPos, iPos, 0);
                                                }
                                            }
                                        }
                                        // The cursor advances here only if the check did not
                                        // already move it past iPos.
                                        if (iPos == spaceStart) spaceStart++;

                                        // The dark check has no gray-average condition and keeps
                                        // its own cursor, so it scans independently of the short
                                        // check.
                                        if (paraminfo.bSpaceDarkCheck && iPos == emptyStart)
                                        {
                                            defectPos = SpaceDarkDefectCheck(paraminfo, bWidthInsp, avgs, uiThresholdSum, uiThresholdCount, fwd, skipStartOri, skipEndOri, iPos, ref emptyStart, ref defectGray, ref gapWidth, ref defectArea);

                                            if (defectPos >= skipStartOri && defectPos < skipEndOri)
                                            {
                                                RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_DARK, 0, 0f, defectGray, gapWidth, defectArea, 0f, sIndex, defectPos, iPos, 0);
                                            }
                                        }
                                        if (iPos == emptyStart) emptyStart++;
                                    }

                                    // Dent2 and Extra2 use the range without the short-check pitch
                                    // inset.
                                    if (iPos >= skipStartOri && iPos < skipEndOri)
                                    {
                                        for (int idx2 = 0; idx2 < dent2_start.Length; idx2++)
                                        {
                                            // Each enabled set runs only on an edge-measured width
                                            // at its own cursor.
                                            if (paraminfo.paramSpaceDent2[idx2].bDent2Check && bWidthInsp2[iPos] && iPos == dent2_start[idx2])
                                            {
                                                // The Dent2 check compares measured widths against
                                                // golden widths through both running-sum pairs, and
                                                // also returns a difference ratio stored with the
                                                // defect.
                                                defectPos = WidthDentDefectCheck2(paraminfo.paramSpaceDent2[idx2], bWidthInsp2, fWd, fWdSum, fWdCount, cache_fwdh_i, fGdWdSum, fGdWdCount, dirList, pCount, skipStartOri, skipEndOri, iPos, ref dent2_start[idx2], ref defectWidth, ref gapWidth, ref defectArea, ref diffRatio);
                                                if (defectPos >= skipStartOri && defectPos < skipEndOri)
                                                {
                                                    // idx2 is recorded with the defect so the report
                                                    // shows which Dent2 parameter set found it.
                                                    RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_DENT2, 0, defectWidth, 0, gapWidth, defectArea, diffRatio, sIndex, defectPos, iPos, idx2);
                                                }
                                            }
                                            if (dent2_start[idx2] == iPos) dent2_start[idx2]++;
                                        }
                                        // Extra2 runs with a single cursor and a fixed false flag,
                                        // under the same edge-measured condition as Dent2.
                                        if (paraminfo.bSpaceExtra2Check && bWidthInsp2[iPos] && iPos == extra2_start)
                                        {
                                            defectPos = WidthExtraDefectCheck2(paraminfo, false, bWidthInsp2, fWd, fWdSum, fWdCount, cache_fwdh_i, fGdWdSum, fGdWdCount, dirList, pCount, skipStartOri, skipEndOri, iPos, ref extra2_start, ref defectWidth, ref gapWidth, ref defectArea);
                                            if (defectPos >= skipStartOri && defectPos < skipEndOri)
                                            {
                                                RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_EXTRA2, 0, defectWidth, 0, gapWidth, defectArea, 0f, sIndex, defectPos, iPos, 0);
                                            }
                                        }
                                        if (iPos == extra2_start) extra2_start++;
                                    }

                                    if (iPos >= widthCheckStart && iPos < widthCheckEnd)
                                    {
                                        // These checks accept binary-fallback widths, because they
                                        // test bWidthInsp rather than bWidthInsp2.
                                        if (bWidthInsp[iPos] && bNeedWidthCheck)
                                        {
                                            // Points with a zero golden width have no reference,
                                            // so no dent, extra or minimum-width test is made
                                            // there.
                                            if (cache_fwdh_i[iPos] > 0)
                                            {
                                                // A dent check starts only at a flagged point at its
                                                // cursor. It returns the defect width, the averages
                                                // before and after, and the run start through refs.
                                                if (bDeftDent[iPos] && paraminfo.bSpaceDentCheck && iPos == dent_start)
                                                {
                                                    WidthDefectCheck(paraminfo, bWidthInsp, bDeftDent, fWd, cache_fwdh_i, pCount, paraminfo.Widthlength, ref defectWidth, ref fLastWidthAvg, ref fNextWidthAvg, ref dent_start, ref iWidthDefectStart, ref gapWidth, ref defectArea);

                                                    // A dent is recorded at the run start only when its
                                                    // width is below 0.9 times both neighbour averages:
                                                    // averages of 10 and 12 need a width under 9.
                                                    if (defectWidth > 0 && defectWidth < fLastWidthAvg * WarningLength3 && defectWidth < fNextWidthAvg * WarningLength3)
                                                        RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_DENT, 0, 0f, 0, gapWidth, defectArea, 0f, sIndex, iWidthDefectStart, iPos, 0);
                                                }
                                                // The extra check works like the dent check but also
                                                // reads the direction list, and its results share
                                                // the same output variables.
                                                if (bDeftExtra[iPos] && paraminfo.bSpaceExtraCheck && iPos == exend_start)
                                                {
                                                    WidthExtraCheck(paraminfo, bWidthInsp, bDeftExtra, fWd, dirList, cache_fwdh_i, pCount, paraminfo.WidthExtraLength, ref defectWidth, ref fLastWidthAvg, ref fNextWidthAvg, ref exend_start, ref iWidthDefectStart, ref gapWidth, ref defectArea);

                                                    // An extra is recorded only when its length exceeds
                                                    // WarningLengthExtra, 1.3 here, times both
                                                    // reference lengths.
                                                    if (defectWidth > 0 && defectWidth > fLastWidthAvg * WarningLengthExtra && defectWidth > fNextWidthAvg * WarningLengthExtra)
                                                        RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_EXTRA, 0, 0f, 0, gapWidth, defectArea, 0f, sIndex, iWidthDefectStart, iPos, 0);
                                                }
                                                //WidthMinCheck
                                                if (paraminfo.bSpaceWidthMinCheck)
                                                {
                                                    // This tracks consecutive points narrower than
                                                    // WidthMinFloatHor. A run is reported when it is
                                                    // broken by a gap, a wider point or the range end
                                                    // and has at least WidthMinLength points. Its
                                                    // position is the run centre: a start of 40 and a
                                                    // count of 5 report at 42.
                                                    if (fWd[iPos] < paraminfo.WidthMinFloatHor)
                                                    {
                                                        // The first narrow point starts a run that is one
                                                        // point long.
                                                        if (widthMinCount == 0)
                                                        {
                                                            widthMinCount = 1;
                                                            iPreStart = iPos;
                                                            iPreEnd = iPos;
                                                        }
                                                        else if (iPreEnd == iPos - 1)
                                                        {
                                                            widthMinCount += 1;
                                                            iPreEnd = iPos;
                                                        }
                                                        else
                                                        {
                                                            // A narrow point that does not continue the previous
                                                            // run closes it, reporting it if long enough, and
                                                            // starts a new run at this point.
                                                            if (widthMinCount >= paraminfo.WidthMinLength)
                                                            {
                                                                RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_WIDTH, 0, 0f, 0, widthMinCount, 0f, 0f, sIndex, iPreStart + (widthMinCount >> 1), iPos, 0);
                                                            }
                                                            widthMinCount = 1;
                                                            iPreStart = iPos;
                                                            iPreEnd = iPos;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A wide point closes an open run. The report
                                                        // position is the run centre, and the end position
                                                        // passed is the point that broke the run.
                                                        if (widthMinCount > 0)
                                                        {
                                                            if (widthMinCount >= paraminfo.WidthMinLength)
                                                            {
                                                                RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_WIDTH, 0, 0f, 0, widthMinCount, 0f, 0f, sIndex, iPreStart + (widthMinCount >> 1), iPos, 0);
                                                            }
                                                            widthMinCount = 0;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        // These cursors advance only inside the width-check range,
                                        // so a check whose routine moved its cursor beyond iPos
                                        // resumes there.
                                        if (iPos == dent_start) dent_start++;
                                        if (iPos == exend_start) exend_start++;
                                    }

                                    // Judging this line stops once it has more defects than
                                    // iSpaceMaxDefectCount, and the line is then dropped below.
                                    if (tmpDefectList.Count() > paraminfo.iSpaceMaxDefectCount) break;
                                    #endregion
                                }
                                // A run still open at the end of the width-check range is
                                // reported as if the next point had ended it.
                                if (widthMinCount > 0 && widthMinCount >= paraminfo.WidthMinLength)
                                    RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_WIDTH, 0, 0f, 0, widthMinCount, 0f, 0f, sIndex, iPreStart + (widthMinCount >> 1), iPreEnd + 1, 0);

                                // A line's defects are kept all or nothing: with a maximum of 5, a
                                // line that reached 6 adds none to DefectList.
                                if (tmpDefectList.Count() <= paraminfo.iSpaceMaxDefectCount)
                                    DefectList.AddRange(tmpDefectList);
                                timerAll.Stop();
                                #endregion
                            }

                            // The horizontal skeleton image is saved next to the source image
                            // using srcFileFolder and srcFileName, then the debug image is
                            // prepared again for the vertical pass.
                            if (paraminfo.bDebugSkeleton) DebugSkeletonSaveImg(bufInsp.shortBuffer, srcFileFolder + "\\" + "_" + srcFileName + "_SpaceSkew_H.bmp");
                            if (paraminfo.bDebugSkeleton) DebugSkeletonPrepareImage(bufInsp.shortBuffer, infoInsp);

                            // Vertical pass: the pv, blwv, wdv, regv, dirv and fextv lists,
                            // parallel in the same way as the horizontal ones.
                            sListCount = lineinfo.pv.Count();

                            bNeedTtoM = false;
                            // It repeats the horizontal pass with direction codes 0, 1 and 3, a
                            // minimum gauge length of 6, and defects recorded with 1 in place of
                            // 0.
                            for (int sIndex = 0; sIndex < sListCount; sIndex++)
                            {
                                #region - 5 -

                                lineCoordinateList = lineinfo.pv[sIndex];
                                widthList = lineinfo.blwv[sIndex];
                                fwd = lineinfo.wdv[sIndex];
                                regionList = lineinfo.regv[sIndex];
                                dirList = lineinfo.dirv[sIndex];
                                extRngList = lineinfo.fextv[sIndex];

                                int pCount = lineCoordinateList.Count();
                                // As before, accumulators are cleared over pCount + 20 entries,
                                // capped at the buffer size.
                                int bufferSize = Math.Min(pCount + 20, lineinfo.iBufferSize);
                                int cntIndex = 0;
                                int iEdgeStart = 0;
                                int iEdgeEnd = 0;
                                int skipStart = 0;
                                int skipEnd = 0;
                                int skipStartOri = 0;
                                int skipEndOri = 0;
                                int widthCheckStart = 0;
                                int widthCheckEnd = 0;
                                int iEdgeNum = 0;
                                int iDirX = 0;
                                int iDirY = 0;

                                tmpDefectList.Clear();
                                // The running sums must start from zero for each vertical line,
                                // just as they did for each horizontal one.
                                Array.Clear(fWd, 0, bufferSize);
                                Array.Clear(fGdWdSum, 0, bufferSize);
                                Array.Clear(fGdWdCount, 0, bufferSize);
                                Array.Clear(fWdSum, 0, bufferSize);
                                Array.Clear(fWdCount, 0, bufferSize);
                                Array.Clear(uiThresholdSum, 0, bufferSize);
                                Array.Clear(uiThresholdCount, 0, bufferSize);
                                Array.Clear(fShiftAry, 0, bufferSize);
                                Array.Clear(fPreShiftAry, 0, bufferSize);
                                Array.Clear(fPreShiftSum, 0, bufferSize);
                                Array.Clear(fPreShiftCount, 0, bufferSize);
                                Array.Clear(calibrationPoint, 0, bufferSize);
                                // The calibrated points again start as the raw vertical skeleton,
                                // so the line may not hold more points than the buffer.
                                lineCoordinateList.CopyTo(calibrationPoint);
                                cache_fwdv_i.Clear();
                                // The vertical golden widths replace the horizontal cache; only
                                // cache_fwdv_i is read from here on.
                                cache_fwdv_i.AddRange(lineinfo.fwdv[sIndex]);

                                iSkeletonShift = 0;
                                // Point 0 is never measured, so point 1 is gauged, not copied.
                                bNeedTtoM = true;
                                cntAll += pCount;

                                timerTotal.Start();
                                // Thresholds use the vertical golden widths: 0.6 and 1.5 times, so
                                // a width of 12 flags below 7.2 or above 18.
                                for (int j = 1; j < pCount - 1; j++)
                                {
                                    fDentWidth[j] = cache_fwdv_i[j] * WarningLength;
                                    fExtraWidth[j] = cache_fwdv_i[j] * WarningLength2;
                                }
                                // The end points come from epv and are clamped into 1 to pCount -
                                // 1 in the same way.
                                if (lineinfo.epv[sIndex, 0] > 0)
                                    exS = lineinfo.epv[sIndex, 0];
                                else
                                    exS = 1;

                                if (lineinfo.epv[sIndex, 1] < pCount - 1)
                                    exE = lineinfo.epv[sIndex, 1];
                                else
                                    exE = pCount - 1;
                                skipStart = exS + paraminfo.ep;
                                skipEnd = exE - paraminfo.ep;
                                // Calibration is given the "V" tag here and fills the same
                                // pre-shift arrays that were cleared for this line.
                                if (paraminfo.bCalibrateS)
                                    SpaceSkeletonCalibration(infoInsp, inspRange, paraminfo, ptmShifts, "V", lineCoordinateList, fwd, widthList, regionList, dirList, usSide, ref fPreShiftAry, ref fPreShiftSum, ref fPreShiftCount);

                                if (paraminfo.bSkeletonAdjustS)
                                    SkeletonShiftAdjust(lineCoordinateList, dirList, skipStart, skipEnd, fPreShiftSum, fPreShiftCount, fSkeleAdj, ref fPreShiftAry);

                                #endregion

                                // As before, only interior points are measured, because each one
                                // reads both neighbours.
                                for (iPos = 1; iPos < pCount - 1; iPos++)
                                {
                                    #region - 6 -

                                    ptLW = lineCoordinateList[iPos];
                                    // The running totals carry over before any skip, so skipped
                                    // vertical points hold the previous totals.
                                    uiThresholdSum[iPos] += uiThresholdSum[iPos - 1];
                                    uiThresholdCount[iPos] += uiThresholdCount[iPos - 1];
                                    fGdWdSum[iPos] += fGdWdSum[iPos - 1];
                                    fGdWdCount[iPos] += fGdWdCount[iPos - 1];
                                    fWdSum[iPos] += fWdSum[iPos - 1];
                                    fWdCount[iPos] += fWdCount[iPos - 1];

                                    if ((sIndex == ptBreakSpaceIndex.X && iPos == ptBreakSpaceIndex.Y) ||
                                        (ptLW.X == ptBreakCoordinate.X && ptLW.Y == ptBreakCoordinate.Y))
                                    {
                                        iDebugIndex = iPos;
                                        System.Console.WriteLine("\nSV,ptLW:" + ptLW.ToString() + ",Line:" + sIndex + ",Index:" + iPos);
                                    }
                                    else
                                        iDebugIndex = -1;

                                    iLengthCAM = fwd[iPos];
                                    iEdgeStart = -1;
                                    // The same CAM-width and inspectable gate; a rejected point
                                    // forces the next point to be measured.
                                    if (iLengthCAM > paraminfo.spaceMax || iLengthCAM < paraminfo.spaceMin || !widthList[iPos])
                                    {
                                        avgs[iPos] = 0;
                                        bWidthInsp[iPos] = bWidthInsp2[iPos] = false;
                                        bNeedTtoM = true;
                                        continue;
                                    }
                                    // The region shift from ptmShifts moves the vertical skeleton
                                    // point into image coordinates.
                                    ptAreaShift = ptmShifts[regionList[iPos]];
                                    ptLW.X += ptAreaShift.X;
                                    ptLW.Y += ptAreaShift.Y;

                                    if (iDebugIndex != -1)
                                        Console.WriteLine("SV,Idx:" + regionList[iPos] + ",ptAreaShift:" + ptAreaShift.ToString() + ",ptLW:" + ptLW.ToString());

                                    // The same one-pixel image margin and inspRange test as the
                                    // horizontal pass.
                                    if (ptLW.X <= 0 || ptLW.X >= infoInsp.width - 1 || ptLW.Y <= 0 || ptLW.Y >= infoInsp.height - 1 ||
                                        ptLW.X < inspRange.orgx || ptLW.X >= inspRange.orgx + inspRange.width ||
                                        ptLW.Y < inspRange.orgy || ptLW.Y >= inspRange.orgy + inspRange.height)
                                    {
                                        avgs[iPos] = 0;
                                        bWidthInsp[iPos] = bWidthInsp2[iPos] = false;
                                        bNeedTtoM = true;
                                        continue;
                                    }
                                    // The skeleton pixel itself is looked up in the mask copy. A
                                    // value of 255 skips the point.
                                    if (infoNoInspect != null)
                                    {
                                        byte* pPtr, pPtr2;
                                        int pPitch = mirrorNoInspect.rowpitch;
                                        pPtr = (byte*)mirrorNoInspect.pImgMem;
                                        pPtr2 = pPtr + ptLW.Y * pPitch + ptLW.X;
                                        if (*pPtr2 == 255)
                                        {
                                            avgs[iPos] = 0;
                                            bWidthInsp[iPos] = bWidthInsp2[iPos] = false;
                                            bNeedTtoM = true;
                                            continue;
                                        }
                                    }

                                    if (paraminfo.bDebugSkeleton) DebugSkeletonSetPoint(bufInsp.shortBuffer, ptLW, iPos, 0, 0, 255);

                                    ptSP = ptLW;
                                    iQuarterWd = iLengthCAM >> 2;
                                    iHalfWd = iQuarterWd << 1;
                                    iLengthLW = iLengthCAM;
                                    // The minimum gauge length here is 6, not 3. Like the
                                    // horizontal minimum, it only survives when the direction case
                                    // leaves iLengthLW alone.
                                    if (iLengthLW < 6)
                                        iLengthLW = 6;

                                    // Both validity flags again start true, and the dent, extra
                                    // and bFail flags start cleared for each gauged point.
                                    bWidthInsp[iPos] = bWidthInsp2[iPos] = true;
                                    bDeftDent[iPos] = bDeftExtra[iPos] = bFail = false;

                                    iAreaShift = iLengthCAM - iHalfWd;
                                    iSkeletonToLWLength = iAreaShift >> 1;

                                    // The vertical golden width, converted to diagonal steps in
                                    // cases 1 and 3.
                                    float fGdWd = cache_fwdv_i[iPos];

                                    timerGauge.Start();

                                    // Per-point extension copies, adjusted by the check for this
                                    // point's range entry only.
                                    int iiGaugeExtRngS = gaugeExtRngS, iiGaugeExtRngLengthHS = iGaugeExtRngLengthHS;
                                    int iiGaugeExtRngS45 = gaugeExtRngS45, iiGaugeExtRngLengthHS45 = iGaugeExtRngLengthHS45;
                                    GaugeExtRangeCheck(paraminfo.bGaugeExtRangeS, paraminfo.bGaugeExtRangeProtectS, extRngList, iPos, ref iiGaugeExtRngS, ref iiGaugeExtRngLengthHS, ref iiGaugeExtRngS45, ref iiGaugeExtRngLengthHS45);

                                    // For vertical lines the gauge runs right (0), down-left (1)
                                    // or down-right (3). The skeleton shift again moves along the
                                    // gauge.
                                    switch (dirList[iPos])//数值为0,1,2,3
                                    {
                                        #region 竖直方向
                                        case 0:
                                            {
                                                // Case 0 shifts the skeleton horizontally and gauges
                                                // left to right, one byte per sample.
                                                iSkeletonShift = (int)fPreShiftAry[iPos];
                                                ptLW.X = ptLW.X + iSkeletonShift;
                                                fShiftAry[iPos] = iSkeletonShift;

                                                calibrationPoint[iPos].X = ptLW.X;
                                                calibrationPoint[iPos].Y = ptLW.Y;
                                                // The short segment starts iSkeletonToLWLength
                                                // pixels left of the skeleton and runs iAreaShift
                                                // pixels right, clipped against the image width.
                                                if (paraminfo.bShortCheck)
                                                {
                                                    iLengthSP = iAreaShift;
                                                    ptSP = ptLW;
                                                    ptSP.X = ptSP.X - iSkeletonToLWLength;
                                                    BoundaryProtectionV(ref ptSP, ref iLengthSP, infoInsp.width, ref bFail);
                                                }

                                                // CAM width 16 with extension 3 starts the gauge 11
                                                // pixels left of the skeleton and makes it 22 pixels
                                                // long.
                                                iLengthLW = iLengthCAM + iiGaugeExtRngLengthHS;
                                                ptLW.X = ptLW.X - ((iLengthCAM >> 1) + iiGaugeExtRngS);
                                                ptGaugeExt.X = iiGaugeExtRngS;
                                                ptGaugeExt.Y = iiGaugeExtRngLengthHS - iiGaugeExtRngS;
                                                BoundaryProtectionV(ref ptLW, ref iLengthLW, infoInsp.width, ref bFail);
                                                ptLW2 = ptLW;
                                                ptLW2.X = ptLW2.X + iLengthLW;
                                                iPitchX = 1;
                                                iDirX = 1;
                                                iDirY = 0;
                                            }
                                            break;
                                        #endregion

                                        #region 45度方向
                                        case 1:
                                            {
                                                // Case 1 matches the horizontal pass's 45 degree
                                                // case: the shift goes down-left, and the segment
                                                // and gauge start move back up-right.
                                                iSkeletonShift = (int)fPreShiftAry[iPos];
                                                ptLW.X = ptLW.X - iSkeletonShift;
                                                ptLW.Y = ptLW.Y + iSkeletonShift;
                                                fShiftAry[iPos] = iSkeletonShift;

                                                calibrationPoint[iPos].X = ptLW.X;
                                                calibrationPoint[iPos].Y = ptLW.Y;
                                                if (paraminfo.bShortCheck)
                                                {
                                                    iLengthSP = iAreaShift;
                                                    ptSP = ptLW;
                                                    ptSP.Y = ptSP.Y - iSkeletonToLWLength;
                                                    ptSP.X = ptSP.X + iSkeletonToLWLength;
                                                    BoundaryProtection45(ref ptSP, ref iLengthSP, infoInsp.width, infoInsp.height, ref bFail);
                                                }

                                                // The golden width in diagonal steps sets how far
                                                // back the gauge starts. A width of 14.14 gives 10
                                                // steps, half of which is 5.
                                                fGdWd = cache_fwdv_i[iPos] / SQRT2;
                                                iLengthLW = iLengthCAM + iiGaugeExtRngLengthHS45;
                                                ptLW.X = ptLW.X + (((int)fGdWd >> 1) + iiGaugeExtRngS45);
                                                ptLW.Y = ptLW.Y - (((int)fGdWd >> 1) + iiGaugeExtRngS45);
                                                ptGaugeExt.X = iiGaugeExtRngS45;
                                                ptGaugeExt.Y = iiGaugeExtRngLengthHS45 - iiGaugeExtRngS45;
                                                BoundaryProtection45(ref ptLW, ref iLengthLW, infoInsp.width, infoInsp.height, ref bFail);
                                                ptLW2 = ptLW;
                                                ptLW2.X -= iLengthLW;
                                                ptLW2.Y += iLengthLW;
                                                iPitchX = infoInsp.rowpitch - 1;
                                                iDirX = -1;
                                                iDirY = 1;
                                            }
                                            break;
                                        #endregion

                                        // Direction 2 gets no gauge setup in this pass, and the
                                        // later segment clipping and mask pitch also skip it.
                                        case 2:
                                            break;

                                        #region 135度方向
                                        case 3:
                                            {
                                                // Case 3 shifts down-right and moves the segment and
                                                // gauge start back up-left, as in the horizontal
                                                // pass.
                                                iSkeletonShift = (int)fPreShiftAry[iPos];
                                                ptLW.X = ptLW.X + iSkeletonShift;
                                                ptLW.Y = ptLW.Y + iSkeletonShift;
                                                fShiftAry[iPos] = iSkeletonShift;

                                                calibrationPoint[iPos].X = ptLW.X;
                                                calibrationPoint[iPos].Y = ptLW.Y;
                                                if (paraminfo.bShortCheck)
                                                {
                                                    iLengthSP = iAreaShift;
                                                    ptSP = ptLW;
                                                    ptSP.Y = ptSP.Y - iSkeletonToLWLength;
                                                    ptSP.X = ptSP.X - iSkeletonToLWLength;
                                                    BoundaryProtection135(ref ptSP, ref iLengthSP, infoInsp.width, infoInsp.height, ref bFail);
                                                }
                                                fGdWd = cache_fwdv_i[iPos] / SQRT2;
                                                iLengthLW = iLengthCAM + iiGaugeExtRngLengthHS45;
                                                ptLW.X = ptLW.X - (((int)fGdWd >> 1) + iiGaugeExtRngS45);
                                                ptLW.Y = ptLW.Y - (((int)fGdWd >> 1) + iiGaugeExtRngS45);
                                                ptGaugeExt.X = iiGaugeExtRngS45;
                                                ptGaugeExt.Y = iiGaugeExtRngLengthHS45 - iiGaugeExtRngS45;
                                                BoundaryProtection135(ref ptLW, ref iLengthLW, infoInsp.width, infoInsp.height, ref bFail);
                                                ptLW2 = ptLW;
                                                ptLW2.X = ptLW2.X + iLengthLW;
                                                ptLW2.Y = ptLW2.Y + iLengthLW;
                                                // rowpitch + 1 bytes is one row down and one column
                                                // right, matching iDirX 1 and iDirY 1.
                                                iPitchX = infoInsp.rowpitch + 1;
                                                iDirX = 1;
                                                iDirY = 1;
                                            }
                                            break;
                                        #endregion
                                        default:
                                            break;
                                    }

                                    if (paraminfo.bDebugSkeleton) DebugSkeletonSetPoint(bufInsp.shortBuffer, calibrationPoint[iPos], iPos, 0, 255, 0);
                                    if (iDebugIndex != -1)
                                    {
                                        Console.WriteLine("SV,Dir:" + dirList[iPos] + ",Shift:" + iSkeletonShift);
                                        Console.WriteLine("SV,GaugeExtRange:" + extRngList[iPos].ToString() + "," + ptGaugeExt.ToString());
                                        Console.WriteLine("SV,ptSkeleton:" + calibrationPoint[iPos].ToString());
                                        Console.WriteLine("SV,ptLW:" + ptLW.ToString() + ",iLengthLW:" + iLengthLW);
                                        Console.WriteLine("SV,ptSP:" + ptSP.ToString() + ",iLengthSP:" + iLengthSP);
                                        Console.WriteLine("SV,CAM Width:" + fwd[iPos] + ",Golden Width:" + cache_fwdv_i[iPos].ToString("#0.00"));
                                    }

                                    timerGauge.Stop();
                                    // Both gauge ends must be inside inspRange, or the point is
                                    // treated as skipped.
                                    if (ptLW.X < inspRange.orgx || ptLW.X >= inspRange.orgx + inspRange.width ||
                                        ptLW.Y < inspRange.orgy || ptLW.Y >= inspRange.orgy + inspRange.height ||
                                        ptLW2.X < inspRange.orgx || ptLW2.X >= inspRange.orgx + inspRange.width ||
                                        ptLW2.Y < inspRange.orgy || ptLW2.Y >= inspRange.orgy + inspRange.height)
                                    {
                                        avgs[iPos] = 0;
                                        bWidthInsp[iPos] = bWidthInsp2[iPos] = false;
                                        bNeedTtoM = true;
                                        continue;
                                    }
                                    if (infoNoInspect != null)
                                    {
                                        byte* pPtr, pPtr2;
                                        int pPitch = mirrorNoInspect.rowpitch;
                                        pPtr = (byte*)mirrorNoInspect.pImgMem;
                                        pPtr2 = pPtr + ptLW.Y * pPitch + ptLW.X;
                                        byte* pPtr3 = pPtr2;
                                        // The far gauge end is iLengthLW steps of one row times
                                        // iDirY plus iDirX from the start, and only the two ends
                                        // are looked up in the mask.
                                        pPtr3 = pPtr3 + (pPitch * iDirY + iDirX) * iLengthLW;
                                        if (*pPtr2 == 255 || *pPtr3 == 255)
                                        {
                                            avgs[iPos] = 0;
                                            bWidthInsp[iPos] = bWidthInsp2[iPos] = false;
                                            bNeedTtoM = true;
                                            continue;
                                        }
                                    }

                                    cntInsp++;
                                    // Golden sums again take every gauged point, while the golden
                                    // count takes only positive widths.
                                    fGdWdSum[iPos] += cache_fwdv_i[iPos];
                                    if (cache_fwdv_i[iPos] > 0)
                                    {
                                        fGdWdCount[iPos] += 1;
                                    }
                                    // The same speed-up rule: copy from the previous point unless
                                    // iPos is a multiple of the jump, the previous point was
                                    // skipped, or the direction changed.
                                    if (paraminfo.bSpeedup && (iPos % paraminfo.iSpeedUpJump) != 0 && !bNeedTtoM && dirList[iPos] == dirList[iPos - 1])
                                    {
                                        int pre = iPos - 1;
                                        fWd[iPos] = fWd[pre];
                                        bWidthInsp[iPos] = bWidthInsp[pre];
                                        bWidthInsp2[iPos] = bWidthInsp2[pre];
                                        bDeftDent[iPos] = bDeftDent[pre];
                                        bDeftExtra[iPos] = bDeftExtra[pre];
                                        avgs[iPos] = avgs[pre];
                                        uiThresholdSum[iPos] += avgs[iPos];
                                        if (avgs[iPos] > 0) uiThresholdCount[iPos] += 1;
                                        fWdSum[iPos] += fWd[iPos];
                                        if (fWd[iPos] > 0) fWdCount[iPos] += 1;
                                    }
                                    else
                                    {
                                        timerWidthCheck.Start();

                                        #region get edge point to calculate width

                                        // Edges are gauged along the vertical line's crossing
                                        // direction, with the same parameters as the horizontal
                                        // pass.
                                        iEdgeNum = EdgeSubPixel(infoInsp, ptLW, iLengthLW, iPitchX, false, paraminfo.iGaugeCalcuMethod, paraminfo.GradThreshold, paraminfo.MinAmplitude, paraminfo.openGrayMax, vGrays, firder, ref edgeArray, ref spaceStr, ref iEdgeCount);
                                        fWd[iPos] = SpaceEdgeWidthDecision(edgeArray, spaceStr, iEdgeCount, iEdgeNum, bFail, cache_fwdv_i[iPos], WarningLength, WarningLength2, ref iEdgeStart, ref iEdgeEnd, ref bWidthInsp[iPos], ref bDeftDent[iPos], ref bDeftExtra[iPos]);

                                        if (iDebugIndex != -1)
                                            Console.WriteLine("SV,Insp Width(Gauge):" + fWd[iPos].ToString("#0.00"));

                                        // A zero edge width falls back to the binary count, and
                                        // that width is marked as not edge-measured.
                                        if (fWd[iPos] == 0)
                                        {
                                            fWd[iPos] = BinarySpace(infoInsp, ptLW, iLengthLW, iLengthCAM, iPitchX, paraminfo.openGrayMax, vGrays);

                                            bWidthInsp2[iPos] = false;

                                            cntBinarySpace++;

                                            if (iDebugIndex != -1)
                                                Console.WriteLine("SV,Insp Width(Binary):" + fWd[iPos].ToString("#0.00"));
                                        }
                                        if (bFail)
                                            bWidthInsp2[iPos] = false;

                                        // Only the diagonal directions are scaled by SQRT2. A case
                                        // 0 width is already in pixels.
                                        if (dirList[iPos] == 1 || dirList[iPos] == 3) fWd[iPos] = fWd[iPos] * SQRT2;

                                        bDeftDent[iPos] = false;
                                        bDeftExtra[iPos] = false;
                                        // Dent and extra flags are set only where both neighbours
                                        // share the direction, each compared with its own and a
                                        // neighbour's threshold.
                                        if (dirList[iPos] == dirList[iPos - 1] && dirList[iPos] == dirList[iPos + 1])
                                        {
                                            var flagDent = (fWd[iPos] < fDentWidth[iPos]) && ((fWd[iPos] < fDentWidth[iPos - 1]) || (fWd[iPos] < fDentWidth[iPos + 1]));
                                            if (flagDent)
                                                bDeftDent[iPos] = true;

                                            var flagExtra = (fWd[iPos] > fExtraWidth[iPos]) && ((fWd[iPos] > fExtraWidth[iPos - 1]) || (fWd[iPos] > fExtraWidth[iPos + 1]));
                                            if (flagExtra)
                                                bDeftExtra[iPos] = true;

                                            if (iDebugIndex != -1)
                                                Console.WriteLine("SV,Dent:" + bDeftDent[iPos] + ",Extra:" + bDeftExtra[iPos]);
                                        }

                                        // Good widths strictly between 0.5 and 1.5 times the
                                        // vertical golden width enter the running width sums.
                                        if (bWidthInsp2[iPos] && fWd[iPos] > cache_fwdv_i[iPos] * insp_ratio1 && fWd[iPos] < cache_fwdv_i[iPos] * insp_ratio2)
                                        {
                                            fWdSum[iPos] += fWd[iPos];
                                            if (fWd[iPos] > 0)
                                                fWdCount[iPos] += 1;
                                        }

                                        timerWidthCheck.Stop();

                                        #endregion

                                        timerDisp.Start();

                                        #region Check defect and do shift adjust, mura adjust

                                        // The segment is placed and its gray average taken only
                                        // when the short check, the dark check or mask output
                                        // needs it.
                                        if (paraminfo.bShortCheck || paraminfo.bSpaceDarkCheck || paraminfo.bCreateSpaceMask)
                                        {
                                            if (!paraminfo.bShortWidth3)
                                            {
                                                if (iEdgeStart > -1)
                                                {
                                                    // The edge positions give the segment start, rounded
                                                    // up, and its end, truncated. The length is at least
                                                    // 1.
                                                    iEdgeStart = (int)Math.Ceiling(edgeArray[iEdgeStart]);
                                                    ptSP.X = ptLW.X + iDirX * iEdgeStart;
                                                    ptSP.Y = ptLW.Y + iDirY * iEdgeStart;
                                                    iLengthSP = (int)edgeArray[iEdgeEnd] - iEdgeStart;
                                                    if (iLengthSP == 0)
                                                        iLengthSP = 1;
                                                }
                                                else
                                                {
                                                    // With no edge pair, the same golden-width or
                                                    // single-pixel fallbacks apply around the calibrated
                                                    // point.
                                                    if (paraminfo.bShortSkeleCAMWidth && !bWidthInsp2[iPos])
                                                    {
                                                        ptSP = calibrationPoint[iPos];
                                                        iLengthSP = (int)fGdWd;
                                                        if (iLengthSP > 1)
                                                        {
                                                            ptSP.X = ptSP.X - iDirX * (iLengthSP >> 1);
                                                            ptSP.Y = ptSP.Y - iDirY * (iLengthSP >> 1);
                                                        }
                                                    }
                                                    else//width gauge failed, double confirmation on line point.
                                                    {
                                                        if (fWd[iPos] == 0)
                                                        {
                                                            ptSP = calibrationPoint[iPos];
                                                            iLengthSP = 1;
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // The three-pixel mode centres three samples on the
                                                // calibrated point along the gauge direction.
                                                ptSP.X = calibrationPoint[iPos].X - iDirX;
                                                ptSP.Y = calibrationPoint[iPos].Y - iDirY;
                                                iLengthSP = 3;
                                            }
                                            // The segment is clipped for its direction; case 0
                                            // uses the width-only protection, because it runs
                                            // horizontally.
                                            switch (dirList[iPos])
                                            {
                                                case 0:
                                                    BoundaryProtectionV(ref ptSP, ref iLengthSP, infoInsp.width, ref bFail);
                                                    break;
                                                case 1:
                                                    BoundaryProtection45(ref ptSP, ref iLengthSP, infoInsp.width, infoInsp.height, ref bFail);
                                                    break;
                                                case 2:
                                                    break;
                                                case 3:
                                                    BoundaryProtection135(ref ptSP, ref iLengthSP, infoInsp.width, infoInsp.height, ref bFail);
                                                    break;
                                                default:
                                                    break;
                                            }

                                            // The segment's gray average becomes avgs for this
                                            // point, later summed for the short and dark
                                            // thresholds.
                                            GrayLineAndAvg(infoInsp, iPitchX, ptSP, iLengthSP, vGrays, ref avgs[iPos]);

                                            if (iDebugIndex != -1)
                                                Console.WriteLine("SV,ptSP:" + ptSP.ToString() + ",iLengthSP:" + iLengthSP + ",avgs:" + avgs[iPos]);

                                            // Mask drawing follows the same rule: inside the
                                            // ep-inset range and for edge-measured widths with
                                            // segments longer than one pixel.
                                            if (iPos >= skipStart && iPos < skipEnd && paraminfo.bCreateSpaceMask && outputSpaceMask != null) //additional space mask for wide space.
                                            {
                                                if (bWidthInsp2[iPos] && iLengthSP > 1) //only when space is sucess recognition, we draw its space mask.
                                                {
                                                    int iMaskPitch = 0;
                                                    switch (dirList[iPos])
                                                    {
                                                        // A horizontal segment steps one byte per pixel in
                                                        // the mask. Direction 2 leaves iMaskPitch at 0.
                                                        case 0:
                                                            iMaskPitch = 1;
                                                            break;
                                                        case 1:
                                                            iMaskPitch = outputSpaceMask.rowpitch - 1;
                                                            break;
                                                        case 2:
                                                            break;
                                                        case 3:
                                                            iMaskPitch = outputSpaceMask.rowpitch + 1;
                                                            break;
                                                        default:
                                                            break;
                                                    }
                                                    DrawLineMask(outputSpaceMask, ptSP, iMaskPitch, iLengthSP);
                                                }
                                            }

                                            // Gray sums and counts grow only where a segment was
                                            // sampled. Zero averages do not raise the count.
                                            uiThresholdSum[iPos] += avgs[iPos];
                                            if (avgs[iPos] > 0)
                                                uiThresholdCount[iPos] += 1;
                                        }

                                        #endregion

                                        timerDisp.Stop();

                                        // A completed vertical point again allows the next one to
                                        // be copied under the speed-up rule.
                                        bNeedTtoM = false;
                                    }
                                    cntIndex++;

                                    #endregion
                                }
                                #region 判斷

                                // A vertical line with no measured or copied point is skipped
                                // without judgement.
                                if (cntIndex == 0) continue;

                                timerTotal.Stop();
                                timerAll.Start();

                                if (lineinfo.epv[sIndex, 0] > 0)
                                    exS = lineinfo.epv[sIndex, 0];
                                else
                                    exS = 1;

                                if (lineinfo.epv[sIndex, 1] < pCount - 1)
                                    exE = lineinfo.epv[sIndex, 1];
                                else
                                    exE = pCount - 1;

                                if (bNeedWidthCheck)
                                {
                                    // The width-check start is inset by ep2 from the epv start, or
                                    // falls back to 2 when the start marker is -1 or the sum is
                                    // below 2.
                                    if (lineinfo.epv[sIndex, 0] != -1 && exS + paraminfo.ep2 >= 2)
                                        widthCheckStart = lineinfo.epv[sIndex, 0] + paraminfo.ep2;
                                    else
                                        widthCheckStart = 2;

                                    // The end is inset the same way, or falls back to pCount - 2
                                    // for the pCount + 1 marker.
                                    if (lineinfo.epv[sIndex, 1] != pCount + 1 && pCount - exE + paraminfo.ep2 >= 2)
                                        widthCheckEnd = lineinfo.epv[sIndex, 1] - paraminfo.ep2;
                                    else
                                        widthCheckEnd = pCount - 2;

                                    if (pCount >= 4)
                                    {
                                        bDeftDent[0] = false;
                                        bDeftDent[1] = false;
                                        bDeftDent[pCount - 2] = false;
                                        bDeftDent[pCount - 1] = false;
                                        bDeftExtra[0] = false;
                                        bDeftExtra[1] = false;
                                        bDeftExtra[pCount - 2] = false;
                                        bDeftExtra[pCount - 1] = false;
                                    }
                                }

                                // The -1 and pCount + 1 markers again mean no ep inset.
                                // iShortCheckPitch narrows only the short and dark range.
                                if (lineinfo.epv[sIndex, 0] == -1)
                                    skipStartOri = exS;
                                else
                                    skipStartOri = exS + paraminfo.ep;
                                skipStart = skipStartOri;

                                if (lineinfo.epv[sIndex, 1] == pCount + 1)
                                    skipEndOri = exE;
                                else
                                    skipEndOri = exE - paraminfo.ep;
                                skipEnd = skipEndOri;
                                if (paraminfo.iShortLeftRightDiffTh != 255)
                                {
                                    skipStart = skipStart + paraminfo.iShortCheckPitch;
                                    skipEnd = skipEnd - paraminfo.iShortCheckPitch;
                                }
                                int iPreStart = 0, widthMinCount = 0, iPreEnd = 0;
                                defectPos = -1;
                                int spaceStart = skipStart;
                                int emptyStart = skipStart;
                                int extra2_start = skipStartOri;
                                int dent_start = widthCheckStart, exend_start = widthCheckStart;
                                defectGray = 0;
                                defectArea = 0f;
                                diffRatio = 0f;
                                // One cursor per Dent2 parameter set, all starting at the
                                // unpitched skip start.
                                int[] dent2_start = new int[paraminfo.paramSpaceDent2.Length];
                                for (int temp = 0; temp < dent2_start.Length; temp++)
                                {
                                    dent2_start[temp] = skipStartOri;
                                }
                                // The vertical judgement loop walks the same subranges with their
                                // own cursors as the horizontal one.
                                for (iPos = exS; iPos < exE; iPos++)
                                {
                                    #region 8

                                    if (iPos >= skipStart && iPos < skipEnd)
                                    {
                                        if (avgs[iPos] > 0 && paraminfo.bShortCheck && iPos == spaceStart)
                                        {
                                            // The short check for vertical lines uses the same
                                            // running gray sums and CAM widths, and its position
                                            // must fall in the unpitched range.
                                            defectPos = ShortDefectCheck(paraminfo, bWidthInsp, avgs, uiThresholdSum, uiThresholdCount, fwd, skipStartOri, skipEndOri, iPos, ref spaceStart, ref defectGray, ref gapWidth, ref defectArea);

                                            if (defectPos >= skipStartOri && defectPos < skipEndOri)
                                            {
                                                bool bShortFullCheckFlag = false;
                                                if (paraminfo.bShortFullCheck)
                                                {
                                                    if (ShortDefectFullCheck(infoInsp, paraminfo, lineinfo.epv[sIndex, 0], lineinfo.epv[sIndex, 1], iPos, iPos + gapWidth, gapWidth, calibrationPoint, dirList, fwd, avgs, uiThresholdSum, uiThresholdCount))
                                                        bShortFullCheckFlag = true;
                                                }
                                                if (!paraminfo.bShortFullCheck || (paraminfo.bShortFullCheck && bShortFullCheckFlag))
                                                {
                                                    // Vertical shorts are recorded with 1 in the slot
                                                    // where the horizontal pass passes 0.
                                                    RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SHORT, 1, 0f, defectGray, gapWidth, defectArea, 0f, sIndex, defectPos, iPos, 0);
                                                }
                                            }
                                        }
                                        if (iPos == spaceStart) spaceStart++;

                                        // The dark check keeps its own cursor, independent of the
                                        // short cursor.
                                        if (paraminfo.bSpaceDarkCheck && iPos == emptyStart)
                                        {
                                            defectPos = SpaceDarkDefectCheck(paraminfo, bWidthInsp, avgs, uiThresholdSum, uiThresholdCount, fwd, skipStartOri, skipEndOri, iPos, ref emptyStart, ref defectGray, ref gapWidth, ref defectArea);

                                            if (defectPos >= skipStartOri && defectPos < skipEndOri)
                                            {
                                                RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_DARK, 1, 0f, defectGray, gapWidth, defectArea, 0f, sIndex, defectPos, iPos, 0);
                                            }
                                        }
                                        if (iPos == emptyStart) emptyStart++;
                                    }

                                    if (iPos >= skipStartOri && iPos < skipEndOri)
                                    {
                                        for (int idx2 = 0; idx2 < dent2_start.Length; idx2++)
                                        {
                                            if (paraminfo.paramSpaceDent2[idx2].bDent2Check && bWidthInsp2[iPos] && iPos == dent2_start[idx2])
                                            {
                                                // Each enabled Dent2 set checks edge-measured widths
                                                // against the vertical golden widths through the
                                                // running sums.
                                                defectPos = WidthDentDefectCheck2(paraminfo.paramSpaceDent2[idx2], bWidthInsp2, fWd, fWdSum, fWdCount, cache_fwdv_i, fGdWdSum, fGdWdCount, dirList, pCount, skipStartOri, skipEndOri, iPos, ref dent2_start[idx2], ref defectWidth, ref gapWidth, ref defectArea, ref diffRatio);
                                                if (defectPos >= skipStartOri && defectPos < skipEndOri)
                                                {
                                                    RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_DENT2, 1, defectWidth, 0, gapWidth, defectArea, diffRatio, sIndex, defectPos, iPos, idx2);
                                                }
                                            }
                                            if (dent2_start[idx2] == iPos) dent2_start[idx2]++;
                                        }
                                        if (paraminfo.bSpaceExtra2Check && bWidthInsp2[iPos] && iPos == extra2_start)
                                        {
                                            // Extra2 uses the vertical golden cache and its own
                                            // cursor, over the same unpitched range.
                                            defectPos = WidthExtraDefectCheck2(paraminfo, false, bWidthInsp2, fWd, fWdSum, fWdCount, cache_fwdv_i, fGdWdSum, fGdWdCount, dirList, pCount, skipStartOri, skipEndOri, iPos, ref extra2_start, ref defectWidth, ref gapWidth, ref defectArea);
                                            if (defectPos >= skipStartOri && defectPos < skipEndOri)
                                            {
                                                RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_EXTRA2, 1, defectWidth, 0, gapWidth, defectArea, 0f, sIndex, defectPos, iPos, 0);
                                            }
                                        }
                                        if (iPos == extra2_start) extra2_start++;
                                    }

                                    if (iPos >= widthCheckStart && iPos < widthCheckEnd)
                                    {
                                        if (bWidthInsp[iPos] && bNeedWidthCheck)
                                        {
                                            if (cache_fwdv_i[iPos] > 0)
                                            {
                                                // The dent check runs at a flagged point at its
                                                // cursor, and its result must fall below 0.9 times
                                                // both neighbour averages to be recorded.
                                                if (bDeftDent[iPos] && paraminfo.bSpaceDentCheck && iPos == dent_start)
                                                {
                                                    WidthDefectCheck(paraminfo, bWidthInsp, bDeftDent, fWd, cache_fwdv_i, pCount, paraminfo.Widthlength, ref defectWidth, ref fLastWidthAvg, ref fNextWidthAvg, ref dent_start, ref iWidthDefectStart, ref gapWidth, ref defectArea);

                                                    if (defectWidth > 0 && defectWidth < fLastWidthAvg * WarningLength3 && defectWidth < fNextWidthAvg * WarningLength3)
                                                        RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_DENT, 1, 0f, 0, gapWidth, defectArea, 0f, sIndex, iWidthDefectStart, iPos, 0);
                                                }
                                                if (bDeftExtra[iPos] && paraminfo.bSpaceExtraCheck && iPos == exend_start)
                                                {
                                                    WidthExtraCheck(paraminfo, bWidthInsp, bDeftExtra, fWd, dirList, cache_fwdv_i, pCount, paraminfo.WidthExtraLength, ref defectWidth, ref fLastWidthAvg, ref fNextWidthAvg, ref exend_start, ref iWidthDefectStart, ref gapWidth, ref defectArea);

                                                    // An extra is recorded only above
                                                    // WarningLengthExtra, 1.3, times both neighbour
                                                    // averages: averages of 10 and 12 need a width over
                                                    // 15.6.
                                                    if (defectWidth > 0 && defectWidth > fLastWidthAvg * WarningLengthExtra && defectWidth > fNextWidthAvg * WarningLengthExtra)
                                                        RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_EXTRA, 1, 0f, 0, gapWidth, defectArea, 0f, sIndex, iWidthDefectStart, iPos, 0);
                                                }
                                                //WidthMinCheck
                                                if (paraminfo.bSpaceWidthMinCheck)
                                                {
                                                    // Vertical lines use their own minimum width,
                                                    // WidthMinFloatVer. The run tracking is otherwise
                                                    // the same as in the horizontal pass.
                                                    if (fWd[iPos] < paraminfo.WidthMinFloatVer)
                                                    {
                                                        if (widthMinCount == 0)
                                                        {
                                                            widthMinCount = 1;
                                                            iPreStart = iPos;
                                                            iPreEnd = iPos;
                                                        }
                                                        else if (iPreEnd == iPos - 1)
                                                        {
                                                            widthMinCount += 1;
                                                            iPreEnd = iPos;
                                                        }
                                                        else
                                                        {
                                                            // A non-adjacent narrow point closes the previous
                                                            // run, recording it at its centre if long enough,
                                                            // and starts a new run.
                                                            if (widthMinCount >= paraminfo.WidthMinLength)
                                                            {
                                                                RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_WIDTH, 1, 0f, 0, widthMinCount, 0f, 0f, sIndex, iPreStart + (widthMinCount >> 1), iPos, 0);
                                                            }
                                                            widthMinCount = 1;
                                                            iPreStart = iPos;
                                                            iPreEnd = iPos;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // A wide point closes any open run. A run of 5
                                                        // starting at 40 is reported at 42.
                                                        if (widthMinCount > 0)
                                                        {
                                                            if (widthMinCount >= paraminfo.WidthMinLength)
                                                            {
                                                                RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_WIDTH, 1, 0f, 0, widthMinCount, 0f, 0f, sIndex, iPreStart + (widthMinCount >> 1), iPos, 0);
                                                            }
                                                            widthMinCount = 0;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        if (iPos == dent_start) dent_start++;
                                        if (iPos == exend_start) exend_start++;
                                    }

                                    // Too many defects stop this line's judgement, and the line
                                    // then contributes nothing.
                                    if (tmpDefectList.Count() > paraminfo.iSpaceMaxDefectCount) break;
                                    #endregion
                                }
                                // A run still open at the end of the width-check range is
                                // reported as if the next point had ended it.
                                if (widthMinCount > 0 && widthMinCount >= paraminfo.WidthMinLength)
                                    RecordDefect(infoInsp, paraminfo, lineCoordinateList, ptmShifts, regionList, ref tmpDefectList, OpenShort.DEFECT_TYPE.SPACE_WIDTH, 1, 0f, 0, widthMinCount, 0f, 0f, sIndex, iPreStart + (widthMinCount >> 1), iPreEnd + 1, 0);

                                // The vertical line's defects are added only when their count does
                                // not exceed iSpaceMaxDefectCount.
                                if (tmpDefectList.Count() <= paraminfo.iSpaceMaxDefectCount)
                                    DefectList.AddRange(tmpDefectList);
                                timerAll.Stop();
                                #endregion
                            }
                            // The vertical skeleton image is saved, and the debug image is then
                            // released through the buffer.
                            if (paraminfo.bDebugSkeleton) DebugSkeletonSaveImg(bufInsp.shortBuffer, srcFileFolder + "\\" + "_" + srcFileName + "_SpaceSkew_V.bmp");
                            if (paraminfo.bDebugSkeleton) DebugSkeletonDisposeImage(bufInsp.shortBuffer);

                            // The timing summary takes the image size, the line counts of both
                            // passes, and the point counters gathered over both.
                            if (paraminfo.bDebugCostTime) DebugCostTimeShowSpace(infoInsp.width, infoInsp.height, lineinfo.pv.Count(), lineinfo.ph.Count(), cntAll, cntInsp, cntBinarySpace, timerTotal, timerAll, timerGauge, timerWidthCheck, timerDisp);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The exception is shown and then rethrown, after the using block disposes the
                    // mask copy.
                    ShowException(ex);
                    throw ex;
                }
            }

            // Reached on every path that does not throw, including when no check is enabled or a
            // golden-width table is missing.
            return;
        }

        #endregion

    }
}
