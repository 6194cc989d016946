/*
 * Grows a run of flagged points outward from a seed index j along a sampled width profile, then
 * measures average widths on each side of the run. Each method reads the inspected widths, the
 * golden reference widths and two per-point flag arrays (in range, defect). A rejected candidate
 * is reported by setting fDefWidth to 0. An accepted one returns its mean width, center, length,
 * summed deviation from the golden width and the two neighbour averages through ref parameters,
 * and moves j to the end of the right-hand reference window. WidthDefectCheck and
 * WidthInsufficientCheck share a contiguous growth rule, WidthExtraCheck and WidthExcessiveCheck
 * share a gap-tolerant one, and all but WidthInsufficientCheck first reject seeds where the golden
 * width changes sharply around j.
 */
using System;
using System.Collections.Generic;


namespace CyroTec
{
public partial class OpenShort
{
    /// <summary>
    /// Expands a run from seed j, one step per side per pass, admitting neighbour k when it is in
    /// range and either within 20% of the running mean width or a defect with positive width; each
    /// side stops at its first refusal. The run passes only with at least iLength points and no
    /// more normal points than defect points, and each reference average must then gather more than
    /// one sample. j and iDefLength are written only on success, while other outputs may hold
    /// partial values after a rejection.
    /// </summary>
    private static void WidthDefectCheck(OpenShort.PARAMINFO param, bool[] bWdInRange, bool[] bDefect, float[] fInspWidthList, List<float> fGoldenWidthList, int iNumPt, int iLength, ref float fDefWidth, ref float fLastWidthAvg, ref float fNextWidthAvg, ref int j, ref int iDefCenIndex, ref int iDefLength, ref float iDefArea)
    {
        try
        {
            // iCount and iDefCount both start at 1 because the seed counts as a defect point, so
            // iDefCount + iNormalCount always equals iCount in this method.
            int iStep = 1;
            int iCount = 1;
            int iDefCount = 1;
            int iNormalCount = 0;
            float fAvgWidth;
            bool bLeft = true;
            bool bRight = true;
            // iStart and iEnd always sit one index beyond the outermost admitted points, which
            // makes them the first candidates for the reference walks.
            int iStart = j - 1;
            int iEnd = j + 1;

            fDefWidth = fAvgWidth = fInspWidthList[j];
            // iDefArea sums |golden - inspected| only over admitted defect neighbours, so the
            // seed's own deviation is not included.
            iDefArea = 0f;

            // Neck test: compares golden widths iDENeckCheckPitch points on each side of j,
            // clamped to 1..iNumPt-2 so the first and last samples are never used. The seed is
            // rejected if either width exceeds the other times fDENeckWidthRate. For example, a
            // rate of 1.5 with golden widths 10 and 16 rejects, since 16 > 15.
            int iNeckStart = j - param.iDENeckCheckPitch;
            int iNeckEnd = j + param.iDENeckCheckPitch;
            if (iNeckStart <= 0)
                iNeckStart = 1;
            if (iNeckEnd >= iNumPt - 1)
                iNeckEnd = iNumPt - 2;
            if (fGoldenWidthList[iNeckStart] > fGoldenWidthList[iNeckEnd] * param.fDENeckWidthRate
                || fGoldenWidthList[iNeckEnd] > fGoldenWidthList[iNeckStart] * param.fDENeckWidthRate)
            {
                fDefWidth = 0f;
                return;
            }

            // If the seed itself is out of range the loop never runs, and the run is the seed
            // alone, which passes only when iLength is 1 or less. Each pass tries the left
            // neighbour and then the right one at the same distance iStep, so the right test
            // already sees a mean that includes this step's left sample.
            while (bWdInRange[j] && (bLeft || bRight))
            {
                if (j - iStep >= 0 && bLeft)
                {
                    int k = j - iStep;
                    // The relative test divides by the running mean. If that mean is 0, the float
                    // result is Infinity or NaN and the comparison is false, so only the
                    // positive-width defect clause can admit k.
                    if (bWdInRange[k] && (Math.Abs(fInspWidthList[k] - fAvgWidth) / fAvgWidth < 0.2f || (bDefect[k] && fInspWidthList[k] > 0f)))
                    {
                        if (bDefect[k])
                        {
                            iDefCount++;
                            iDefArea += Math.Abs(fGoldenWidthList[k] - fInspWidthList[k]);
                        }
                        else
                        {
                            iNormalCount++;
                        }
                        iCount++;
                        fDefWidth += fInspWidthList[k];
                        // Example: a seed of 10 and a left neighbour of 11 give a mean of 10.5. A
                        // right neighbour of 12.5 is then 2/10.5 ≈ 0.19 away and is admitted,
                        // while 13 (≈ 0.24) ends the right side unless it is a defect.
                        fAvgWidth = fDefWidth / iCount;
                        iStart = k - 1;
                    }
                    else
                    {
                        // A side stops for good at its first refusal, so the admitted points are
                        // contiguous on both sides of j.
                        bLeft = false;
                    }
                }
                else
                {
                    bLeft = false;
                }

                if (j + iStep < iNumPt && bRight)
                {
                    int k = j + iStep;
                    if (bWdInRange[k] && (Math.Abs(fInspWidthList[k] - fAvgWidth) / fAvgWidth < 0.2f || (bDefect[k] && fInspWidthList[k] > 0f)))
                    {
                        if (bDefect[k])
                        {
                            iDefCount++;
                            iDefArea += Math.Abs(fGoldenWidthList[k] - fInspWidthList[k]);
                        }
                        else
                        {
                            iNormalCount++;
                        }
                        iCount++;
                        fDefWidth += fInspWidthList[k];
                        fAvgWidth = fDefWidth / iCount;
                        iEnd = k + 1;
                    }
                    else
                    {
                        bRight = false;
                    }
                }
                else
                {
                    bRight = false;
                }
                iStep++;
            }

            // Example with iLength 3: two defect points plus one normal point pass, while one
            // defect with two normal points fails, as does any run shorter than iLength.
            if (!(iDefCount + iNormalCount >= iLength && iDefCount >= iNormalCount))
            {
                fDefWidth = 0f;
                return;
            }

            // The admitted count equals iCount here, so this is the plain mean of every admitted
            // width, the seed included.
            fDefWidth /= (iDefCount + iNormalCount);
            // Midpoint of the exclusive bounds; for example, a run covering 8..13 gives iStart 7,
            // iEnd 14 and a center of (7+14)>>1 = 10.
            iDefCenIndex = (iStart + iEnd) >> 1;

            iCount = 0;
            fLastWidthAvg = 0f;
            // Walks left from the run over in-range, non-defect points. After the first iLength
            // samples it continues only while the golden width stays within 1 of the golden width
            // at the center, and any defect or out-of-range point ends the walk at once.
            while (iStart >= 0
                && (iCount < iLength || Math.Abs(fGoldenWidthList[iStart] - fGoldenWidthList[iDefCenIndex]) <= 1f)
                && bWdInRange[iStart] && !bDefect[iStart])
            {
                fLastWidthAvg += fInspWidthList[iStart];
                iStart--;
                iCount++;
            }
            // One sample or none is not enough for a reference average, so the whole candidate is
            // rejected and fLastWidthAvg is left holding an undivided sum.
            if (iCount > 1)
            {
                fLastWidthAvg /= iCount;
            }
            else
            {
                fDefWidth = 0f;
                return;
            }

            iCount = 0;
            fNextWidthAvg = 0f;
            // The same walk mirrored to the right, starting at iEnd and stopping at iNumPt.
            while (iEnd < iNumPt
                && (iCount < iLength || Math.Abs(fGoldenWidthList[iEnd] - fGoldenWidthList[iDefCenIndex]) <= 1f)
                && bWdInRange[iEnd] && !bDefect[iEnd])
            {
                fNextWidthAvg += fInspWidthList[iEnd];
                iEnd++;
                iCount++;
            }
            if (iCount > 1)
            {
                fNextWidthAvg /= iCount;
            }
            else
            {
                fDefWidth = 0f;
                return;
            }

            // j advances past the right reference window, not just past the run, because iEnd is
            // now the first index the right walk did not take.
            j = iEnd;
            iDefLength = iDefCount + iNormalCount;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Follows the flow of WidthDefectCheck with a looser growth rule. A neighbour needs a positive
    /// golden width plus either 20% closeness or a defect flag, and its own width may be 0. Each
    /// side survives one refusal and stops at the second since its last admitted defect. The mean
    /// width uses only the seed and the neighbours wider than the seed.
    /// </summary>
    private static void WidthExtraCheck(OpenShort.PARAMINFO param, bool[] bWdInRange, bool[] bDefect, float[] fInspWidthList, List<int> iDir, List<float> fGoldenWidthList, int iNumPt, int iLength, ref float fDefWidth, ref float fLastWidthAvg, ref float fNextWidthAvg, ref int j, ref int iDefCenIndex, ref int iDefLength, ref float iDefArea)
    {
        try
        {
            int iStep = 1;
            // Here iCount counts only the samples that enter the width mean, independently of
            // iDefCount + iNormalCount, and a zero-width seed starts it at 0.
            int iCount = 0;
            int iDefCount = 1;
            int iNormalCount = 0;
            float fAvgWidth;
            bool bLeft = true;
            bool bRight = true;
            int iStart = j - 1;
            int iEnd = j + 1;

            fDefWidth = fAvgWidth = fInspWidthList[j];
            if (fAvgWidth > 0f)
                iCount = 1;
            iDefArea = 0f;

            int iNeckStart = j - param.iDENeckCheckPitch;
            int iNeckEnd = j + param.iDENeckCheckPitch;
            if (iNeckStart <= 0)
                iNeckStart = 1;
            if (iNeckEnd >= iNumPt - 1)
                iNeckEnd = iNumPt - 2;
            if (fGoldenWidthList[iNeckStart] > fGoldenWidthList[iNeckEnd] * param.fDENeckWidthRate
                || fGoldenWidthList[iNeckEnd] > fGoldenWidthList[iNeckStart] * param.fDENeckWidthRate)
            {
                fDefWidth = 0f;
                return;
            }

            // Per-side miss counters are reset only when a defect is admitted, so two refusals
            // with only normal points between them still stop that side.
            int iRightMiss = 0;
            int iLeftMiss = 0;
            while (bWdInRange[j] && (bLeft || bRight))
            {
                if (j - iStep >= 0 && bLeft)
                {
                    int k = j - iStep;
                    // Unlike WidthDefectCheck, a defect point is admitted even with zero inspected
                    // width, but a point with a nonpositive golden width is always refused.
                    if (bWdInRange[k] && (Math.Abs(fInspWidthList[k] - fAvgWidth) / fAvgWidth < 0.2f || bDefect[k]) && fGoldenWidthList[k] > 0f)
                    {
                        if (bDefect[k])
                        {
                            iDefCount++;
                            iDefArea += Math.Abs(fGoldenWidthList[k] - fInspWidthList[k]);
                            iLeftMiss = 0;
                        }
                        else
                        {
                            iNormalCount++;
                        }
                        // Only widths above the seed's width enter the mean, so fAvgWidth and the
                        // 20% test follow the wider samples. For example, a seed of 8 with a left
                        // neighbour of 9 gives a mean of 8.5. A following right neighbour of 7
                        // (1.5/8.5 ≈ 0.18) is admitted and counted in the run length, but it stays
                        // out of the mean.
                        if (fInspWidthList[k] > 0f && fInspWidthList[k] > fInspWidthList[j])
                        {
                            iCount++;
                            fDefWidth += fInspWidthList[k];
                            fAvgWidth = fDefWidth / iCount;
                        }
                        // iStart moves only on admission. If the next step admits after a single
                        // refusal, the refused point ends up inside the run bounds.
                        iStart = k - 1;
                    }
                    else
                    {
                        // For example, a refusal at distance 3 followed by an admitted defect at
                        // distance 4 resets the counter, so the one-point gap is bridged.
                        iLeftMiss++;
                        if (iLeftMiss == 2)
                            bLeft = false;
                    }
                }
                else
                {
                    bLeft = false;
                }

                if (j + iStep < iNumPt && bRight)
                {
                    int k = j + iStep;
                    if (bWdInRange[k] && (Math.Abs(fInspWidthList[k] - fAvgWidth) / fAvgWidth < 0.2f || bDefect[k]) && fGoldenWidthList[k] > 0f)
                    {
                        if (bDefect[k])
                        {
                            iDefCount++;
                            iDefArea += Math.Abs(fGoldenWidthList[k] - fInspWidthList[k]);
                            iRightMiss = 0;
                        }
                        else
                        {
                            iNormalCount++;
                        }
                        if (fInspWidthList[k] > 0f && fInspWidthList[k] > fInspWidthList[j])
                        {
                            iCount++;
                            fDefWidth += fInspWidthList[k];
                            fAvgWidth = fDefWidth / iCount;
                        }
                        iEnd = k + 1;
                    }
                    else
                    {
                        iRightMiss++;
                        if (iRightMiss == 2)
                            bRight = false;
                    }
                }
                else
                {
                    bRight = false;
                }
                iStep++;
            }

            if (!(iDefCount + iNormalCount >= iLength && iDefCount >= iNormalCount))
            {
                fDefWidth = 0f;
                return;
            }

            // Divides by the number of averaged samples rather than by the run length used in
            // WidthDefectCheck.
            fDefWidth /= iCount;
            iDefCenIndex = (iStart + iEnd) >> 1;

            iCount = 0;
            fLastWidthAvg = 0f;
            while (iStart >= 0
                && (iCount < iLength || Math.Abs(fGoldenWidthList[iStart] - fGoldenWidthList[iDefCenIndex]) <= 1f)
                && bWdInRange[iStart] && !bDefect[iStart])
            {
                // Zero-width points do not end the reference walk; they are stepped over without
                // entering either the sum or the iCount that the iLength limit uses.
                if (fInspWidthList[iStart] > 0f)
                {
                    fLastWidthAvg += fInspWidthList[iStart];
                    iCount++;
                }
                iStart--;
            }
            if (iCount > 1)
            {
                fLastWidthAvg /= iCount;
            }
            else
            {
                fDefWidth = 0f;
                return;
            }

            iCount = 0;
            fNextWidthAvg = 0f;
            while (iEnd < iNumPt
                && (iCount < iLength || Math.Abs(fGoldenWidthList[iEnd] - fGoldenWidthList[iDefCenIndex]) <= 1f)
                && bWdInRange[iEnd] && !bDefect[iEnd])
            {
                if (fInspWidthList[iEnd] > 0f)
                {
                    fNextWidthAvg += fInspWidthList[iEnd];
                    iCount++;
                }
                iEnd++;
            }
            if (iCount > 1)
            {
                fNextWidthAvg /= iCount;
            }
            else
            {
                fDefWidth = 0f;
                return;
            }

            // As in the other methods, the caller's index resumes at the first point beyond the
            // right reference window.
            j = iEnd;
            iDefLength = iDefCount + iNormalCount;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Matches WidthDefectCheck step for step except that there is no neck test on the golden
    /// widths, so every seed goes straight to run growth.
    /// </summary>
    private static void WidthInsufficientCheck(OpenShort.PARAMINFO param, bool[] bWdInRange, bool[] bDefect, float[] fInspWidthList, List<float> fGoldenWidthList, int iNumPt, int iLength, ref float fDefWidth, ref float fLastWidthAvg, ref float fNextWidthAvg, ref int j, ref int iDefCenIndex, ref int iDefLength, ref float iDefArea)
    {
        try
        {
            int iStep = 1;
            int iCount = 1;
            int iDefCount = 1;
            int iNormalCount = 0;
            float fAvgWidth;
            bool bLeft = true;
            bool bRight = true;
            int iStart = j - 1;
            int iEnd = j + 1;

            // The seed supplies both the starting sum and the starting mean for the 20% closeness
            // test.
            fDefWidth = fAvgWidth = fInspWidthList[j];
            iDefArea = 0f;

            while (bWdInRange[j] && (bLeft || bRight))
            {
                if (j - iStep >= 0 && bLeft)
                {
                    int k = j - iStep;
                    if (bWdInRange[k] && (Math.Abs(fInspWidthList[k] - fAvgWidth) / fAvgWidth < 0.2f || (bDefect[k] && fInspWidthList[k] > 0f)))
                    {
                        if (bDefect[k])
                        {
                            iDefCount++;
                            iDefArea += Math.Abs(fGoldenWidthList[k] - fInspWidthList[k]);
                        }
                        else
                        {
                            iNormalCount++;
                        }
                        iCount++;
                        fDefWidth += fInspWidthList[k];
                        fAvgWidth = fDefWidth / iCount;
                        iStart = k - 1;
                    }
                    else
                    {
                        bLeft = false;
                    }
                }
                else
                {
                    bLeft = false;
                }

                if (j + iStep < iNumPt && bRight)
                {
                    int k = j + iStep;
                    // The right side applies the same contiguous rule, so one refusal closes it
                    // even if later points would qualify.
                    if (bWdInRange[k] && (Math.Abs(fInspWidthList[k] - fAvgWidth) / fAvgWidth < 0.2f || (bDefect[k] && fInspWidthList[k] > 0f)))
                    {
                        if (bDefect[k])
                        {
                            iDefCount++;
                            iDefArea += Math.Abs(fGoldenWidthList[k] - fInspWidthList[k]);
                        }
                        else
                        {
                            iNormalCount++;
                        }
                        iCount++;
                        fDefWidth += fInspWidthList[k];
                        fAvgWidth = fDefWidth / iCount;
                        iEnd = k + 1;
                    }
                    else
                    {
                        bRight = false;
                    }
                }
                else
                {
                    bRight = false;
                }
                iStep++;
            }

            // The acceptance rule is unchanged: at least iLength points, with defect points not
            // outnumbered by normal points.
            if (!(iDefCount + iNormalCount >= iLength && iDefCount >= iNormalCount))
            {
                fDefWidth = 0f;
                return;
            }

            // A mean over all admitted widths; for example, a seed of 10 with neighbours 9 and 11
            // gives 30 / 3 = 10.
            fDefWidth /= (iDefCount + iNormalCount);
            iDefCenIndex = (iStart + iEnd) >> 1;

            iCount = 0;
            fLastWidthAvg = 0f;
            // This reference walk counts every taken point, zero widths included, unlike the
            // positive-only walks of the gap-tolerant methods.
            while (iStart >= 0
                && (iCount < iLength || Math.Abs(fGoldenWidthList[iStart] - fGoldenWidthList[iDefCenIndex]) <= 1f)
                && bWdInRange[iStart] && !bDefect[iStart])
            {
                fLastWidthAvg += fInspWidthList[iStart];
                iStart--;
                iCount++;
            }
            if (iCount > 1)
            {
                fLastWidthAvg /= iCount;
            }
            else
            {
                fDefWidth = 0f;
                return;
            }

            iCount = 0;
            fNextWidthAvg = 0f;
            while (iEnd < iNumPt
                && (iCount < iLength || Math.Abs(fGoldenWidthList[iEnd] - fGoldenWidthList[iDefCenIndex]) <= 1f)
                && bWdInRange[iEnd] && !bDefect[iEnd])
            {
                fNextWidthAvg += fInspWidthList[iEnd];
                iEnd++;
                iCount++;
            }
            // The right reference window also needs at least two samples before the candidate is
            // reported.
            if (iCount > 1)
            {
                fNextWidthAvg /= iCount;
            }
            else
            {
                fDefWidth = 0f;
                return;
            }

            j = iEnd;
            iDefLength = iDefCount + iNormalCount;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }

    /// <summary>
    /// Follows WidthExtraCheck line for line: the neck test, gap-tolerant growth with misses reset
    /// only by defects, a mean over the seed and wider samples, and positive-only reference
    /// averages.
    /// </summary>
    private static void WidthExcessiveCheck(OpenShort.PARAMINFO param, bool[] bWdInRange, bool[] bDefect, float[] fInspWidthList, List<int> iDir, List<float> fGoldenWidthList, int iNumPt, int iLength, ref float fDefWidth, ref float fLastWidthAvg, ref float fNextWidthAvg, ref int j, ref int iDefCenIndex, ref int iDefLength, ref float iDefArea)
    {
        try
        {
            int iStep = 1;
            int iCount = 0;
            int iDefCount = 1;
            int iNormalCount = 0;
            float fAvgWidth;
            bool bLeft = true;
            bool bRight = true;
            int iStart = j - 1;
            int iEnd = j + 1;

            // A seed of width 0 leaves iCount at 0, so only wider neighbours can contribute to the
            // mean.
            fDefWidth = fAvgWidth = fInspWidthList[j];
            if (fAvgWidth > 0f)
                iCount = 1;
            iDefArea = 0f;

            int iNeckStart = j - param.iDENeckCheckPitch;
            int iNeckEnd = j + param.iDENeckCheckPitch;
            if (iNeckStart <= 0)
                iNeckStart = 1;
            if (iNeckEnd >= iNumPt - 1)
                iNeckEnd = iNumPt - 2;
            if (fGoldenWidthList[iNeckStart] > fGoldenWidthList[iNeckEnd] * param.fDENeckWidthRate
                || fGoldenWidthList[iNeckEnd] > fGoldenWidthList[iNeckStart] * param.fDENeckWidthRate)
            {
                fDefWidth = 0f;
                return;
            }

            int iRightMiss = 0;
            int iLeftMiss = 0;
            while (bWdInRange[j] && (bLeft || bRight))
            {
                if (j - iStep >= 0 && bLeft)
                {
                    int k = j - iStep;
                    if (bWdInRange[k] && (Math.Abs(fInspWidthList[k] - fAvgWidth) / fAvgWidth < 0.2f || bDefect[k]) && fGoldenWidthList[k] > 0f)
                    {
                        if (bDefect[k])
                        {
                            iDefCount++;
                            iDefArea += Math.Abs(fGoldenWidthList[k] - fInspWidthList[k]);
                            iLeftMiss = 0;
                        }
                        else
                        {
                            iNormalCount++;
                        }
                        if (fInspWidthList[k] > 0f && fInspWidthList[k] > fInspWidthList[j])
                        {
                            iCount++;
                            fDefWidth += fInspWidthList[k];
                            fAvgWidth = fDefWidth / iCount;
                        }
                        iStart = k - 1;
                    }
                    else
                    {
                        iLeftMiss++;
                        if (iLeftMiss == 2)
                            bLeft = false;
                    }
                }
                else
                {
                    bLeft = false;
                }

                if (j + iStep < iNumPt && bRight)
                {
                    int k = j + iStep;
                    if (bWdInRange[k] && (Math.Abs(fInspWidthList[k] - fAvgWidth) / fAvgWidth < 0.2f || bDefect[k]) && fGoldenWidthList[k] > 0f)
                    {
                        if (bDefect[k])
                        {
                            iDefCount++;
                            iDefArea += Math.Abs(fGoldenWidthList[k] - fInspWidthList[k]);
                            iRightMiss = 0;
                        }
                        else
                        {
                            iNormalCount++;
                        }
                        // The comparison is always against the fixed seed width fInspWidthList[j],
                        // while fAvgWidth moves as wider samples are added.
                        if (fInspWidthList[k] > 0f && fInspWidthList[k] > fInspWidthList[j])
                        {
                            iCount++;
                            fDefWidth += fInspWidthList[k];
                            fAvgWidth = fDefWidth / iCount;
                        }
                        iEnd = k + 1;
                    }
                    else
                    {
                        // The second refusal on this side since its last admitted defect closes
                        // the right side; admitted normal points do not clear the count.
                        iRightMiss++;
                        if (iRightMiss == 2)
                            bRight = false;
                    }
                }
                else
                {
                    bRight = false;
                }
                iStep++;
            }

            if (!(iDefCount + iNormalCount >= iLength && iDefCount >= iNormalCount))
            {
                fDefWidth = 0f;
                return;
            }

            // The divisor counts the seed (when positive) and every admitted neighbour wider than
            // the seed, whatever its defect flag.
            fDefWidth /= iCount;
            iDefCenIndex = (iStart + iEnd) >> 1;

            iCount = 0;
            fLastWidthAvg = 0f;
            while (iStart >= 0
                && (iCount < iLength || Math.Abs(fGoldenWidthList[iStart] - fGoldenWidthList[iDefCenIndex]) <= 1f)
                && bWdInRange[iStart] && !bDefect[iStart])
            {
                // Only positive widths are summed and counted, so the more-than-one test below
                // needs at least two nonzero samples on the left.
                if (fInspWidthList[iStart] > 0f)
                {
                    fLastWidthAvg += fInspWidthList[iStart];
                    iCount++;
                }
                iStart--;
            }
            if (iCount > 1)
            {
                fLastWidthAvg /= iCount;
            }
            else
            {
                fDefWidth = 0f;
                return;
            }

            iCount = 0;
            fNextWidthAvg = 0f;
            while (iEnd < iNumPt
                && (iCount < iLength || Math.Abs(fGoldenWidthList[iEnd] - fGoldenWidthList[iDefCenIndex]) <= 1f)
                && bWdInRange[iEnd] && !bDefect[iEnd])
            {
                if (fInspWidthList[iEnd] > 0f)
                {
                    fNextWidthAvg += fInspWidthList[iEnd];
                    iCount++;
                }
                iEnd++;
            }
            if (iCount > 1)
            {
                fNextWidthAvg /= iCount;
            }
            else
            {
                fDefWidth = 0f;
                return;
            }

            // On success the run length returned is the number of admitted points, which can be
            // smaller than iEnd - iStart when gaps were bridged.
            j = iEnd;
            iDefLength = iDefCount + iNormalCount;
        }
        catch (Exception ex)
        {
            throw ex;
        }
    }
}
}
