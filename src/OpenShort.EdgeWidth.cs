/*
 * Finds edges and widths along one-dimensional gray profiles, where each sample is one byte.
 * SpaceEdgeSubPixel turns a profile into a list of sub-pixel edge positions with signed strengths:
 * positive for bright-to-dark edges and negative for dark-to-bright ones. LineEdgeWidthDecision or
 * SpaceEdgeWidthDecision then picks a start edge and an end edge around a middle index and
 * compares their distance with an expected width, using dent and extra ratios. BinaryWidth and
 * BinarySpace instead threshold the profile and measure the bright or dark run closest to a golden
 * width. The BoundaryProtection methods clip a scan's start point and length to the image before
 * pixels are read, and GaugeExtRangeCheck adjusts gauge extension counts from a cached pair of
 * limits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using UTImgProc;

namespace CyroTec
{
    public partial class OpenShort
    {
        // vGrays: 項目組收圖我設計的取vGrays方式是把ROI範圍內要找open/short的區域豎直投影(等於是對答案自動抓pitch且安全的投影)，
        //             此mode是對剛剛投影完的結果找edge
        private static int SpaceEdgeSubPixel(byte[] vGrays, int vLength, int iCalcuMethod, int tolr, int uplimit, int[] firder,
            ref float[] edge, ref int[] str, ref int ct)
        {
            // Returns the index in edge[] of the falling-edge entry nearest to and left of the
            // profile middle; ct receives the total edge count. edge[] and str[] must hold at
            // least vLength/2 entries and firder[] at least vLength, and all three are
            // overwritten. Profiles shorter than 4 samples give 0 with ct 0.
            try
            {
                // Below four samples there is no interior point with two neighbours to take a
                // derivative from, so nothing is scanned.
                if (vLength < 4)
                {
                    ct = 0;
                    return 0;
                }

                // i_Makr marks the first index of the current derivative run and e_Makr holds its
                // area after the tolr offset. c_Makr records whether any sample in the run reached
                // iDetectTol, and ct_uh_ptst is the falling-edge index that will be returned.
                int i_Makr = 0, e_Makr = 0, j_Temp = 0, c_Makr = 0, ct_uh_ptst = 0;
                int mid = vLength >> 1;

                float mid_distance = 10000;

                float st = 0;


                // si records the sign of the last run that crossed tolr (true for falling) and
                // persists through dead-band samples. first becomes true once a falling edge has
                // been recorded.
                bool si = false, first = false;

                // p, q and r form a sliding window, so at step j p holds vGrays[j-1] and r holds
                // vGrays[j+1]. The derivative is a central difference that skips the centre
                // sample.
                byte p = vGrays[0], q = vGrays[1], r;

                i_Makr = 1;
                ct = 0;
                // iDetectTol is the minimum thresholded derivative that at least one sample must
                // reach for a run to count as an edge; spaceThre is the minimum run area.
                int iDetectTol = 10;
                int spaceThre = 0;

                // Only interior samples get a derivative; firder[0] and firder[vLength-1] are
                // never written here and keep whatever the caller left in them.
                for (int j = 1; j < vLength - 1; j++)
                {
                    r = vGrays[j + 1];
                    // A neighbour brighter than uplimit gives a zero derivative without closing
                    // the current run. If no area has been gathered yet, the run start moves past
                    // this sample so saturated samples cannot begin an edge.
                    if (p > uplimit || r > uplimit)
                    {
                        firder[j] = 0;
                        // The window still advances on the skip path, otherwise p and r would
                        // drift away from j-1 and j+1.
                        p = q;
                        q = r;
                        if (e_Makr == 0)
                            i_Makr = j + 1;
                        continue;
                    }

                    // Positive when the left neighbour is brighter, so a bright-to-dark transition
                    // gives positive values; for example p 200 and r 80 give 120.
                    firder[j] = j_Temp = p - r;

                    p = q;
                    q = r;

                    // Falling sample. If the previous run was rising, that run is closed and
                    // stored as an edge before this sample starts a new run.
                    if (j_Temp >= tolr)
                    {
                        if (si != true)
                        {
                            // A run is kept only if it had a strong sample, its area meets
                            // spaceThre and it did not start at j-1. That last test drops a run
                            // made of a single derivative sample.
                            if (c_Makr != 0 && e_Makr >= spaceThre && (i_Makr != (j - 1)))
                            {
                                // Rising runs are stored with negative strength, so the sign in
                                // str carries the edge polarity to the width decisions.
                                str[ct] = -e_Makr;
                                if (iCalcuMethod == 0)
                                {
                                    // Method 0 places the edge where the cumulative run area
                                    // reaches half of e_Makr, interpolated inside the crossing
                                    // sample; a rising run's firder entries are negated here. For
                                    // run magnitudes 2, 6, 2 at indexes 5 to 7, half is 5. The
                                    // walk stops at index 6 with a cumulative 8, and the edge is 6
                                    // + 1 - (8 - 5) / 6 = 6.5.
                                    e_Makr = e_Makr >> 1;

                                    int temp = -firder[i_Makr];
                                    while (temp < e_Makr)
                                    {
                                        i_Makr++;
                                        temp -= firder[i_Makr];
                                    }

                                    temp -= e_Makr;
                                    int tempd = -firder[i_Makr];
                                    // Guards the division when the crossing sample holds zero,
                                    // which a saturated sample inside the run can produce.
                                    if (tempd == 0) tempd = 1;
                                    edge[ct] = i_Makr + 1 - (float)temp / tempd;
                                }
                                else if (iCalcuMethod == 1)
                                {
                                    // Method 1 takes the centroid of derivative magnitudes from
                                    // the run start up to, but not including, j; for the 2, 6, 2
                                    // run above it gives 6.0. Any other iCalcuMethod leaves
                                    // edge[ct] unwritten while ct still advances.
                                    edge[ct] = ExpectedValue(firder, i_Makr, j);
                                }
                                ct++;
                            }

                            // The new run begins at this sample, and its area and strength flag
                            // start over.
                            i_Makr = j;
                            e_Makr = 0;
                            c_Makr = 0;
                        }
                        // The stored derivative is reduced by tolr, so only the part above the
                        // threshold counts toward area and position; a raw 25 with tolr 5 stores
                        // 20.
                        firder[j] = j_Temp -= tolr;
                        e_Makr += j_Temp;
                        si = true;

                        // One sample at or above iDetectTol after the offset is enough to make the
                        // whole run count.
                        if (j_Temp >= iDetectTol) c_Makr = 1;
                    }
                    else if (j_Temp <= -tolr)
                    {
                        // Rising sample. A falling run in progress is closed first; being
                        // bright-to-dark, it also competes for the returned index.
                        if (si)
                        {
                            if (c_Makr != 0 && e_Makr >= spaceThre && (i_Makr != (j - 1)))
                            {
                                str[ct] = e_Makr;
                                // st keeps the run start for the mid comparison in case
                                // iCalcuMethod is neither 0 nor 1.
                                st = i_Makr;
      
                                if (iCalcuMethod == 0)
                                {
                                    // Same half-area placement as the rising case, applied to the
                                    // positive derivative values of a falling run.
                                    e_Makr = e_Makr >> 1;

                                    int temp = firder[i_Makr];
                                    while (temp < e_Makr)
                                    {
                                        i_Makr++;
                                        temp += firder[i_Makr];
                                    }

                                    temp -= e_Makr;
                                    int tempd = firder[i_Makr];
                                    if (tempd == 0) tempd = 1;
                                    st = i_Makr + 1 - (float)temp / tempd;
                                    edge[ct] = st;

                                }
                                else if (iCalcuMethod == 1)
                                {
                                    st = ExpectedValue(firder, i_Makr, j);
                                    edge[ct] = st;
                                }

                                // The first falling edge is taken whatever side of mid it lies on.
                                // Later ones replace it only if they lie left of mid and closer.
                                // If that first edge is right of mid, mid_distance is negative and
                                // no later edge can displace it.
                                if (first)
                                {
                                    if ((mid - st < mid_distance) && (st < mid))
                                    {
                                        mid_distance = mid - st;
                                        ct_uh_ptst = ct;
                                    }
                                }
                                else
                                {
                                    first = true;
                                    mid_distance = mid - st;
                                    ct_uh_ptst = ct;
                                }

                                ct++;

                            }
                            // The run start resets whether or not the closed run was kept.
                            i_Makr = j;
                            e_Makr = 0;
                            c_Makr = 0;
                        }
                        // The offset moves the value toward zero: a raw -25 with tolr 5 stores -20
                        // and adds 20 to e_Makr, so the area stays positive for both polarities.
                        firder[j] = j_Temp += tolr;
                        e_Makr -= j_Temp;
                        si = false;

                        if (-j_Temp >= iDetectTol) c_Makr = 1;
                    }
                    else
                    {
                        // A sample inside the dead band ends any run. The run is closed as an edge
                        // of the polarity held in si, under the same tests as above.
                        if (c_Makr != 0 && e_Makr >= spaceThre && (i_Makr != (j - 1)))
                        {
                            if (si)
                            {
                                str[ct] = e_Makr;
                                st = i_Makr;

                                if (iCalcuMethod == 0)
                                {
                                    e_Makr = e_Makr >> 1;

                                    int temp = firder[i_Makr];
                                    while (temp < e_Makr)
                                    {
                                        i_Makr++;
                                        temp += firder[i_Makr];
                                    }

                                    temp -= e_Makr;
                                    int tempd = firder[i_Makr];
                                    if (tempd == 0) tempd = 1;
                                    st = i_Makr + 1 - (float)temp / tempd;
                                    edge[ct] = st;
                                }
                                else if (iCalcuMethod == 1)
                                {
                                    st = ExpectedValue(firder, i_Makr, j);
                                    edge[ct] = st;
                                }

                                if (first)
                                {
                                    if ((mid - st < mid_distance) && (st < mid))
                                    {
                                        mid_distance = mid - st;
                                        ct_uh_ptst = ct;
                                    }
                                }
                                else
                                {
                                    first = true;
                                    mid_distance = mid - st;
                                    ct_uh_ptst = ct;
                                }

                                ct++;
                            }
                            else
                            {
                                str[ct] = -e_Makr;

                                if (iCalcuMethod == 0)
                                {
                                    e_Makr = e_Makr >> 1;

                                    int temp = -firder[i_Makr];
                                    while (temp < e_Makr)
                                    {
                                        i_Makr++;
                                        temp -= firder[i_Makr];
                                    }

                                    temp -= e_Makr;
                                    int tempd = -firder[i_Makr];
                                    if (tempd == 0) tempd = 1;
                                    edge[ct] = i_Makr + 1 - (float)temp / tempd;
                                }
                                else if (iCalcuMethod == 1)
                                {
                                    edge[ct] = ExpectedValue(firder, i_Makr, j);
                                }

                                ct++;
                            }
                        }
                        // The next run can only start after this dead-band sample, so i_Makr
                        // points one past it.
                        i_Makr = j + 1;
                        e_Makr = 0;
                        c_Makr = 0;
                    }

                }

                // A run still open at the end of the profile is closed only if a falling edge was
                // already found and the run did not start at vLength-2. Edges closed here never
                // change the returned index.
                if (c_Makr != 0 && e_Makr >= spaceThre && first != false && (i_Makr != (vLength - 2)))
                {
                    if (si)
                    {
                        str[ct] = e_Makr;

                        if (iCalcuMethod == 0)
                        {
                            e_Makr = e_Makr >> 1;

                            int temp = firder[i_Makr];
                            while (temp < e_Makr)
                            {
                                i_Makr++;
                                temp += firder[i_Makr];
                            }

                            temp -= e_Makr;
                            int tempd = firder[i_Makr];
                            if (tempd == 0) tempd = 1;
                            edge[ct] = i_Makr + 1 - (float)temp / tempd;
                        }
                        else if (iCalcuMethod == 1)
                        {
                            // The centroid range ends at vLength-1, one past the last index the
                            // loop could have written.
                            edge[ct] = ExpectedValue(firder, i_Makr, vLength - 1);
                        }
                        ct++;
                    }
                    else
                    {
                        str[ct] = -e_Makr;

                        if (iCalcuMethod == 0)
                        {
                            e_Makr = e_Makr >> 1;

                            int temp = -firder[i_Makr];
                            while (temp < e_Makr)
                            {
                                i_Makr++;
                                temp -= firder[i_Makr];
                            }

                            temp -= e_Makr;
                            int tempd = -firder[i_Makr];
                            if (tempd == 0) tempd = 1;
                            edge[ct] = i_Makr + 1 - (float)temp / tempd;
                        }
                        else if (iCalcuMethod == 1)
                        {
                            edge[ct] = ExpectedValue(firder, i_Makr, vLength - 1);
                        }
                        ct++;
                    }
                }

                // Stays 0 when no falling edge was recorded, which is also the index of the first
                // edge in the list.
                return ct_uh_ptst;
            }
            catch (Exception err)
            {
                // The exception is reported and then rethrown to the caller.
                ShowException(err);
                throw err;
            }
        }

        /// <summary>
        /// Chooses a dark-to-bright start edge at or below index mid and a bright-to-dark end edge
        /// above it, using the signed strengths in str. Returns the distance between their
        /// positions in edge and sets the defect flags against fWidth. mid and numEdge index the
        /// edge list, not pixels, so mid must be below numEdge. The flags are only ever set true,
        /// or bWdInRange false; the one exception is fWidth &lt;= 0, which clears both defect
        /// flags. The caller therefore supplies their starting values.
        /// </summary>
        private static float LineEdgeWidthDecision(PARAMINFO param, float[] edge, int[] str, int numEdge, int mid, bool bSide, 
            float fWidth, float fDentRatio, float fExtraRatio, ref int sto, ref int edo, 
            ref bool bWdInRange, ref bool bWdDeftDent, ref bool bWdDeftExtra)
        {
            try
            {
                float edgewidth = 0;

                int temp1 = 0;
                int temp2 = 0;
                int difference = 0;
                int ntemp = 0;
                int ntemp1 = 0;
                int ntemp_start1 = 0;
                int ntemp_start2 = 0;

                int values;

                bool first1 = false;
                bool first2 = false;

                // -1 tells the caller that no start/end pair was judged against a width.
                sto = -1;
                edo = -1;

                // Fewer than two edges cannot form a width.
                if (numEdge > 1)
                {
                    // 尋找最後一個負數str作開始
                    int i = mid;
                    // Scanning down from mid, temp1 holds the strongest falling edge and temp2 the
                    // strongest rising edge seen so far. A rising edge replaces the choice only
                    // when it sets a new maximum and its gap to the strongest falling edge beats
                    // the best gap. Over str 30, -20, -50 downward, -20 is taken first with gap
                    // 10, then -50 becomes the start with gap 20.
                    temp1 = 0;
                    temp2 = 0;
                    while (i >= 0)
                    {
                        // str[mid] itself is examined in this pass, so a rising edge at mid can
                        // become the start.
                        values = str[i];
                        if (values < 0)
                        {
                            if (first1 == false)
                            {
                                ntemp_start1 = -values;
                                ntemp = i;
                                first1 = true;
                            }

                            if (-values > temp2)
                            {
                                temp2 = -values;

                                {
                                    if (Math.Abs(temp1 - temp2) > difference)
                                    {
                                        difference = Math.Abs(temp1 - temp2);
                                        ntemp = i;
                                        ntemp_start1 = -values;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (values > temp1)
                                temp1 = values;
                        }

                        i--;
                    }

                    // 尋找第一個正數str作結束
                    i = mid + 1;
                    // The end search resets its maxima and gap and mirrors the start search, with
                    // polarities swapped, from mid+1 upward.
                    difference = 0;
                    temp1 = 0;
                    temp2 = 0;
                    while (i <= (numEdge - 1))
                    {
                        values = str[i];
                        if (values > 0)
                        {
                            if (first2 == false)
                            {
                                ntemp_start2 = values;
                                ntemp1 = i;
                                first2 = true;
                            }

                            if (values > temp1)
                            {
                                temp1 = values;

                                {
                                    if (Math.Abs(temp1 - temp2) > difference)
                                    {
                                        difference = Math.Abs(temp1 - temp2);
                                        ntemp1 = i;
                                        ntemp_start2 = values;
                                    }
                                }
                            }                          
                        }
                        else
                        {
                            if (-values > temp2)
                                temp2 = -values;
                        }
                        i++;
                    }

                    if (first1 != false && first2 != false)
                    {
                        // Integer division: a quotient above 3 means one edge is at least four
                        // times stronger. Strengths 40 and 9 give 4 and reject the pair, while 39
                        // and 10 give 3 and pass. AOI processing skips this test. A rejected pair
                        // with bSide only clears bWdInRange, and the width returned is 0.
                        if (!param.bAOIProcess && (ntemp_start2 / ntemp_start1 > 3 || ntemp_start1 / ntemp_start2 > 3))
                        {
                            if (bSide == true)
                                bWdInRange = false;
                            else
                            {
                                bWdDeftDent = true;
                                bWdDeftExtra = true;
                                edgewidth = 0;
                            }
                        }
                        else
                        {
                            edgewidth = edge[ntemp1] - edge[ntemp];

                            // With fWidth 20, fDentRatio 0.8 and fExtraRatio 1.2, a width of 15 is
                            // below 16 and marks a dent, 25 is above 24 and marks extra, and 18
                            // marks neither.
                            if (fWidth > 0)
                            {
                                if (edgewidth < (fWidth * fDentRatio))
                                {
                                    bWdDeftDent = true;
                                    // For AOI, a dent is re-measured between the outermost edges:
                                    // the first rising edge counted from index 0 below the start,
                                    // and the last falling edge counted from the top above the
                                    // end. The new pair is used only if at least one side moved
                                    // and the start stays before the end. bWdDeftDent stays set
                                    // even if the new width is larger.
                                    if (param.bAOIProcess && numEdge >= 2)
                                    {
                                        // 找出實際
                                        int sto_act, edo_act;
                                        sto_act = ntemp; edo_act = ntemp1;
                                        for (int j = 0; j < ntemp; j++)
                                        {
                                            if (str[j] < 0)
                                            {
                                                sto_act = j;
                                                break;
                                            }
                                        }
                                        for (int j = numEdge - 1; j > ntemp1; j--)
                                        {
                                            if (str[j] > 0)
                                            {
                                                edo_act = j;
                                                break;
                                            }
                                        }
                                        if ((sto_act != ntemp || edo_act != ntemp1) && (sto_act<edo_act))
                                        {
                                            ntemp = sto_act;
                                            ntemp1 = edo_act;
                                            edgewidth = edge[ntemp1] - edge[ntemp];
                                        }

                                    }
                                }
                                else if (edgewidth > (fWidth * fExtraRatio))
                                {
                                    bWdDeftExtra = true;
                                }
                                // sto and edo report the indexes finally used, including any
                                // outermost widening.
                                sto = ntemp;
                                edo = ntemp1;
                            }
                            else
                            {
                                // fWidth <= 0 means no width check: both flags are cleared and sto
                                // and edo stay -1, but the measured width is still returned.
                                bWdDeftDent = false;
                                bWdDeftExtra = false;
                            }
                        }
                    }
                    else
                    {
                        // 非查SIDE必為邊界之原因，強制出NG
                        if (bSide == true)
                            bWdInRange = false;
                        else
                        {
                            bWdDeftDent = true;
                            bWdDeftExtra = true;
                            edgewidth = 0;
                        }
                    }
                }
                else
                {
                    // 非查SIDE必為邊界之原因，強制出NG
                    if (bSide == true)
                        bWdInRange = false;
                    else
                    {
                        edgewidth = 0;
                        bWdDeftDent = true;
                        bWdDeftExtra = true;
                    }
                }

                return edgewidth;
            }
            catch (Exception err)
            {
                ShowException(err);
                throw err;
            }

        }

        /// <summary>
        /// Counterpart of LineEdgeWidthDecision for a dark gap: the start is a bright-to-dark edge
        /// (positive str) at or below mid and the end is a dark-to-bright edge (negative str) above
        /// it. A first pass takes the nearest such pair and uses its distance from fWidth as a
        /// tolerance that later candidates must beat. Only sto is reset to -1, so edo keeps the
        /// caller's value unless a width is judged. The strength ratio test applies with no AOI
        /// exception.
        /// </summary>
        private static float SpaceEdgeWidthDecision(float[] edge, int[] str, int numEdge, int mid, bool bSide,
            float fWidth, float fDentRatio, float fExtraRatio, ref int sto, ref int edo, 
            ref bool bWdInRange, ref bool bWdDeftDent, ref bool bWdDeftExtra)
        {
            try
            {
                float edgewidth = 0;
                float pitchWidth = 0;
                float baseWidth = 0;

                int temp1 = 0;
                int temp2 = 0;
                int pitch = 0;
                int difference = 0;
                int ntemp = 0;
                int ntemp1 = 0;
                int ntemp_start1 = 0;
                int ntemp_start2 = 0;
                int values;

                bool first1 = false;
                bool first2 = false;
                sto = -1;

                if (numEdge > 1)
                {
                    // 尋找第一個正值str作開始
                    int i = mid;

                    // Nearest falling edge at or below mid; if there is none, ntemp stays 0.
                    while (i >= 0)
                    {
                        values = str[i];
                        if (values > 0)
                        {
                            temp1 = values;
                            ntemp = i;
                            break;
                        }

                        i--;
                    }

                    // 尋找第一個負值str作結束
                    i = mid + 1;
                    // Nearest rising edge above mid; if there is none, ntemp1 stays 0 and the base
                    // width below uses edge[0].
                    while (i <= (numEdge - 1))
                    {
                        values = str[i];
                        if (values < 0)
                        {
                            temp2 = -values;
                            ntemp1 = i;
                            break;
                        }

                        i++;
                    }

                    pitch = temp1 + temp2;
                    // pitchWidth is the nearest pair's distance from fWidth, and it tightens as
                    // candidates are accepted. With fWidth 20 and a base span of 14, a later
                    // candidate must give a span strictly within 6 of 20.
                    baseWidth = edge[ntemp1] - edge[ntemp];
                    pitchWidth = Math.Abs(fWidth - baseWidth);

                    // 尋找最大正數str作開始
                    i = mid;
                    difference = 0;

                    temp1 = 0;
                    temp2 = 0;
                    // The first positive entry found is taken as the start. A later one replaces
                    // it only if three things hold: it sets a new strength maximum, its gap to the
                    // strongest negative entry seen is a new best, and its span to the
                    // nearest-pass end is closer to fWidth than pitchWidth.
                    while (i >= 0)
                    {
                        values = str[i];
                        if (values > 0)
                        {
                            if (first1 == false)
                            {
                                ntemp_start1 = values;
                                ntemp = i;
                                first1 = true;
                            }

                            if (values > temp2)
                            {
                                temp2 = values;

                                if (Math.Abs(temp1 - temp2) > difference && Math.Abs(edge[ntemp1] - edge[i] - fWidth) < pitchWidth)
                                {
                                    difference = Math.Abs(temp1 - temp2);
                                    pitchWidth = Math.Abs(edge[ntemp1] - edge[i] - fWidth);
                                    ntemp = i;
                                    ntemp_start1 = values;
                                }
                            }
                        }
                        else
                        {
                            if (-values > temp1)
                                temp1 = -values;
                        }

                        i--;
                    }

                    // 尋找最大負數str作結束
                    i = mid + 1; 
                    temp1 = 0;
                    temp2 = 0;
                    difference = 0;
                    // The end search keeps the start just chosen fixed and applies the same three
                    // tests to negative entries, measuring spans from edge[ntemp].
                    while (i <= (numEdge - 1))
                    {
                        values = str[i];
                        if (values < 0)
                        {
                            if (first2 == false)
                            {
                                ntemp_start2 = -values;
                                ntemp1 = i;
                                first2 = true;
                            }

                            if (-values > temp1)
                            {
                                temp1 = -values;
                                if (Math.Abs(temp1 - temp2) > difference && Math.Abs(edge[i] - edge[ntemp] - fWidth) < pitchWidth)
                                {
                                    difference = Math.Abs(temp1 - temp2);
                                    pitchWidth = Math.Abs(edge[i] - edge[ntemp] - fWidth);
                                    ntemp1 = i;
                                    ntemp_start2 = -values;
                                }
                            }
                        }
                        else
                        {
                            if (values > temp2)
                                temp2 = values;
                        }
                        i++;
                    }

                    if (first1 != false && first2 != false)
                    {
                        // Same four-to-one integer strength test as the line version. Here a dent
                        // is only flagged, with no outermost re-measure.
                        if (ntemp_start2 / ntemp_start1 > 3 || ntemp_start1 / ntemp_start2 > 3)
                        {
                            if (bSide == true)
                                bWdInRange = false;
                            else
                            {
                                bWdDeftDent = true;
                                bWdDeftExtra = true;
                                edgewidth = 0;
                            }
                        }
                        else
                        {
                            edgewidth = edge[ntemp1] - edge[ntemp];

                            if (fWidth > 0)
                            {
                                if (edgewidth < (fWidth * fDentRatio))
                                {
                                    bWdDeftDent = true;
                                }
                                else if (edgewidth > (fWidth * fExtraRatio))
                                {
                                    bWdDeftExtra = true;
                                }
                                sto = ntemp;
                                edo = ntemp1;
                            }
                            else
                            {
                                bWdDeftDent = false;
                                bWdDeftExtra = false;
                            }

                        }
                    }
                    else
                    {
                        // 非查SIDE必為邊界之原因，強制出NG
                        if (bSide == true)
                            bWdInRange = false;
                        else
                        {
                            bWdDeftDent = true;
                            bWdDeftExtra = true;
                            edgewidth = 0;
                        }
                    }
                }
                else
                {
                    // 非查SIDE必為邊界之原因，強制出NG
                    if (bSide == true)
                        bWdInRange = false;
                    else
                    {
                        edgewidth = 0;
                        bWdDeftDent = true;
                        bWdDeftExtra = true;
                    }
                }

                return edgewidth;
            }
            catch (Exception err)
            {
                ShowException(err);
                throw err;
            }
        }

        /// <summary>
        /// Reads length pixels into vGrays, starting at start and advancing shift bytes per sample,
        /// so shift sets the direction: 1 walks along a row and rowpitch walks down a column. It
        /// then measures the bright run as the array overload does. start and length must keep
        /// every address inside the image, and vGrays must hold at least length bytes.
        /// </summary>
        private static unsafe int BinaryWidth(UTCommonDOTNET.ImgInfo testinfo,
            Point start, int length, int goldenWidth, int shift, byte uplimit, byte[] vGrays, ref int pShift)
        {
            try
            {
                int results = 0;
                // Byte address of the start pixel: the row offset is widened to long before the
                // multiply, then the column is added at one byte per pixel.
                byte* vStart = (byte*)testinfo.pImgMem + (long)start.Y * testinfo.rowpitch + start.X;

                for (int j = 0; j < length; j++)
                {
                    vGrays[j] = *vStart;
                    vStart = vStart + shift;
                }

                // pShift comes back as an index into vGrays, that is, a sample count from start
                // rather than an image coordinate.
                results = BinaryWidth(vGrays, length, goldenWidth, uplimit, ref pShift);

                return results;
            }
            catch (Exception err)
            {
                ShowException(err);
                throw err;
            }

        }

        /// <summary>
        /// Thresholds the profile one third of its range above the minimum and finds the bright run
        /// whose length is closest to goldenWidth. Returns that length and sets pShift to the run's
        /// first index.
        /// </summary>
        private static int BinaryWidth(byte[] vGrays, int vLength, int goldenWidth, byte uplimit,
            ref int pShift)
        {
            try
            {
                byte min = 255;
                byte max = 0;
                
                int metal = 0;
                int temp = 0;
                int ip_start = 0;
                int ip = 0;

                for (int j = 0; j < vLength; j++)
                {
                    byte uc = vGrays[j];
                    if (uc > max)
                        max = uc;

                    if (uc < min)
                        min = uc;
                }

                if (max > uplimit) uplimit = max;

                if (min > uplimit) return metal;

                // Profiles with less than 30 gray levels of contrast return 0 and leave pShift
                // unchanged. An empty profile has max - min of -255 and also returns here, before
                // the last sample is read.
                if (max - min < 30) return metal;

                // Threshold one third up the range: min 40 and max 160 give 80, so samples of 80
                // or more count as bright.
                min = (byte)(min + (max - min) / 3);
                temp = 0;

                for (int j = 0; j < vLength; j++)
                {
                    if (vGrays[j] >= min)
                    {
                        if (temp == 0) ip_start = j;

                        temp++;

                    }
                    else
                    {
                        // Each dark sample closes the current run, which is kept if it is closer
                        // to goldenWidth than the best so far; ties keep the earlier run. With
                        // goldenWidth 10 and runs of 4 then 11, 11 is kept. While metal is 0, even
                        // the empty run at a dark sample is recorded, so ip follows the latest
                        // dark sample until a real run is kept.
                        if (Math.Abs(temp - goldenWidth) < Math.Abs(metal - goldenWidth) || metal == 0)
                        {
                            metal = temp;
                            // The run ended at j - 1, so it started at j - temp. A run that
                            // reaches the end uses ip_start for pShift.
                            ip = j - temp;
                        }

                        temp = 0;

                    }
                }

                // A run reaching the last sample was never closed in the loop, so it is compared
                // here with the same closeness test.
                if (vGrays[vLength - 1] >= min && (Math.Abs(temp - goldenWidth) < Math.Abs(metal - goldenWidth) || metal == 0))
                {
                    metal = temp;
                    pShift = ip_start;
                }
                else pShift = ip;

                return metal;

            }
            catch (Exception err)
            {
                ShowException(err);
                throw err;
            }
        }

        /// <summary>
        /// Same strided sampling as the BinaryWidth image overload, feeding the dark-run
        /// measurement; no start index is reported.
        /// </summary>
        private static unsafe int BinarySpace(UTCommonDOTNET.ImgInfo testinfo, Point start, 
            int length, int goldenWidth, int shift, byte uplimit, byte[] grayVector)
        {
            try
            {
                int results = 0;
                byte* vStart = (byte*)testinfo.pImgMem + (long)start.Y * testinfo.rowpitch + start.X;

                for (int j = 0; j < length; j++)
                {
                    grayVector[j] = *vStart;
                    vStart = vStart + shift;
                }

                results = BinarySpace(grayVector, length, goldenWidth, uplimit);

                return results;
            }
            catch (Exception err)
            {
                ShowException(err);
                throw err;
            }
        }

        /// <summary>
        /// Thresholds the profile one third of its range below the maximum and returns the length
        /// of a dark run chosen against goldenWidth; flat profiles under 30 levels of contrast give
        /// 0.
        /// </summary>
        private static int BinarySpace(byte[] vGrays, int vLength, int goldenWidth, byte uplimit)
        {
            try
            {
                byte min = 255;
                byte max = 0;

                int space = 0;
                int temp = 0;

                for (int j = 0; j < vLength; j++)
                {
                    byte uc = vGrays[j];
                    if (uc > max)
                        max = uc;

                    if (uc < min)
                        min = uc;
                }

                if (max > uplimit) uplimit = max;

                if (min > uplimit) return space;

                if (max - min < 30) return space;

                // Threshold: min 40 and max 160 give 120, so samples of 120 or less count as dark.
                max = (byte)(max - (max - min) / 3);

                temp = 0;

                for (int j = 0; j < vLength; j++)
                {
                    if (vGrays[j] <= max)
                    {
                        temp++;

                    }
                    else
                    {
                        // A closed dark run is kept only if it is both closer to goldenWidth and
                        // longer than the current best. With goldenWidth 10 and a kept run of 12,
                        // a later run of 9 is closer but shorter and is ignored. An empty run
                        // never passes the length test.
                        if (Math.Abs(temp - goldenWidth) < Math.Abs(space - goldenWidth) || space == 0)
                        {
                            if (temp > space)
                                space = temp;
                        }

                        temp = 0;

                    }
                }
                // The run touching the end only has to be closer to goldenWidth. With nothing kept
                // yet, it counts only if it is shorter than twice goldenWidth, for example under
                // 20 for 10.
                if (vGrays[vLength - 1] <= max && Math.Abs(temp - goldenWidth) < Math.Abs(space - goldenWidth))
                    space = temp;

                return space;
            }
            catch (Exception err)
            {
                ShowException(err);
                throw err;
            }
        }

        /// <summary>
        /// Adjusts the single and double gauge extensions, each held in a plain and a 45 variant,
        /// from the limits in cache_fextv_i[j]. X is the single extension and Y the amount added to
        /// form the double, and a negative X or Y counts as unset. Without bGaugeExtRange the set
        /// limits overwrite the values. With it, bGaugeExtRangeProtect only lowers values that
        /// exceed them, and with protect off nothing changes.
        /// </summary>
        private static void GaugeExtRangeCheck(bool bGaugeExtRange, bool bGaugeExtRangeProtect, List<PointF> cache_fextv_i, int j,
            ref int iGaugeExt, ref int iGaugeExtDouble, ref int iGaugeExt45, ref int iGaugeExtDouble45)
        {
            if (bGaugeExtRange == false && (cache_fextv_i[j].X >= 0 || cache_fextv_i[j].Y >= 0))
            {
                if (cache_fextv_i[j].X >= 0 && cache_fextv_i[j].Y >= 0)
                {
                    iGaugeExt45 = iGaugeExt = (int)cache_fextv_i[j].X;
                    iGaugeExtDouble45 = iGaugeExtDouble = (int)(cache_fextv_i[j].X + cache_fextv_i[j].Y);
                }
                else if (cache_fextv_i[j].X >= 0)
                {
                    // Order matters: the double is built from the previous single before the
                    // single is replaced by X. An old single of 5 with X 8 gives a double of 13
                    // and a single of 8.
                    iGaugeExtDouble = (int)(cache_fextv_i[j].X + iGaugeExt);
                    iGaugeExtDouble45 = (int)(cache_fextv_i[j].X + iGaugeExt45);
                    iGaugeExt45 = iGaugeExt = (int)cache_fextv_i[j].X;
                }
                else if (cache_fextv_i[j].Y >= 0)
                {
                    // With only Y set, the single stays and the double becomes the single plus Y.
                    iGaugeExtDouble = (int)(iGaugeExt + cache_fextv_i[j].Y);
                    iGaugeExtDouble45 = (int)(iGaugeExt45 + cache_fextv_i[j].Y);
                }
            }
            // Recipe 尺寸採用Spec Range Protect的判定方式，強迫量測尺寸需在指定Range內。
            else if (bGaugeExtRangeProtect && (cache_fextv_i[j].X >= 0 || cache_fextv_i[j].Y >= 0))
            {
                if (cache_fextv_i[j].X >= 0 && cache_fextv_i[j].Y >= 0)
                {
                    // If either variant exceeds X, both are set to X, which can raise the variant
                    // that was below it: 30 and 25 with X 28 both become 28.
                    if (iGaugeExt > (int)cache_fextv_i[j].X || iGaugeExt45 > (int)cache_fextv_i[j].X)
                        iGaugeExt45 = iGaugeExt = (int)cache_fextv_i[j].X;

                    if (iGaugeExtDouble > (int)(cache_fextv_i[j].X + cache_fextv_i[j].Y) ||
                        iGaugeExtDouble45 > (int)(cache_fextv_i[j].X + cache_fextv_i[j].Y))
                        iGaugeExtDouble45 = iGaugeExtDouble = (int)(cache_fextv_i[j].X + cache_fextv_i[j].Y);
                }
                else if (cache_fextv_i[j].X >= 0)
                {
                    if (iGaugeExt > (int)cache_fextv_i[j].X || iGaugeExt45 > (int)cache_fextv_i[j].X)
                    {
                        iGaugeExtDouble = (int)(cache_fextv_i[j].X + iGaugeExt);
                        iGaugeExtDouble45 = (int)(cache_fextv_i[j].X + iGaugeExt45);
                        iGaugeExt45 = iGaugeExt = (int)cache_fextv_i[j].X;
                    }
                }
                else if (cache_fextv_i[j].Y >= 0)
                {
                    // With only Y set, the double is pulled down to the single plus Y when its gap
                    // to the single exceeds Y in either variant. A single of 10, a double of 25
                    // and Y 12 give a double of 22.
                    if (iGaugeExtDouble - iGaugeExt > cache_fextv_i[j].Y || iGaugeExtDouble45 - iGaugeExt45 > cache_fextv_i[j].Y)
                    {
                        iGaugeExtDouble = (int)(iGaugeExt + cache_fextv_i[j].Y);
                        iGaugeExtDouble45 = (int)(iGaugeExt45 + cache_fextv_i[j].Y);
                    }
                }
            }

        }

        // 計算期望值
        private static float ExpectedValue(int[] ary, int st, int ed)
        {
            // Returns the centroid of |ary| over indexes st up to, but not including, ed. Values
            // 1, 2, 1 at indexes 3 to 5 give (3 + 8 + 5) / 4 = 4.0. An empty range or all-zero
            // values return st.
            float f_Makr = st;
            if (ed > st)
            {
                int weightedSum = 0;
                int unitsum = 0;
                int j, temp;
                for (j = st; j < ed; j++)
                {
                    temp = Math.Abs(ary[j]);
                    unitsum += temp;
                    weightedSum += j * temp;
                }
                if (unitsum != 0)
                    f_Makr = (float)weightedSum / unitsum;
            }                 

            return f_Makr;
        }

        /// <summary>
        /// Dispatches on the scan direction: 0 clips X against iBoundW, 2 clips Y against iBoundH,
        /// and 1 and 3 clip the two diagonals; any other dir changes nothing. bSide is only ever
        /// set, never cleared, so the caller supplies its starting value.
        /// </summary>
        private static void BoundaryProtection(ref Point pt, ref int iLength, int iBoundW, int iBoundH, int dir, ref bool bSide)
        {
            switch (dir)
            {
                case 2:
                    BoundaryProtectionH(ref pt, ref iLength, iBoundH, ref bSide);
                    break;
                case 0:
                    BoundaryProtectionV(ref pt, ref iLength, iBoundW, ref bSide);
                    break;
                case 1:
                    BoundaryProtection45(ref pt, ref iLength, iBoundW, iBoundH, ref bSide);
                    break;
                case 3:
                    BoundaryProtection135(ref pt, ref iLength, iBoundW, iBoundH, ref bSide);
                    break;
            }
        }

        /// <summary>
        /// Clips a scan running down from pt.Y for iLength rows. A start at or above row 0 loses
        /// the rows before it: Y -5 with length 40 becomes Y 0 with length 35, and a start of
        /// exactly 0 also sets bSide. A start at or past the bottom collapses to one sample on the
        /// last row. Otherwise the end is cut so that pt.Y + iLength equals iBound - 1: bound 100,
        /// Y 90 and length 20 give length 9.
        /// </summary>
        private static void BoundaryProtectionH(ref Point pt, ref int iLength, int iBound, ref bool bSide)
        {
            if (pt.Y <= 0)
            {
                iLength += pt.Y;
                pt.Y = 0;
                bSide = true;
            }

            if (pt.Y >= iBound)
            {
                iLength = 1;
                pt.Y = iBound - 1;
                bSide = true;
            }
            else if (pt.Y + iLength >= iBound)
            {
                iLength = iLength - (pt.Y + iLength - iBound + 1);
                bSide = true;
            }
        }

        /// <summary>
        /// Same clipping applied to X for a scan running right along a row, with iBound as the
        /// width.
        /// </summary>
        private static void BoundaryProtectionV(ref Point pt, ref int iLength, int iBound, ref bool bSide)
        {
            if (pt.X <= 0)
            {
                iLength += pt.X;
                pt.X = 0;
                bSide = true;
            }

            if (pt.X >= iBound)
            {
                iLength = 1;
                pt.X = iBound - 1;
                bSide = true;
            }
            else if (pt.X + iLength >= iBound)
            {
                iLength = iLength - (pt.X + iLength - iBound + 1);
                bSide = true;
            }
        } 


        /// <summary>
        /// Clips a diagonal scan in which each step adds 1 to Y and subtracts 1 from X; every move
        /// below keeps the point on that line. A start above row 0, or one past the right edge, is
        /// slid forward onto the image, and the scan is shortened by the steps skipped.
        /// </summary>
        private static void BoundaryProtection45(ref Point pt, ref int iLength, int iBoundW, int iBoundH, ref bool bSide)
        {
            if (pt.Y <= 0)
            {
                pt.X += pt.Y;
                iLength += pt.Y;
                pt.Y = 0;
                bSide = true;                
            }

            int temp;
            if (pt.X >= iBoundW)
            {
                temp = pt.X - iBoundW + 1;
                bSide = true;
                pt.Y += temp;
                pt.X -= temp;
                iLength -= temp;
            }

            // A start below the last row is moved back along the line to row iBoundH - 1, and the
            // length grows by the same count; Y at iBoundH + 2 moves back 3 steps and adds 3.
            if (pt.Y >= iBoundH)
            {
                temp = pt.Y - iBoundH + 1;
                bSide = true;
                pt.Y = iBoundH - 1;
                pt.X += temp;
                iLength += temp;
            }

            // The end is cut against the bottom edge as in the horizontal case.
            if (pt.Y + iLength >= iBoundH)
            {
                iLength = iLength - (pt.Y + iLength - iBoundH + 1);
                bSide = true;
            }


            // A start left of column 0 is moved back to column 0, which moves Y up and shortens
            // the scan by the same count.
            if (pt.X <= 0)
            {
                temp = pt.X;
                bSide = true;
                pt.Y += temp;
                pt.X = 0;
                iLength += temp;

            }

            // The scan may move left only as far as column 0, so the length becomes pt.X; X 12
            // with length 30 becomes length 12.
            if (pt.X - iLength <= 0)
            {
                iLength = iLength - (iLength - pt.X);
                bSide = true;
            }
        }


        /// <summary>
        /// Clips a diagonal scan in which each step adds 1 to both X and Y. Starts above row 0 or
        /// left of column 0 are slid forward onto the image, shortening the scan by the steps
        /// skipped: (-3, 10) with length 40 becomes (0, 13) with length 37.
        /// </summary>
        private static void BoundaryProtection135(ref Point pt, ref int iLength, int iBoundW, int iBoundH, ref bool bSide)
        {
            int temp = 0;
            if (pt.Y <= 0)
            {
                pt.X += -pt.Y;
                iLength += pt.Y;  
                pt.Y = 0;
                bSide = true;                
            }
            if (pt.X <= 0)
            {
                pt.Y += -pt.X;
                iLength += pt.X;  
                pt.X = 0;
                bSide = true;
            }

            // A start below the last row is moved back along the line and the length grows by the
            // same count before the end is cut against the bottom; a start past the last column is
            // handled the same way further down.
            if (pt.Y >= iBoundH)
            {
                temp = pt.Y - iBoundH + 1;
                bSide = true;
                pt.X -= temp;
                pt.Y -= temp;
                iLength += temp;
            }

            if (pt.Y + iLength >= iBoundH)
            {
                iLength = iLength - (pt.Y + iLength - iBoundH + 1);
                bSide = true;
            }


            if (pt.X >= iBoundW)
            {
                temp = pt.X - iBoundW + 1;
                bSide = true;
                pt.X -= temp;
                pt.Y -= temp;
                iLength += temp;
            }

            if (pt.X + iLength >= iBoundW)
            {
                iLength = iLength - (pt.X + iLength - iBoundW + 1);
                bSide = true;
            }
        }

        /// <summary>
        /// Same clipping as the first overload for dirs 0 to 3. It also shifts center by the steps
        /// trimmed from the start, so center still names the same pixel along the scan: dir 0 with
        /// X -5, length 40 and center 20 gives X 0, length 35 and center 15. For dirs 0, 2 and 3, a
        /// start lying past the far edge is not moved.
        /// </summary>
        private static void BoundaryProtection(ref Point pt, ref int iLength, ref int center, int dir, 
            int iBoundW, int iBoundH, ref bool bSide)
        {
            switch (dir)
            {
                case 0:
                    if (pt.X <= 0)
                    {
                        center += pt.X;
                        iLength += pt.X;
                        pt.X = 0;
                        bSide = true;
                    }

                    if (pt.X + iLength >= iBoundW)
                    {
                        iLength = iLength - (pt.X + iLength - iBoundW + 1);
                        bSide = true;
                    }
                    break;
                case 1:
                    if (pt.Y <= 0)
                    {
                        center += pt.Y;
                        pt.X += pt.Y;
                        iLength += pt.Y;  
                        pt.Y = 0;
                        bSide = true;
                    }

                    if (pt.X >= iBoundW)
                    {
                        int temp = pt.X - iBoundW + 1;
                        bSide = true;
                        // The start moves forward temp steps, so center, as an offset from the
                        // start, drops by the same count.
                        center -= temp;
                        pt.Y += temp;
                        pt.X -= temp;
                        iLength -= temp;
                    }

                    if (pt.Y + iLength >= iBoundH)
                    {
                        iLength = iLength - (pt.Y + iLength - iBoundH + 1);
                        bSide = true;
                    }


                    if (pt.X - iLength <= 0)
                    {
                        iLength = iLength - (iLength - pt.X);
                        bSide = true;
                    }
                    break;
                case 2:
                    if (pt.Y <= 0)
                    {
                        center += pt.Y;
                        iLength += pt.Y;
                        pt.Y = 0;
                        bSide = true;
                    }

                    if (pt.Y + iLength >= iBoundH)
                    {
                        iLength = iLength - (pt.Y + iLength - iBoundH + 1);
                        bSide = true;
                    }
                    break;
                case 3:
                    if (pt.Y <= 0)
                    {
                        center += pt.Y;
                        pt.X += -pt.Y;
                        iLength += pt.Y;
                        pt.Y = 0;
                        bSide = true;
                    }

                    if (pt.X <= 0)
                    {
                        center += pt.X;
                        pt.Y += -pt.X;
                        iLength += pt.X;
                        pt.X = 0;
                        bSide = true;
                    }

                    if (pt.Y + iLength >= iBoundH)
                    {
                        iLength = iLength - (pt.Y + iLength - iBoundH + 1);
                        bSide = true;
                    }


                    if (pt.X + iLength >= iBoundW)
                    {
                        iLength = iLength - (pt.X + iLength - iBoundW + 1);
                        bSide = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Clamps a single point into the image: (-4, 120) in a 100 by 100 image becomes (0, 99).
        /// </summary>
        private static void BoundaryProtectionPoint(ref Point pt, int iBoundW, int iBoundH)
        {
            if (pt.X < 0) pt.X = 0;
            if (pt.X >= iBoundW) pt.X = iBoundW - 1;

            if (pt.Y < 0) pt.Y = 0;
            if (pt.Y >= iBoundH) pt.Y = iBoundH - 1;
        }

    }
}
