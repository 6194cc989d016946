/*
 * Refines skeleton sample points of lines and of the gaps between lines by sliding a window of
 * pixels along a short scan through each point, then corrects and checks the resulting shifts. The
 * two calibration drivers walk the cached points and shift each one by its region offset. They
 * pick a scan by direction code and call a window search, which moves the point to a better window
 * within a search extent and uses the caller's ushort buffer for prefix sums.
 * GrayCenterCalibration135 keeps the brightest window; the Invert searches keep the darkest. The
 * per-point shifts, with running sums and counts in fPreShiftAry, fPreShiftSum and fPreShiftCount,
 * feed SkeletonShiftAdjust, which replaces outlying shifts on straight stretches.
 * OpenDefectCheckHOri separately tests the gray averages along a line for dark points.
 */
using UTCommonDOTNET;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

// 16.1.6版本上线，全应用
// 16.4.15在Home正Nozzle基础上新建，版本从3.2.5.1开始，去除精细模式
// 16.7.6修改，一般读取的线宽取0.1~99.9的idx值
namespace CyroTec
{
    public partial class OpenShort
    {
        #region   交点校正

        //135度效验
        static unsafe void GrayCenterCalibration135(UTCommonDOTNET.ImgInfo infoInsp, int iWd, int iExt, ushort[] imBuf, float fWtO, ref Point pt)
        {
            // Moves pt along the down-right diagonal to the brightest run of pixels. The window
            // spans pt ± r on both axes, with r = iWd/2 - 1 and at least 1; for example, iWd = 12
            // gives r = 5 and an 11-pixel window. The search then goes past each window end one
            // pixel per step. It stops at the image edge, when iExt prefix sums are in imBuf, or
            // at an edge stop. imBuf needs room for the whole window even when iExt is smaller,
            // because the window loops ignore iExt.
            try
            {
                int r = iWd >> 1;
                r = r - 1;
                if (r < 1) r = 1;
                Point ptShiftLeft = new Point(pt.X - r, pt.Y - r);
                Point ptShiftRight = new Point(pt.X + r, pt.Y + r);
                // Clipping keeps the end on the 135-degree diagonal: if X = -3, Y also moves 3
                // toward pt and X becomes 0.
                if (ptShiftLeft.X < 0) { ptShiftLeft.Y -= ptShiftLeft.X; ptShiftLeft.X = 0; }
                if (ptShiftLeft.Y < 0) { ptShiftLeft.X -= ptShiftLeft.Y; ptShiftLeft.Y = 0; }

                // The far end is clipped the same way, pulling both coordinates back by the
                // overshoot; for example, width 100 and X = 102 set X to 99 and move Y back by 3.
                if (ptShiftRight.X >= infoInsp.width) { ptShiftRight.Y -= ptShiftRight.X - (infoInsp.width - 1); ptShiftRight.X = infoInsp.width - 1; }
                if (ptShiftRight.Y >= infoInsp.height) { ptShiftRight.X -= ptShiftRight.Y - (infoInsp.height - 1); ptShiftRight.Y = infoInsp.height - 1; }

                int idx = 0;

                // One step along the down-right diagonal is one row plus one byte, so subtracting
                // this offset walks up-left.
                int iPitchOffset = infoInsp.rowpitch + 1;
                byte grayMax = 0, grayMin = 255;
                byte pre = 0, pre1 = 0;
                // preA is the gray at the unshifted point; it is used only to decide whether the
                // edge stop applies.
                byte preA = *(byte*)(infoInsp.pImgMem + pt.Y * infoInsp.rowpitch + pt.X);//精准值
                bool bBlack = false;
                byte* ptrDest = (byte*)(infoInsp.pImgMem + ptShiftRight.Y * infoInsp.rowpitch + ptShiftRight.X);
                int x = ptShiftRight.X, y = ptShiftRight.Y;
                int ibuf = 0;//统计积分图的序列（1~Ext）
                int sum = 0, winLen;
                int tmpX, tmpX1;
                //后来中心Ptm →右下 =遇灰（黑底）掐断=→ 左上
                for (; x >= ptShiftLeft.X && y >= ptShiftLeft.Y; x--, y--, ptrDest -= iPitchOffset)
                {
                    // Every window pixel widens grayMax and grayMin, so the contrast test below
                    // sees the whole window.
                    pre = ptrDest[0];
                    sum += pre;
                    imBuf[ibuf] = (ushort)sum;
                    if (pre > grayMax) grayMax = pre;
                    if (pre < grayMin) grayMin = pre;
                    ibuf++;
                }
                // The edge stop is armed only when the window's gray spread is over 50 and the
                // centre lies above the lower third of that spread; for example, min 40 and max
                // 130 give the level 70, and a centre of 90 arms it.
                if (grayMax - grayMin > 50 && preA > grayMin + (grayMax - grayMin) / 3)
                {
                    //粗找的当前值属于灰色区域
                    bBlack = true;
                }
                // tmpX starts as the full window sum, so a shift is taken only when some moved
                // window is strictly brighter; otherwise idx stays 0.
                tmpX = sum;
                winLen = ibuf;
                // This slides a window of winLen pixels outward past the upper-left end, tracking
                // the brightest window sum. The offset stored is negative because the direction is
                // toward smaller X and Y.
                for (int i = 1; x >= 0 && y >= 0 && ibuf < iExt; i++, x--, y--, ptrDest -= iPitchOffset)
                {
                    pre1 = pre; pre = ptrDest[0];
                    sum += pre;
                    imBuf[ibuf] = (ushort)sum;
                    if (pre > grayMax) grayMax = pre;
                    if (pre < grayMin) grayMin = pre;
                    // With the stop armed, a step from below the lower-third level to above it
                    // ends the search in this direction, so the window does not slide across a
                    // dark gap onto the next bright area. back is recomputed because grayMax and
                    // grayMin keep widening.
                    if (bBlack)
                    {
                        int back = grayMin + (grayMax - grayMin) / 3;
                        if (pre1 < back && pre > back)
                        {
                            break;
                        }
                    }
                    // The prefix sums in imBuf give the window sum as the difference of two
                    // entries; winLen is the window length, so ibuf - winLen is never negative
                    // here.
                    tmpX1 = sum - imBuf[ibuf - winLen];
                    // Because the comparison is strict, the closest of several equal windows wins.
                    if (tmpX1 > tmpX)
                    {
                        tmpX = tmpX1;
                        idx = -i;
                    }
                    ibuf++;
                }
                //再来右下 -> 中心　　左上
                ptrDest = (byte*)(infoInsp.pImgMem + ptShiftLeft.Y * infoInsp.rowpitch + ptShiftLeft.X);
                x = ptShiftLeft.X; y = ptShiftLeft.Y;
                // pre restarts at this window's end, so the first edge test looks at this side
                // only; grayMax and grayMin carry over.
                ibuf = 0; sum = 0;
                // The second pass rebuilds the prefix sums from the up-left end toward the
                // down-right end. The extension loop compares against the tmpX left by the first
                // pass, so the final idx is the best over both directions, and a positive idx
                // means down-right.
                for (; x <= ptShiftRight.X && y <= ptShiftRight.Y; x++, y++, ptrDest += iPitchOffset)
                {
                    pre = ptrDest[0];
                    sum += pre;
                    imBuf[ibuf] = (ushort)sum;
                    ibuf++;
                }
                for (int i = 1; x < infoInsp.width && y < infoInsp.height && ibuf < iExt; i++, x++, y++, ptrDest += iPitchOffset)
                {
                    pre1 = pre; pre = ptrDest[0];
                    sum += pre;
                    imBuf[ibuf] = (ushort)sum;
                    if (pre > grayMax) grayMax = pre;
                    if (pre < grayMin) grayMin = pre;
                    if (bBlack)
                    {
                        int back = grayMin + (grayMax - grayMin) / 3;
                        if (pre1 < back && pre > back)
                        {
                            break;
                        }
                    }
                    tmpX1 = sum - imBuf[ibuf - winLen];
                    if (tmpX1 > tmpX)
                    {
                        tmpX = tmpX1;
                        idx = i;
                    }
                    ibuf++;
                }

                // The same idx is added to both axes because each diagonal step changes X and Y
                // together; for example, idx = -2 moves pt two pixels up and two pixels left.
                pt.X = pt.X + idx;
                pt.Y = pt.Y + idx;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        //垂直效验
        static unsafe void GrayCenterCalibrationInvertV(UTCommonDOTNET.ImgInfo infoInsp, int iWd, int iExt, ushort[] imBuf, ref Point pt)
        {
            // Moves pt along its row to the darkest window, which runs from pt.X - r to pt.X + r
            // clipped to the image (r = iWd/2 - 1, at least 1). The search goes left and then
            // right from the window ends. There is no contrast check or edge stop; each pass runs
            // until the image edge or until iExt prefix sums are stored.
            try
            {
                int r = iWd >> 1; r -= 1;
                if (r < 1) r = 1;

                Point ptShiftLeft = new Point(pt.X - r, pt.Y);
                Point ptShiftRight = new Point(pt.X + r, pt.Y);
                // Clipping only shortens the window; pt.Y is fixed, so only X is searched.
                if (ptShiftLeft.X < 0) ptShiftLeft.X = 0;
                if (ptShiftRight.X >= infoInsp.width) ptShiftRight.X = infoInsp.width - 1;

                int idx = 0;

                byte* ptrDest = (byte*)(infoInsp.pImgMem + ptShiftRight.Y * infoInsp.rowpitch + ptShiftRight.X);
                int x = ptShiftRight.X;
                int ibuf = 0;
                int sum = 0, winLen;
                int tmpX;
                int tmpX1;
                //后来中心Ptm →右下 =遇灰（黑底）掐断=→ 左上
                for (; x >= ptShiftLeft.X; x--, ptrDest--)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)sum;
                    ibuf++;
                }
                // tmpX holds the darkest sum so far; a moved window must be strictly darker to
                // win, so on flat gray the point stays put.
                tmpX = sum;
                winLen = ibuf;
                for (int i = 1; x >= 0 && ibuf < iExt; i++, x--, ptrDest--)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)sum;
                    // Example: with a 3-pixel window, winLen is 3; at ibuf 3 the sum minus
                    // imBuf[0] covers the pixels read at ibuf 1 to 3, which is the window moved
                    // one step left.
                    tmpX1 = sum - imBuf[ibuf - winLen];
                    if (tmpX1 < tmpX)
                    {
                        tmpX = tmpX1;
                        idx = -i;
                    }
                    ibuf++;
                }
                //再来右下 -> 中心　　左上
                ptrDest = (byte*)(infoInsp.pImgMem + ptShiftLeft.Y * infoInsp.rowpitch + ptShiftLeft.X);
                x = ptShiftLeft.X;
                ibuf = 0; sum = 0;
                for (int i = 1; x <= ptShiftRight.X; i++, x++, ptrDest++)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)sum;
                    ibuf++;
                }
                // winLen is taken again from the second pass's own window length, which can differ
                // from the first when the window was clipped at the image edge.
                winLen = ibuf;
                for (int i = 1; x < infoInsp.width && ibuf < iExt; i++, x++, ptrDest++)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)sum;
                    tmpX1 = sum - imBuf[ibuf - winLen];
                    // The rightward pass compares with the tmpX from the leftward pass, so it wins
                    // only if it beats the best window found on either side; idx then becomes
                    // positive.
                    if (tmpX1 < tmpX)
                    {
                        tmpX = tmpX1;
                        idx = i;
                    }
                    ibuf++;
                }
                // Only X changes; idx stays 0 when no shifted window was darker than the original.
                pt.X = pt.X + idx;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        //水平分量矫正,与垂直分量效验类似
        static unsafe void GrayCenterCalibrationInvertH(UTCommonDOTNET.ImgInfo infoInsp, int iWd, int iExt, ushort[] imBuf, ref Point pt)
        {
            // Does the same darkest-window search as the row version, but along the column through
            // pt. One step is one rowpitch, the window runs from pt.Y - r to pt.Y + r clipped to
            // the image, and the winning offset is added to pt.Y.
            try
            {
                int r = iWd >> 1;
                r = r - 1;

                if (r < 1) r = 1;
                Point ptShiftLeft = new Point(pt.X, pt.Y - r);
                Point ptShiftRight = new Point(pt.X, pt.Y + r);

                if (ptShiftLeft.Y < 0) ptShiftLeft.Y = 0;
                if (ptShiftRight.Y >= infoInsp.height) ptShiftRight.Y = infoInsp.height - 1;
                int idx = 0;

                byte* ptrDest = (byte*)(infoInsp.pImgMem + ptShiftRight.Y * infoInsp.rowpitch + ptShiftRight.X);
                int y = ptShiftRight.Y;
                int ibuf = 0;
                int sum = 0, winLen;
                int tmpX, tmpX1;
                //先来右下 -> 中心　　左上
                for (; y >= ptShiftLeft.Y; y--, ptrDest -= infoInsp.rowpitch)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)(sum);
                    ibuf++;
                }
                tmpX = sum;
                winLen = ibuf;
                // Stepping up by rowpitch stops at row 0; idx counts rows above the window, so it
                // is stored as a negative value.
                for (int i = 1; y >= 0 && ibuf < iExt; i++, y--, ptrDest -= infoInsp.rowpitch)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)(sum);
                    tmpX1 = sum - imBuf[ibuf - winLen];
                    if (tmpX1 < tmpX)
                    {
                        tmpX = tmpX1;
                        idx = -i;
                    }
                    ibuf++;
                }
                //再来左下 -> 中心　　右上
                ptrDest = (byte*)(infoInsp.pImgMem + ptShiftLeft.Y * infoInsp.rowpitch + ptShiftLeft.X);
                y = ptShiftLeft.Y;
                ibuf = 0; sum = 0;
                for (int i = 1; y <= ptShiftRight.Y; i++, y++, ptrDest += infoInsp.rowpitch)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)sum;
                    ibuf++;
                }
                winLen = ibuf;
                for (int i = 1; y < infoInsp.height && ibuf < iExt; i++, y++, ptrDest += infoInsp.rowpitch)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)sum;
                    tmpX1 = sum - imBuf[ibuf - winLen];
                    if (tmpX1 < tmpX)
                    {
                        tmpX = tmpX1;
                        idx = i;
                    }
                    ibuf++;
                }
                pt.Y = pt.Y + idx;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        //45度效验
        static unsafe void GrayCenterCalibrationInvert45(UTCommonDOTNET.ImgInfo infoInsp, int iWd, int iExt, ushort[] imBuf, ref Point pt)
        {
            // Searches the up-right diagonal, where X grows as Y shrinks, for the darkest window.
            // It searches first from the upper-right end toward lower-left, then from the
            // lower-left end toward upper-right.
            try
            {
                int r = iWd >> 1; r = r - 1;
                if (r < 1) r = 1;
                Point ptShiftLeft = new Point(pt.X - r, pt.Y + r);
                Point ptShiftRight = new Point(pt.X + r, pt.Y - r);
                // Each clip moves the end along the anti-diagonal: if the lower-left X is -2, Y
                // also drops by 2 and X becomes 0, so the end stays on the line through pt.
                if (ptShiftLeft.X < 0) { ptShiftLeft.Y += ptShiftLeft.X; ptShiftLeft.X = 0; }

                if (ptShiftLeft.Y >= infoInsp.height) { ptShiftLeft.X += ptShiftLeft.Y - (infoInsp.height - 1); ptShiftLeft.Y = infoInsp.height - 1; }
                if (ptShiftRight.X >= infoInsp.width) { ptShiftRight.Y += ptShiftRight.X - (infoInsp.width - 1); ptShiftRight.X = infoInsp.width - 1; }

                if (ptShiftRight.Y < 0) { ptShiftRight.X += ptShiftRight.Y; ptShiftRight.Y = 0; }
                int idx = 0;

                // rowpitch - 1 bytes is one row down and one column left, so adding this offset
                // walks down-left and subtracting it walks up-right.
                int iPitchOffset = infoInsp.rowpitch - 1;
                byte* ptrDest = (byte*)(infoInsp.pImgMem + ptShiftRight.Y * infoInsp.rowpitch + ptShiftRight.X);
                int x = ptShiftRight.X, y = ptShiftRight.Y;
                int ibuf = 0;//统计积分图的序列（1~Ext）
                int sum = 0, winLen;
                int tmpX, tmpX1;
                for (; x >= ptShiftLeft.X && y <= ptShiftLeft.Y; x--, y++, ptrDest += iPitchOffset)//右上→左下，使用=
                {
                    sum += ptrDest[0];
                    imBuf[ibuf++] = (ushort)(sum);//先加1
                }
                tmpX = sum;
                winLen = ibuf;
                // The down-left pass stops at the left or bottom edge; idx = -i means i steps
                // toward smaller X and larger Y.
                for (int i = 1; x >= 0 && y < infoInsp.height && ibuf < iExt; i++, x--, y++, ptrDest += iPitchOffset)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)(sum);
                    tmpX1 = sum - imBuf[ibuf - winLen];
                    if (tmpX1 < tmpX)
                    {
                        tmpX = tmpX1;
                        idx = -i;
                    }
                    ibuf++;
                }
                //再来左下 -> 中心　　右上
                ptrDest = (byte*)(infoInsp.pImgMem + ptShiftLeft.Y * infoInsp.rowpitch + ptShiftLeft.X);
                x = ptShiftLeft.X; y = ptShiftLeft.Y;
                ibuf = 0; sum = 0;
                for (int i = 1; x <= ptShiftRight.X && y >= ptShiftRight.Y; i++, x++, y--, ptrDest -= iPitchOffset)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf++] = (ushort)(sum);
                }
                winLen = ibuf;
                for (int i = 1; x < infoInsp.width && y >= 0 && ibuf < iExt; i++, x++, y--, ptrDest -= iPitchOffset)//黑色区
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)(sum);
                    tmpX1 = sum - imBuf[ibuf - winLen];
                    if (tmpX1 < tmpX)
                    {
                        tmpX = tmpX1;
                        idx = i;
                    }
                    ibuf++;
                }
                // X gets idx and Y gets -idx: idx = -3 moves 3 left and 3 down, and idx = 3 moves
                // 3 right and 3 up.
                pt.X = pt.X + idx;
                pt.Y = pt.Y - idx;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        //135度效验
        static unsafe void GrayCenterCalibrationInvert135(UTCommonDOTNET.ImgInfo infoInsp, int iWd, int iExt, ushort[] imBuf, ref Point pt)
        {
            // The darkest-window counterpart of GrayCenterCalibration135 uses the same diagonal,
            // clipping and window. It has no contrast check or edge stop, a strictly smaller sum
            // wins, and the second pass resets winLen to its own window length.
            try
            {
                int r = iWd >> 1;

                r = r - 1;
                if (r < 1) r = 1;
                Point ptShiftLeft = new Point(pt.X - r, pt.Y - r);
                Point ptShiftRight = new Point(pt.X + r, pt.Y + r);
                if (ptShiftLeft.X < 0) { ptShiftLeft.Y -= ptShiftLeft.X; ptShiftLeft.X = 0; }
                if (ptShiftLeft.Y < 0) { ptShiftLeft.X -= ptShiftLeft.Y; ptShiftLeft.Y = 0; }

                if (ptShiftRight.X >= infoInsp.width) { ptShiftRight.Y -= ptShiftRight.X - (infoInsp.width - 1); ptShiftRight.X = infoInsp.width - 1; }
                if (ptShiftRight.Y >= infoInsp.height) { ptShiftRight.X -= ptShiftRight.Y - (infoInsp.height - 1); ptShiftRight.Y = infoInsp.height - 1; }

                int idx = 0;

                int iPitchOffset = infoInsp.rowpitch + 1;
                byte* ptrDest = (byte*)(infoInsp.pImgMem + ptShiftRight.Y * infoInsp.rowpitch + ptShiftRight.X);
                int x = ptShiftRight.X, y = ptShiftRight.Y;
                int ibuf = 0;//统计积分图的序列（1~Ext）
                int sum = 0, winLen;
                int tmpX, tmpX1;
                //后来中心Ptm →右下 =遇灰（黑底）掐断=→ 左上
                for (; x >= ptShiftLeft.X && y >= ptShiftLeft.Y; x--, y--, ptrDest -= iPitchOffset)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf++] = (ushort)(sum);//先加1
                }
                tmpX = sum;
                winLen = ibuf;
                // idx is negative for up-left shifts; after the second pass it is positive for
                // down-right shifts.
                for (int i = 1; x >= 0 && y >= 0 && ibuf < iExt; i++, x--, y--, ptrDest -= iPitchOffset)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)(sum);
                    tmpX1 = sum - imBuf[ibuf - winLen];
                    if (tmpX1 < tmpX)
                    {
                        tmpX = tmpX1;
                        idx = -i;
                    }
                    ibuf++;
                }
                //再来右下 -> 中心　　左上
                ptrDest = (byte*)(infoInsp.pImgMem + ptShiftLeft.Y * infoInsp.rowpitch + ptShiftLeft.X);
                x = ptShiftLeft.X; y = ptShiftLeft.Y;
                ibuf = 0; sum = 0;
                for (int i = 1; x <= ptShiftRight.X && y <= ptShiftRight.Y; i++, x++, y++, ptrDest += iPitchOffset)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf++] = (ushort)(sum);
                }
                winLen = ibuf;
                for (int i = 1; x < infoInsp.width && y < infoInsp.height && ibuf < iExt; i++, x++, y++, ptrDest += iPitchOffset)
                {
                    sum += ptrDest[0];
                    imBuf[ibuf] = (ushort)(sum);
                    tmpX1 = sum - imBuf[ibuf - winLen];
                    if (tmpX1 < tmpX)
                    {
                        tmpX = tmpX1;
                        idx = i;
                    }
                    ibuf++;
                }
                pt.X = pt.X + idx;
                pt.Y = pt.Y + idx;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        #endregion

        /// <summary>
        /// P290骨架线校正修正特善函数
        /// </summary>
        /// <param name="infoInsp"></param>
        /// <param name="inspRange"></param>
        /// <param name="paraminfo"></param>
        /// <param name="ptmShifts"></param>
        /// <param name="cache_pv_i"></param>
        /// <param name="cache_wdv_i"></param>
        /// <param name="cache_blwv_i"></param>
        /// <param name="cache_regv_i"></param>
        /// <param name="cache_dirv_i"></param>
        /// <param name="usSide"></param>
        /// <param name="fPreShiftAry"></param>
        /// <param name="fPreShiftSum"></param>
        /// <param name="fPreShiftCount"></param>
        unsafe static void LineSkeletonCalibration(UTCommonDOTNET.ImgInfo infoInsp, UTCommonDOTNET.ROIInfo inspRange, PARAMINFO paraminfo,
            Point[] ptmShifts, List<Point> cache_pv_i, List<int> cache_wdv_i, List<bool> cache_blwv_i,
            List<int> cache_regv_i, List<int> cache_dirv_i, ushort[] usSide, ref float[] fPreShiftAry, ref float[] fPreShiftSum, ref int[] fPreShiftCount)
        {
            // Walks the cached skeleton points, skipping the first and last so that i - 1 and i +
            // 1 are always valid. For each accepted point it records in fPreShiftAry[i] the pixel
            // shift found by calibration. fPreShiftSum and fPreShiftCount become running totals
            // along the index: each entry adds the previous one before any skip, so skipped points
            // carry the totals forward unchanged.
            Point ptm = new Point(), ptm2 = new Point(), ptmShift = new Point();
            bool speedupMode = false;
            int idist = 0, wd, ToBeBlack;

            for (int i = 1; i < cache_pv_i.Count - 1; i++)
            {
                fPreShiftSum[i] += fPreShiftSum[i - 1];
                fPreShiftCount[i] += fPreShiftCount[i - 1];
                wd = cache_wdv_i[i];
                // Points whose width is outside lineMin..lineMax, or whose cache_blwv_i flag is
                // false, get no shift entry and force the next accepted point to be measured.
                if (wd > paraminfo.lineMax || wd < paraminfo.lineMin || cache_blwv_i[i] == false)
                {
                    speedupMode = true; continue;
                }
                ptm = cache_pv_i[i];
                // cache_regv_i[i] picks the offset in ptmShifts that applies. The shifted point
                // must lie inside inspRange, whose right and bottom edges are exclusive.
                ptmShift = ptmShifts[cache_regv_i[i]];
                ptm.X += ptmShift.X; ptm.Y += ptmShift.Y;
                if (ptm.X < inspRange.orgx || ptm.X >= inspRange.orgx + inspRange.width
                    || ptm.Y < inspRange.orgy || ptm.Y >= inspRange.orgy + inspRange.height)
                {
                    speedupMode = true; continue;
                }
                // ptm2 keeps the position before calibration, so the shift can be taken as a
                // difference.
                ptm2 = ptm;
                // ToBeBlack becomes the iExt limit of the search: wd + 10 for wide lines, else 1.5
                // × wd. For example, wd 12 gives 18 and wd 30 gives 40. With wd 12 the window has
                // 11 pixels, leaving up to 7 extra steps each way; usSide must hold at least this
                // many entries.
                if (wd > 20) ToBeBlack = wd + 10;
                else ToBeBlack = wd + (wd >> 1);

                // Codes 0 and 3 read the shift from X, and codes 1 and 2 read it from Y. For code
                // 3, GrayCenterCalibration135 moves X and Y by the same idx, so the X difference
                // is its step count.
                switch (cache_dirv_i[i])
                {
                    case 0:
                        // With bSpeedup, odd indices reuse the previous idist unless speedupMode
                        // demands a fresh measurement. This halves the calibration calls on
                        // unbroken runs.
                        if (i % 2 == 0 || speedupMode == true)
                        {
                            GrayCenterCalibrationV(infoInsp, wd, ToBeBlack, usSide, paraminfo.wtO, ref ptm);
                            idist = ptm.X - ptm2.X;
                        }

                        // On a reused index, idist still holds the last measured value, and that
                        // value is stored again here.
                        fPreShiftAry[i] = idist;
                        break;
                    case 1:
                        if (i % 2 == 0 || speedupMode == true)
                        {
                            GrayCenterCalibration45(infoInsp, wd, ToBeBlack, usSide, paraminfo.wtO, ref ptm);
                            idist = ptm.Y - ptm2.Y;
                        }
                        fPreShiftAry[i] = idist;
                        break;
                    case 2:
                        if (i % 2 == 0 || speedupMode == true)
                        {
                            GrayCenterCalibrationH(infoInsp, wd, ToBeBlack, usSide, paraminfo.wtO, ref ptm);
                            idist = ptm.Y - ptm2.Y;
                        }
                        fPreShiftAry[i] = idist;
                        break;
                    case 3:
                        if (i % 2 == 0 || speedupMode == true)
                        {
                            GrayCenterCalibration135(infoInsp, wd, ToBeBlack, usSide, paraminfo.wtO, ref ptm);
                            idist = ptm.X - ptm2.X;
                        }
                        fPreShiftAry[i] = idist;
                        break;
                }

                // After an even index, the next (odd) index may reuse this shift only when speedup
                // is enabled and the direction is unchanged. Any other case asks for a measurement.
                if (paraminfo.bSpeedup == true && i % 2 == 0 && cache_dirv_i[i + 1] == cache_dirv_i[i])
                {
                    speedupMode = false;
                }
                else speedupMode = true;

                // Direction 1's shift is subtracted and all other shifts are added into one signed
                // running total. fPreShiftCount counts the points that contributed, which lets
                // SkeletonShiftAdjust tell recorded entries from skipped ones.
                if (cache_dirv_i[i] == 1) fPreShiftSum[i] -= idist;
                else fPreShiftSum[i] += idist;
                fPreShiftCount[i] += 1;
            }
        }
        /// <summary>
        /// Space/Head/HeadNP 图像尺寸很大，单线窄间隔或者单线由于投料少，偏移循环较大，按顺序下来非常费力。
        /// 通过相近点（特指线涉及到的点）相similar邻近探测和speedup变化超大位移的补偿可以大幅提高^^
        /// </summary>
        /// <param name="infoInsp"></param>
        /// <param name="inspRange"></param>
        /// <param name="paraminfo"></param>
        /// <param name="ptmShifts"></param>
        /// <param name="dir"></param>
        /// <param name="cache_pv_i"></param>
        /// <param name="cache_wdv_i"></param>
        /// <param name="cache_blwv_i"></param>
        /// <param name="cache_regv_i"></param>
        /// <param name="cache_dirv_i"></param>
        /// <param name="usSide"></param>
        /// <param name="fPreShiftAry"></param>
        /// <param name="fPreShiftSum"></param>
        /// <param name="fPreShiftCount"></param>
        unsafe static void SpaceSkeletonCalibration(UTCommonDOTNET.ImgInfo infoInsp, UTCommonDOTNET.ROIInfo inspRange, PARAMINFO paraminfo,
            Point[] ptmShifts, string dir, List<Point> cache_pv_i, List<int> cache_wdv_i, List<bool> cache_blwv_i,
            List<int> cache_regv_i, List<int> cache_dirv_i, ushort[] usSide, ref float[] fPreShiftAry, ref float[] fPreShiftSum, ref int[] fPreShiftCount)
        {
            // Makes the same walk as LineSkeletonCalibration, but for gaps: widths must be in
            // spaceMin..spaceMax, and the darkest-window Invert searches are used.
            Point ptm = new Point(), ptm2 = new Point(), ptmShift = new Point();
            bool speedupMode = false;
            int idist = 0, wd, ToBeBlack;

            for (int i = 1; i < cache_pv_i.Count - 1; i++)
            {
                fPreShiftSum[i] += fPreShiftSum[i - 1];
                fPreShiftCount[i] += fPreShiftCount[i - 1];
                wd = cache_wdv_i[i];
                if (wd > paraminfo.spaceMax || wd < paraminfo.spaceMin || cache_blwv_i[i] == false)
                {
                    speedupMode = true; continue;
                }
                ptm = cache_pv_i[i];
                ptmShift = ptmShifts[cache_regv_i[i]];
                ptm.X += ptmShift.X; ptm.Y += ptmShift.Y;
                if (ptm.X < inspRange.orgx || ptm.X >= inspRange.orgx + inspRange.width
                    || ptm.Y < inspRange.orgy || ptm.Y >= inspRange.orgy + inspRange.height)
                {
                    speedupMode = true; continue;
                }
                ptm2 = ptm;
                // whCheck raises small widths to a floor that depends on dir ("H" 3, "V" 6) before
                // the search extent is set; wd itself still sets the window size.
                int whCheck = wd;
                if (dir == "H" && whCheck < 3) whCheck = 3;
                if (dir == "V" && whCheck < 6) whCheck = 6;
                // Extent example: dir "V" with wd 4 gives whCheck 6 and ToBeBlack 6 + 2 = 8. The
                // window has r = 1, so 3 pixels, leaving up to 5 extra steps each way. From wd 22
                // on, wd/2 exceeds 10 and the extent is whCheck + 10.
                if (wd >> 1 > 10) ToBeBlack = whCheck + 10;
                else ToBeBlack = whCheck + (wd >> 1);
                switch (cache_dirv_i[i])
                {
                    case 0:
                        if (i % 2 == 0 || speedupMode == true)
                        {
                            GrayCenterCalibrationInvertV(infoInsp, wd, ToBeBlack, usSide, ref ptm);

                            idist = ptm.X - ptm2.X;
                        }

                        fPreShiftAry[i] = idist;
                        break;
                    case 1:
                        if (i % 2 == 0 || speedupMode == true)
                        {
                            GrayCenterCalibrationInvert45(infoInsp, wd, ToBeBlack, usSide, ref ptm);
                            // GrayCenterCalibrationInvert45 moves X by idx and Y by -idx, so this
                            // Y difference is -idx; subtracting it in the running sum below gives
                            // the X sign back.
                            idist = ptm.Y - ptm2.Y;
                        }
                        fPreShiftAry[i] = idist;
                        break;
                    case 2:
                        if (i % 2 == 0 || speedupMode == true)
                        {
                            GrayCenterCalibrationInvertH(infoInsp, wd, ToBeBlack, usSide, ref ptm);
                            idist = ptm.Y - ptm2.Y;
                        }
                        fPreShiftAry[i] = idist;
                        break;
                    case 3:
                        if (i % 2 == 0 || speedupMode == true)
                        {
                            GrayCenterCalibrationInvert135(infoInsp, wd, ToBeBlack, usSide, ref ptm);
                            // GrayCenterCalibrationInvert135 moves both axes by idx, so this Y
                            // difference equals the X difference.
                            idist = ptm.Y - ptm2.Y;
                        }
                        fPreShiftAry[i] = idist;
                        break;
                }

                if (paraminfo.bSpeedup == true && i % 2 == 0 && cache_dirv_i[i + 1] == cache_dirv_i[i])
                {
                    speedupMode = false;
                }
                else speedupMode = true;

                if (cache_dirv_i[i] == 1) fPreShiftSum[i] -= idist;
                else fPreShiftSum[i] += idist;
                fPreShiftCount[i] += 1;
            }
        }
        /// <summary>
        /// 求出两组相邻的方向是一样的校正值，比较修正值，对修正值大的作出调整,线状或者骨架状才用找到的校正线的前后判定
        /// </summary>
        /// <param name="cache_pv_i"></param>
        /// <param name="cache_dirv_i"></param>
        /// <param name="st"></param>
        /// <param name="ed"></param>
        /// <param name="fPreShiftSum"></param>
        /// <param name="fPreShiftCount"></param>
        /// <param name="fSkeleAdj"></param>
        /// <param name="fPreShiftAry"></param>
        unsafe static void SkeletonShiftAdjust(List<Point> cache_pv_i, List<int> cache_dirv_i, int st, int ed, float[] fPreShiftSum,
            int[] fPreShiftCount, float[] fSkeleAdj, ref float[] fPreShiftAry)
        {
            // nc is the half-width of the inner band around k, and sa is how far each outer band
            // reaches beyond it. For example, with k = 40 and st and ed far away, the inner band
            // is 35..45 and the outer ends are 15 and 65.
            int nc = 5, sa = 20; float ret = 0, sleft = 0, sright = 0;//sarea，大于该区域内修正值认为是一样的，认为过孔骨架1C两侧都是直的 
            int nLeft = 0, nLeft2 = 0, nRight2 = 0;
            // fSkeleAdj takes a snapshot of the shifts, so every comparison below uses the values
            // from before this pass, even after fPreShiftAry[k] is overwritten. fSkeleAdj must
            // hold at least cache_pv_i.Count elements.
            Array.Copy(fPreShiftAry, 0, fSkeleAdj, 0, cache_pv_i.Count);//loopend，对fPreShiftSum的循环计算泛用，采用_SkeleAdj数组上插值刚才数组对应的索引为1的元素
            // st must be at least 1 because k - 1 is read; ed bounds every band, so the band
            // indices stay within st..ed-1.
            for (int k = st; k < ed; k++)
            {
                // Equal running counts mean no shift was recorded at k, so there is nothing to
                // adjust.
                if (fPreShiftCount[k] == fPreShiftCount[k - 1]) continue;//过孔2的循环计算出错，存在一些点没有间隔，比如检测边缘区域未检出的情况
                #region 调整
                int idxLeft = k - nc, idxRight = k + nc;
                // Both bands are clamped to st..ed-1; near the ends they shrink and can become
                // empty.
                if (idxLeft < st) idxLeft = st; if (idxRight >= ed) idxRight = ed - 1;
                int idxLeft2 = idxLeft - sa, idxRight2 = idxRight + sa;
                if (idxLeft2 < st) idxLeft2 = st; if (idxRight2 >= ed) idxRight2 = ed - 1;
                // SumArrayLeftRightCalcul fills ret and the left and right values and counts over
                // these bands from the running arrays; a false result skips k.
                if (!SumArrayLeftRightCalcul(fPreShiftSum, fPreShiftCount, idxLeft2, idxLeft, idxRight, idxRight2, ref ret, ref nLeft, ref sleft, ref nLeft2, ref sright, ref nRight2)) continue;

                // The two outer values are divided by their counts; if the results differ by more
                // than 3 pixels, k is left unchanged.
                sleft /= nLeft2; sright /= nRight2;
                if (Math.Abs(sleft - sright) > 3.0f) continue;
                float sarea = 10000; float tarea = -10000;
                // Takes the min and max of the snapshot over the outer half of the left band, from
                // idxLeft2 up to the midpoint of idxLeft2 and idxLeft. An empty range leaves sarea
                // at 10000 and tarea at -10000, so the check passes.
                for (int m = idxLeft2; m < (idxLeft2 + idxLeft) >> 1; m++) { if (fSkeleAdj[m] < sarea) sarea = fSkeleAdj[m]; if (fSkeleAdj[m] > tarea) tarea = fSkeleAdj[m]; }
                if (tarea - sarea > 3.0f) continue;//_SkeleAdj的偏移量范围不大于3个像素，骨架才是直状，要不线弯曲变形偏导数也大

                sarea = 10000; tarea = -10000;
                // Applies the same range test to the outer half of the right band, from the
                // midpoint of idxRight and idxRight2 up to idxRight2.
                for (int m = (idxRight + idxRight2) >> 1; m < idxRight2; m++) { if (fSkeleAdj[m] < sarea) sarea = fSkeleAdj[m]; if (fSkeleAdj[m] > tarea) tarea = fSkeleAdj[m]; }
                if (tarea - sarea > 3.0f) continue;//_SkeleAdj的偏移量范围不大于3个像素，骨架才是直状，要不线弯曲变形偏导数也大

                // ret is divided by nLeft to become the reference shift. A shift more than 3
                // pixels away from it is replaced; for example, ret 2 and fSkeleAdj[k] 7 give |2 -
                // 7| = 5, so fPreShiftAry[k] becomes 2.
                ret /= nLeft;
                // Direction 1 entries were subtracted in the running sums, so they are compared as
                // ret + shift and replaced by -ret; for example, ret 2 and shift -7 give 5 and set
                // the shift to -2.
                if (cache_dirv_i[k] == 1)
                {
                    if (Math.Abs(ret + fSkeleAdj[k]) > 3.0f) fPreShiftAry[k] = -ret;//同方向的scroll描述的线首尾由于0的增加和fSkeleAdj[i]求和，但由于修正值得修改除数没有增加。
                }
                else
                {
                    if (Math.Abs(ret - fSkeleAdj[k]) > 3.0f) fPreShiftAry[k] = ret;
                }
                #endregion
            }
        }
        /// <summary>
        /// P290骨架线缺陷，求开路判定，Space/Head/HeadNP等大图像，
        /// 求出得到的修正后的pt要距离每一侧的边界至少pm.eachSide像素范围。
        /// 查找张量图像中，worldShiftFX(Y)_world的线宽值，并统计范围内相同数值的次数M，然后看其他平均值是否显著大于线宽
        /// </summary>
        /// <param name="img"></param>
        /// <param name="paraminfo"></param>
        /// <param name="wd"></param>
        /// <param name="dir"></param>
        /// <param name="vGrays"></param>
        /// <param name="avgs"></param>
        /// <param name="st"></param>
        /// <param name="ed"></param>
        /// <param name="j"></param>
        /// <param name="npt"></param>
        /// <param name="shift"></param>
        /// <param name="threshold"></param>
        /// <param name="pt"></param>
        /// <param name="pre"></param>
        /// <param name="prest"></param>
        /// <returns></returns>
        unsafe static bool OpenDefectCheckHOri(UTCommonDOTNET.ImgInfo img, PARAMINFO paraminfo,
             List<int> wd, List<int> dir, byte[] vGrays, byte[] avgs, int st, int ed, int j, int npt, int shift, byte threshold, Point pt,
            ref int pre, ref int prest)
        {
            #region
            // Returns true only when point j is dark by two tests and an earlier dark point pre is
            // not adjacent to j and lies from st + ep to ed - ep - 1. pre and prest carry state
            // across calls for successive j; when pre equals npt, j is only recorded.
            int w = wd[j];
            // An avgs[j] below threshold triggers a second measurement for directions 1, 2 and 3,
            // which can update avgs[j] in place; direction 0 keeps its value.
            if (avgs[j] < threshold)
            {
                if (dir[j] == 2) OpenShort.GrayAvgLocalDoubleCheckH(img, shift, pt, w, w >> 2, vGrays, ref avgs[j]);
                else if (dir[j] == 1) OpenShort.GrayAvgLocalDoubleCheck45(img, shift, pt, w, w >> 2, vGrays, ref avgs[j]);
                else if (dir[j] == 3) OpenShort.GrayAvgLocalDoubleCheck135(img, shift, pt, w, w >> 2, vGrays, ref avgs[j]);
                if (avgs[j] < threshold)
                {
                    if (j > st && j < ed - 1)
                    {
                        // A single dip more than 20 below both neighbours, with both neighbours
                        // above threshold, returns false. This test needs j to be away from both
                        // st and ed - 1.
                        if (avgs[j] < avgs[j - 1] - 20 && avgs[j] < avgs[j + 1] - 20 &&
                            avgs[j - 1] > threshold && avgs[j + 1] > threshold) return false;
                    }
                    // The local window reaches up to 10 entries before j and up to 9 after it,
                    // clamped at st and ending before ed - 1. For example, j = st + 3 gives kEx2 =
                    // 3.
                    int kEx = 10, kEx2 = 10; if (j - st < kEx2) kEx2 = j - st; if (j + kEx >= ed) kEx = ed - j - 1;
                    int ss = 0; int sc = 0;
                    for (int m = j - kEx2; m < j + kEx; m++) { sc += avgs[m]; ss++; }
                    // The limit sc is the integer window mean times wtO, truncated and then raised
                    // to lineGrayMin. For example, mean 120 and wtO 0.5 give 60, and lineGrayMin
                    // 80 lifts it to 80. The window is empty only when j is st and also at least
                    // ed - 1, which returns false.
                    if (ss > 0) { sc /= ss; sc = (int)(sc * paraminfo.wtO); if (sc < paraminfo.lineGrayMin) sc = paraminfo.lineGrayMin; }//开路判断用的界限
                    else { return false; }
                    ss = 0; int ms = 0;
                    // ms averages avgs[j] with avgs[j - 1] only when they differ by less than 20,
                    // so a sharp step is not smoothed. For example, 50 and 60 give 55, while 50
                    // and 90 give 50.
                    if (j > st) { if (Math.Abs(avgs[j - 1] - avgs[j]) < 20) { ms += avgs[j - 1]; ss++; } }
                    ms += avgs[j]; ss++;
                    ms /= ss;
                    if (ms < sc)
                    {
                        // Dark hits are chained through pre. A first hit, or a hit right after the
                        // previous one, only moves pre to j. A later hit separated by at least one
                        // index, with pre inside the ep margins, returns true and sets both pre
                        // and prest to j.
                        if (pre != npt)
                        {
                            if (pre != j - 1 && pre >= st + paraminfo.ep && pre < ed - paraminfo.ep)
                            {
                                pre = prest = j;
                                return true;
                            }
                            pre = j;
                        }
                        else
                        {
                            pre = prest = j;
                        }
                    }
                }
            }
            return false;
            #endregion
        }
    }
}
