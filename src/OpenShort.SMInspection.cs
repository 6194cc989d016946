/*
 * Finds short defects along space lines of an inspected image, first on horizontal skeleton lines
 * and then on vertical ones, and appends them to DefectList. For each line, every skeleton sample
 * whose camera width is in range is moved by its region offset and a calibrated shift. The gray
 * values on a segment across that sample are then averaged into vAvgs, while running sums and
 * counts of those averages build up. A second pass over the trimmed part of the line hands these
 * arrays to ShortDefectCheck, can confirm hits with ShortDefectFullCheck, and records them. Work
 * arrays come from the InspBuffer handle when it has one and are cleared per line, so calls that
 * share a handle also share those arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using UTCommonDOTNET;
using System.Drawing;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// Results are appended to DefectList. outputSpaceMask, when given and bCreateSpaceMask is
        /// set, gets a line drawn for each measured segment inside the checked section. handle is
        /// used only when it is an InspBuffer. infoNoInspect marks pixels to skip with the value
        /// 255 and is read through a byte pointer, one byte per pixel at its own row pitch.
        /// </summary>
        public static unsafe void SMShortWidthInspection(ImgInfo infoInsp, ROIInfo inspRange, LINEINFO lineinfo, Point[] ptmShifts, PARAMINFO paraminfo,
            ref List<DEFECTINFO> DefectList, UTCommonDOTNET.ImgInfo outputSpaceMask, object handle, UTCommonDOTNET.ImgInfo infoNoInspect = null)
        {
            // Created before the try so the finally block can always dispose it; it stays an empty
            // image unless infoNoInspect is given.
            UTCommonDOTNET.ImgInfo infoDUV = new ImgInfo();

            try
            {
                // Switches off the other space checks and every dent-2 check on paraminfo before
                // it is handed to the helpers below. This also leaves bSpaceDarkCheck false for
                // the flag test inside the horizontal pass.
                paraminfo.bSpaceExtra2Check = paraminfo.bSpaceExtraCheck = paraminfo.bSpaceDentCheck = paraminfo.bSpaceWidthMinCheck = paraminfo.bSpaceDarkCheck = false;
                for (int i = 0; i < paraminfo.paramSpaceDent2.Length; i++)
                    paraminfo.paramSpaceDent2[i].bDent2Check = false;

                // Nothing is inspected unless the short check is on and both golden width lists
                // exist; otherwise the call only disposes infoDUV on the way out.
                if (paraminfo.bShortCheck && lineinfo.fwdh != null && lineinfo.fwdv != null)
                {
                    // shiftszero is reset to false for each measured sample and passed by
                    // reference to the boundary helpers, which can change it. This method does not
                    // read it afterwards.
                    bool shiftszero = false;
                    // checking is true when the previous sample was not measured (bad width, out
                    // of range or masked). That blocks the speed-up copy, so the next sample is
                    // read from pixels.
                    bool checking = false;

                    Point ptSP = new Point();
                    Point currentPoint = new Point();
                    Point ptAreaShift = new Point();
                    Point ptSP2 = new Point();
                    int iWidthCam = 0;
                    // iEP is the length of the segment actually sampled. iDefectLength is filled
                    // by ShortDefectCheck and then used by the full check and the recorded defect.
                    int iQuarterWd = 1, iEP = 0, iDefectLength = 0;
                    int yIdx = 0, iHalfWd = 0;
                    int iStepPitch = 0, iTrimEnd = 0;
                    // iDebugIndex is -1 unless the current sample matches the break point, and it
                    // gates the extra console output. iprev_Index keeps the last matched index on
                    // the current line.
                    int iprev_Index = -1, iDebugIndex = -1;
                    bool[] bLineArea = null;
                    byte[] vAvgs = null, vGrays = null;
                    ushort[] vSide = null;
                    float[] shiftAry = null, preShiftAry = null, preShiftSum = null, fSkeleAdj = null;
                    uint[] newThresholdSum = null;
                    int[] newThresholdCount = null, preShiftCount = null;
                    Point[] calibrationPoint = null;
                    List<DEFECTINFO> tmpDefectList = null;
                    List<float> cache_fwdh_i = null;
                    List<float> cache_fwdv_i = null;

                    // The handle is optional; any object that is not an InspBuffer gives null
                    // here, and the arrays are then allocated locally below.
                    InspBuffer inspBuffer = handle as InspBuffer;
                    // The debug skeleton needs a LineBuffer, so without one from
                    // the handle a fresh one, sized like the local arrays, is used.
                    if (paraminfo.bDebugSkeleton && (inspBuffer == null || inspBuffer.shortBuffer == null))
                    {
                        inspBuffer = new InspBuffer();
                        inspBuffer.shortBuffer = new InspBuffer.LineBuffer(lineinfo, paraminfo, true);
                    }
                    // Buffers from the handle are reused across calls and lines. The per-line
                    // clears further down reset only the first dataNum entries of the cleared
                    // arrays, so each array must hold at least as many entries as the longest
                    // line.
                    if (inspBuffer != null && inspBuffer.shortBuffer != null)
                    {
                        bLineArea = inspBuffer.shortBuffer.bWidthInsp;
                        vAvgs = inspBuffer.shortBuffer.avgs;
                        vGrays = inspBuffer.shortBuffer.vGrays;
                        vSide = inspBuffer.shortBuffer.usSide;
                        shiftAry = inspBuffer.shortBuffer.fShiftAry;
                        preShiftAry = inspBuffer.shortBuffer.fPreShiftAry;
                        preShiftSum = inspBuffer.shortBuffer.fPreShiftSum;
                        preShiftCount = inspBuffer.shortBuffer.fPreShiftCount;
                        fSkeleAdj = inspBuffer.shortBuffer.fSkeleAdj;
                        newThresholdSum = inspBuffer.shortBuffer.uiThresholdSum;
                        newThresholdCount = inspBuffer.shortBuffer.uiThresholdCount;

                        calibrationPoint = inspBuffer.shortBuffer.calibrationPoint;
                        tmpDefectList = inspBuffer.shortBuffer.tmpDefectList;
                        cache_fwdh_i = inspBuffer.shortBuffer.cache_fwdh_i;
                        cache_fwdv_i = inspBuffer.shortBuffer.cache_fwdv_i;

                        // With debug skeleton on, the debug image is prepared from infoInsp before
                        // the horizontal pass marks points on it.
                        if (paraminfo.bDebugSkeleton) DebugSkeletonPrepareImage(inspBuffer.shortBuffer, infoInsp);
                    }
                    else
                    {
                        // Fallback sizes: per-sample arrays hold iBufferSize entries, and the
                        // later CopyTo of a line's points needs the line's count to be no larger
                        // than that. vGrays holds spaceMax + 50 gray values. That is room for a
                        // segment whose starting length is at most the camera width, itself at
                        // most spaceMax. vSide holds twice spaceMax for the calibration helper.
                        bLineArea = new bool[lineinfo.iBufferSize];
                        vAvgs = new byte[lineinfo.iBufferSize];
                        vGrays = new byte[paraminfo.spaceMax + 50];
                        vSide = new ushort[paraminfo.spaceMax << 1];
                        shiftAry = new float[lineinfo.iBufferSize];
                        preShiftAry = new float[lineinfo.iBufferSize];
                        preShiftSum = new float[lineinfo.iBufferSize];
                        preShiftCount = new int[lineinfo.iBufferSize];
                        fSkeleAdj = new float[lineinfo.iBufferSize];

                        newThresholdSum = new uint[lineinfo.iBufferSize];
                        newThresholdCount = new int[lineinfo.iBufferSize];

                        calibrationPoint = new Point[lineinfo.iBufferSize];
                        tmpDefectList = new List<DEFECTINFO>();
                        cache_fwdh_i = new List<float>();
                        cache_fwdv_i = new List<float>();
                    }

                    // The mask is copied into infoDUV, whose pixels are later read through a raw
                    // pointer using infoDUV's own row pitch.
                    if (infoNoInspect != null)
                        infoDUV.CopyImgInfo(infoNoInspect);

                    /*for debug, */
                    Stopwatch timerCollect = new Stopwatch();
                    // Each stopwatch is started and stopped around one stage for every line or
                    // sample, so it accumulates over the whole call. The times are reported only
                    // when bDebugCostTime is set.
                    timerCollect.Reset();

                    Stopwatch timerSpaceCheck = new Stopwatch();
                    timerSpaceCheck.Reset();

                    Stopwatch timerFlag = new Stopwatch();
                    timerFlag.Reset();

                    Stopwatch timerExtraCheck = new Stopwatch();
                    timerExtraCheck.Reset();

                    Stopwatch timerExtra2Check = new Stopwatch();
                    timerExtra2Check.Reset();

                    // globCnt counts all samples of all lines. globLineCnt counts samples whose
                    // segment passed both range tests and the mask. globPreCnt stays zero in this
                    // method and is only passed to the timing report.
                    int globCnt = 0, globLineCnt = 0, globPreCnt = 0;
                    // The per-line lists in lineinfo (blwh, wdh, regh, dirh, fexth, fwdh) and the
                    // eph bounds are indexed with the same line number as ph. They therefore need
                    // at least as many entries as ph, and each per-line list needs at least count
                    // samples.
                    int total_line = lineinfo.ph.Count();

                    for (int h_line_cnt = 0; h_line_cnt < total_line; h_line_cnt++) // Horizontal
                    {
                        // Per-line views: sample positions, validity flags, camera widths, region
                        // indices and direction codes all share the sample index yIdx.
                        List<Point> phX = lineinfo.ph[h_line_cnt];

                        List<bool> blwhX = lineinfo.blwh[h_line_cnt];
                        List<int> whX = lineinfo.wdh[h_line_cnt];
                        List<int> reghX = lineinfo.regh[h_line_cnt];
                        List<int> dirhX = lineinfo.dirh[h_line_cnt];
                        List<PointF> fexthX = lineinfo.fexth[h_line_cnt];

                        int count = phX.Count();
                        // Only as many entries as the line can touch are cleared, plus 20 spare,
                        // capped at the buffer size. For example, 100 samples in a 4096-entry
                        // buffer clears 120 entries.
                        int dataNum = Math.Min(count + 20, lineinfo.iBufferSize);

                        int shift = 0;
                        int iTrimStart = 0;
                        int lineCnt = 0;

                        int neighbour = 0;
                        int iDirX = 0;
                        int iDirY = 0;

                        int preShiftSectionStart = 0;
                        int preShiftSectionStop = 0;

                        // The arrays and the list are shared by all lines, so they are reset
                        // before this line's values are built. The running totals below rely on
                        // these entries starting at zero.
                        tmpDefectList.Clear();
                        Array.Clear(newThresholdSum, 0, dataNum);
                        Array.Clear(newThresholdCount, 0, dataNum);
                        Array.Clear(calibrationPoint, 0, dataNum);
                        Array.Clear(shiftAry, 0, dataNum);
                        Array.Clear(preShiftAry, 0, dataNum);
                        Array.Clear(preShiftSum, 0, dataNum);
                        Array.Clear(preShiftCount, 0, dataNum);

                        // calibrationPoint starts as the raw skeleton points. Measured samples
                        // overwrite their entry with the shifted position, so skipped samples keep
                        // the raw point without the region offset.
                        phX.CopyTo(calibrationPoint);

                        cache_fwdh_i.Clear();
                        // Golden widths for this line; in this method they are only printed by the
                        // debug output.
                        cache_fwdh_i.AddRange(lineinfo.fwdh[h_line_cnt]);

                        shift = 0;
                        iprev_Index = -1;

                        globCnt += count;

                        timerCollect.Start();

                        // Usable bounds: a start of 0 or less becomes 1, and an end at or past the
                        // last sample becomes count - 1. With 200 samples and eph of (0, 250),
                        // iStart is 1 and iEnd is 199.
                        int iStart = (lineinfo.eph[h_line_cnt, 0] <= 0) ? 1 : lineinfo.eph[h_line_cnt, 0];
                        int iEnd = (lineinfo.eph[h_line_cnt, 1] >= count - 1) ? count - 1 : lineinfo.eph[h_line_cnt, 1];

                        // The pre-shift section trims ep samples from each end; with ep 5 the
                        // example gives 6 to 194. These bounds go to SkeletonShiftAdjust and later
                        // limit the mask drawing.
                        preShiftSectionStart = iStart + paraminfo.ep;
                        preShiftSectionStop = iEnd - paraminfo.ep;

                        // Calibration fills preShiftAry, preShiftSum and preShiftCount for this
                        // line. The adjustment step then receives those sums and counts together
                        // with preShiftAry. With neither flag set, preShiftAry stays cleared, so
                        // every shift below is 0.
                        if (paraminfo.bCalibrateS) SpaceSkeletonCalibration(infoInsp, inspRange, paraminfo, ptmShifts, "H", phX, whX, blwhX, reghX, dirhX, vSide, ref preShiftAry, ref preShiftSum, ref preShiftCount);
                        if (paraminfo.bSkeletonAdjustS) SkeletonShiftAdjust(phX, dirhX, preShiftSectionStart, preShiftSectionStop, preShiftSum, preShiftCount, fSkeleAdj, ref preShiftAry);

                        // Sample 0 is never measured, so sample 1 is measured, not copied.
                        checking = true;
                        // The first and last samples are never measured. Starting at 1 lets each
                        // index read the running totals at yIdx - 1.
                        for (yIdx = 1; yIdx < count - 1; yIdx++)        /*avoid index overflow...*/
                        {
                            ptSP = phX[yIdx];
                            // Turns the two arrays into running totals: each index first inherits
                            // the total so far, then adds its own average if measured. With
                            // averages 40, skipped, 50 at indices 1 to 3, the sums are 40, 40, 90
                            // and the counts 1, 1, 2.
                            newThresholdSum[yIdx] += newThresholdSum[yIdx - 1];   /*accumulated the sum of the threshold*/
                            newThresholdCount[yIdx] += newThresholdCount[yIdx - 1];

                            // Break point for tracing: when the line and sample index and the raw
                            // point all match the class-level break settings, this sample's steps
                            // are written to the console.
                            if ((h_line_cnt == ptBreakSpaceIndex.X && yIdx == ptBreakSpaceIndex.Y) &&
                                (ptSP.X == ptBreakCoordinate.X && ptSP.Y == ptBreakCoordinate.Y))
                            {
                                iprev_Index = yIdx;
                                iDebugIndex = yIdx;

                                Console.WriteLine("\nSMH,ptLW:" + ptSP.ToString() + ",Line:" + h_line_cnt + ",Index:" + yIdx);
                            }
                            else
                                iDebugIndex = -1;

                            iWidthCam = whX[yIdx];

                            // A sample is measured only when its camera width lies within
                            // [spaceMin, spaceMax] and its blwh flag is set. Otherwise it is
                            // marked as no line area with a zero average.
                            if (iWidthCam <= paraminfo.spaceMax && iWidthCam >= paraminfo.spaceMin && blwhX[yIdx] == true)
                            {
                                //Adjust the skeleton depend on the area it's currently located
                                ptAreaShift = ptmShifts[reghX[yIdx]];
                                // The region offset is added before the bounds test, so the test
                                // and all later pixel reads use the position in the inspected
                                // image.
                                ptSP.X = ptSP.X + ptAreaShift.X;
                                ptSP.Y = ptSP.Y + ptAreaShift.Y;

                                //DEBUG
                                if (iDebugIndex != -1)
                                {
                                    Console.WriteLine("SMH,Idx:" + reghX[yIdx] + ",ptAreaShift:" + ptAreaShift.ToString() + ",ptLW:" + ptSP.ToString());
                                }
                                // The shifted point must lie strictly inside the image, at least
                                // one pixel from each edge, and inside the inspection range.
                                if (ptSP.X > 0 && ptSP.X < infoInsp.width - 1 &&
                                    ptSP.Y > 0 && ptSP.Y < infoInsp.height - 1 &&
                                    ptSP.X >= inspRange.orgx && ptSP.X < inspRange.orgx + inspRange.width &&
                                    ptSP.Y >= inspRange.orgy && ptSP.Y < inspRange.orgy + inspRange.height)
                                {
                                    // A point whose no-inspect mask pixel is 255 is dropped.
                                    // continue still keeps the running totals carried over at the
                                    // top of the loop, and checking forces the next sample to be
                                    // measured.
                                    if (infoNoInspect != null)
                                    {
                                        byte* DUVbufferPtr = (byte*)infoDUV.pImgMem;
                                        byte* DUVPtr8 = null;
                                        int DUVmemPitch = infoDUV.rowpitch;
                                        DUVPtr8 = DUVbufferPtr + ptSP.Y * DUVmemPitch + ptSP.X;
                                        if (*DUVPtr8 == 255)
                                        {
                                            vAvgs[yIdx] = 0;
                                            bLineArea[yIdx] = false;
                                            checking = true;
                                            continue;
                                        }
                                    }

                                    // Debug mark for the point before the calibrated shift; the
                                    // second mark after the switch uses a different color.
                                    if (paraminfo.bDebugSkeleton) DebugSkeletonSetPoint(inspBuffer.shortBuffer, ptSP, yIdx, 0, 0, 255);

                                    ptSP2 = ptSP;
                                    // The segment length is the width minus twice its quarter,
                                    // rounded down. Width 10 gives quarter 2, iHalfWd 4,
                                    // iLengthSPx2 6 and iLengthSP 3; width 13 gives 3, 6, 7 and 3.
                                    // The segment thus covers a little over half the width and
                                    // starts iLengthSP before the skeleton point.
                                    iQuarterWd = iWidthCam >> 2;
                                    iHalfWd = iQuarterWd << 1;

                                    // Marked as line area here; the masked-end and out-of-range
                                    // branches below reset it to false.
                                    bLineArea[yIdx] = true;
                                    shiftszero = false;

                                    int iLengthSPx2;
                                    int iLengthSP;

                                    iLengthSPx2 = iWidthCam - iHalfWd;
                                    iLengthSP = iLengthSPx2 >> 1;

                                    timerSpaceCheck.Start();

                                    /* Search forward/backward skeleton*/
                                    switch (dirhX[yIdx])
                                    {
                                        // Direction 1 runs diagonally: the shift moves the point
                                        // down-left (Y + shift, X - shift), and the segment starts
                                        // iLengthSP up-right of it and steps down-left. With the
                                        // point at (100, 50), iLengthSP 3 and iEP 6, ptSP2 is
                                        // (103, 47) and currentPoint is (94, 56) when the boundary
                                        // helper leaves them as they are.
                                        case 1:
                                            // The cast truncates the float shift toward zero, so
                                            // 2.7 gives 2 and -1.5 gives -1.
                                            shift = (int)preShiftAry[yIdx];

                                            ptSP.Y = ptSP.Y + shift;
                                            ptSP.X = ptSP.X - shift;
                                            shiftAry[yIdx] = shift;

                                            // Keeps the shifted skeleton point;
                                            // ShortDefectFullCheck reads these points later.
                                            calibrationPoint[yIdx].X = ptSP.X;
                                            calibrationPoint[yIdx].Y = ptSP.Y;

                                            if (paraminfo.bShortCheck)
                                            {
                                                iEP = iLengthSPx2;

                                                ptSP2 = ptSP;
                                                ptSP2.Y = ptSP2.Y - iLengthSP;
                                                ptSP2.X = ptSP2.X + iLengthSP;
                                                // ptSP2, iEP and shiftszero are passed by reference,
                                                // so the helper can move the start and change the
                                                // length against the image size.
                                                BoundaryProtection45(ref ptSP2, ref iEP, infoInsp.width, infoInsp.height, ref shiftszero);

                                                // currentPoint is the far end used by the range test
                                                // below. It is measured iEP steps from the shifted
                                                // skeleton point rather than from ptSP2.
                                                currentPoint = ptSP;
                                                currentPoint.X = currentPoint.X - iEP;
                                                currentPoint.Y = currentPoint.Y + iEP;
                                            }

                                            // Byte offset for one step down and one column left in
                                            // a one-byte-per-pixel buffer; GrayLineAndAvg walks
                                            // the segment with it.
                                            iStepPitch = infoInsp.rowpitch - 1;

                                            // iDirX and iDirY describe the same step in pixels,
                                            // for the far-end address in the no-inspect mask.
                                            iDirX = -1; iDirY = 1;
                                            break;
                                        // Direction 2 moves only vertically: the shift is added to
                                        // Y, the segment starts iLengthSP rows above the point and
                                        // steps one row down at a time.
                                        case 2:
                                            shift = (int)preShiftAry[yIdx];
                                            ptSP.Y = ptSP.Y + shift;
                                            shiftAry[yIdx] = shift;

                                            calibrationPoint[yIdx].X = ptSP.X;
                                            calibrationPoint[yIdx].Y = ptSP.Y;

                                            if (paraminfo.bShortCheck)
                                            {
                                                iEP = iLengthSPx2;

                                                ptSP2 = ptSP;
                                                ptSP2.Y = ptSP2.Y - iLengthSP;
                                                BoundaryProtectionH(ref ptSP2, ref iEP, infoInsp.height, ref shiftszero);

                                                currentPoint = ptSP;
                                                currentPoint.Y = currentPoint.Y + iEP;
                                            }

                                            iStepPitch = infoInsp.rowpitch;

                                            iDirX = 0; iDirY = 1;
                                            break;
                                        // Direction 3 is the other diagonal: the point shifts
                                        // down-right, the segment starts iLengthSP up-left and
                                        // steps down-right by rowpitch + 1.
                                        case 3:
                                            shift = (int)preShiftAry[yIdx];

                                            ptSP.Y = ptSP.Y + shift;
                                            ptSP.X = ptSP.X + shift;
                                            shiftAry[yIdx] = shift;

                                            calibrationPoint[yIdx].X = ptSP.X;
                                            calibrationPoint[yIdx].Y = ptSP.Y;

                                            if (paraminfo.bShortCheck)
                                            {
                                                iEP = iLengthSPx2;

                                                ptSP2 = ptSP;
                                                ptSP2.Y = ptSP2.Y - iLengthSP;
                                                ptSP2.X = ptSP2.X - iLengthSP;
                                                BoundaryProtection135(ref ptSP2, ref iEP, infoInsp.width, infoInsp.height, ref shiftszero);

                                                currentPoint = ptSP;
                                                currentPoint.X = currentPoint.X + iEP;
                                                currentPoint.Y = currentPoint.Y + iEP;
                                            }

                                            iStepPitch = infoInsp.rowpitch + 1;

                                            iDirX = 1; iDirY = 1;
                                            break;
                                    }
                                    // Debug mark for the point after the calibrated shift.
                                    if (paraminfo.bDebugSkeleton) DebugSkeletonSetPoint(inspBuffer.shortBuffer, calibrationPoint[yIdx], yIdx, 0, 255, 0);

                                    if (iDebugIndex != -1)
                                    {
                                        Console.WriteLine("SMH,Dir:" + dirhX[yIdx] + ",Shift:" + shift);
                                        Console.WriteLine("SMH,ptSkeleton:" + calibrationPoint[yIdx].ToString());
                                        Console.WriteLine("SMH,ptSP:" + ptSP2.ToString() + ",iLengthSP:" + iEP);
                                        Console.WriteLine("SMH,CAM Width:" + whX[yIdx] + ",Golden Width:" + cache_fwdh_i[yIdx].ToString("#0.00"));
                                    }

                                    timerSpaceCheck.Stop();

                                    // Both the segment start and the far end must be inside the
                                    // inspection range; otherwise the sample is dropped and
                                    // checking is set.
                                    if (ptSP2.X >= inspRange.orgx && ptSP2.X < inspRange.orgx + inspRange.width &&
                                        ptSP2.Y >= inspRange.orgy && ptSP2.Y < inspRange.orgy + inspRange.height &&
                                        currentPoint.X >= inspRange.orgx && currentPoint.X < inspRange.orgx + inspRange.width &&
                                        currentPoint.Y >= inspRange.orgy && currentPoint.Y < inspRange.orgy + inspRange.height)
                                    {
                                        // Checks the no-inspect mask at the segment start and at
                                        // its far end; either one being 255 drops the sample.
                                        if (infoNoInspect != null)
                                        {
                                            byte* DUVbufferPtr = (byte*)infoDUV.pImgMem;
                                            byte* DUVPtr8 = null, DUVPtr8_1 = null;
                                            int DUVmemPitch = infoDUV.rowpitch;
                                            DUVPtr8 = DUVbufferPtr + ptSP2.Y * DUVmemPitch + ptSP2.X;
                                            // Address of the far end of the segment. Each step
                                            // moves iDirY rows and iDirX columns. For
                                            // example, iDirY 1, iDirX -1 and iEP 6 lands 6
                                            // rows down and 6 columns left.
                                            DUVPtr8_1 = DUVPtr8 + (DUVmemPitch * iDirY + iDirX) * iEP;
                                            if (*DUVPtr8 == 255 || *DUVPtr8_1 == 255)
                                            {
                                                vAvgs[yIdx] = 0;
                                                bLineArea[yIdx] = false;
                                                checking = true;
                                                continue;
                                            }
                                        }

                                        // Counted for the timing report only after the mask test
                                        // passes.
                                        globLineCnt++;

                                        // Speed-up: a sample copies its neighbour's flag and
                                        // average instead of reading pixels when its index is not
                                        // a multiple of iSpeedUpJump, it follows a measured or
                                        // copied sample, and its direction matches. With a jump of
                                        // 4, indices 5, 6 and 7 copy while 4 and 8 are read.
                                        // iSpeedUpJump must be nonzero when bSpeedup is set,
                                        // because of the modulus.
                                        if (paraminfo.bSpeedup && yIdx % paraminfo.iSpeedUpJump != 0 &&
                                            checking == false &&
                                            dirhX[yIdx] == dirhX[yIdx - 1])
                                        {
                                            neighbour = yIdx - 1;
                                            bLineArea[yIdx] = bLineArea[neighbour];
                                            vAvgs[yIdx] = vAvgs[neighbour];
                                            // The copied average still enters the running totals,
                                            // so copied samples count like measured ones.
                                            newThresholdSum[yIdx] += vAvgs[yIdx];
                                            if (vAvgs[yIdx] > 0) newThresholdCount[yIdx]++;
                                        }
                                        else
                                        {
                                            timerFlag.Start();
                                            // Pixels are read only when at least one of these
                                            // flags is on.
                                            if (!paraminfo.bShortCheck &&
                                                !paraminfo.bSpaceDarkCheck &&
                                                !paraminfo.bCreateSpaceMask)
                                            {
                                            }
                                            else
                                            {
                                                // The boundary clamp is applied to the segment start
                                                // and length once more, right before the pixels are
                                                // read.
                                                switch (dirhX[yIdx])
                                                {
                                                    case 1:
                                                        BoundaryProtection45(ref ptSP2, ref iEP, infoInsp.width, infoInsp.height, ref shiftszero);
                                                        break;
                                                    case 2:
                                                        BoundaryProtectionH(ref ptSP2, ref iEP, infoInsp.height, ref shiftszero);
                                                        break;
                                                    case 3:
                                                        BoundaryProtection135(ref ptSP2, ref iEP, infoInsp.width, infoInsp.height, ref shiftszero);
                                                        break;
                                                }

                                                // Reads iEP gray values from ptSP2, stepping
                                                // iStepPitch bytes each time, and stores their
                                                // average for this index.
                                                GrayLineAndAvg(infoInsp, iStepPitch, ptSP2, iEP, vGrays, ref vAvgs[yIdx]);
                                                if (iDebugIndex != -1) Console.WriteLine("SMH,ptSP:" + ptSP2.ToString() + ",iLengthSP:" + iEP + ",avgs:" + vAvgs[yIdx]);

                                                // The segment is drawn into the output mask only
                                                // inside the pre-shift section, only when a mask is
                                                // wanted and supplied, and only when the segment is
                                                // longer than one pixel.
                                                if (
                                                    yIdx >= preShiftSectionStart && yIdx < preShiftSectionStop &&
                                                    paraminfo.bCreateSpaceMask && outputSpaceMask != null && iEP > 1)
                                                {
                                                    // The step is recomputed with the mask's own row
                                                    // pitch, because the mask is a separate image from
                                                    // infoInsp.
                                                    int pitch = 0;
                                                    switch (dirhX[yIdx])
                                                    {
                                                        case 1:
                                                            pitch = outputSpaceMask.rowpitch - 1;
                                                            break;
                                                        case 2:
                                                            pitch = outputSpaceMask.rowpitch;
                                                            break;
                                                        case 3:
                                                            pitch = outputSpaceMask.rowpitch + 1;
                                                            break;
                                                    }
                                                    DrawLineMask(outputSpaceMask, ptSP2, pitch, iEP);
                                                }
                                                // Adds this sample's average to the running total.
                                                // Only positive averages are counted, so a zero
                                                // average changes neither array.
                                                newThresholdSum[yIdx] += vAvgs[yIdx];
                                                if (vAvgs[yIdx] > 0) newThresholdCount[yIdx]++;
                                            }
                                            timerFlag.Stop();
                                            // Lets the following sample use the speed-up copy.
                                            checking = false;
                                        }
                                        // lineCnt counts samples that reached measurement or copy;
                                        // a line with none is skipped below.
                                        lineCnt++;
                                    }
                                    else
                                    {
                                        // The segment start or its far end is outside the
                                        // inspection range.
                                        vAvgs[yIdx] = 0;
                                        bLineArea[yIdx] = false;
                                        checking = true;
                                    }
                                }
                                else
                                {
                                    // The shifted point is on or past the image border or outside
                                    // the inspection range.
                                    vAvgs[yIdx] = 0;
                                    bLineArea[yIdx] = false;
                                    checking = true;
                                }
                            }
                            else
                            {
                                // The width is out of range or the sample is flagged invalid.
                                vAvgs[yIdx] = 0;
                                bLineArea[yIdx] = false;
                                checking = true;
                            }
                        }

                        // No usable sample on this line, so the defect scan and the merge into
                        // DefectList are skipped.
                        if (lineCnt == 0) continue;

                        timerCollect.Stop();

                        timerExtra2Check.Start();

                        // Bounds are recomputed the same way as before the sample loop. iTrimStart
                        // and iTrimEnd keep the trimmed section before the pitch narrowing below.
                        if (lineinfo.eph[h_line_cnt, 0] <= 0) iStart = 1; else iStart = lineinfo.eph[h_line_cnt, 0];
                        if (lineinfo.eph[h_line_cnt, 1] >= count - 1) iEnd = count - 1; else iEnd = lineinfo.eph[h_line_cnt, 1];

                        // iTrimStart and iTrimEnd bound where a reported offset is accepted. The
                        // pre-shift section bounds set where checks may start and stop.
                        iTrimStart = preShiftSectionStart = iStart + paraminfo.ep;
                        iTrimEnd = preShiftSectionStop = iEnd - paraminfo.ep;

                        // Unless iShortLeftRightDiffTh is 255, the checked section is narrowed by
                        // iShortCheckPitch on each side. With 6 to 194 and a pitch of 3 it becomes
                        // 9 to 191, while the trim bounds stay 6 and 194.
                        if (paraminfo.iShortLeftRightDiffTh != 255)
                        {
                            preShiftSectionStart = preShiftSectionStart + paraminfo.iShortCheckPitch;
                            preShiftSectionStop = preShiftSectionStop - paraminfo.iShortCheckPitch;
                        }

                        // offsetsingleline holds the offset ShortDefectCheck reports. defectGray
                        // and defectArea are filled by it along with iDefectLength, for the
                        // record.
                        int offsetsingleline = -1;
                        // WidthNext is the next index due for a check. It starts at the section
                        // start and moves one step with yIdx. ShortDefectCheck can move it further
                        // by reference, which skips indices until yIdx catches up.
                        int WidthNext = preShiftSectionStart;
                        byte defectGray = 0;
                        float defectArea = 0f;

                        // Scans from iStart to iEnd - 1, but checks run only inside the narrowed
                        // section.
                        for (yIdx = iStart; yIdx < iEnd; yIdx++)
                        {
                            if (iprev_Index == yIdx)
                            {
                                iprev_Index = yIdx;
                            }

                            if (yIdx >= preShiftSectionStart && yIdx < preShiftSectionStop)
                            {
                                // Only indices with a positive average are checked; unmeasured or
                                // zero samples just let WidthNext advance.
                                if (vAvgs[yIdx] > 0 && paraminfo.bShortCheck)
                                {
                                    if (yIdx == WidthNext)
                                    {
                                        // The check reads the flags, averages and running totals
                                        // of the whole line, bounded by the trim limits, starting
                                        // at yIdx.
                                        offsetsingleline = ShortDefectCheck(paraminfo, bLineArea, vAvgs, newThresholdSum, newThresholdCount, whX, iTrimStart, iTrimEnd, yIdx, ref WidthNext, ref defectGray, ref iDefectLength, ref defectArea);
                                        // An offset is accepted only inside [iTrimStart,
                                        // iTrimEnd); any other value, such as a negative one,
                                        // records nothing.
                                        if (offsetsingleline >= iTrimStart && offsetsingleline < iTrimEnd)
                                        {
                                            bool fullCheckProcess = false;
                                            // With bShortFullCheck on, a defect is recorded only
                                            // when the full check confirms it. That check covers
                                            // yIdx to yIdx + iDefectLength and uses the raw eph
                                            // bounds and the calibrated points. With the flag off,
                                            // every accepted offset is recorded.
                                            if (paraminfo.bShortFullCheck)
                                            {
                                                if (ShortDefectFullCheck(infoInsp, paraminfo, lineinfo.eph[h_line_cnt, 0], lineinfo.eph[h_line_cnt, 1], yIdx, yIdx + iDefectLength, iDefectLength, calibrationPoint, dirhX, whX, vAvgs, newThresholdSum, newThresholdCount))
                                                {
                                                    fullCheckProcess = true;
                                                }
                                            }

                                            if (!paraminfo.bShortFullCheck || fullCheckProcess)
                                            {
                                                // Records a short defect for horizontal line
                                                // h_line_cnt at the reported offset, with gray,
                                                // length and area from the check; the vertical pass
                                                // passes 1 where this passes 0.
                                                RecordDefect(infoInsp, paraminfo, phX, ptmShifts, reghX, ref tmpDefectList, DEFECT_TYPE.SHORT, 0,
                                                   0.0f, defectGray, iDefectLength, defectArea, 0.0f, h_line_cnt, offsetsingleline, yIdx, 0);
                                            }
                                        }
                                    }
                                }

                                // Advances WidthNext with the loop when the check did not move it
                                // ahead, so the next index is checked.
                                if (WidthNext == yIdx)
                                    WidthNext++;
                            }

                            // Stops scanning once this line holds more defects than
                            // iSpaceMaxDefectCount.
                            if (tmpDefectList.Count > paraminfo.iSpaceMaxDefectCount)
                            {
                                break;
                            }
                        }
                        // A line's defects are merged all or nothing. With a limit of 5, a line
                        // that reaches 6 contributes none, while a line with 5 adds all of them.
                        if (tmpDefectList.Count <= paraminfo.iSpaceMaxDefectCount)
                        {
                            DefectList.AddRange(tmpDefectList);
                        }
                        timerExtra2Check.Stop();
                    }

                    // The horizontal debug image is saved, then prepared again from infoInsp for
                    // the vertical pass.
                    if (paraminfo.bDebugSkeleton)
                    {
                        DebugSkeletonSaveImg(inspBuffer.shortBuffer, srcFileFolder + @"\_" + srcFileName + @"_SMSkew_H.bmp");
                        DebugSkeletonPrepareImage(inspBuffer.shortBuffer, infoInsp);
                    }

                    // The vertical pass repeats the same steps over pv and the v lists, with its
                    // own direction cases.
                    total_line = lineinfo.pv.Count();
                    checking = false;

                    for (int v_line_cnt = 0; v_line_cnt < total_line; v_line_cnt++)//vertical
                    {
                        List<Point> pvY = lineinfo.pv[v_line_cnt];

                        List<bool> blwvY = lineinfo.blwv[v_line_cnt];
                        List<int> wvY = lineinfo.wdv[v_line_cnt];
                        List<int> regvY = lineinfo.regv[v_line_cnt];
                        List<int> dirvY = lineinfo.dirv[v_line_cnt];
                        List<PointF> fextvY = lineinfo.fextv[v_line_cnt];

                        int count = pvY.Count();
                        int dataNum = Math.Min(count + 20, lineinfo.iBufferSize);

                        int shift = 0;
                        int iTrimStart = 0;
                        int lineCnt = 0;

                        int neighbour = 0;
                        int iDirX = 0;
                        int iDirY = 0;

                        int preShiftSectionStart = 0;
                        int preShiftSectionStop = 0;

                        // Same per-line reset as the horizontal pass, on the same shared arrays.
                        tmpDefectList.Clear();
                        Array.Clear(newThresholdSum, 0, dataNum);
                        Array.Clear(newThresholdCount, 0, dataNum);
                        Array.Clear(calibrationPoint, 0, dataNum);
                        Array.Clear(shiftAry, 0, dataNum);
                        Array.Clear(preShiftAry, 0, dataNum);
                        Array.Clear(preShiftSum, 0, dataNum);
                        Array.Clear(preShiftCount, 0, dataNum);

                        // Vertical lines seed calibrationPoint the same way, from the raw points.
                        pvY.CopyTo(calibrationPoint);

                        cache_fwdv_i.Clear();

                        cache_fwdv_i.AddRange(lineinfo.fwdv[v_line_cnt]);

                        shift = 0;
                        iprev_Index = -1;

                        globCnt += count;

                        timerCollect.Start();

                        // Bounds come from epv with the same clamping; for example, (0, 250) on
                        // 200 samples gives 1 and 199.
                        int iStart = (lineinfo.epv[v_line_cnt, 0] <= 0) ? 1 : lineinfo.epv[v_line_cnt, 0];
                        int iEnd = (lineinfo.epv[v_line_cnt, 1] >= count - 1) ? count - 1 : lineinfo.epv[v_line_cnt, 1];

                        preShiftSectionStart = iStart + paraminfo.ep;
                        preShiftSectionStop = iEnd - paraminfo.ep;

                        // Same calibration and adjustment as the horizontal pass, called with "V"
                        // instead of "H".
                        if (paraminfo.bCalibrateS) SpaceSkeletonCalibration(infoInsp, inspRange, paraminfo, ptmShifts, "V", pvY, wvY, blwvY, regvY, dirvY, vSide, ref preShiftAry, ref preShiftSum, ref preShiftCount);
                        if (paraminfo.bSkeletonAdjustS) SkeletonShiftAdjust(pvY, dirvY, preShiftSectionStart, preShiftSectionStop, preShiftSum, preShiftCount, fSkeleAdj, ref preShiftAry);

                        // Sample 0 is never measured, so sample 1 is measured, not copied.
                        checking = true;
                        for (yIdx = 1; yIdx < count - 1; yIdx++)
                        {
                            ptSP = pvY[yIdx];

                            // Running totals are built exactly as in the horizontal loop.
                            newThresholdSum[yIdx] += newThresholdSum[yIdx - 1];
                            newThresholdCount[yIdx] += newThresholdCount[yIdx - 1];

                            // Same break-point tracing, matched against the vertical line number.
                            if ((v_line_cnt == ptBreakSpaceIndex.X && yIdx == ptBreakSpaceIndex.Y) &&
                                (ptSP.X == ptBreakCoordinate.X && ptSP.Y == ptBreakCoordinate.Y))
                            {
                                iprev_Index = yIdx;
                                iDebugIndex = yIdx;

                                Console.WriteLine("\nSMV,ptLW:" + ptSP.ToString() + ",Line:" + v_line_cnt + ",Index:" + yIdx);
                            }
                            else
                                iDebugIndex = -1;

                            iWidthCam = wvY[yIdx];
                            // Same width and flag gate as the horizontal pass.
                            if (iWidthCam <= paraminfo.spaceMax && iWidthCam >= paraminfo.spaceMin && blwvY[yIdx] == true)
                            {
                                // Region offset added before the bounds test, as in the horizontal
                                // pass.
                                ptAreaShift = ptmShifts[regvY[yIdx]];
                                ptSP.X = ptSP.X + ptAreaShift.X;
                                ptSP.Y = ptSP.Y + ptAreaShift.Y;

                                //DEBUG
                                if (iDebugIndex != -1)
                                {
                                    Console.WriteLine("SMV,Idx:" + regvY[yIdx] + ",ptAreaShift:" + ptAreaShift.ToString() + ",ptLW:" + ptSP.ToString());
                                }

                                // The shifted point must be one pixel inside the image and inside
                                // the inspection range.
                                if (ptSP.X > 0 && ptSP.X < infoInsp.width - 1 &&
                                    ptSP.Y > 0 && ptSP.Y < infoInsp.height - 1 &&
                                    ptSP.X >= inspRange.orgx && ptSP.X < inspRange.orgx + inspRange.width &&
                                    ptSP.Y >= inspRange.orgy && ptSP.Y < inspRange.orgy + inspRange.height)
                                {
                                    // A 255 in the no-inspect mask at the point drops the sample
                                    // and forces the next one to be measured.
                                    if (infoNoInspect != null)
                                    {
                                        byte* DUVbufferPtr = (byte*)infoDUV.pImgMem;
                                        byte* DUVPtr8 = null;
                                        int DUVmemPitch = infoDUV.rowpitch;
                                        DUVPtr8 = DUVbufferPtr + ptSP.Y * DUVmemPitch + ptSP.X;
                                        if (*DUVPtr8 == 255)
                                        {
                                            vAvgs[yIdx] = 0;
                                            bLineArea[yIdx] = false;
                                            checking = true;
                                            continue;
                                        }
                                    }

                                    if (paraminfo.bDebugSkeleton) DebugSkeletonSetPoint(inspBuffer.shortBuffer, ptSP, yIdx, 0, 0, 255);


                                    ptSP2 = ptSP;
                                    iQuarterWd = iWidthCam >> 2;
                                    iHalfWd = iQuarterWd << 1;

                                    bLineArea[yIdx] = true;
                                    shiftszero = false;

                                    int iLengthSPx2;
                                    int iLengthSP;

                                    // Same length rule as the horizontal pass: width 11 gives
                                    // quarter 2, half 4, iLengthSPx2 7 and iLengthSP 3.
                                    iLengthSPx2 = iWidthCam - iHalfWd;
                                    iLengthSP = iLengthSPx2 >> 1;

                                    timerSpaceCheck.Start();

                                    /* Search forward/backward skeleton*/
                                    switch (dirvY[yIdx])
                                    {
                                        // Direction 0 crosses horizontally: the shift moves the
                                        // point right, and the segment starts iLengthSP columns to
                                        // the left and steps one byte at a time along the row. For
                                        // example, point (40, 80) with iLengthSP 3 and iEP 6 gives
                                        // ptSP2 (37, 80) and currentPoint (46, 80) when the helper
                                        // leaves them.
                                        case 0:
                                            shift = (int)preShiftAry[yIdx];
                                            ptSP.X = ptSP.X + shift;
                                            shiftAry[yIdx] = shift;

                                            calibrationPoint[yIdx].X = ptSP.X;
                                            calibrationPoint[yIdx].Y = ptSP.Y;

                                            if (paraminfo.bShortCheck)
                                            {
                                                iEP = iLengthSPx2;

                                                ptSP2 = ptSP;
                                                ptSP2.X = ptSP2.X - iLengthSP;
                                                BoundaryProtectionV(ref ptSP2, ref iEP, infoInsp.width, ref shiftszero);

                                                currentPoint = ptSP;
                                                currentPoint.X = currentPoint.X + iEP;
                                            }

                                            iStepPitch = 1;

                                            // Far end lies iEP columns to the right on the same
                                            // row (iDirY 0, iDirX 1).
                                            iDirX = 1; iDirY = 0;
                                            break;
                                        // Direction 1 matches the horizontal pass: down-left
                                        // shift, start up-right and step rowpitch - 1.
                                        case 1:
                                            shift = (int)preShiftAry[yIdx];
                                            ptSP.X = ptSP.X - shift;
                                            ptSP.Y = ptSP.Y + shift;
                                            shiftAry[yIdx] = shift;
                                            calibrationPoint[yIdx].X = ptSP.X;
                                            calibrationPoint[yIdx].Y = ptSP.Y;

                                            if (paraminfo.bShortCheck)
                                            {
                                                iEP = iLengthSPx2;

                                                ptSP2 = ptSP;
                                                ptSP2.Y = ptSP2.Y - iLengthSP;
                                                ptSP2.X = ptSP2.X + iLengthSP;
                                                BoundaryProtection45(ref ptSP2, ref iEP, infoInsp.width, infoInsp.height, ref shiftszero);

                                                currentPoint = ptSP;
                                                currentPoint.X = currentPoint.X - iEP;
                                                currentPoint.Y = currentPoint.Y + iEP;
                                            }

                                            iStepPitch = infoInsp.rowpitch - 1;

                                            iDirX = -1; iDirY = 1;
                                            break;
                                        case 2:
                                            break;
                                        case 3:
                                            // Direction 3 matches the horizontal pass: down-right
                                            // shift, start up-left and step rowpitch + 1.
                                            shift = (int)preShiftAry[yIdx];
                                            ptSP.X = ptSP.X + shift;
                                            ptSP.Y = ptSP.Y + shift;
                                            shiftAry[yIdx] = shift;
                                            calibrationPoint[yIdx].X = ptSP.X;
                                            calibrationPoint[yIdx].Y = ptSP.Y;

                                            if (paraminfo.bShortCheck)
                                            {
                                                iEP = iLengthSPx2;

                                                ptSP2 = ptSP;
                                                ptSP2.Y = ptSP2.Y - iLengthSP;
                                                ptSP2.X = ptSP2.X - iLengthSP;
                                                BoundaryProtection135(ref ptSP2, ref iEP, infoInsp.width, infoInsp.height, ref shiftszero);

                                                currentPoint = ptSP;
                                                currentPoint.X = currentPoint.X + iEP;
                                                currentPoint.Y = currentPoint.Y + iEP;
                                            }

                                            iStepPitch = infoInsp.rowpitch + 1;

                                            iDirX = 1; iDirY = 1;
                                            break;
                                    }
                                    if (paraminfo.bDebugSkeleton) DebugSkeletonSetPoint(inspBuffer.shortBuffer, calibrationPoint[yIdx], yIdx, 0, 255, 0);


                                    if (iDebugIndex != -1)
                                    {
                                        Console.WriteLine("SMV,Dir:" + dirvY[yIdx] + ",Shift:" + shift);
                                        Console.WriteLine("SMV,ptSkeleton:" + calibrationPoint[yIdx].ToString());
                                        Console.WriteLine("SMV,ptSP:" + ptSP2.ToString() + ",iLengthSP:" + iEP);
                                        Console.WriteLine("SMV,CAM Width:" + wvY[yIdx] + ",Golden Width:" + cache_fwdv_i[yIdx].ToString("#0.00"));
                                    }
                                    timerSpaceCheck.Stop();

                                    // Both segment ends must be inside the inspection range.
                                    if (ptSP2.X >= inspRange.orgx && ptSP2.X < inspRange.orgx + inspRange.width &&
                                        ptSP2.Y >= inspRange.orgy && ptSP2.Y < inspRange.orgy + inspRange.height &&
                                        currentPoint.X >= inspRange.orgx && currentPoint.X < inspRange.orgx + inspRange.width &&
                                        currentPoint.Y >= inspRange.orgy && currentPoint.Y < inspRange.orgy + inspRange.height)
                                    {
                                        // Checks the no-inspect mask at both segment ends, as in
                                        // the horizontal pass.
                                        if (infoNoInspect != null)
                                        {
                                            byte* DUVbufferPtr = (byte*)infoDUV.pImgMem;
                                            byte* DUVPtr8 = null, DUVPtr8_1 = null;
                                            int DUVmemPitch = infoDUV.rowpitch;
                                            DUVPtr8 = DUVbufferPtr + ptSP2.Y * DUVmemPitch + ptSP2.X;
                                            DUVPtr8_1 = DUVPtr8 + (DUVmemPitch * iDirY + iDirX) * iEP;
                                            if (*DUVPtr8 == 255 || *DUVPtr8_1 == 255)
                                            {
                                                vAvgs[yIdx] = 0;
                                                bLineArea[yIdx] = false;
                                                checking = true;
                                                continue;
                                            }
                                        }

                                        globLineCnt++;

                                        // Same speed-up rule: copy from the previous sample off
                                        // the jump grid when it was measured or copied and has the
                                        // same direction.
                                        if (paraminfo.bSpeedup && yIdx % paraminfo.iSpeedUpJump != 0 &&
                                            checking == false &&
                                            dirvY[yIdx] == dirvY[yIdx - 1])
                                        {
                                            neighbour = yIdx - 1;
                                            bLineArea[yIdx] = bLineArea[neighbour];
                                            vAvgs[yIdx] = vAvgs[neighbour];
                                            newThresholdSum[yIdx] += vAvgs[yIdx];
                                            if (vAvgs[yIdx] > 0) newThresholdCount[yIdx]++;
                                        }
                                        else
                                        {
                                            timerFlag.Start();
                                            // Unlike the horizontal pass, the dark-check flag
                                            // takes no part in this test.
                                            if (!paraminfo.bShortCheck &&
                                                !paraminfo.bCreateSpaceMask)
                                            {
                                            }
                                            else
                                            {
                                                // Clamps the segment again for its direction right
                                                // before reading.
                                                switch (dirvY[yIdx])
                                                {
                                                    case 0:
                                                        BoundaryProtectionV(ref ptSP2, ref iEP, infoInsp.width, ref shiftszero);
                                                        break;
                                                    case 1:
                                                        BoundaryProtection45(ref ptSP2, ref iEP, infoInsp.width, infoInsp.height, ref shiftszero);
                                                        break;
                                                    case 2:
                                                        break;
                                                    case 3:
                                                        BoundaryProtection135(ref ptSP2, ref iEP, infoInsp.width, infoInsp.height, ref shiftszero);
                                                        break;
                                                }

                                                // Averages the gray values along the segment into
                                                // vAvgs for this index.
                                                GrayLineAndAvg(infoInsp, iStepPitch, ptSP2, iEP, vGrays, ref vAvgs[yIdx]);
                                                if (iDebugIndex != -1) Console.WriteLine("SMV,ptSP:" + ptSP2.ToString() + ",iLengthSP:" + iEP + ",avgs:" + vAvgs[yIdx]);

                                                // Mask drawing uses the same section and length
                                                // limits; direction 0 steps one byte along the mask
                                                // row.
                                                if (
                                                    yIdx >= preShiftSectionStart && yIdx < preShiftSectionStop &&
                                                    paraminfo.bCreateSpaceMask && outputSpaceMask != null && iEP > 1)
                                                {
                                                    int pitch = 0;
                                                    switch (dirvY[yIdx])
                                                    {
                                                        case 0:
                                                            pitch = 1;
                                                            break;
                                                        case 1:
                                                            pitch = outputSpaceMask.rowpitch - 1;
                                                            break;
                                                        case 2:
                                                            break;
                                                        case 3:
                                                            pitch = outputSpaceMask.rowpitch + 1;
                                                            break;
                                                    }
                                                    DrawLineMask(outputSpaceMask, ptSP2, pitch, iEP);
                                                }
                                                // Positive averages add to the running totals, as in
                                                // the horizontal pass.
                                                newThresholdSum[yIdx] += vAvgs[yIdx];
                                                if (vAvgs[yIdx] > 0) newThresholdCount[yIdx]++;
                                            }
                                            timerFlag.Stop();
                                            checking = false;
                                        }

                                        lineCnt++;
                                    }// border
                                    else
                                    {
                                        vAvgs[yIdx] = 0;
                                        bLineArea[yIdx] = false;
                                        checking = true;
                                    }
                                }
                                else
                                {
                                    vAvgs[yIdx] = 0;
                                    bLineArea[yIdx] = false;
                                    checking = true;
                                }
                            }
                            else
                            {
                                vAvgs[yIdx] = 0;
                                bLineArea[yIdx] = false;
                                checking = true;
                            }
                        }

                        // A vertical line with no usable sample is skipped.
                        if (lineCnt == 0) continue;

                        timerCollect.Stop();

                        timerExtra2Check.Start();

                        if (lineinfo.epv[v_line_cnt, 0] <= 0) iStart = 1; else iStart = lineinfo.epv[v_line_cnt, 0];
                        if (lineinfo.epv[v_line_cnt, 1] >= count - 1) iEnd = count - 1; else iEnd = lineinfo.epv[v_line_cnt, 1];

                        // Trim bounds for accepted offsets, with the same narrowing rule below.
                        iTrimStart = preShiftSectionStart = iStart + paraminfo.ep;
                        iTrimEnd = preShiftSectionStop = iEnd - paraminfo.ep;

                        if (paraminfo.iShortLeftRightDiffTh != 255)
                        {
                            preShiftSectionStart = preShiftSectionStart + paraminfo.iShortCheckPitch;
                            preShiftSectionStop = preShiftSectionStop - paraminfo.iShortCheckPitch;
                        }

                        int offsetsingleline = -1;
                        // WidthNext starts at the narrowed section start and follows the same
                        // advance rule.
                        int WidthNext = preShiftSectionStart;
                        byte defectGray = 0;
                        float defectArea = 0f;

                        for (yIdx = iStart; yIdx < iEnd; yIdx++)
                        {
                            if (iprev_Index == yIdx)
                            {
                                iprev_Index = yIdx;
                            }

                            if (yIdx >= preShiftSectionStart && yIdx < preShiftSectionStop)
                            {
                                if (vAvgs[yIdx] > 0 && paraminfo.bShortCheck)
                                {
                                    if (yIdx == WidthNext)
                                    {
                                        // Same short check, using this line's vertical widths.
                                        offsetsingleline = ShortDefectCheck(paraminfo, bLineArea, vAvgs, newThresholdSum, newThresholdCount, wvY, iTrimStart, iTrimEnd, yIdx, ref WidthNext, ref defectGray, ref iDefectLength, ref defectArea);
                                        if (offsetsingleline >= iTrimStart && offsetsingleline < iTrimEnd)
                                        {
                                            bool fullCheckProcess = false;
                                            if (paraminfo.bShortFullCheck)
                                            {
                                                // The full check uses the raw epv bounds of this
                                                // vertical line.
                                                if (ShortDefectFullCheck(infoInsp, paraminfo, lineinfo.epv[v_line_cnt, 0], lineinfo.epv[v_line_cnt, 1], yIdx, yIdx + iDefectLength, iDefectLength, calibrationPoint, dirvY, wvY, vAvgs, newThresholdSum, newThresholdCount))
                                                {
                                                    fullCheckProcess = true;
                                                }
                                            }

                                            if (!paraminfo.bShortFullCheck || fullCheckProcess)
                                            {
                                                // The 1 in this position marks the vertical pass,
                                                // against 0 in the horizontal one.
                                                RecordDefect(infoInsp, paraminfo, pvY, ptmShifts, regvY, ref tmpDefectList, DEFECT_TYPE.SHORT, 1,
                                                                 0.0f, defectGray, iDefectLength, defectArea, 0.0f, v_line_cnt, offsetsingleline, yIdx, 0);
                                            }
                                        }
                                    }
                                }

                                if (WidthNext == yIdx)
                                    WidthNext++;
                            }

                            // Same per-line limit on defects.
                            if (tmpDefectList.Count > paraminfo.iSpaceMaxDefectCount)
                            {
                                break;
                            }
                        }

                        // Same all-or-nothing merge of this line's defects.
                        if (tmpDefectList.Count <= paraminfo.iSpaceMaxDefectCount)
                        {
                            DefectList.AddRange(tmpDefectList);
                        }

                        timerExtra2Check.Stop();
                    }

                    // The vertical debug image is saved and the debug image released, which ends
                    // the debug use of the buffer for this call.
                    if (paraminfo.bDebugSkeleton)
                    {
                        DebugSkeletonSaveImg(inspBuffer.shortBuffer, srcFileFolder + @"\_" + srcFileName + @"_SMSkew_V.bmp");
                        DebugSkeletonDisposeImage(inspBuffer.shortBuffer);
                    }
                    // The timing report gets image size, line counts, sample counters and all five
                    // stopwatches.
                    if (paraminfo.bDebugCostTime) DebugCostTimeShowSpace(infoInsp.width, infoInsp.height, lineinfo.pv.Count(), lineinfo.ph.Count(), globCnt, globLineCnt, globPreCnt, timerCollect, timerExtra2Check, timerSpaceCheck, timerExtraCheck, timerFlag);
                }
            }
            catch (Exception exc)
            {
                // The exception is shown and then rethrown; the finally block still disposes
                // infoDUV.
                ShowException(exc);
                throw exc;
            }
            finally
            {
                // Runs on every exit, including when no check took place or an exception was
                // rethrown.
                infoDUV.Dispose();
            }
        }
    }
}
