/*
 * Detects defects along sampled skeleton points of lines and spaces in an 8-bit grayscale image.
 * It checks for shorts by scanning a clamped profile across each point, confirms opens from
 * per-point average grays, and finds line skew from per-point shift values. It also finds shade
 * runs from per-point inspection flags and computes window sums from cumulative arrays. Debug
 * helpers colour a skeleton image, draw mask lines, print timing, correlate two windows, and bound
 * non-zero content by projection. Callers keep state between calls: the `pre`/`prest` refs for the
 * open checks, the `jNext`/`jnext` outputs that say where the next check should start, and the
 * `ptList` inside the debug buffer.
 */
using System;
using System.Diagnostics;

// for binarize object
using UTCommonDOTNET;
using UTImgProc;
using System.Collections.Generic;

// reference Open Case
using CyroTec;
using System.Drawing;
using System.Linq;

namespace CyroTec
{
    public partial class OpenShort
    {  
        /// <summary>
        /// Returns true when, over skeleton points st to ed-1, the longest streak of consecutive
        /// points whose profile holds a mid-gray run of at least 3 pixels is at most two thirds of
        /// `length` and at least 3 points shorter than it. Each profile is centred on
        /// `cache_ph[ii]`, is `cache_wdh[ii]` wide and runs in direction `cache_dirh[ii]`: 0
        /// horizontal, 1 down-left diagonal, 2 vertical, 3 down-right diagonal. It is clamped to
        /// the image before sampling.
        /// </summary>
        private static unsafe  bool ShortDefectFullCheck(
            UTCommonDOTNET.ImgInfo img,
            PARAMINFO paraminfo,
            int ep0, int ep1,
            int st, int ed, int length,
            Point[] cache_ph,
            List<int> cache_dirh,
            List<int> cache_wdh,
            byte[] avgs,
            uint[] thresholdSum,
            int[] thresholdCount
            ) 
        {
            try
            {
            // One byte per pixel: pixel (x, y) lives at ptr + rowpitch*y + x, and the scan below
            // relies on this.
            byte* ptr = (byte*)img.pImgMem.ToPointer();
            int width = img.width;
            int height = img.height;
            int rowpitch = img.rowpitch;

            // Byte distance between successive samples along the profile, chosen per point by the
            // switch.
            int step = 0;

            int ii = 0;
            int iScanLen, iHalfWd, iDx, iDy,
            GX1, GY1;
            // Together with spaceGrayMin this forms an open band; only pixels strictly inside it
            // lengthen a run.
            uint uiMaxGray = paraminfo.iShortFullCheckTh;
            System.Drawing.Point pt1 = new System.Drawing.Point(), pt2 = new System.Drawing.Point();

            int iMaxLength = 0;
            int iBlackLength = 0;

            // iBlackLength carries over from one point to the next, so it measures a streak of
            // consecutive qualifying points; iMaxLength keeps the longest streak seen.
            for (ii = st; ii < ed; ii++)
            {
                pt1.X = pt2.X = cache_ph[ii].X;
                pt1.Y = pt2.Y = cache_ph[ii].Y;

                iScanLen = cache_wdh[ii];
                // An odd width keeps the profile centred, for example width 7 gives half 3 and
                // pixels X-3..X+3 before clamping.
                iHalfWd = iScanLen >> 1; // half width
                // When the direction is not 0..3, no case matches: sampling starts at the point
                // itself with the raw width as length, and step keeps its value from the previous
                // point (0 on the first one).
                switch (cache_dirh[ii])
                {
                    // Each end is clamped on its own, so near an edge the profile gets shorter and
                    // off-centre, for example X=2 and half 4 gives pt1.X=0, pt2.X=6 and 7 samples.
                    case 0://GX_SCAN_DIR_H:
                        step = 1;
                        iDx = +1;
                        iDy = 0;
                        GX1 = iDx * iHalfWd;
                        pt1.X = pt1.X - GX1; if (pt1.X < 0) pt1.X = 0;
                        pt2.X = pt2.X + GX1; if (pt2.X >= width) pt2.X = width - 1;
                        iScanLen = pt2.X - pt1.X + 1;
                        break;
                    // step rowpitch-1 moves one row down and one column left, so pt1 is the
                    // upper-right end and pt2 the lower-left end; the length is counted in rows.
                    case 1://GX_SCAN_DIR_RT:
                        step = img.rowpitch - 1;
                        iDx = -1;
                        iDy = 1;
                        GX1 = iDx * iHalfWd;
                        GY1 = iDy * iHalfWd;
                        pt1.X = pt1.X - GX1; pt1.Y = pt1.Y - GY1;
                        // An end past an edge slides back along its own diagonal rather than being
                        // clipped on one axis, for example width 100 and pt1 (102,6) becomes
                        // (99,9).
                        if (pt1.X >= width)
                        {
                            pt1.Y = pt1.Y + (pt1.X - width + 1);
                            pt1.X = width - 1;
                        }
                        else
                        {
                            if (pt1.Y < 0)
                            {
                                // pt1.Y is negative here, so adding it moves back up the diagonal,
                                // for example (50,-2) becomes (48,0).
                                pt1.X = pt1.X + pt1.Y;
                                pt1.Y = 0;
                            }
                        }
                        pt2.X = pt2.X + GX1; pt2.Y = pt2.Y + GY1;
                        if (pt2.X < 0)
                        {
                            // Here pt2.X is negative, for example (-3,20) becomes (0,17), keeping
                            // the 45° line.
                            pt2.Y = pt2.Y + pt2.X;
                            pt2.X = 0;
                        }
                        else
                        {
                            if (pt2.Y >= height)
                            {
                                pt2.X = pt2.X + (pt2.Y - height + 1);
                                pt2.Y = height - 1;
                            }
                        }
                        iScanLen = pt2.Y - pt1.Y + 1;
                        break;	// new
                    // Vertical profile: only Y is clamped and step is one full row.
                    case 2://GX_SCAN_DIR_V:
                        step = img.rowpitch;
                        iDx = 0;
                        iDy = 1;
                        GY1 = iDy * iHalfWd;
                        pt1.Y = pt1.Y - GY1; if (pt1.Y < 0) pt1.Y = 0;
                        pt2.Y = pt2.Y + GY1; if (pt2.Y >= height) pt2.Y = height - 1;
                        iScanLen = pt2.Y - pt1.Y + 1;
                        break;
                    // step rowpitch+1 moves one row down and one column right; pt1 is the
                    // upper-left end, for example (-2,5) slides to (0,7).
                    case 3://GX_SCAN_DIR_LT:
                        step = img.rowpitch + 1;
                        iDx = +1;
                        iDy = 1;
                        GX1 = iDx * iHalfWd;
                        GY1 = iDy * iHalfWd;
                        pt1.X = pt1.X - GX1; pt1.Y = pt1.Y - GY1;
                        if (pt1.X < 0)
                        {
                            pt1.Y = pt1.Y - pt1.X;
                            pt1.X = 0;
                        }
                        else
                        {
                            if (pt1.Y < 0)
                            {
                                pt1.X = pt1.X - pt1.Y;
                                pt1.Y = 0;
                            }
                        }
                        pt2.X = pt2.X + GX1; pt2.Y = pt2.Y + GY1;
                        if (pt2.X >= width)
                        {
                            pt2.Y = pt2.Y - (pt2.X - width + 1);
                            pt2.X = width - 1;
                        }
                        else
                        {
                            if (pt2.Y >= height)
                            {
                                pt2.X = pt2.X - (pt2.Y - height + 1);
                                pt2.Y = height - 1;
                            }
                        }
                        iScanLen = pt2.Y - pt1.Y + 1;
                        break;	// new
                }

                // iUpWhiteGrayNum is the longest in-band run on this profile; NowWhiteGrayNum is
                // the run being counted.
                int iUpWhiteGrayNum = 0;
                int NowWhiteGrayNum = 0;
                // tempP starts at the clamped pt1 and walks iScanLen pixels by 'step', which is 1,
                // rowpitch, or rowpitch±1 depending on direction. The clamps above must keep every
                // visited pixel inside the buffer.
                byte* tempP = ptr + (rowpitch * pt1.Y) + pt1.X;
                for (int ii1 = 0; ii1 <iScanLen; ii1++)
                {
                    // A pixel at or below spaceGrayMin, or at or above uiMaxGray, resets the
                    // current run to zero.
                    if ((*tempP <= paraminfo.spaceGrayMin)||(*tempP >= uiMaxGray))              
                        NowWhiteGrayNum = 0;
                    else
                        NowWhiteGrayNum++;

                    if (iUpWhiteGrayNum < NowWhiteGrayNum)
                        iUpWhiteGrayNum = NowWhiteGrayNum;

                    tempP += step;
                }

                // A profile with fewer than 3 consecutive in-band pixels ends the streak of
                // points, so the next qualifying point starts again at 1.
                if (iUpWhiteGrayNum < 3)
                    iBlackLength = 0;
                else
                {
                    iBlackLength++;
                }

                // 找最長連續點
                if (iMaxLength < iBlackLength)
                    iMaxLength = iBlackLength;
            }

            // Integer division: length 10 gives coverage 6, so a streak of 6 or less with at least
            // 3 points to spare, for example 6 with 4 left over, returns true, while a streak of 7
            // returns false.
            int coverage = 2 * length / 3;
            // 端子暗點小於2/3 視為短路缺陷
            if ((iMaxLength <= coverage) && ((length - iMaxLength) >= 3))
                return true;
            else
                return false;
            }
            catch (System.Exception e)
            {
                // The exception is reported and then raised again, so the caller still sees the
                // failure.
                ShowException(e);
                throw e;
            }
        }      

        /// <summary>
        /// Treats `thresholdSum` and `thresholdCount` as running totals, so subtracting the entry
        /// at one index from another gives a window total. The left window runs from stTh to steTh
        /// and the right window from edeTh to edTh. uiAvgTh receives the combined sum, not an
        /// average, and iCtTh the combined count; nothing is divided here. Returning false early
        /// leaves the outputs that were not yet reached unchanged.
        /// </summary>
        private static bool SumArrayLeftRightCalcul(uint[] thresholdSum, int[] thresholdCount, int stTh, int steTh, int edeTh, int edTh, ref uint uiAvgTh, ref int iCtTh, ref uint uiAvgThLeft, ref int iCtThLeft, ref uint uiAvgThRight, ref int iCtThRight)
        {
            // The unsigned subtraction assumes totals never decrease with index.
            uiAvgThLeft = thresholdSum[steTh] - thresholdSum[stTh];
            iCtThLeft = thresholdCount[steTh] - thresholdCount[stTh];
            // A window must have a positive count that covers at least half its index span, for
            // example stTh 10 and steTh 20 need a count of 5 or more.
            if (iCtThLeft <= 0 || iCtThLeft < ((steTh - stTh) >> 1)) return false;

            uiAvgThRight = thresholdSum[edTh] - thresholdSum[edeTh];
            iCtThRight = thresholdCount[edTh] - thresholdCount[edeTh];
            // The right window follows the same half-span rule; on failure the left outputs are
            // already written.
            if (iCtThRight <= 0 || iCtThRight < ((edTh - edeTh) >> 1)) return false;

            uiAvgTh = uiAvgThLeft + uiAvgThRight;
            iCtTh = iCtThLeft + iCtThRight;
            if (iCtTh <= 0) return false;
            return true;
        }

        /// <summary>
        /// Float overload with the same window logic and the same half-span rule; fAvgTh also
        /// receives a sum, not an average.
        /// </summary>
        private static bool SumArrayLeftRightCalcul(float[] ArySum, int[] AryCount, int stTh, int steTh, int edeTh, int edTh, ref float fAvgTh, ref int iCtTh, ref float fAvgThLeft, ref int iCtThLeft, ref float fAvgThRight, ref int iCtThRight)
        {

            fAvgThLeft = ArySum[steTh] - ArySum[stTh];
            iCtThLeft = AryCount[steTh] - AryCount[stTh];
            if (iCtThLeft <= 0 || iCtThLeft < ((steTh - stTh) >> 1)) return false;

            fAvgThRight = ArySum[edTh] - ArySum[edeTh];
            iCtThRight = AryCount[edTh] - AryCount[edeTh];
            if (iCtThRight <= 0 || iCtThRight < ((edTh - edeTh) >> 1)) return false;

            fAvgTh = fAvgThLeft + fAvgThRight;
            iCtTh = iCtThLeft + iCtThRight;
            if (iCtTh <= 0) return false;
            return true;
        }

        // 完成膠帶上同側Open檢查.
        private static bool OpenExtDefectCheckH(UTCommonDOTNET.ImgInfo img,
                                                       OpenShort.PARAMINFO paraminfo,
                                                       List<int> wd, List<int> dir,
                                                       byte[] vGrays, byte[] avgs,
                                                       int st, int ed, int j, int npt, int shift, byte threshold,
                                                       System.Drawing.Point pt,
                                                       ref int pre, ref int prest)
        {
            // A point whose average is above threshold is first re-measured with a local check
            // chosen by its direction: 2, 1 and 3 are handled here and direction 0 is not. The
            // check is called with offset -PCB_iShortExt and writes the new value back into
            // avgs[j], so the second test below sees the re-measured value.
            if (avgs[j] > threshold)
            {
                if (dir[j] == 2) // scan_dir->GX_SCAN_DIR_V
                    GrayAvgLocalDoubleCheckH(img, shift, pt, wd[j], -paraminfo.PCB_iShortExt, vGrays, ref avgs[j]);
                else if (dir[j] == 1) // scan_dir->GX_SCAN_DIR_RT
                    GrayAvgLocalDoubleCheck45(img, shift, pt, wd[j], -paraminfo.PCB_iShortExt, vGrays, ref avgs[j]);
                else if (dir[j] == 3) // scan_dir->GX_SCAN_DIR_LT
                    GrayAvgLocalDoubleCheck135(img, shift, pt, wd[j], -paraminfo.PCB_iShortExt, vGrays, ref avgs[j]);
            }

            // The point is smoothed only with neighbours inside [st, ed) whose averages differ
            // from it by less than 30. For example 100, 120, 140 gives (100+120+140)/3 = 120,
            // while neighbours 160 and 100 around 120 give (100+120)/2 = 110.
            if (avgs[j] > threshold)
            {
                int iCt = 0, sum = 0;
                if (j > st)
                {
                    if (Math.Abs(avgs[j - 1] - avgs[j]) < 30)
                    {
                        sum += avgs[j - 1];
                        iCt++;
                    }
                }

                if (j < (ed - 1))
                {
                    if (Math.Abs(avgs[j + 1] - avgs[j]) < 30)
                    {
                        sum += avgs[j + 1];
                        iCt++;
                    }
                }

                sum = sum + avgs[j];
                iCt++;

                // iCt is at least 1 because the point itself is always counted; this is integer
                // division.
                sum /= iCt;
                if (sum > threshold) // local avg is computed by 3 pieces.
                {
                    // *** open checking ***
                    if (pre != npt)
                    {
                        // pre holds the last bright point and npt means no bright point yet. The
                        // first bright point only starts a run, and an adjacent one (j-1) only
                        // extends it. A bright point after a gap starts a new run in prest and
                        // pre, and only then does the method return true.
                        if (pre != (j - 1))
                        {
                            prest = pre = j;
                            return true;
                        }

                        pre = j;
                    }
                    else
                    {
                        prest = pre = j;
                    }
                }
            }
            // False means the point was not bright after smoothing, or it began the first run, or
            // it continued the current run.
            return false;
        }

        private static bool OpenExtDefectCheckV(UTCommonDOTNET.ImgInfo img,
                                                       OpenShort.PARAMINFO paraminfo,
                                                       List<int> wd, List<int> dir,
                                                       byte[] vGrays, byte[] avgs,
                                                       int st, int ed, int j, int npt, int shift, byte threshold,
                                                       System.Drawing.Point pt,
                                                       ref int pre, ref int prest)
        {
            // Mirrors the horizontal version, except the local re-check covers directions 0, 1 and
            // 3. Direction 1 gets the shift negated, and direction 2 is not re-checked.
            if (avgs[j] > threshold)
            {
                if (dir[j] == 0) // scan_dir->GX_SCAN_DIR_H
                    GrayAvgLocalDoubleCheckV(img, shift, pt, wd[j], -paraminfo.PCB_iShortExt, vGrays, ref avgs[j]);
                else if (dir[j] == 1) // scan_dir->GX_SCAN_DIR_RT
                    GrayAvgLocalDoubleCheck45(img, (-shift), pt, wd[j], -paraminfo.PCB_iShortExt, vGrays, ref avgs[j]);
                else if (dir[j] == 3) // scan_dir->GX_SCAN_DIR_LT
                    GrayAvgLocalDoubleCheck135(img, shift, pt, wd[j], -paraminfo.PCB_iShortExt, vGrays, ref avgs[j]);
            }

            // Smoothing and run tracking match the horizontal version: neighbours within 30 gray
            // levels inside [st, ed) are averaged with the point.
            if (avgs[j] > threshold)
            {
                int iCt = 0, sum = 0;
                if (j > st)
                {
                    if (Math.Abs(avgs[j - 1] - avgs[j]) < 30)
                    {
                        sum += avgs[j - 1];
                        iCt++;
                    }
                }

                if (j < (ed - 1))
                {
                    if (Math.Abs(avgs[j + 1] - avgs[j]) < 30)
                    {
                        sum += avgs[j + 1];
                        iCt++;
                    }
                }

                sum = sum + avgs[j];
                iCt++;

                sum /= iCt;
                if (sum > threshold) // local avg is computed by 3 pieces.
                {
                    // *** open checking ***
                    if (pre != npt)
                    {
                        // A bright point that is not adjacent to the previous one starts a new run
                        // and is reported as true; adjacent points only move pre forward.
                        if (pre != (j - 1))
                        {
                            prest = pre = j;
                            return true;
                        }

                        pre = j;
                    }
                    else
                    {
                        prest = pre = j;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Copies `length` pixels into gray, starting at `start`. The start address uses the
        /// image's own row pitch, while each further step adds the `rowpitch` argument, so passing
        /// rowpitch±1 walks a diagonal. gray must hold at least `length` entries.
        /// </summary>
        private unsafe static void BuildPointInfo(UTCommonDOTNET.ImgInfo info, Point start, int rowpitch, int length,
                                                          ref int[] gray, ref int[] grayDer)
        {
            byte* ptr = (byte*)info.GetImagePtr().ToPointer();
            byte* t_bY = ptr + start.Y * info.rowpitch + start.X;
            int t = 0;
            while (t < length)
            {
                gray[t] = t_bY[0];
                t++; t_bY += rowpitch;
            }
        }

        /// <summary>
        /// Clears all outputs, then sets shiftAvg to the plain mean shift of the inspected points.
        /// Each direction's average is trimmed: its list is sorted and a tenth of its count is
        /// dropped from each end. For example 25 values drop 2 low and 2 high and average the
        /// middle 21. Below 10 values nothing is dropped, and an empty direction keeps 0. Direction
        /// values must be 0..3.
        /// </summary>
        private static void LineSkewCalAvg(bool[] bWidthInsp, float[] shiftAry, List<int> cache_dirh_i, int npt, float[] shiftDirAvg,
                                           List<float>[] shiftDir, ref float shiftAvg, ref float shiftCount)
        {
            shiftDir[0].Clear(); shiftDir[1].Clear();
            shiftDir[2].Clear(); shiftDir[3].Clear();
            shiftDirAvg[0] = shiftDirAvg[1] = shiftDirAvg[2] = shiftDirAvg[3] = 0f;
            shiftAvg = 0; shiftCount = 0;
            for (int i = 0; i < npt; i++)
            {
                if (bWidthInsp[i])
                {
                    shiftDir[cache_dirh_i[i]].Add(shiftAry[i]);
                    shiftAvg += shiftAry[i];
                    shiftCount++;
                }
            }
            if (shiftCount != 0) shiftAvg /= shiftCount;
            for (int i = 0; i < 4; i++)
            {
                shiftDir[i].Sort();
                int ct = shiftDir[i].Count / 10;
                shiftDir[i].RemoveRange(0, ct);
                shiftDir[i].RemoveRange(shiftDir[i].Count - ct, ct);
                if (shiftDir[i].Count != 0)
                {
                    for (int j = 0; j < shiftDir[i].Count; j++)
                    {
                        shiftDirAvg[i] += shiftDir[i][j];
                    }
                    shiftDirAvg[i] /= shiftDir[i].Count;
                }
            }
        }

        /// <summary>
        /// Walks forward from j while points match j's direction and count as skewed, and returns
        /// the midpoint of the accepted span or -1. On acceptance it also sets jNext to one past
        /// the span, iDefLength, iDefShiftAvg and fRate. A point counts as skewed when its
        /// deviation from its direction's trimmed average exceeds a tolerance, or when the overall
        /// shift is large.
        /// </summary>
        private static int LineSkewCheck(PARAMINFO param, bool[] insp, bool[] bDeftSkew, float[] shiftAry, float shiftAvg, float[] shiftDir, List<int> iDir, List<float> fGd, int iNumPt, int j, ref int jNext, ref int iDefLength, ref float iDefShiftAvg, ref float fRate)
        {
            int curPt = j;
            int ict1 = 0;
            int lastPt = j;
            int ct = 0;
            int ct1 = 0;
            int ct2 = 0;
            int ct3 = 0;
            float shiftWidth = 0f;
            float gd = fGd[j];
            float skew = 0f;
            float avgDef = 0f;
            // percent is capped at 1, so the tolerance never exceeds the mean fGd.
            float percent = (param.lineSkewPercent < 1f) ? param.lineSkewPercent : 1f;
            float maxDefWidth = 0f;

            // A mean shift of 50 or more marks the whole line as shifted, so every inspected point
            // in the same direction qualifies while bLineSkewCheck is set.
            bool bLineShifted = (Math.Abs(shiftAvg) >= 50) ? true : false;
            // In direct-report mode a mean shift of 5 or more ends the check at once, before any
            // output is touched.
            if (param.bLineSkewDirectReport && Math.Abs(shiftAvg) >= 5) return -1;
            iDefShiftAvg = 0f;
            while (curPt < iNumPt)
            {
                // Each point's skew is measured against the trimmed average of its own direction,
                // not against the overall mean.
                skew = Math.Abs(shiftAry[curPt] - shiftDir[iDir[curPt]]);
                avgDef = gd * percent;
                // The tolerance has a floor of 2, so very small fGd values cannot make it near
                // zero.
                avgDef = (avgDef < 2) ? 2 : avgDef;
                if (insp[curPt] && (iDir[j] == iDir[curPt]) &&
                        ((param.bLineSkewCheck && (bLineShifted || skew > avgDef)) ||
                         (param.bLineSkewDirectReport && (skew >= 5))))
                {
                    // Points flagged in bDeftSkew count as defect points and reset both miss
                    // counters; other qualifying points only increase ct.
                    if (bDeftSkew[curPt])
                    {
                        ict1++;
                        iDefShiftAvg += skew;
                        ct2 = 0;
                        ct3 = 0;
                        if (maxDefWidth < skew) maxDefWidth = skew;
                    }
                    else
                        ct++;
                    // lastPt always ends up one past the last qualifying point, so lastPt - j is
                    // the span that was examined.
                    lastPt = curPt + 1;
                }
                else
                {
                    // Misses are counted without needing to be consecutive, and only a flagged
                    // point resets them. Two misses of any kind, or two in another direction, end
                    // the walk.
                    if (iDir[j] != iDir[curPt]) ct3++;
                    if (ct3 == 2) { break; } //GX_LineSkewDefect end line
                    ct2++;
                    if (ct2 == 2) { break; }
                }
                curPt++;
                ct1++;
                // gd becomes the mean of fGd over the points stepped onto so far (j+1 to curPt),
                // and this mean sets the next tolerance.
                shiftWidth += fGd[curPt];
                gd = (shiftWidth / ct1);
            }

            // The span is rejected when it is shorter than iLineSkewLength, or when qualifying
            // points cover less than 90% of it; for example j 100 and lastPt 120 need at least 18.
            if (ict1 + ct < param.iLineSkewLength ||  // skew 長度太短 or
                       ict1 + ct < ((lastPt - j) * 0.9)) // skew 缺陷點數不夠
                return -1;
            else if ((ict1 > 10) || (ct != 0 && ((float)ict1 / ct) >= 1.5))  // skew 缺陷點數比無缺陷skew點數大 記錄虛擬距離
            {
                // This branch is taken when there are more than 10 flagged points or a
                // flagged-to-unflagged ratio of at least 1.5, for example 6 to 4. For j 100 and
                // lastPt 120 it returns 110 and sets jNext to 120.
                iDefShiftAvg = maxDefWidth;
                if (bLineShifted) iDefShiftAvg += Math.Abs(shiftAvg);
                fRate = iDefShiftAvg / gd;
                iDefLength = lastPt - j;
                jNext = lastPt;
                return ((j + jNext) >> 1); // avg; j+len
            }
            else if (ict1 > ct || ict1 >= param.iLineSkewLength)  // 先前條件判斷過 此為不會進來唯一條件判斷 會有偏移量
            {
                // Otherwise the mean absolute deviation from the overall shiftAvg over the span
                // must reach the tolerance, which has a floor of 1.999. Direct-report mode skips
                // this test.
                shiftWidth = 0f;
                iDefShiftAvg = 0f;
                for (int i = j; i < lastPt; i++)
                {
                    iDefShiftAvg += Math.Abs(shiftAry[i] - shiftAvg);
                    shiftWidth += fGd[i];
                }
                iDefShiftAvg /= (lastPt - j);
                shiftWidth /= (lastPt - j);

                avgDef = gd * percent;
                avgDef = (avgDef < 1.999f) ? 1.999f : avgDef;
                if (!param.bLineSkewDirectReport && iDefShiftAvg < avgDef) return -1;
                iDefShiftAvg = maxDefWidth;
                if (bLineShifted) iDefShiftAvg += Math.Abs(shiftAvg);
                fRate = iDefShiftAvg / gd;
                iDefLength = lastPt - j;
                jNext = lastPt;
                return ((j + jNext) >> 1); // avg; j+len
            }
            // On -1, jNext, iDefLength and fRate are left unchanged, while iDefShiftAvg may hold
            // an intermediate value.
            return -1;
        }

        /// <summary>
        /// Looks for runs of pixels brighter than avg*wtLineShade within iLineShadeSearchGap
        /// samples of each end of a cell that is `lth` samples long and steps `rp` bytes per
        /// sample. It returns true when the longest such run is shorter than iLineShadeWidth. An
        /// empty cell returns false.
        /// </summary>
        private unsafe static bool LineShade(UTCommonDOTNET.ImgInfo info, int rp, Point st, int lth, PARAMINFO param, int avg)
        {
            if (lth < 1) return false;
            byte* tp = (byte*)info.pImgMem.ToPointer() + st.Y * info.rowpitch + st.X;


            float sth = avg * param.wtLineShade;
            int c1, c2, tr;
            byte* ttp;
            byte tv;

            //搜尋cell兩側固定長度像素內是否大於灰階值阀值valueSth 
            c1 = 0; c2 = 0; tr = 0;
            // Only the first and last iLineShadeSearchGap pixels of the cell are checked, scanning
            // inward from each end. c1 restarts at the far end, so a bright run never spans the
            // two ends.
            tr = lth;
            // For example lth 20 and gap 5 check samples 0..4 and 19..15; when lth is below the
            // gap, both passes cover the whole cell.
            if (tr > param.iLineShadeSearchGap) { tr = param.iLineShadeSearchGap; }
            ttp = tp;
            for (int j = 0; j < tr; j++)
            {
                tv = *ttp;
                if (tv > sth)
                {
                    c1++;
                }
                else
                    c1 = 0;
                if (c2 < c1) { c2 = c1; }
                ttp += rp;
            }
            // This starts at the cell's last sample and steps backwards by rp.
            ttp = tp + (rp * (lth - 1));
            c1 = 0;
            for (int j = 0; j < tr; j++)
            {
                tv = *ttp;
                if (tv > sth)
                {
                    c1++;
                }
                else
                    c1 = 0;
                if (c2 < c1) { c2 = c1; }
                ttp -= rp;
            }
            // c2 is the longest bright run found at either end.
            if (c2 < param.iLineShadeWidth && c2 < param.iLineShadeWidth) return true;
            else return false;
        }

        /// <summary>
        /// Counts consecutive true flags from j, stopping at ed. If the run reaches
        /// iLineShadeLength, it returns its midpoint and sets jnext to the first index after it and
        /// deflength to its size. For example j 40 with flags true up to index 54 gives 15 points
        /// and returns 47. A false flag at j returns -1 at once.
        /// </summary>
        private static int LineShadeDefectCheck(PARAMINFO paraminfo, bool[] insps, int st, int ed, int j, ref int jnext, ref int deflength)
        {
            try
            {
                int k1 = j, ii = 0;
                if (insps[j])
                {
                    while (k1 < ed)
                        if (insps[k1])
                        {
                            k1++; ii++;
                        }
                        else
                            break;
                    if (ii < paraminfo.iLineShadeLength) return -1;
                    jnext = k1;
                    deflength = ii;
                    return ((j + k1) >> 1);
                }
                return -1;
            }
            catch (System.Exception e)
            {
                // The exception is reported and raised again for the caller.
                ShowException(e);
                throw e;
            }

        }

        // draw line to Mask
        private unsafe static void DrawLineMask(UTCommonDOTNET.ImgInfo dstInfo, Point pt, int rpDst, int iLength)
        {
            // Sets iLength pixels to 255, starting at pt and stepping rpDst bytes. The caller must
            // keep every one of them inside the mask buffer.
            byte* bDst = (byte*)dstInfo.pImgMem.ToPointer();
            byte* ptDst = bDst + (pt.Y * dstInfo.rowpitch + pt.X);
            for (int ct1 = 0; ct1 < iLength; ct1++)
            {
                *ptDst = 255; // set to 255.
                ptDst += rpDst;
            }
        }

        // To Save Skeleton/Line Gauge Image Prepare
        private static void DebugSkeletonPrepareImage(InspBuffer.LineBuffer buffer, UTCommonDOTNET.ImgInfo infoInsp)
        {
            // The debug image is created at the inspection size and then filled by passing the
            // grayscale image as all three colour inputs, so it starts as a gray copy that points
            // are later coloured on.
            buffer.DebugSkeletonCreateImg(infoInsp.width, infoInsp.height);
            UTImgProc.Color.ClrCompose(infoInsp, infoInsp, infoInsp, buffer.dSkeletionInfo);
        }

        // To Save Skeleton/Line Gauge Image Dispose
        private static void DebugSkeletonDisposeImage(InspBuffer.LineBuffer buffer)
        {
            // Releases the debug image that DebugSkeletonPrepareImage created.
            buffer.DebugSkeletonDisposeImg();
        }

        private static unsafe void DebugSkeletonSetPoint(InspBuffer.LineBuffer buffer, System.Drawing.Point pt, int index, int red, int green, int blue)
        {
            // different is true when the point stored at this index has moved since the last call.
            bool different = (((buffer.ptList[index].X != pt.X) || (buffer.ptList[index].Y != pt.Y)) ? true : false);

            // update skeleton point
            byte* ptDst = (byte*)buffer.dSkeletionInfo.GetImagePtr(pt.X, pt.Y).ToPointer();
            // Channels are stored blue, green, red at offsets 0, 1, 2. A negative value leaves a
            // channel as it is at an unchanged point but clears it to 0 at a moved one. For
            // example red 255 with -1 for the others gives pure red at a new point. The stored
            // point is updated last, so a repeat call at the same place clears nothing.
            if (red >= 0)
                ptDst[2] = (byte)red;
            else if (different)
                ptDst[2] = 0;
            if (green >= 0)
                ptDst[1] = (byte)green;
            else if (different)
                ptDst[1] = 0;
            if (blue >= 0)
                ptDst[0] = (byte)blue;
            else if (different)
                ptDst[0] = 0;
            buffer.ptList[index] = pt;
        }

        /// <summary>
        /// Only the first min(ptList length, npt) points are checked, and bLineSkew must have at
        /// least that many entries.
        /// </summary>
        private static void DebugSkeletonLineSkew(InspBuffer.LineBuffer buffer, bool[] bLineSkew, int npt)
        {
            // Line skew, Red.
            int count = Math.Min(buffer.ptList.Length, npt);
            // Passing each point's own stored position means only the explicit values apply, so
            // each flagged point becomes pure red.
            for (int i = 0; i < count; i++)
            {
                if (bLineSkew[i])
                    DebugSkeletonSetPoint(buffer, buffer.ptList[i], i, 255, 0, 0);
            }
        }

        // To Save Skeleton/Line Gauge Image
        private static void DebugSkeletonSaveImg(InspBuffer.LineBuffer buffer, string sPath)
        {
            // Writes the colour debug image built by the earlier calls to the given path.
            SaveImage(buffer.dSkeletionInfo, sPath);
        }

        /// <summary>
        /// Prints line statistics to the console. Density is skeleton points per thousand pixels,
        /// for example 5000 in 1000x1000 gives 5.000. The gauge-fail rate is a percentage of
        /// inspected points, for example 12 of 400 gives 3.000%. The stopwatches are only read
        /// here.
        /// </summary>
        private static void DebugCostTimeShowLine(int width, int height, int npv, int nph, int nTotal, int nInsp, int nGaugeFail, Stopwatch getLineInfo, Stopwatch getDefect, Stopwatch getLineCali, Stopwatch getLineWidth, Stopwatch getLineAvgGray)
        {
            Console.WriteLine("*** Line ****************");
            double skeletonDensity = nTotal * 1000.0 / (width * height);
            Console.WriteLine("Total Line              : " + (npv + nph).ToString());
            Console.WriteLine("Total Line Skeleton     : " + nTotal);
            Console.WriteLine("Line Skeleton Density   : " + skeletonDensity.ToString("#0.000") + " per mille\n");

            double skeletonGaugeFail = ((double)nGaugeFail / nInsp) * 100.0;
            Console.WriteLine("Insp Line Skeleton      : " + nInsp);
            Console.WriteLine("Insp Gauge Fail         : " + nGaugeFail + " ; " + skeletonGaugeFail.ToString("#0.000") + "%\n");

            Console.WriteLine("Get Line Info Cost      : " + getLineInfo.ElapsedMilliseconds.ToString());
            Console.WriteLine("Get Line Defect Cost    : " + getDefect.ElapsedMilliseconds.ToString());
            Console.WriteLine("Get Line Cali Cost      : " + getLineCali.ElapsedMilliseconds.ToString());
            Console.WriteLine("Get Line Width Cost     : " + getLineWidth.ElapsedMilliseconds.ToString());
            Console.WriteLine("Get Line Avg Gray Cost  : " + getLineAvgGray.ElapsedMilliseconds.ToString());
            Console.WriteLine("*************************\n");

        }

        /// <summary>
        /// Same report as the line version, with labels for space lines and the five space
        /// stopwatches.
        /// </summary>
        private static void DebugCostTimeShowSpace(int width, int height, int npv, int nph, int nTotal, int nInsp, int nGaugeFail, Stopwatch getSpaceInfo, Stopwatch getSpaceDefect, Stopwatch getSpaceCali, Stopwatch getSpaceWidth, Stopwatch getSpaceAvgGray)
        {
            Console.WriteLine("*** Space ***************");
            double skeletonDensity = nTotal * 1000.0 / (width * height);
            Console.WriteLine("Total Space Line        : " + (npv + nph).ToString());
            Console.WriteLine("Total Space Skeleton    : " + nTotal);
            Console.WriteLine("Space Skeleton Density  : " + skeletonDensity.ToString("#0.000") + " per mille\n");

            double skeletonGaugeFail = ((double)nGaugeFail / nInsp) * 100.0;
            Console.WriteLine("Insp Space Skeleton     : " + nInsp);
            Console.WriteLine("Insp Gauge Fail         : " + nGaugeFail + " ; " + skeletonGaugeFail.ToString("#0.000") + "%\n");

            Console.WriteLine("Get Space Info Time     : " + getSpaceInfo.ElapsedMilliseconds.ToString());
            Console.WriteLine("Get Space Defect Time   : " + getSpaceDefect.ElapsedMilliseconds.ToString());
            Console.WriteLine("Get Space Cali Time     : " + getSpaceCali.ElapsedMilliseconds.ToString());
            Console.WriteLine("Get Space Width Time    : " + getSpaceWidth.ElapsedMilliseconds.ToString());
            Console.WriteLine("Get Space Avg Gray Time : " + getSpaceAvgGray.ElapsedMilliseconds.ToString());
            Console.WriteLine("*************************\n");
        }
        /// <summary>
        /// Builds two square windows centred on pt with sides 2*smallSize and 2*bigSize, for
        /// example pt (100,80) and smallSize 5 give (95,75,10,10). Each window goes on its own copy
        /// of the image info and is clipped to inspRange by ROICheck before the correlation between
        /// them is returned.
        /// </summary>
        public static float CorrelationFilter(UTCommonDOTNET.ImgInfo infoInsp, UTCommonDOTNET.ROIInfo inspRange, Point pt, int smallSize, int bigSize)
        {
            float corr = 0f;
            UTCommonDOTNET.ROIInfo smallRange = new UTCommonDOTNET.ROIInfo(pt.X - smallSize, pt.Y - smallSize, smallSize << 1, smallSize << 1);
            UTCommonDOTNET.ROIInfo bigRange = new UTCommonDOTNET.ROIInfo(pt.X - bigSize, pt.Y - bigSize, bigSize << 1, bigSize << 1);

            UTCommonDOTNET.ImgInfo si_SmallInfo = new UTCommonDOTNET.ImgInfo();
            si_SmallInfo.CopyImgInfo(infoInsp);
            si_SmallInfo.ROI = smallRange;
            si_SmallInfo.bROI = true;
            ROICheck(inspRange, ref si_SmallInfo.ROI);

            UTCommonDOTNET.ImgInfo si_BigInfo = new UTCommonDOTNET.ImgInfo();
            si_BigInfo.CopyImgInfo(infoInsp);
            si_BigInfo.ROI = bigRange;
            si_BigInfo.bROI = true;
            ROICheck(inspRange, ref si_BigInfo.ROI);

            UTImgProc.Misc.UTCorrelationSec(si_SmallInfo, si_BigInfo, ref corr);
            return corr;
        }

        //FUNC: find the limit of inspection

        private static void FindLimitWithProject(UTCommonDOTNET.ImgInfo input, ref int xleft, ref int xright,
                                                 ref int ytop, ref int ydown)
        {
            /////Find the coordinate for image input->input
            UTCommonDOTNET.UTVector xProject = new UTCommonDOTNET.UTVector();
            // yProject holds one total per row and sets the vertical limits; xProject holds one
            // total per column and sets the horizontal ones.
            UTCommonDOTNET.UTVector yProject = new UTCommonDOTNET.UTVector();



            UTImgProc.Projection.UTImgProjectOnAColumn(input, yProject);



            // With no non-zero row the defaults stay: ytop 0 and ydown equal to the height, which
            // is one past the last row.
            ytop = 0;
            ydown = input.GetHeight();
            for (int i = 0; i < yProject.GetNumElements() - 1; i++)
            {
                if (yProject.GetElement(i) > 0)
                {
                    ytop = i;
                    break;
                }
            }

            // Scanning backwards finds the last non-zero row; ytop and ydown both name rows that
            // contain content.
            for (int i = yProject.GetNumElements() - 1; i >= 0; i--)
            {
                if (yProject.GetElement(i) > 0)
                {
                    ydown = i;
                    break;
                }
            }
            //////for x
            UTImgProc.Projection.UTImgProjectOnARow(input, xProject);
            // Column limits use the same rule: the first and last columns with a positive total,
            // with defaults 0 and the width.
            xleft = 0;
            xright = input.GetWidth();

            for (int i = 0; i < xProject.GetNumElements() - 1; i++)
            {
                if (xProject.GetElement(i) > 0)
                {
                    xleft = i;
                    break;
                }
            }

            for (int i = xProject.GetNumElements() - 1; i >= 0; i--)
            {
                if (xProject.GetElement(i) > 0)
                {
                    xright = i;
                    break;
                }
            }

            // Both projection vectors are disposed once all four limits are set.
            xProject.Dispose();
            yProject.Dispose();
        }

    }
}
