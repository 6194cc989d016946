/*
 * Scans a profile of per-sample gray averages taken along a traced line for runs that are too dark
 * or too bright against a locally derived reference, and confirms candidates by reading image
 * pixels. The profile is avgs, with prefix arrays thresholdSum and thresholdCount, inspection
 * flags and per-sample widths. The four run checks share one shape: they build a reference gray
 * around j from the prefix sums, weight and clamp it into a threshold, and extend a run from j
 * while samples stay past it. Long runs are accepted outright, and short ones only when they
 * contrast with the samples beside them. Each run check returns the run midpoint and fills jnext,
 * avg, deflength and defarea, or returns -1. OpenDefectCheckVOri carries pre and prest between
 * calls, and OpenDefectFullCheck and OpenDefectHistogramCheck grade a candidate from raw pixels.
 */
using System;
using System.Collections.Generic;
using UTCommonDOTNET;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// Tests sample j against threshold and against a local window mean. It returns true only
        /// when a qualifying sample follows an earlier hit that is not its direct predecessor. pre
        /// and prest are carried between calls, so the caller must keep them across successive j.
        /// avgs[j] may be rewritten by the directional rechecks, and later calls and the caller
        /// then see the refined value.
        /// </summary>
        private static bool OpenDefectCheckVOri(UTCommonDOTNET.ImgInfo img, PARAMINFO paraminfo,
            List<int> wd, List<int> dir, byte[] vGrays, byte[] avgs,
            int st, int ed, int j, int npt, int shift, byte threshold, Point pt, ref int pre, ref int prest)
        {
            // wt is the sample's width; a quarter of it (wt >> 2, e.g. 12 -> 3) is passed to the
            // directional rechecks.
            int wt = wd[j];

            if (avgs[j] < threshold)
            {
                // Only directions 0, 1 and 3 get a pixel recheck; any other dir value keeps
                // avgs[j] as given. The 45-degree call receives the shift negated.
                if (dir[j] == 0)
                {
                    GrayAvgLocalDoubleCheckV(img, shift, pt, wt, wt >> 2, vGrays, ref avgs[j]);
                }
                else if(dir[j] == 1)
                {
                    GrayAvgLocalDoubleCheck45(img, -shift, pt, wt, wt >> 2, vGrays, ref avgs[j]);
                }
                else if(dir[j] == 3)
                {
                    GrayAvgLocalDoubleCheck135(img, shift, pt, wt, wt >> 2, vGrays, ref avgs[j]);
                }

                // Tested again because the recheck may have raised avgs[j] back to or above the
                // threshold.
                if (avgs[j] < threshold)
                {
                    // The bounds keep j-1 and j+1 inside the profile. A sample more than 20 below
                    // both neighbours, while both neighbours are above threshold, is a one-sample
                    // dip and is rejected.
                    if (j > st && j < ed - 1)
                    {
                        if (avgs[j] < avgs[j - 1] - 20 && avgs[j] < avgs[j + 1] - 20 && avgs[j - 1] > threshold && avgs[j + 1] > threshold)
                            return false;
                    }

                    // The window for the local mean reaches up to 10 samples before j and up to 10
                    // from j onward. It is trimmed at st on the left and so that the last index
                    // read is at most ed-2.
                    int shiftStep = 10;
                    int left = 10;

                    if (j - st < left) left = j - st;
                    // Example: ed=100, j=95 gives shiftStep=4, so indexes 95..98 are read on the
                    // right.
                    if (j + shiftStep >= ed) shiftStep = ed - j - 1;

                    int leftAvg = 0;
                    int count = 0;
                    int detAvg = 0;

                    // avgs[j] itself is inside the window, so a dark j pulls the mean down
                    // slightly.
                    for (int i = j - left; i < j + shiftStep; i++)
                    {
                        leftAvg += avgs[i];
                        count++;
                    }
                    // count is zero when the trimmed window is empty, e.g. j == st together with j
                    // == ed-1, and then nothing is decided.
                    if (count > 0)
                    {
                        leftAvg /= count;
                        // The mean is scaled by wtO and floored at lineGrayMin to form the
                        // comparison level. Example: mean 150 with wtO 0.8 gives 120; with
                        // lineGrayMin 130 the level becomes 130.
                        leftAvg = (int)(leftAvg * paraminfo.wtO);
                        if (leftAvg < paraminfo.lineGrayMin)
                            leftAvg = paraminfo.lineGrayMin;
                    }
                    else
                        return false;

                    count = 0;
                    detAvg = 0;
                    // detAvg averages j with its predecessor only when the two are within 20 gray,
                    // so a sharp edge at j-1 does not dilute the value. Example: avgs[j-1]=100 and
                    // avgs[j]=90 give 95; with avgs[j-1]=140, the result is 90 alone.
                    if (j > st)
                    {
                        if (Math.Abs(avgs[j - 1] - avgs[j]) < 20)
                        {
                            detAvg += avgs[j - 1];
                            count++;
                        }
                    }
                    detAvg += avgs[j];
                    count++;
                    detAvg /= count;

                    if (detAvg < leftAvg)
                    {
                        // When pre equals npt, j is recorded in both pre and prest and nothing is
                        // reported yet.
                        if (pre == npt)
                        {
                            prest = pre = j;
                        }
                        else
                        {
                            // Reports only when the previous hit is not adjacent to j and lies at
                            // least ep samples inside both ends of [st, ed); both markers then
                            // move to j. An adjacent previous hit only advances pre, extending the
                            // current stretch without reporting.
                            if (pre != j - 1 && pre >= st + paraminfo.ep && pre < ed - paraminfo.ep)
                            {
                                prest = pre = j;
                                return true;
                            }
                            pre = j;
                        }
                    }
                }
            }
            // Every path that does not take the reporting branch ends here, including samples at
            // or above threshold.
            return false;
        }

        /// <summary>
        /// Looks for a dark run starting at j and returns its midpoint, with jnext set to the first
        /// index after the run, or -1. thresholdSum and thresholdCount are read only through
        /// SumArrayLeftRightCalcul. insps marks samples that may join a run, and lstWds gives each
        /// sample's width for the area.
        /// </summary>
        private static int OpenDefectCheck(PARAMINFO paraminfo, bool[] insps, bool[] bWd, byte[] avgs, uint[] thresholdSum, int[] thresholdCount, List<int> lstWds,
            int st, int ed, int j, ref int jnext, ref byte avg, ref int deflength, ref float defarea)
        {
            try
            {

                // shiftStep and left are used only in the short-run branch, where they are reset
                // to 10 before use.
                int shiftStep = 20;
                int left = 10;
                int past = j;
                int i, cnt = 0, sum = 0;

                int cntArea = 0;

                bool bOpenCheckPitch = false;

                uint refThreshold = 0;
                uint refThresholdLeft = 0, refThresholdRight = 0;

                int refCnt = 0;
                int refCntLeft = 0, refCntRight = 0;
                int begX, endX, begL, endL;
                
                // A LeftRightDiffTh of 255 forces the pitch to 1, which skips the pitched
                // reference and goes straight to the plain one.
                int iOpenCheckPitch = paraminfo.iOpenCheckPitch;
                int LeftRightDiffTh = paraminfo.iOpenLeftRightDiffTh;
                if (LeftRightDiffTh == 255)
                    iOpenCheckPitch = 1;

                // The pitched reference uses an exclusion zone of iOpenCheckPitch samples on each
                // side of j, with reference windows of iOpenRefAvgLength beyond the zone, all
                // clamped to [st, ed-1]. Example: st=0, j=50, pitch 5, length 20 give a zone of
                // 45..55 and windows from 25 up to 75.
                if (iOpenCheckPitch > 1)
                {
                    begX = j - iOpenCheckPitch;
                    begX = begX >= st ? begX : st;

                    endX = j + iOpenCheckPitch;
                    endX = endX < ed ? endX : ed - 1;

                    begL = begX - paraminfo.iOpenRefAvgLength;
                    begL = begL >= st ? begL : st;

                    endL = endX + paraminfo.iOpenRefAvgLength;
                    endL = endL < ed ? endL : ed - 1;

                    // SumArrayLeftRightCalcul fills the total, left and right sums and counts for
                    // these bounds; a false result aborts the check.
                    if (!SumArrayLeftRightCalcul(thresholdSum, thresholdCount, begL, begX, endX, endL,
                        ref refThreshold, ref refCnt, ref refThresholdLeft, ref refCntLeft, ref refThresholdRight, ref refCntRight))
                        return -1;
                    // The pitched result is used only when each side has at least 5 samples.
                    // Otherwise bOpenCheckPitch stays false and the plain reference below is
                    // computed instead.
                    if (refCntLeft >= 5 && refCntRight >= 5)
                    {
                        refThreshold /= (uint)refCnt;
                        refThresholdLeft /= (uint)refCntLeft;
                        refThresholdRight /= (uint)refCntRight;

                        float fLeftThreshold = refThresholdLeft;
                        float fRightThreshold = refThresholdRight;

                        // With bOpenAbsoluteWt, wtO is a gray offset subtracted and floored at 0;
                        // otherwise it is a factor. Each weighted side is then compared with the
                        // other side's unweighted average.
                        if (paraminfo.bOpenAbsoluteWt)
                        {
                            fLeftThreshold = fLeftThreshold > paraminfo.wtO ? fLeftThreshold - paraminfo.wtO : 0.0f;
                            fRightThreshold = fRightThreshold > paraminfo.wtO ? fRightThreshold - paraminfo.wtO : 0.0f;
                        }
                        else
                        {
                            fLeftThreshold *= paraminfo.wtO;
                            fRightThreshold *= paraminfo.wtO;
                        }

                        // This detects a step in brightness across j. When the weighted left
                        // reference still exceeds the right one, or when left exceeds right by
                        // more than LeftRightDiffTh, the brighter left side becomes the reference.
                        // uint minus int is computed as long, so the subtraction does not wrap.
                        if (fLeftThreshold > refThresholdRight ||
                            refThresholdLeft - LeftRightDiffTh > refThresholdRight)
                        {
                            // Example: left 160, right 130, wtO 0.9 give fLeft 144 > 130, so the
                            // left average becomes the reference and the step flag is set.
                            refThreshold = refThresholdLeft;
                            bOpenCheckPitch = true;
                        }
                        else if (fRightThreshold > refThresholdLeft ||
                            refThresholdRight - LeftRightDiffTh > refThresholdLeft)
                        {
                            refThreshold = refThresholdRight;
                            bOpenCheckPitch = true;
                        }
                    }
                }

                // The plain reference is used when no step was found above. Its zone is
                // iOpenRefPitch around j, and its windows reach iOpenRefAvgLength from j itself
                // rather than from the zone edges.
                if (!bOpenCheckPitch)
                {
                    begX = j - paraminfo.iOpenRefPitch;
                    begX = begX >= st ? begX : st;

                    endX = j + paraminfo.iOpenRefPitch;
                    endX = endX < ed ? endX : ed - 1;

                    begL = j - paraminfo.iOpenRefAvgLength;
                    begL = begL >= st ? begL : st;

                    endL = j + paraminfo.iOpenRefAvgLength;
                    endL = endL < ed ? endL : ed - 1;

                    if (!SumArrayLeftRightCalcul(thresholdSum, thresholdCount, begL, begX, endX, endL,
                        ref refThreshold, ref refCnt, ref refThresholdLeft, ref refCntLeft, ref refThresholdRight, ref refCntRight))
                        return -1;

                    // The sums become averages, and the left/right step test below repeats the
                    // pitched logic on these windows.
                    refThreshold /= (uint)refCnt;
                    refThresholdLeft /= (uint)refCntLeft;
                    refThresholdRight /= (uint)refCntRight;

                    float fLeftThreshold = refThresholdLeft;
                    float fRightThreshold = refThresholdRight;

                    if (paraminfo.bOpenAbsoluteWt)
                    {
                        fLeftThreshold = fLeftThreshold > paraminfo.wtO ? fLeftThreshold - paraminfo.wtO : 0.0f;
                        fRightThreshold = fRightThreshold > paraminfo.wtO ? fRightThreshold - paraminfo.wtO : 0.0f;
                    }
                    else
                    {
                        fLeftThreshold *= paraminfo.wtO;
                        fRightThreshold *= paraminfo.wtO;
                    }

                    if (fLeftThreshold > refThresholdRight ||
                        refThresholdLeft - LeftRightDiffTh > refThresholdRight)
                    {
                        refThreshold = refThresholdLeft;
                        bOpenCheckPitch = true;
                    }
                    else if (fRightThreshold > refThresholdLeft ||
                        refThresholdRight - LeftRightDiffTh > refThresholdLeft)
                    {
                        refThreshold = refThresholdRight;
                        bOpenCheckPitch = true;
                    }
                }

                // refGray keeps the unweighted reference so the final threshold can be held a
                // minimum distance below it.
                uint refGray = refThreshold;
                // Example in factor mode: refGray 150 with wtO 0.9 gives 135. In offset mode, wtO
                // 20 gives 130, and a reference below wtO gives 0.
                refThreshold = !paraminfo.bOpenAbsoluteWt ? (uint)(refThreshold * paraminfo.wtO) :
                                (refThreshold > paraminfo.wtO ? (uint)(refThreshold - paraminfo.wtO) : 0);

                // After a step, the threshold moves halfway toward the brighter side's average.
                // Example: left 160, right 130, wtO 0.9 give 144; left is brighter, so 144 +
                // (160-144)/2 = 152.
                if (bOpenCheckPitch)
                {
                    if (refThresholdRight > refThresholdLeft)
                        refThreshold += ((refThresholdRight - refThreshold) >> 1);
                    else
                        refThreshold += ((refThresholdLeft - refThreshold) >> 1);
                }
                // When the threshold is below refGray, it is kept at least wtOMinDiffLimit below
                // it. Example: refGray 150, threshold 140, limit 20 give a gap of 10, so the
                // threshold becomes 130.
                if (refGray > refThreshold && (refGray - refThreshold) < paraminfo.wtOMinDiffLimit)
                {
                    refThreshold = (uint)(refGray - paraminfo.wtOMinDiffLimit);
                }

                // The threshold is capped at 200 first and floored at lineGrayMin second, so the
                // floor wins if lineGrayMin exceeds 200.
                refThreshold = refThreshold > 200 ? 200 : refThreshold;
                if (refThreshold < paraminfo.lineGrayMin)
                    refThreshold = paraminfo.lineGrayMin;

                // darkGray is 90% of the darker side average. Example: left 160 and right 140 give
                // 144 and 126, so 126. It matters only when bOpenDarkThenRef is set.
                int darkGray = (int)(refThresholdLeft * 0.9f);
                int darkGrayRight = (int)(refThresholdRight * 0.9f);
                darkGray = darkGray > darkGrayRight ? darkGrayRight : darkGray;

                // Zero-valued samples are never taken as dark, both at j and along the run.
                if (avgs[j] < refThreshold && avgs[j] > 0)
                {
                    // The run grows while samples stay under the threshold, stay within
                    // iOpenGrayRange of avgs[j] and are inspected, and it stops at ed. cntArea
                    // sums the widths of the run samples.
                    while (past < ed && avgs[past] < refThreshold && avgs[past] > 0 && Math.Abs(avgs[j] - avgs[past]) < paraminfo.iOpenGrayRange && insps[past])
                    {

                        // With bOpenDarkThenRef, a sample no darker than darkGray and flagged in
                        // bWd ends the run early.
                        if (paraminfo.bOpenDarkThenRef && avgs[past] >= darkGray && bWd[past])
                        {
                            break;
                        }

                        sum += avgs[past];
                        cntArea += lstWds[past];
                        cnt++;
                        past++;
                    }
                    // Runs shorter than iOpenLengthThreshold are dropped whatever their contrast.
                    if (cnt < paraminfo.iOpenLengthThreshold)
                        return -1;

                    // Runs of 6 or more are accepted without a neighbour test, and the midpoint is
                    // returned. Example: j=40 and past=48 give 8 samples, a return value of 44 and
                    // jnext 48.
                    if (cnt >= 6)
                    {
                        jnext = past;
                        avg = (byte)(sum / cnt);
                        deflength = cnt;
                        defarea = cntArea;
                        return ((j + past) >> 1);
                    }
                    else
                    {
                        // From here sum holds the integer run mean, which is compared against the
                        // bright samples on both sides.
                        sum /= cnt;

                        shiftStep = 10;
                        left = 10;

                        if (j - st < left) left = j - st;
                        if (past + shiftStep >= ed) shiftStep = ed - past - 1;

                        int leftCount = 0, rightCount = 0, leftAvg = 0, rightAvg = 0;
                        leftCount = rightCount = leftAvg = rightAvg = 0;

                        // Walks left from j-1 for up to left samples while they stay above the
                        // threshold; the first sample at or below it stops the walk. leftAvg is
                        // their mean, or 0 if there are none.
                        for (i = j - 1; i >= j - left; i--)
                        {
                            if (avgs[i] > refThreshold)
                            {
                                leftAvg += avgs[i];
                                leftCount++;
                            }
                            else
                                break;
                        }
                        if (leftCount > 0)
                            leftAvg /= leftCount;

                        rightCount = rightAvg = 0;
                        // The right walk starts at past, the first sample after the run, and reads
                        // no index beyond ed-2.
                        for (i = past; i < past + shiftStep; i++)
                        {
                            if (avgs[i] > refThreshold)
                            {
                                rightAvg += avgs[i];
                                rightCount++;
                            }
                            else
                                break;
                        }
                        if (rightCount > 0)
                            rightAvg /= rightCount;

                        // A short run is accepted when its mean is more than 10 below each side's
                        // mean, and a side with no bright samples (mean 0) does not block.
                        // Example: mean 90, leftAvg 120 and rightAvg 0 are accepted.
                        if ((sum < leftAvg - 10 || leftAvg == 0) &&
                            (sum < rightAvg - 10 || rightAvg == 0))
                        {
                            jnext = past;
                            avg = (byte)sum;
                            deflength = cnt;
                            defarea = cntArea;
                            return ((j + past) >> 1);
                        }
                    }

                }

                return -1;
            }
            catch (Exception ex)
            {
                // The exception is reported through ShowException and then rethrown to the caller.
                ShowException(ex);
                throw ex;

            }
        }

        /// <summary>
        /// Looks for a bright run starting at j against a plain local reference, with the same
        /// outputs and -1 result as OpenDefectCheck. j must be at least 1 because thresholdSum[j-1]
        /// is read.
        /// </summary>
        private static int LineLightDefectCheck(PARAMINFO paraminfo, bool[] insps, byte[] avgs, uint[] thresholdSum, int[] thresholdCount, List<int> lstWds,
    int st, int ed, int j, ref int jnext, ref byte avg, ref int deflength, ref float defarea)
        {
            try
            {
                int shiftStep = 10;
                int left = 10;
                int past = j;
                int i, cnt = 0, sum = 0;
                int cntArea = 0;

                // The reference window reaches 10 samples each way from j, clamped to 0 on the
                // left (not st) and to ed-1 on the right.
                int l = j - 10;
                l = l >= 0 ? l : 0;
                int r = j + 10;
                r = r < ed ? r : ed - 1;
                // The prefix difference over [l, r] minus the difference between j-1 and j+1
                // leaves out the samples around j, so the candidate does not lift its own
                // reference.
                uint refThreshold = thresholdSum[r] - thresholdSum[l] - (thresholdSum[j + 1] - thresholdSum[j - 1]);
                int refcnt = thresholdCount[r] - thresholdCount[l] - (thresholdCount[j + 1] - thresholdCount[j - 1]);
                // An empty reference gives -1 and avoids a division by zero.
                if (refcnt == 0) return -1;

                refThreshold = refThreshold / (uint)refcnt;
                // bLineLightAbsoluteWt adds wtLineLight and caps the result at 255; otherwise the
                // average is multiplied by it. Example: average 100 gives 130 with factor 1.3, or
                // 140 with offset 40.
                refThreshold = paraminfo.bLineLightAbsoluteWt ? (refThreshold + paraminfo.wtLineLight > 255 ? 255 : (uint)(refThreshold + paraminfo.wtLineLight)) : (uint)(refThreshold * paraminfo.wtLineLight);

                // The threshold is clamped into [lineGrayMin, openGrayMax], with the floor applied
                // last.
                if (refThreshold > paraminfo.openGrayMax) refThreshold = paraminfo.openGrayMax;
                if (refThreshold < paraminfo.lineGrayMin) refThreshold = paraminfo.lineGrayMin;

                if (avgs[j] > refThreshold)
                {
                    // The bright run has no gray-range or zero test; it continues while samples
                    // exceed the threshold and are inspected.
                    while (past < ed && avgs[past] > refThreshold && insps[past])
                    {
                        sum += avgs[past];
                        cntArea += lstWds[past];
                        cnt++;
                        past++;
                    }
                    if (cnt < paraminfo.iLineLightLength)
                        return -1;

                    // Runs of 6 or more return at once with their mean; shorter ones need
                    // neighbour contrast.
                    if (cnt >= 6)
                    {
                        jnext = past;
                        avg = (byte)(sum / cnt);
                        deflength = cnt;
                        defarea = cntArea;
                        return ((j + past) >> 1);
                    }
                    else
                    {
                        sum /= cnt;

                        shiftStep = 10;
                        left = 10;

                        if (j - st < left) left = j - st;
                        if (past + shiftStep >= ed) shiftStep = ed - past - 1;

                        int leftCount = 0, rightCount = 0, leftAvg = 0, rightAvg = 0;
                        leftCount = rightCount = leftAvg = rightAvg = 0;

                        // The neighbour walks collect samples below the threshold on each side and
                        // stop at the first one that is not.
                        for (i = j - 1; i >= j - left; i--)
                        {
                            if (avgs[i] < refThreshold)
                            {
                                leftAvg += avgs[i];
                                leftCount++;
                            }
                            else
                                break;
                        }
                        if (leftCount > 0)
                            leftAvg /= leftCount;

                        rightCount = rightAvg = 0;
                        for (i = past; i < past + shiftStep; i++)
                        {
                            if (avgs[i] < refThreshold)
                            {
                                rightAvg += avgs[i];
                                rightCount++;
                            }
                            else
                                break;
                        }
                        if (rightCount > 0)
                            rightAvg /= rightCount;

                        // A short bright run must be more than 20 above each side's mean, and an
                        // empty side (mean 0) counts as passed. Example: mean 180, leftAvg 150 and
                        // rightAvg 165 fail, because 180 is not above 185.
                        if ((sum > leftAvg + 20 || leftAvg == 0) &&
                            (sum > rightAvg + 20 || rightAvg == 0))
                        {
                            jnext = past;
                            avg = (byte)(sum);
                            deflength = cnt;
                            defarea = cntArea;
                            return ((j + past) >> 1);
                        }
                    }

                }

                return -1;
            }
            catch (Exception ex)
            {
                // Rethrown without calling ShowException, unlike OpenDefectCheck.
                throw ex;
            }
        }

        /// <summary>
        /// Looks for a bright run starting at j using the pitched and plain reference scheme of
        /// OpenDefectCheck, mirrored. The darker side becomes the reference and the threshold is
        /// placed above it. Outputs and the -1 result match the other run checks.
        /// </summary>
        private static int ShortDefectCheck(PARAMINFO paraminfo, bool[] insps, byte[] avgs, uint[] thresholdSum, int[] thresholdCount, List<int> lstWds,
            int st, int ed, int j, ref int jnext, ref byte avg, ref int deflength, ref float defarea)
        {
            try
            {
                int shiftStep = 20;
                int left = 10;
                int past = j;
                int i, cnt = 0, sum = 0;

                int begX, endX, begL, endL;
                int cntArea = 0;

                bool bShortCheckPitch = false;

                uint refThreshold = 0;
                uint refThresholdLeft = 0, refThresholdRight = 0;

                int refCnt = 0;
                int refCntLeft = 0, refCntRight = 0;

                // As in OpenDefectCheck, a LeftRightDiffTh of 255 turns the pitched reference off.
                int iShortCheckPitch = paraminfo.iShortCheckPitch;
                int LeftRightDiffTh = paraminfo.iShortLeftRightDiffTh;
                if (LeftRightDiffTh == 255)
                    iShortCheckPitch = 1;

                if (iShortCheckPitch > 1)
                {
                    begX = j - iShortCheckPitch;
                    begX = begX >= st ? begX : st;

                    endX = j + iShortCheckPitch;
                    endX = endX < ed ? endX : ed - 1;

                    begL = begX - paraminfo.iShortRefAvgLength;
                    begL = begL >= st ? begL : st;

                    endL = endX + paraminfo.iShortRefAvgLength;
                    endL = endL < ed ? endL : ed - 1;
                    if (!SumArrayLeftRightCalcul(thresholdSum, thresholdCount, begL, begX, endX, endL,
                        ref refThreshold, ref refCnt, ref refThresholdLeft, ref refCntLeft, ref refThresholdRight, ref refCntRight))
                        return -1;
                    if (refCntLeft >= 5 && refCntRight >= 5)
                    {
                        refThreshold /= (uint)refCnt;
                        refThresholdLeft /= (uint)refCntLeft;
                        refThresholdRight /= (uint)refCntRight;

                        float fLeftThreshold = refThresholdLeft;
                        float fRightThreshold = refThresholdRight;

                        // bShortAbsoluteWt adds wtS and caps the result at 255; otherwise wtS is a
                        // factor.
                        if (paraminfo.bShortAbsoluteWt)
                        {
                            fLeftThreshold = fLeftThreshold + paraminfo.wtS > 255 ? 255 : fLeftThreshold + paraminfo.wtS;
                            fRightThreshold = fRightThreshold + paraminfo.wtS > 255 ? 255 : fRightThreshold + paraminfo.wtS;
                        }
                        else
                        {
                            fLeftThreshold *= paraminfo.wtS;
                            fRightThreshold *= paraminfo.wtS;
                        }

                        // Each side needs its weighted value more than 10 above its own
                        // reference, and also more than 5 reference samples.
                        if (refCntLeft > 5 && (fLeftThreshold - (refThresholdLeft) > 10 && fLeftThreshold < (refThresholdRight) ||
                            (refThresholdLeft) + LeftRightDiffTh < (refThresholdRight)))
                        {
                            // The test groups as refCntLeft > 5 and one of two cases. Either the
                            // weighted rise exceeds 10 with fLeft still under the right average,
                            // or left plus LeftRightDiffTh is under the right average, and this
                            // second case skips the 10-gray rule. Example: left 60, right 100, wtS
                            // 1.3 give fLeft 78 and a rise of 18 with 78 < 100, so the darker left
                            // side is chosen.
                            refThreshold = refThresholdLeft;
                            bShortCheckPitch = true;
                        }
                        else if (refCntRight > 5 && (fRightThreshold - (refThresholdRight) > 10 && fRightThreshold < (refThresholdLeft) ||
                            (refThresholdRight) + LeftRightDiffTh < (refThresholdLeft)))
                        {
                            refThreshold = refThresholdRight;
                            bShortCheckPitch = true;
                        }
                    }
                }

                // The plain reference is used when no step was found. Its windows extend
                // iShortRefAvgLength beyond the edges of the iShortRefPitch zone.
                if (!bShortCheckPitch)
                {
                    begX = j - paraminfo.iShortRefPitch;
                    begX = begX >= st ? begX : st;

                    endX = j + paraminfo.iShortRefPitch;
                    endX = endX < ed ? endX : ed - 1;

                    begL = begX - paraminfo.iShortRefAvgLength;
                    begL = begL >= st ? begL : st;

                    endL = endX + paraminfo.iShortRefAvgLength;
                    endL = endL < ed ? endL : ed - 1;
                    if (!SumArrayLeftRightCalcul(thresholdSum, thresholdCount, begL, begX, endX, endL,
                        ref refThreshold, ref refCnt, ref refThresholdLeft, ref refCntLeft, ref refThresholdRight, ref refCntRight))
                        return -1;

                    refThreshold /= (uint)refCnt;
                    refThresholdLeft /= (uint)refCntLeft;
                    refThresholdRight /= (uint)refCntRight;

                    float fLeftThreshold = refThresholdLeft;
                    float fRightThreshold = refThresholdRight;

                    if (paraminfo.bShortAbsoluteWt)
                    {
                        fLeftThreshold = fLeftThreshold + paraminfo.wtS > 255 ? 255 : fLeftThreshold + paraminfo.wtS;
                        fRightThreshold = fRightThreshold + paraminfo.wtS > 255 ? 255 : fRightThreshold + paraminfo.wtS;
                    }
                    else
                    {
                        fLeftThreshold *= paraminfo.wtS;
                        fRightThreshold *= paraminfo.wtS;
                    }

                    if (refCntLeft > 5 && (fLeftThreshold - (refThresholdLeft) > 10 && fLeftThreshold < (refThresholdRight) ||
                        (refThresholdLeft) + LeftRightDiffTh < (refThresholdRight)))
                    {
                        refThreshold = refThresholdLeft;
                        bShortCheckPitch = true;
                    }
                    else if (refCntRight > 5 && (fRightThreshold - (refThresholdRight) > 10 && fRightThreshold < (refThresholdLeft) ||
                        (refThresholdRight) + LeftRightDiffTh < (refThresholdLeft)))
                    {
                        refThreshold = refThresholdRight;
                        bShortCheckPitch = true;
                    }
                }

                // refGray keeps the chosen average before weighting so the minimum gap can be
                // enforced.
                uint refGray = refThreshold;
                refThreshold = !paraminfo.bShortAbsoluteWt ? (uint)(refThreshold * paraminfo.wtS) :
                                (refThreshold + paraminfo.wtS > 255 ? 255 : (uint)(refThreshold + paraminfo.wtS));

                // After a step, the threshold is lowered halfway toward the darker side. Example:
                // refGray 60 with wtS 1.5 gives 90; left 60 is darker, so 90 - (90-60)/2 = 75.
                if (bShortCheckPitch)
                {                    
                    if (refThresholdLeft < refThresholdRight)
                        refThreshold -= ((refThreshold - refThresholdLeft) >> 1);
                    else
                        refThreshold -= ((refThreshold - refThresholdRight) >> 1);
                }
                // The threshold must sit at least wtSMinDiffLimit above refGray. Continuing the
                // example with limit 20: 75 - 60 = 15, so the threshold becomes 80.
                if (refGray < refThreshold && (refThreshold - refGray) < paraminfo.wtSMinDiffLimit)
                {
                    refThreshold = (uint)(refGray + paraminfo.wtSMinDiffLimit);
                }

                // The threshold is floored at 30 and then capped at spaceGrayMax, so the cap wins
                // if spaceGrayMax is below 30.
                if (refThreshold < 30) refThreshold = 30;
                refThreshold = refThreshold > paraminfo.spaceGrayMax ? paraminfo.spaceGrayMax : refThreshold;


                // lightGray is 110% of the brighter side average. Example: left 60 and right 100
                // give 66 and 110, so 110.
                int lightGray = (int)(refThresholdLeft * 1.1f);
                int lightGrayRight = (int)(refThresholdRight * 1.1f);
                lightGray = lightGray > lightGrayRight ? lightGray : lightGrayRight;

                if (avgs[j] > refThreshold)
                {
                    while (past < ed && avgs[past] > refThreshold && insps[past])
                    {

                        // With bShortLightThenRef, a sample not brighter than lightGray ends the
                        // run even when it is above the threshold.
                        if (paraminfo.bShortLightThenRef && avgs[past] <= lightGray)
                        {
                            break;
                        }

                        sum += avgs[past];
                        cntArea += lstWds[past];
                        cnt++;
                        past++;
                    }
                    if (cnt < paraminfo.iShortLengthThreshold)
                        return -1;

                    // This check needs 7 samples for direct acceptance, one more than the other
                    // run checks.
                    if (cnt >= 7)
                    {
                        jnext = past;
                        avg = (byte)(sum / cnt);
                        deflength = cnt;
                        defarea = cntArea;
                        return ((j + past) >> 1);
                    }
                    else
                    {
                        sum /= cnt;

                        shiftStep = 10;
                        left = 10;

                        if (j - st < left) left = j - st;
                        if (past + shiftStep >= ed) shiftStep = ed - past - 1;

                        int leftCount = 0, rightCount = 0, leftAvg = 0, rightAvg = 0;
                        leftCount = rightCount = leftAvg = rightAvg = 0;

                        for (i = j - 1; i >= j - left; i--)
                        {
                            if (avgs[i] < refThreshold)
                            {
                                leftAvg += avgs[i];
                                leftCount++;
                            }
                            else
                                break;
                        }
                        if (leftCount > 0)
                            leftAvg /= leftCount;

                        rightCount = rightAvg = 0;
                        for (i = past; i < past + shiftStep; i++)
                        {
                            if (avgs[i] < refThreshold)
                            {
                                rightAvg += avgs[i];
                                rightCount++;
                            }
                            else
                                break;
                        }
                        if (rightCount > 0)
                            rightAvg /= rightCount;

                        // The neighbour margin is 5 gray in offset mode and 15 in factor mode.
                        int checkLittle = paraminfo.bShortAbsoluteWt ? 5 : 15;
                        if ((sum > leftAvg + checkLittle || leftAvg == 0) &&
                            (sum > rightAvg + checkLittle || rightAvg == 0))
                        {
                            jnext = past;
                            avg = (byte)(sum);
                            deflength = cnt;
                            defarea = cntArea;
                            return ((j + past) >> 1);
                        }
                    }

                }

                return -1;
            }
            catch (Exception ex)
            {
                ShowException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Looks for a dark run starting at j against a plain local reference, mirroring
        /// LineLightDefectCheck. It uses the same ±10 window with the j-1..j+1 span removed, the
        /// same outputs and the same -1 result.
        /// </summary>
        private static int SpaceDarkDefectCheck(PARAMINFO paraminfo, bool[] insps, byte[] avgs, uint[] thresholdSum, int[] thresholdCount, List<int> lstWds,
    int st, int ed, int j, ref int jnext, ref byte avg, ref int deflength, ref float defarea)
        {
            try
            {
                int shiftStep = 10;
                int left = 10;
                int past = j;
                int i, cnt = 0, sum = 0;
                int cntArea = 0;
                int l = j - 10;
                l = l >= 0 ? l : 0;
                int r = j + 10;
                r = r < ed ? r : ed - 1;
                uint refThreshold = thresholdSum[r] - thresholdSum[l] - (thresholdSum[j + 1] - thresholdSum[j - 1]);
                int refcnt = thresholdCount[r] - thresholdCount[l] - (thresholdCount[j + 1] - thresholdCount[j - 1]);
                if (refcnt == 0) return -1;

                refThreshold = refThreshold / (uint)refcnt;
                // bSpaceDarkAbsoluteWt subtracts wtSpaceDark, floored at 0; otherwise it
                // multiplies. The result is then clamped into [spaceGrayMin, spaceGrayMax], with
                // the cap applied last.
                refThreshold = !paraminfo.bSpaceDarkAbsoluteWt ? (uint)(refThreshold * paraminfo.wtSpaceDark) :
                                            (refThreshold > paraminfo.wtSpaceDark ? (uint)(refThreshold - paraminfo.wtSpaceDark) : 0);

                if (refThreshold < paraminfo.spaceGrayMin) refThreshold = paraminfo.spaceGrayMin;
                refThreshold = refThreshold > paraminfo.spaceGrayMax ? paraminfo.spaceGrayMax : refThreshold;

                if (avgs[j] < refThreshold)
                {
                    // There is no zero-sample or gray-range test here; the run continues while
                    // samples are below the threshold and inspected.
                    while (past < ed && avgs[past] < refThreshold && insps[past])
                    {
                        sum += avgs[past];
                        cntArea += lstWds[past];
                        cnt++;
                        past++;
                    }
                    if (cnt < paraminfo.iSpaceDarkLength)
                        return -1;

                    if (cnt >= 6)
                    {
                        jnext = past;
                        avg = (byte)(sum / cnt);
                        deflength = cnt;
                        defarea = cntArea;
                        return ((j + past) >> 1);
                    }
                    else
                    {
                        sum /= cnt;

                        shiftStep = 10;
                        left = 10;

                        if (j - st < left) left = j - st;
                        if (past + shiftStep >= ed) shiftStep = ed - past - 1;

                        int leftCount = 0, rightCount = 0, leftAvg = 0, rightAvg = 0;
                        leftCount = rightCount = leftAvg = rightAvg = 0;

                        for (i = j - 1; i >= j - left; i--)
                        {
                            if (avgs[i] > refThreshold)
                            {
                                leftAvg += avgs[i];
                                leftCount++;
                            }
                            else
                                break;
                        }
                        if (leftCount > 0)
                            leftAvg /= leftCount;

                        rightCount = rightAvg = 0;
                        for (i = past; i < past + shiftStep; i++)
                        {
                            if (avgs[i] > refThreshold)
                            {
                                rightAvg += avgs[i];
                                rightCount++;
                            }
                            else
                                break;
                        }
                        if (rightCount > 0)
                            rightAvg /= rightCount;

                        // A short run needs a mean more than 20 below each side's bright
                        // neighbours, or a side with none.
                        if ((sum < leftAvg - 20 || leftAvg == 0) &&
                            (sum < rightAvg - 20 || rightAvg == 0))
                        {
                            jnext = past;
                            avg = (byte)(sum);
                            deflength = cnt;
                            defarea = cntArea;
                            return ((j + past) >> 1);
                        }
                    }

                }

                return -1;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// For each sample in [st, ed), builds a pixel segment through cache_ph[p], about
        /// cache_wdh[p] long, in direction cache_dirh[p]. It finds the longest streak of pixels
        /// between iOpenFullCheckTh and openGrayMax and tracks the longest chain of consecutive
        /// samples whose streak is 3 or more. It returns true when that chain is at most two thirds
        /// of length and leaves at least 3 samples outside it.
        /// </summary>
        private static bool OpenDefectFullCheck(UTCommonDOTNET.ImgInfo img, PARAMINFO paraminfo, int ep0, int ep1, int st, int ed, int length,
            Point[] cache_ph, List<int> cache_dirh, List<int> cache_wdh, byte[] avgs, uint[] thresholdSum, int[] thresholdCount)
        {
            unsafe
            {
                try
                {
                    // Pixels are read as one byte each with rows rowpitch bytes apart, so (x, y)
                    // sits at ptr + rowpitch*y + x and each direction becomes a fixed byte stride,
                    // diff.
                    byte* ptr = (byte*)(void*)img.pImgMem;
                    int width = img.width;
                    int height = img.height;
                    int rowpitch = img.rowpitch;
                    int diff = 0;
                    int pstep = 0;
                    int emax = 0, cemax = 0;
                    int ystep = 0;
                    uint inputOpenCGth = paraminfo.iOpenFullCheckTh;
                    Point ph = new Point();
                    Point pt = new Point();

                    int begX = st - 10;
                    begX = begX >= 0 ? begX : 0;
                    int endX = ed + 10;
                    endX = endX < ed ? endX : ed - 1;

                    for (int p = st; p < ed; p++)
                    {
                        ph.X = cache_ph[p].X;
                        ph.Y = cache_ph[p].Y;

                        pt.X = cache_ph[p].X;
                        pt.Y = cache_ph[p].Y;

                        int wh = cache_wdh[p];
                        // Half the width goes to each side of the centre point; e.g. width 10
                        // gives 5.
                        int ethwh = wh >> 1;

                        int dir = cache_dirh[p];
                        switch (dir)
                        {
                            // Direction 0 steps one byte per pixel along the row, and each end is
                            // clamped to the image. Example: centre X=3 and width 10 give a
                            // segment from 0 to 8, so wh is 9.
                            case 0:
                                diff = 1; pstep = +1; ystep = 0;
                                int left = ethwh;
                                int right = ethwh;

                                int ileft = pstep * left;
                                int iright = pstep * right;

                                ph.X -= ileft;
                                if (ph.X < 0)
                                {
                                    ph.X = 0;
                                }
                                pt.X += iright;
                                if (pt.X >= width)
                                {
                                    pt.X = width - 1;
                                }
                                wh = pt.X - ph.X + 1;
                                break;
                            // Direction 1 steps down one row and left one column (stride
                            // rowpitch-1). The start is moved up and right by half the width and
                            // the end down and left. A clamp slides the point along the same
                            // diagonal, and wh counts the rows between the ends.
                            case 1:
                                diff = rowpitch - 1;

                                pstep = -1;
                                ystep = 1;
                                left = ethwh;
                                right = ethwh;
                                ileft = pstep * left;
                                iright = ystep * right;
                                ph.X -= ileft;
                                ph.Y -= iright;
                                if (ph.X >= width)
                                {
                                    ph.Y += ph.X - width + 1;
                                    ph.X = width - 1;
                                }
                                else
                                {
                                    if (ph.Y < 0)
                                    {
                                        ph.X += ph.Y;
                                        ph.Y = 0;
                                    }
                                }
                                pt.X += ileft;
                                pt.Y += iright;
                                if (pt.X < 0)
                                {
                                    pt.Y += pt.X;
                                    pt.X = 0;
                                }
                                else
                                {
                                    if (pt.Y >= height)
                                    {
                                        pt.X += pt.Y - height + 1;
                                        pt.Y = height - 1;
                                    }
                                }
                                wh = pt.Y - ph.Y + 1;
                                break;
                            // Direction 2 is vertical with a stride of one row, and its ends are
                            // clamped to rows 0 and height-1.
                            case 2:
                                diff = rowpitch;
                                pstep = +0;
                                ystep = 1;
                                right = ethwh;
                                iright = ystep * right;
                                ph.Y -= iright;
                                if (ph.Y < 0)
                                {
                                    ph.Y = 0;
                                }
                                pt.Y += iright;
                                if (pt.Y >= height)
                                {
                                    pt.Y = height - 1;
                                }
                                wh = pt.Y - ph.Y + 1;
                                break;
                            // Direction 3 steps down and right (stride rowpitch+1) from a start up
                            // and left of the centre. Its clamps slide along the diagonal as in
                            // direction 1.
                            case 3:
                                diff = rowpitch + 1;
                                pstep = +1;
                                ystep = 1;
                                left = ethwh;
                                right = ethwh;
                                ileft = pstep * left;
                                iright = ystep * right;

                                ph.X -= ileft;
                                ph.Y -= iright;
                                if (ph.X < 0)
                                {
                                    ph.Y -= ph.X;
                                    ph.X = 0;
                                }
                                else
                                {
                                    if (ph.Y < 0)
                                    {
                                        ph.X -= ph.Y;
                                        ph.Y = 0;
                                    }
                                }

                                pt.X += ileft;
                                pt.Y += iright;
                                if (pt.X >= width)
                                {
                                    pt.Y -= pt.X - width + 1;
                                    pt.X = width - 1;
                                }
                                else
                                {
                                    if (pt.Y >= height)
                                    {
                                        pt.X -= pt.Y - height + 1;
                                        pt.Y = height - 1;
                                    }
                                }

                                wh = pt.Y - ph.Y + 1;
                                break;
                        }
                        // localdark ends as the longest streak of consecutive segment pixels
                        // strictly between inputOpenCGth and openGrayMax.
                        int localdark = 0, localrun = 0;
                        byte* q = ptr + rowpitch * ph.Y + ph.X;
                        for (int i = 0; i < wh; i++)
                        {
                            if (*q < paraminfo.openGrayMax && *q > inputOpenCGth)
                            {
                                localrun++;
                            }
                            else
                            {
                                localrun = 0;
                            }

                            if (localdark < localrun)
                            {
                                localdark = localrun;
                            }

                            q += diff;
                        }
                        // cemax counts consecutive samples whose segment had a streak of 3 or
                        // more, and any other sample resets it. emax keeps the longest such count.
                        if (localdark >= 3)
                        {
                            cemax++;
                        }
                        else
                        {
                            cemax = 0;
                        }

                        if (emax < cemax)
                        {
                            emax = cemax;
                        }
                    }
                    // Example: length 9 gives size 6; emax 5 returns true (5 <= 6 and 4 >= 3), and
                    // emax 7 returns false. Integer division makes length 4 give size 2.
                    int size = (length * 2) / 3;
                    if (emax <= size && length - emax >= 3) return true;
                    else return false;

                }
                catch (Exception ex)
                {
                    ShowException(ex);
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Grades a 15x15 neighbourhood around pt by its gray histogram, only for lengths 3 to 5.
        /// Returns true when the most frequent gray lies in the lower 30% of the span between the
        /// lowest and highest grays present.
        /// </summary>
        private static bool OpenDefectHistogramCheck(UTCommonDOTNET.ImgInfo img, int width, int height, Point pt, int length, UTCommonDOTNET.UTHistogramVector hv)
        {
            if (length >= 6 || length < 3)
            {
                return false;
            }

            int imax = -1, icnt = 0; int ilow = -1, ihigh = -1;
            int ith;
            float val;

            // The ROI is centred on pt and passed by ref to ROICheck with the image size before
            // the histogram is taken over it.
            img.ROI.orgx = pt.X - 7;
            img.ROI.orgy = pt.Y - 7;
            img.ROI.width = 15;
            img.ROI.height = 15;
            ROICheck(width, height, ref img.ROI);

            UTImgProc.Histogram.UTImgHistogram(img, hv);

            // ilow and ihigh are the lowest and highest bins with any count; an empty histogram
            // leaves both at -1.
            for (int i = 0; i < 256; i++)
            {
                if (hv.GetCnt(i) != 0)
                {
                    ilow = i;
                    break;
                }
            }

            for (int i = 255; i >= 0; i--)
            {
                if (hv.GetCnt(i) != 0)
                {
                    ihigh = i;
                    break;
                }
            }

            if (ilow == -1 || ihigh == -1) return false;
            // A single gray level (ilow == ihigh) has no span to compare and is rejected, which
            // also keeps the division below nonzero.
            if (ilow >= ihigh) return false;

            ith = (ihigh + ilow) >> 1;
            // imax is the first bin with the highest count, because later ties do not replace it.
            for (int i = ilow; i <= ihigh; i++)
            {
                if (icnt < hv.GetCnt(i))
                {
                    icnt = hv.GetCnt(i);
                    imax = i;
                }
            }
            if (imax != -1)
            {
                // Example: ilow 40, ihigh 200 and imax 80 give 40/160 = 0.25 < 0.3, so true; imax
                // 100 gives 0.375, so false.
                val = ((float)(imax - ilow)) / ((float)(ihigh - ilow));
                if (val < 0.3) return true;
            }

            return false;
        }
    }
}
