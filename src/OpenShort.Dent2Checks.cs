/*
 * Looks for a narrowing run (dent) or a widening run (extra) of measured widths that starts at
 * index j, and averages gray levels along clipped image lines in four directions. Both width
 * checks read sums and counts from the cumulative arrays wdSum/wdCount (measured) and
 * wdGdSum/wdGdCount (fGoldenWidthList) by subtracting two entries. They take a reference width
 * from two windows on either side of j and compare each run point against that reference times a
 * weight. Each returns the run midpoint or -1, and reports the run through its ref parameters;
 * FindMostAppearDirValue provides the direction vote. The gray helpers shift and clip a segment of
 * length wd - 2*inner, copy pixels into vGrays with a fixed byte stride, and hand them to the
 * array averager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using UTCommonDOTNET;
using UTMatchDOTNET; 

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// Returns (j + i) &gt;&gt; 1, where i is the first index past the run, when the run's area
        /// reaches param.fDent2Area, and -1 otherwise. Once a run is accepted, jnext, fWdAvg,
        /// deflength, defarea and fRate are written even if the area test then fails. Rejections
        /// before that point leave the ref outputs untouched. fRate is the depth of the narrowest
        /// half of the run times n, divided by the area.
        /// </summary>
        static int WidthDentDefectCheck2(ParamWidthDent2 param, bool[] insps, float[] fWd, float[] wdSum,
            int[] wdCount, List<float> fGoldenWidthList, float[] wdGdSum, int[] wdGdCount, List<int> iDir,
            int iNumPt, int st, int ed, int j, ref int jnext, ref float fWdAvg, ref int deflength, ref float defarea, ref float fRate)
        {
            try
            {
                int n = 0;
                int i = j;
                float fWdSum = 0;
                int pre_retrace_st = 0;
                int post_retrace_ed = 0;
                int iSt = 0;
                int iEd = 0;
                float fWdSumPre = 0;
                float fWdSumPost = 0;

                float fWdSumPre1 = 0;
                int iCntPre1 = 0;
                float fWdSumPost1 = 0;
                int iCntPost1 = 0;
                int iDirPre = 0;
                int iDirPost = 0;

                float fWdMaxLimit = param.fDent2RefWidthMaxLimit;
                float fThDefectRateW = 0.5f;
                float fThDefectRateWPatch = param.fDent2LeftRightDiffTh;

                // wgPre scales the reference into the threshold a point must fall below, so
                // wtDent2 = 0.3 gives wgPre 0.7, and any point narrower than 70% of the reference
                // starts a run.
                float wgPre = 1.0f;

                if (param.wtDent2 >= 0 && param.wtDent2 <= 1)
                    wgPre = 1 - param.wtDent2;
                else return -1;
                // Looks at insps[j-2], insps[j-3] and insps[j-4]. The check continues only if one
                // of them lies at or after st and is set. When j-2 is already before st, bOverLap
                // stays true and the method returns -1.
                bool bOverLap = true;
                bool bOverLap2 = true;
                int iOverpointTh = 3;
                int k = 2;
                for (; k <= iOverpointTh + 1; k++)
                {
                    if(j - k < st)
                    {
                        break;
                    }
                    if (!insps[j - k])
                        bOverLap = bOverLap;
                    else
                    {
                        bOverLap = false;
                        break;
                    }
                }
                if (bOverLap)
                    return -1;

                // With neck mode on, the neck probe distance becomes iDent2RefPitch +
                // iDent2RefAvgLength/2, for example 5 + 10/2 = 10, so ii and jj sit 10 points
                // either side of j before clamping to [st, ed].
                int ii_dist = param.iDent2NeckCheckPitch;
                if (param.bDent2NeckDefect)
                    ii_dist = param.iDent2RefPitch + (param.iDent2RefAvgLength >> 1);
                int ii = j - ii_dist;
                int jj = j + ii_dist;
                if (ii < st)
                    ii = st;
                if (jj > ed)
                    jj = ed;  
                
                //左右不對稱的時候, neck check才有意義
                bool bNeckDefectWing = false;//左斷 or 右斷
                bool bNeckDefectLeft = false;//左寬 or 右寬
                bool bNeckDefectRight = false;//左寬 or 右寬
                // Each flag compares two golden widths. A pair is flagged when one exceeds the
                // other times fDent2NeckWidthRate, or when they differ by more than
                // fDent2LeftRightDiffTh. Wing compares the outer pair ii and jj, Left compares ii
                // with j, and Right compares j with jj.
                if (fGoldenWidthList[ii] > fGoldenWidthList[jj] * param.fDent2NeckWidthRate || fGoldenWidthList[jj] > fGoldenWidthList[ii] * param.fDent2NeckWidthRate
                    || Math.Abs(fGoldenWidthList[jj] - fGoldenWidthList[ii]) > fThDefectRateWPatch)
                {
                    bNeckDefectWing = true;
                }
                if (fGoldenWidthList[ii] > fGoldenWidthList[j] * param.fDent2NeckWidthRate || fGoldenWidthList[j] > fGoldenWidthList[ii] * param.fDent2NeckWidthRate
                  || Math.Abs(fGoldenWidthList[j] - fGoldenWidthList[ii]) > fThDefectRateWPatch)
                {
                    bNeckDefectLeft = true;
                }
                if (fGoldenWidthList[j] > fGoldenWidthList[jj] * param.fDent2NeckWidthRate || fGoldenWidthList[jj] > fGoldenWidthList[j] * param.fDent2NeckWidthRate
                    || Math.Abs(fGoldenWidthList[jj] - fGoldenWidthList[j]) > fThDefectRateWPatch)
                {
                    bNeckDefectRight = true;
                }

                // With neck mode off, any one of the three flags rejects the point. With neck mode
                // on, the point is rejected only when both Left and Right are flagged.
                if (!((param.bDent2NeckDefect || bNeckDefectWing == false && bNeckDefectLeft == false && bNeckDefectRight == false)
                    && !(param.bDent2NeckDefect && bNeckDefectLeft != false && bNeckDefectRight != false)))
                    return -1;
                
                bool bNeckClosed = false;//通常是tip兩側robot重設軌跡造成的
                // bNeckClosed is set in neck mode when the outer pair is flagged, or in either
                // mode when the golden widths at ii and jj differ by 1.5 or more. It changes how
                // the reference is picked further down.
                if ((param.bDent2NeckDefect && bNeckDefectWing) 
                    || Math.Abs(fGoldenWidthList[jj] - fGoldenWidthList[ii]) >= 1.5f)
                    bNeckClosed = true;
                
                int iDent2TraceLen = param.iDent2RefAvgLength;
                if (iDent2TraceLen < 3)//減少touch time和code
                    iDent2TraceLen = 3;
                // Example with j = 100, iDent2RefPitch = 5 and trace length 10: fWidthBasePre =
                // 95, fWidthBasePost = 105, pre_retrace_st = 85 and post_retrace_ed = 115.
                // Clamping keeps the pre bounds at st or above and the post bounds at ed - 1 or
                // below.
                int fWidthBasePre = j - param.iDent2RefPitch;
                fWidthBasePre = fWidthBasePre >= st ? fWidthBasePre : st;
                int fWidthBasePost = j + param.iDent2RefPitch;
                fWidthBasePost = fWidthBasePost < ed ? fWidthBasePost : ed - 1;

                pre_retrace_st = fWidthBasePre - iDent2TraceLen;//等於j - cbWidthDefectRefAvgLength - cbWidthDefectRefPitch
                pre_retrace_st = pre_retrace_st >= st ? pre_retrace_st : st;
                post_retrace_ed = fWidthBasePost + iDent2TraceLen;//等於j + cbWidthDefectRefAvgLength + cbWidthDefectRefPitch
                post_retrace_ed = post_retrace_ed < ed ? post_retrace_ed : ed - 1;

                float fWdGd_pre1 = 0;
                float fWdGd_pre2 = 0;
                float fWdGd_post1 = 0;
                float fWdGd_post2 = 0;
                int iCntGd_pre1 = 0;
                int iCntGd_pre2 = 0;
                int iCntGd_post1 = 0;
                int iCntGd_post2 = 0;
                // These midpoints split each reference window into an outer and an inner half. In
                // the example they are 90 and 110, which gives the golden halves 85..90, 90..95,
                // 105..110 and 110..115.
                int jStartPre = (fWidthBasePre + pre_retrace_st) / 2;
                int jEndPost = (post_retrace_ed + fWidthBasePost) / 2;

                fWdGd_pre1 = wdGdSum[jStartPre] - wdGdSum[pre_retrace_st];
                iCntGd_pre1 = wdGdCount[jStartPre] - wdGdCount[pre_retrace_st];
                fWdGd_pre2 = wdGdSum[fWidthBasePre] - wdGdSum[jStartPre];
                iCntGd_pre2 = wdGdCount[fWidthBasePre] - wdGdCount[jStartPre];

                fWdGd_post1 = wdGdSum[jEndPost] - wdGdSum[fWidthBasePost];
                iCntGd_post1 = wdGdCount[jEndPost] - wdGdCount[fWidthBasePost];
                fWdGd_post2 = wdGdSum[post_retrace_ed] - wdGdSum[jEndPost];
                iCntGd_post2 = wdGdCount[post_retrace_ed] - wdGdCount[jEndPost];
                if (iCntGd_pre1 != 0 && iCntGd_pre2 != 0 &&
                    iCntGd_pre1 != 0 && iCntGd_post2 != 0)
                {
                    fWdGd_pre1 /= iCntGd_pre1;
                    fWdGd_pre2 /= iCntGd_pre2;
                    fWdGd_post1 /= iCntGd_post1;
                    fWdGd_post2 /= iCntGd_post2;

                    // When the golden widths are smaller in the inner halves than in the outer
                    // halves on both sides, the narrowing near j is already present in the golden
                    // profile, so no dent is reported.
                    if (fWdGd_pre1 > fWdGd_pre2 && fWdGd_post1 < fWdGd_post2)
                        return -1;
                }

                iSt = pre_retrace_st;
                iEd = post_retrace_ed;
                // The reference is the mean measured width over both windows. Taking the whole
                // span pre_retrace_st..post_retrace_ed and subtracting the gap
                // fWidthBasePre..fWidthBasePost leaves out the points right around j.
                fWdSum = wdSum[iEd] - wdSum[iSt] - (wdSum[fWidthBasePost] - wdSum[fWidthBasePre]);
                int fWdCnt = wdCount[iEd] - wdCount[iSt] - (wdCount[fWidthBasePost] - wdCount[fWidthBasePre]);
                if (fWdCnt <= 0)
                    return -1;
                fWdSum = fWdSum / fWdCnt;

                //前一段
                fWdSumPre1 = wdSum[fWidthBasePre] - wdSum[pre_retrace_st];
                int w1 = fWidthBasePre - pre_retrace_st;
                iCntPre1 = wdCount[fWidthBasePre] - wdCount[pre_retrace_st];
                if (iCntPre1 <= 0)
                    return -1;
                // Each side must have at least 3 counted widths and at least half its window span.
                // A 10-point window, for example, needs 5 or more.
                if (iCntPre1 < w1 >> 1 || iCntPre1<3)
                    return -1;
                fWdSumPost1 = wdSum[post_retrace_ed] - wdSum[fWidthBasePost];
                w1 = post_retrace_ed - fWidthBasePost;
                iCntPost1 = wdCount[post_retrace_ed] - wdCount[fWidthBasePost];
                if (iCntPost1 <= 0)
                    return -1;
                if (iCntPost1 < w1 >> 1 || iCntPost1 < 3)
                    return -1;

                if (param.bDent2RefDirCheck)
                {
                    // FindMostAppearDirValue takes a majority vote of the direction codes in each
                    // window. If the two windows disagree, the point is rejected.
                    iDirPre = FindMostAppearDirValue(iDir, pre_retrace_st, fWidthBasePre);
                    iDirPost = FindMostAppearDirValue(iDir, fWidthBasePost, post_retrace_ed);
                    if (iDirPre != iDirPost)
                        return -1;
                }
                fWdSumPre1 /= iCntPre1;
                fWdSumPost1 /= iCntPost1;

                // When the golden outer halves are close and one measured side is far wider, the
                // wider side's mean becomes the reference. Example: pre 3.0 and post 1.0 give
                // 3.0*0.5 - 1.0 = 0.5 > 0.2, so fWdSum = 3.0.
                if (fWdGd_pre1 - fWdGd_post2 < fThDefectRateWPatch 
                    && (fWdSumPre1 * fThDefectRateW - fWdSumPost1 > 0.2f || fWdSumPre1 - fWdSumPost1 > fThDefectRateWPatch))
                {
                    fWdSum = fWdSumPre1;
                }
                else if (fWdGd_post2 - fWdGd_pre1 < fThDefectRateWPatch 
                    && (fWdSumPost1 * fThDefectRateW - fWdSumPre1 > 0.2f || fWdSumPost1 - fWdSumPre1 > fThDefectRateWPatch))
                {
                    fWdSum = fWdSumPost1;
                }

                float fGoldWdBase = 0;
                // For a closed neck, neck mode takes whichever side mean is closer to the smaller
                // golden width at ii and jj. Otherwise the narrower side mean is used.
                if (bNeckClosed)
                {
                    if (param.bDent2NeckDefect)
                    {
                        fGoldWdBase = Math.Min(fGoldenWidthList[jj], fGoldenWidthList[ii]);
                        fWdSum = Math.Abs(fWdSumPre1 - fGoldWdBase) < Math.Abs(fWdSumPost1 - fGoldWdBase) ? fWdSumPre1 : fWdSumPost1;
                    }
                    else
                        fWdSum = fWdSumPre1 < fWdSumPost1 ? fWdSumPre1 : fWdSumPost1;
                }

                // fWdRef keeps the unweighted reference for the area and rate sums. fWdSum becomes
                // the threshold, fWdRef * wgPre.
                float fWdRef = fWdSum;
                if (fWdRef > fWdMaxLimit)
                    return -1;
                fWdSum *= wgPre;
                float fWdCur = fWd[j];
                if (fWd[j] < fWdSum)
                {
                    List<float> aryWdOpen = new List<float>();
                    // Grows the run from j while the point is inspected, below ed, and has a
                    // positive golden width. Each width must also be positive and under the
                    // threshold, and the gap between fWd[j] and the running mean fWdCur, divided
                    // by fWdCur, must stay under fDent2Range. fWdCur is updated after every
                    // accepted point.
                    while (insps[i] && i < ed && fGoldenWidthList[i]>0)
                    {
                        float fWdTmp = fWd[i];
                        if (fWdTmp > 0 && fWdTmp < fWdSum && Math.Abs(fWd[j] - fWdCur) / fWdCur < param.fDent2Range)
                        {
                            fWdSumPre += fWd[i];
                            fWdSumPost += fGoldenWidthList[i];
                            n++;
                            i++;
                            fWdCur = fWdSumPre / n;
                            aryWdOpen.Add(fWdTmp);
                        }
                        else
                        {
                            break;
                        }
                    }
                    
                    // Sets bOverLap2 false when insps[i] is set and i + 1 does not pass ed. A run
                    // shorter than iDent2Length is rejected as well.
                    int k2 = 1;
                    for (; k2 <= iOverpointTh; k2++)
                    {
                        if (i + k2 > ed)
                        {
                            break;
                        }
                        if (!insps[i])
                            bOverLap2 = bOverLap2;
                        else
                        {
                            bOverLap2 = false;
                            break;
                        }
                    }
                    if (bOverLap2 || n < param.iDent2Length)
                        return -1;

                    // A run of 6 or more points is judged on its area alone. Shorter runs must
                    // also be clearly narrower than their neighbours.
                    if (n >= 6)
                    {
                        if (param.bDent2NeckDefect && bNeckClosed)
                        {
                            // In closed-neck neck mode, any run point whose measured width is more
                            // than 0.7 of its golden width cancels the defect.
                            float[] fCompensatePart;
                            fCompensatePart = new float[n];
                            for (int m = 0; m < n; m++)
                            {
                                if (fGoldenWidthList[j + m] != 0)
                                    fCompensatePart[m] = fWd[j + m] / fGoldenWidthList[j + m];
                                if (fCompensatePart[m] > 0.7f)
                                    return -1;
                            }
                        }
                        jnext = i;
                        fWdAvg = fWdSumPre / n;
                        deflength = n;
                        // Area is the total shortfall against the reference: ref 10 with six
                        // widths summing to 42 gives |42 - 60| = 18.
                        defarea = Math.Abs((fWdSumPre - fWdRef * n));
                        // Sorting and dropping the upper half keeps the Count/2 narrowest widths,
                        // for example 3 of 7. fRate is then (fWdRef - their mean) * n / defarea.
                        aryWdOpen.Sort();
                        aryWdOpen.RemoveRange(aryWdOpen.Count >> 1, aryWdOpen.Count - (aryWdOpen.Count >> 1));
                        float defRate = fWdRef - aryWdOpen.Average();
                        defRate *= n;
                        fRate = defRate / defarea;
                        if (defarea >= param.fDent2Area)
                            return (j + i) >> 1;
                        return -1;
                    }
                    else
                        fWdSumPre /= n;

                    // The neighbour windows hold up to 10 points. They are cut at st before j and
                    // at ed - 1 after the run.
                    int iBackWidth = 10;
                    int iForwardWidth = 10;
                    if (j - st < iForwardWidth)
                        iForwardWidth = j - st;
                    if (i + iBackWidth >= ed)
                        iBackWidth = ed - i - 1;
                    int iCountBack = 0;
                    float fBackWidthSumPre = 0;
                    // Averages the unbroken stretch of points before j that are wider than the
                    // threshold, stopping at the first point that is not. The loop from i does the
                    // same after the run.
                    for (int k1 = j - 1; k1 >= j - iForwardWidth; k1--)
                    {
                        if (fWd[k1] > fWdSum)
                        {
                            fBackWidthSumPre += fWd[k1];
                            iCountBack++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (iCountBack > 0)
                        fBackWidthSumPre /= iCountBack;

                    iCountBack = 0;
                    float fBackWidthSumPost = 0;
                    for (k2 = i; k2 < i + iBackWidth; k2++)
                    {
                        if (fWd[k2] > fWdSum)
                        {
                            fBackWidthSumPost += fWd[k2];
                            iCountBack++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (iCountBack > 0)
                        fBackWidthSumPost /= iCountBack;

                    // A short run counts only if its mean is below 90% of each neighbour mean, or
                    // if a side had no qualifying neighbours, which leaves that mean at 0.
                    if ((fWdSumPre < fBackWidthSumPre * 0.9f || fBackWidthSumPre == 0) && (fWdSumPre < fBackWidthSumPost * 0.9f || fBackWidthSumPost == 0))
                    {
                        if (param.bDent2NeckDefect && bNeckClosed)
                        {
                            float[] fCompensatePart;
                            fCompensatePart = new float[n];
                            for (int m = 0; m < n; m++)
                            {
                                if (fGoldenWidthList[j + m] != 0)
                                    fCompensatePart[m] = fWd[j + m] / fGoldenWidthList[j + m];
                                if (fCompensatePart[m] > 0.7f)
                                    return -1;
                            }
                        }
                        jnext = i;
                        fWdAvg = fWdSumPre;
                        deflength = n;
                        // This equals the long-run area formula, because fWdSumPre is now the
                        // mean: |(mean - ref) * n|.
                        defarea = Math.Abs((fWdSumPre - fWdRef) * n);
                        aryWdOpen.Sort();
                        aryWdOpen.RemoveRange(aryWdOpen.Count >> 1, aryWdOpen.Count - (aryWdOpen.Count >> 1));
                        // A one-point run keeps zero widths after halving. It is rejected here,
                        // since Average on an empty sequence throws.
                        if (aryWdOpen.Count==0)
                            return -1;
                        float defRate = fWdRef - aryWdOpen.Average();
                        defRate *= n;
                        fRate = defRate / defarea;
                        if (defarea >= param.fDent2Area)
                            return (j + i) >> 1;
                        return -1;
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
        /// Mirror of the dent check for a widening run, returning (j + i) &gt;&gt; 1 or -1 and
        /// filling jnext, fWdAvg, deflength and defarea on acceptance. bLine picks the line
        /// parameters or the space parameters, and there is no neck mode and no fRate.
        /// </summary>
        static int WidthExtraDefectCheck2(PARAMINFO paraminfo, bool bLine, bool[] insps,
            float[] fWd, float[] wdSum, int[] wdCount, List<float> fGoldenWidthList, float[] wdGdSum,
            int[] wdGdCount, List<int> iDir, int iNumPt, int st, int ed, int j, ref int jnext,
            ref float fWdAvg, ref int deflength, ref float defarea)
        {
            try
            {
                int n = 0;
                int i = j;
                float fWdSum = 0;
                int iSt = 0;
                int iEd = 0;
                int iDirPre = 0;
                int iDirPost = 0;
                // Both branches below overwrite most of these defaults. iWidthExtraRelPitch (1),
                // iWidthExtraRefAvgLength (20) and iOverpointTh (3) stay fixed.
                int iCutOffLength = 20;
                int iExtraLength = 3;
                int iWidthExtraRelPitch = 1;
                int iWidthExtraRefAvgLength = 20;
                float fWdSumPre = 0;
                float fWdSumPreGd = 0;
                float fWdSumPre1 = 0;
                float fWdSumPost1 = 0;
                float wgPost = 1f;
                float wdGdNeckRate = 1.5f;
                float fExtraRange = 0.3f;
                float fThDefectRateWPatch = 0.3f;
                float fExtraArea = 0;
                float fWdMaxLimit = 20f;
                bool bRefDirCheck = false;
                bool bOverLap = true;
                bool bOverLap2 = true;
                if (bLine)
                {
                    // wgPost = 1 + weight, so a weight of 0.2 requires points wider than 120% of
                    // the reference.
                    if (paraminfo.wtExtra2 >= 0 && paraminfo.wtExtra2 <= 1)
                        wgPost = 1 + paraminfo.wtExtra2;
                    else return -1;
                    iExtraLength = paraminfo.iExtra2Length;
                    fWdMaxLimit = paraminfo.fExtra2RefWidthMaxLimit;
                    fExtraRange = paraminfo.fExtra2Range;
                    fExtraArea = paraminfo.fExtra2Area;
                    iCutOffLength = paraminfo.iExtra2NeckCheckPitch;
                    wdGdNeckRate = paraminfo.fExtra2NeckWidthRate;
                    bRefDirCheck = paraminfo.bExtra2RefDirCheck;
                    fThDefectRateWPatch = paraminfo.fExtra2LeftRightDiffTh;
                }
                else
                {
                    if (paraminfo.wtSpaceExtra2 >= 0 && paraminfo.wtSpaceExtra2 <= 1)
                        wgPost = 1 + paraminfo.wtSpaceExtra2;
                    else return -1;
                    iExtraLength = paraminfo.iSpaceExtra2Length;
                    fWdMaxLimit = paraminfo.fSpaceExtra2RefWidthMaxLimit;
                    fExtraRange = paraminfo.fSpaceExtra2Range;
                    fExtraArea = paraminfo.fSpaceExtra2Area;
                    iCutOffLength = paraminfo.iSpaceExtra2NeckCheckPitch;
                    wdGdNeckRate = paraminfo.fSpaceExtra2NeckWidthRate;
                    bRefDirCheck = paraminfo.bSpaceExtra2RefDirCheck;
                    fThDefectRateWPatch = paraminfo.fSpaceExtra2LeftRightDiffTh;
                }
                bOverLap = bOverLap2 = true;
                int iOverpointTh = 3;
                // Uses the same guard as the dent check: one of insps[j-2..j-4] at or after st
                // must be set.
                int k = 2;
                for (; k <= iOverpointTh + 1; k++)
                {
                    if (j - k < st)
                    {
                        break;
                    }
                    if (!insps[j - k])
                        bOverLap = bOverLap;
                    else
                    {
                        bOverLap = false;
                        break;
                    }
                }
                if (bOverLap)
                    return -1;

                int ii_dist = iCutOffLength;
                int ii = j - ii_dist;
                int jj = j + ii_dist;
                if (ii < st)
                    ii = st;
                if (jj > ed)
                    jj = ed;

                //左右不對稱的時候, neck check才有意義
                bool bNeckDefectWing = false;//左斷 or 右斷
                bool bNeckDefectLeft = false;//左寬 or 右寬
                bool bNeckDefectRight = false;//左寬 or 右寬
                if (fGoldenWidthList[ii] > fGoldenWidthList[jj] * wdGdNeckRate || fGoldenWidthList[jj] > fGoldenWidthList[ii] * wdGdNeckRate
                    || Math.Abs(fGoldenWidthList[jj] - fGoldenWidthList[ii]) > fThDefectRateWPatch)
                {
                    bNeckDefectWing = true;
                }
                if (fGoldenWidthList[ii] > fGoldenWidthList[j] * wdGdNeckRate || fGoldenWidthList[j] > fGoldenWidthList[ii] * wdGdNeckRate
                  || Math.Abs(fGoldenWidthList[j] - fGoldenWidthList[ii]) > fThDefectRateWPatch)
                {
                    bNeckDefectLeft = true;
                }
                if (fGoldenWidthList[j] > fGoldenWidthList[jj] * wdGdNeckRate || fGoldenWidthList[jj] > fGoldenWidthList[j] * wdGdNeckRate
                    || Math.Abs(fGoldenWidthList[jj] - fGoldenWidthList[j]) > fThDefectRateWPatch)
                {
                    bNeckDefectRight = true;
                }
                // Any golden asymmetry around j rejects the point outright.
                if (bNeckDefectWing || bNeckDefectLeft || bNeckDefectRight)
                    return -1;
                // Example with j = 100: the bases are 99 and 101, the reference windows reach 79
                // and 121, and the golden halves split at 89 and 111.
                int fWidthBasePre = j - iWidthExtraRelPitch;
                fWidthBasePre = fWidthBasePre >= st ? fWidthBasePre : st;
                int fWidthBasePost = j + iWidthExtraRelPitch;
                fWidthBasePost = fWidthBasePost < ed ? fWidthBasePost : ed - 1;

                int pre_retrace_st = fWidthBasePre - iWidthExtraRefAvgLength;
                pre_retrace_st = pre_retrace_st >= st ? pre_retrace_st : st;
                int post_retrace_ed = fWidthBasePost + iWidthExtraRefAvgLength;
                post_retrace_ed = post_retrace_ed < ed ? post_retrace_ed : ed - 1;

                float fWdGd_pre1 = 0;
                float fWdGd_pre2 = 0;
                float fWdGd_post1 = 0;
                float fWdGd_post2 = 0;
                int iCntGd_pre1 = 0;
                int iCntGd_pre2 = 0;
                int iCntGd_post1 = 0;
                int iCntGd_post2 = 0;
                int jStartPre = (fWidthBasePre + pre_retrace_st) / 2;
                int jEndPost = (post_retrace_ed + fWidthBasePost) / 2;

                fWdGd_pre1 = wdGdSum[jStartPre] - wdGdSum[pre_retrace_st];
                iCntGd_pre1 = wdGdCount[jStartPre] - wdGdCount[pre_retrace_st];
                fWdGd_pre2 = wdGdSum[fWidthBasePre] - wdGdSum[jStartPre];
                iCntGd_pre2 = wdGdCount[fWidthBasePre] - wdGdCount[jStartPre];

                fWdGd_post1 = wdGdSum[jEndPost] - wdGdSum[fWidthBasePost];
                iCntGd_post1 = wdGdCount[jEndPost] - wdGdCount[fWidthBasePost];
                fWdGd_post2 = wdGdSum[post_retrace_ed] - wdGdSum[jEndPost];
                iCntGd_post2 = wdGdCount[post_retrace_ed] - wdGdCount[jEndPost];
                if (iCntGd_pre1 != 0 && iCntGd_pre2 != 0 &&
                    iCntGd_pre1 != 0 && iCntGd_post2 != 0)
                {
                    fWdGd_pre1 /= iCntGd_pre1;
                    fWdGd_pre2 /= iCntGd_pre2;
                    fWdGd_post1 /= iCntGd_post1;
                    fWdGd_post2 /= iCntGd_post2;

                    // When the golden width rises by more than 0.5 toward j on both sides, the
                    // widening belongs to the golden profile and is not reported.
                    if (fWdGd_pre1 < fWdGd_pre2 - 0.5 && fWdGd_post1 - 0.5 > fWdGd_post2)
                        return -1;
                }

                iSt = pre_retrace_st;
                iEd = post_retrace_ed;
                fWdSum = wdSum[iEd] - wdSum[iSt] - (wdSum[fWidthBasePost] - wdSum[fWidthBasePre]);
                int fWdCnt = wdCount[iEd] - wdCount[iSt] - (wdCount[fWidthBasePost] - wdCount[fWidthBasePre]);
                if (fWdCnt <= 0)
                    return -1;
                fWdSum = fWdSum / fWdCnt;

                fWdSumPre1 = wdSum[fWidthBasePre] - wdSum[pre_retrace_st];
                fWdSumPost1 = wdSum[post_retrace_ed] - wdSum[fWidthBasePost];
                int w1 = fWidthBasePre - pre_retrace_st;
                int w2 = post_retrace_ed - fWidthBasePost;
                int iCntPre1 = wdCount[fWidthBasePre] - wdCount[pre_retrace_st];
                int iCntPost1 = wdCount[post_retrace_ed] - wdCount[fWidthBasePost];
                // Each side needs more than one counted width, at least 3, and at least half its
                // span. The 20-point windows therefore usually need 10.
                if (iCntPre1 <= 1)
                    return -1;
                if (iCntPre1 < w1 >> 1 || iCntPre1 < 3)
                    return -1;
                if (iCntPost1 <= 1)
                    return -1;
                if (iCntPost1 < w2 >> 1 || iCntPost1 < 3)
                    return -1;
                if (bRefDirCheck)
                {
                    // The direction windows here run up to j - 1 and from j + 1 inclusive, rather
                    // than stopping at the base indices.
                    iDirPre = FindMostAppearDirValue(iDir, pre_retrace_st, j - 1);
                    iDirPost = FindMostAppearDirValue(iDir, j + 1, post_retrace_ed);
                    if (iDirPre != iDirPost)
                        return -1;
                }
                fWdSumPre1 /= iCntPre1;
                fWdSumPost1 /= iCntPost1;
                // When one measured side is far wider, the narrower side's mean becomes the
                // reference. Example: pre 1.0 and post 2.0 give 2.0 - 1.5 = 0.5 > 0.2, so fWdSum =
                // 1.0.
                if (fWdGd_post2 - fWdGd_pre1 < fThDefectRateWPatch 
                    && (fWdSumPost1 - fWdSumPre1 * 1.5f > 0.2f || fWdSumPost1 - fWdSumPre1 > fThDefectRateWPatch))
                {
                    fWdSum = fWdSumPre1;
                }
                else if (fWdGd_pre1 - fWdGd_post2 < fThDefectRateWPatch 
                    && (fWdSumPre1 - fWdSumPost1 * 1.5f > 0.2f || fWdSumPre1 - fWdSumPost1 > fThDefectRateWPatch))
                {
                    fWdSum = fWdSumPost1;
                }

                float fWdRef = fWdSum;
                if (fWdRef > fWdMaxLimit)
                    return -1;
                fWdSum *= wgPost;
                float fWdCur = fWd[j];
                // Grows the run while widths exceed the threshold and the relative gap between
                // fWd[j] and the running mean stays under fExtraRange.
                if (fWd[j] > fWdSum)
                {
                    while (insps[i] && i < ed && fGoldenWidthList[i]>0)
                    {
                        float fWdTmp = fWd[i];
                        if (fWdTmp > fWdSum && Math.Abs(fWd[j] - fWdCur) / fWdCur < fExtraRange)
                        {
                            fWdSumPre += fWd[i];
                            fWdSumPreGd += fGoldenWidthList[i];
                            n++;
                            i++;
                            fWdCur = fWdSumPre / n;
                        }
                        else
                        {
                            break;
                        }
                    }

                    int k2 = 1;
                    for (; k2 <= iOverpointTh; k2++)
                    {
                        if (i + k2 > ed)
                        {
                            break;
                        }
                        if (!insps[i])
                            bOverLap2 = bOverLap2;
                        else
                        {
                            bOverLap2 = false;
                            break;
                        }
                    }
                    // Here the minimum run length is the configured extra length, stored in
                    // iExtraLength.
                    if (bOverLap2 || n < iExtraLength)
                        return -1;
                    if (n >= 6)
                    {
                        jnext = i;
                        fWdAvg = fWdSumPre / n;
                        deflength = n;
                        // Excess area = |sum of widths - reference * n|, compared against the
                        // configured area (fExtraArea).
                        defarea = Math.Abs((fWdSumPre - fWdRef * n));
                        if (defarea >= fExtraArea)
                            return (j + i) >> 1;
                        return -1;
                    }
                    else
                        fWdSumPre /= n;

                    // Neighbours are collected while they stay below the threshold. A short run
                    // must have a mean above 110% of each neighbour mean, unless that side had
                    // none.
                    int iBackWidth = 10;
                    int iForwardWidth = 10;
                    if (j - st < iForwardWidth)
                        iForwardWidth = j - st;
                    if (i + iBackWidth >= ed)
                        iBackWidth = ed - i - 1;
                    int iCountBack = 0;
                    float fBackWidthSumPre = 0;
                    for (int k1 = j - 1; k1 >= j - iForwardWidth; k1--)
                    {
                        if (fWd[k1] < fWdSum)
                        {
                            fBackWidthSumPre += fWd[k1];
                            iCountBack++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (iCountBack > 0)
                        fBackWidthSumPre /= iCountBack;

                    iCountBack = 0;
                    float fBackWidthSumPost = 0;
                    for (k2 = i; k2 < i + iBackWidth; k2++)
                    {
                        if (fWd[k2] < fWdSum)
                        {
                            fBackWidthSumPost += fWd[k2];
                            iCountBack++;
                        }
                        else
                        {
                            break;
                        }
                    }
                    if (iCountBack > 0)
                        fBackWidthSumPost /= iCountBack;

                    if ((fWdSumPre > fBackWidthSumPre * 1.1f || fBackWidthSumPre == 0) && (fWdSumPre > fBackWidthSumPost * 1.1f || fBackWidthSumPost == 0))
                    {
                        jnext = i;
                        fWdAvg = fWdSumPre;
                        deflength = n;
                        defarea = Math.Abs((fWdSumPre - fWdRef) * n);
                        if (defarea >= fExtraArea)
                            return (j + i) >> 1;
                        return -1;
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
        /// Counts the direction codes in input[st..ed], both ends inclusive, and returns the most
        /// frequent one. Codes must be 0 to 3, or the count index throws. On a tie the smaller code
        /// wins because the comparison is strict; [1, 2, 2, 1] gives 1. An empty range returns 0.
        /// </summary>
        private static int FindMostAppearDirValue(List<int> input, int st, int ed)
        {
            int iDir = -1;
            int max = -1;
            int[] iDirStat = new int[4];
            Array.Clear(iDirStat, 0, iDirStat.Length);
            for (int i = st; i <= ed; i++)
            {
                iDirStat[input[i]]++;
            }
            for (int i = 0; i < 4; i++)
            {
                if (max < iDirStat[i])
                {
                    max = iDirStat[i];
                    iDir = i;
                }
            }
            return iDir;
        }

        /// <summary>
        /// Reads lth bytes starting at pImgMem + Y * rowpitch + X and advances iShift bytes per
        /// sample. It does no bounds checking, so callers clip the start and length first. With
        /// upper 255 every byte is averaged, and the bool result is ignored.
        /// </summary>
        private unsafe static void GrayLineAndAvg(UTCommonDOTNET.ImgInfo info, int iShift, Point st, int lth, byte[] vGrays, ref byte avg)
        {
            try
            {
                byte* pImg = (byte*)info.pImgMem + st.Y * info.rowpitch + st.X;
                for (int i = 0; i < lth; i++)
                {
                    vGrays[i] = *pImg;
                    pImg += iShift;
                }
                GrayLineAndAvgOpen(vGrays, lth, 0, lth, 255, ref avg);
            }
            catch (Exception ex)
            {
                ShowException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Reads the same kind of line as GrayLineAndAvg but averages only bytes at or below upper.
        /// It returns false, with avg 0, when no byte qualifies.
        /// </summary>
        private unsafe static bool GrayLineAndAvgOpen(UTCommonDOTNET.ImgInfo info, int iShift, Point st, int lth, byte upper, byte[] vGrays, ref byte avg)
        {
            try
            {
                bool rt = false;
                byte* pImg = (byte*)info.pImgMem + st.Y * info.rowpitch + st.X;
                for (int i = 0; i < lth; i++)
                {
                    vGrays[i] = *pImg;
                    pImg += iShift;
                }
                rt = GrayLineAndAvgOpen(vGrays, lth, 0, lth, upper, ref avg);
                return rt;                
            }
            catch (Exception ex)
            {
                avg = 0;
                ShowException(ex);
                throw ex;
            }            
        }

        /// <summary>
        /// Averages the entries from iSt up to, but not including, min(vLength, iEd) that are at or
        /// below upper, with integer division. Example: 10, 20 and 250 with upper 200 give 30 / 2 =
        /// 15.
        /// </summary>
        private static unsafe bool GrayLineAndAvgOpen(byte[] vGrays, int vLength, int iSt, int iEd, byte upper, ref byte avg)
        {
            try
            {
                int iLast = Math.Min(vLength, iEd);
                int iSum = 0;
                int iCount = 0;
                byte cT;
                for (int j = iSt; j < iLast; j++)
                {
                    cT = vGrays[j];
                    if (cT <= upper)
                    {
                        iSum += cT;
                        iCount++;
                    }
                }
                if (iCount > 0)
                    avg = (byte)(iSum / iCount);
                else
                {
                    avg = 0;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                avg = 0;
                ShowException(ex);
                throw ex;
            }
        }

        /// <summary>
        /// Samples a column, one row per step via the rowpitch stride. len = wd - 2*inner, centred
        /// on pt.Y + shiftN, so wd = 11 and inner = 2 give 7 rows from shiftN - 3 to shiftN + 3. pt
        /// is a struct copy, so the caller's point is unchanged.
        /// </summary>
        private static void GrayAvgLocalDoubleCheckH(UTCommonDOTNET.ImgInfo info, int shiftN, Point pt, int wd, 
            int inner, byte[] vGrays, ref byte avgs)
        {
            int len = wd - inner - inner;
            pt.Y +=  shiftN - ((len - 1) >> 1);

            // A negative start is moved to row 0 without shortening the line. A line running past
            // the bottom is cut to height - pt.Y samples.
            if (pt.Y < 0)
                pt.Y = 0;
            if (pt.Y + len > info.height)
            {
                len -= len + pt.Y - info.height;
            }
            OpenShort.GrayLineAndAvg(info, info.rowpitch, pt, len, vGrays, ref avgs);
        }
        /// <summary>
        /// Horizontal counterpart of the column sampler. It steps one byte per sample along a row
        /// centred on pt.X + shiftN and clips against width the same way.
        /// </summary>
        private static void GrayAvgLocalDoubleCheckV(UTCommonDOTNET.ImgInfo info, int shiftN, Point pt, int wd,
            int inner, byte[] vGrays, ref byte avgs)
        {
            int len = wd - inner - inner;
            pt.X += shiftN - ((len - 1) >> 1);

            if (pt.X < 0)
                pt.X = 0;
            if (pt.X + len > info.width)
            {
                len -= len + pt.X - info.width;
            }
            OpenShort.GrayLineAndAvg(info, 1, pt, len, vGrays, ref avgs);
        }

        /// <summary>
        /// With the stride rowpitch - 1, each sample moves one row down and one column left.
        /// Starting offset rows down and offset columns right of the shifted point centres the line
        /// on (pt.X - shiftN, pt.Y + shiftN).
        /// </summary>
        private static void GrayAvgLocalDoubleCheck45(UTCommonDOTNET.ImgInfo info, int shiftN, Point pt, int wd,
            int inner, byte[] vGrays, ref byte avgs)
        {
            //45度, 左下點, 向 右上檢查 45度
            int len = wd - inner - inner;
            // x減, y加
            pt.Y += shiftN - ((len - 1) >> 1);
            pt.X -= shiftN - ((len - 1) >> 1);
            //x必須>0  

            if (pt.Y <= 0)
            {
                // A start above the image is walked along the diagonal to row 0. Moving |Y| rows
                // down also moves |Y| columns left, and those samples are dropped from len.
                pt.X += pt.Y;
                len += pt.Y;
                pt.Y = 0;
            }

            if (pt.X >= info.width)
            {
                // A start beyond the last column is moved down-left onto the last column. The
                // overshoot samples are dropped.
                int overshoot = pt.X - info.width + 1;
                pt.Y += overshoot;
                pt.X -= overshoot;
                len -= overshoot;
            }
            //y的檢查
            if (pt.Y + len >= info.height)
            {
                len -= (pt.Y + len - info.height + 1);
            }
            //x的檢查
            if (pt.X - len <= 0)
            {
                len -= len - pt.X;
            }

            OpenShort.GrayLineAndAvg(info, info.rowpitch - 1, pt, len, vGrays, ref avgs);
        }
        /// <summary>
        /// With the stride rowpitch + 1, each sample moves one row down and one column right,
        /// centring the line on (pt.X + shiftN, pt.Y + shiftN).
        /// </summary>
        private static void GrayAvgLocalDoubleCheck135(UTCommonDOTNET.ImgInfo info, int shiftN, Point pt, int wd,
            int inner, byte[] vGrays, ref byte avgs)
        {
            //135度, 左上點, 向 右下檢查 135度
            int len = wd - inner - inner;
            // xy加
            pt.Y += shiftN - ((len - 1) >> 1);
            pt.X += shiftN - ((len - 1) >> 1);
            //x必須>0  

            if (pt.Y <= 0)
            {
                // A start above or left of the image is walked down-right along the diagonal to
                // row 0 or column 0, and len loses the skipped samples.
                pt.X += -pt.Y;
                len += pt.Y;
                pt.Y = 0;
            }

            if (pt.X <= 0)
            {
                pt.Y += -pt.X;
                len += pt.X;
                pt.X = 0;
            }
            //y的檢查
            if (pt.Y + len >= info.height)
            {
                len -= (pt.Y + len - info.height + 1);
            }
            //x的檢查
            if (pt.X + len >= info.width)
            {
                len -= (pt.X + len - info.width + 1);
            }

            OpenShort.GrayLineAndAvg(info, info.rowpitch + 1, pt, len, vGrays, ref avgs);
        }
    }
}
