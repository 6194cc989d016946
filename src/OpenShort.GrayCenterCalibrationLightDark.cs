/*
 * Refines a position on a one-byte-per-pixel grayscale image by comparing sums of pixel levels
 * along a line. GrayCenterCalibration135 moves a point onto the centre of a bright band on the
 * down-right diagonal in two threshold passes, and reports failure with false. The other methods
 * slide a fixed window along a 1-D profile, a row, a column or the up-right diagonal. They keep
 * running prefix sums in the caller's imBuf, so each shifted window costs one subtraction, and
 * they return or apply the shift whose window sum is largest (smallest for the dark variant). The
 * methods share no state; imBuf and the side arrays are scratch space that each call overwrites.
 */
using System;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// Moves pt along its down-right diagonal onto the centre of a bright band, returning false
        /// when that fails. Pass one (length s1) reads 3-pixel diagonal sums on each side,
        /// thresholds them at the midpoint of their range and jumps to the middle of the nearer
        /// bright run. Pass two (length s2) finds where the sums fall to the threshold on each side
        /// of the new point, walking up to wd further steps if a side stays bright, and takes the
        /// midpoint. side1 and side2 must hold at least max(s1, s2) entries.
        /// </summary>
        private static unsafe bool GrayCenterCalibration135(
            UTCommonDOTNET.ImgInfo info,
            int wd,
            int s1,
            int s2,
            int[] side1,
            int[] side2,
            ref System.Drawing.Point pt)
        {
            // A point in or next to these two corners lies on a diagonal with no inner pixel, so
            // no nudge brings both diagonal neighbours inside; the point is rejected.
            if (pt.X - pt.Y <= 2 - info.height ||
                pt.X - pt.Y >= info.width - 2)
                return false;

            // A point on the top or left border is stepped one pixel down-right, and one on the
            // bottom or right border one pixel up-left, so the 3-pixel sums below have a neighbour
            // on each side.
            if (pt.Y == 0 || pt.X == 0)
            {
                pt.X += 1;
                pt.Y += 1;
            }
            else if (pt.X == info.width - 1 || pt.Y == info.height - 1)
            {
                pt.X -= 1;
                pt.Y -= 1;
            }

            // Pixels are read one byte each at row offset y*rowpitch plus x; p stays on pt and is
            // moved with it after pass one.
            byte* p = (byte*)info.pImgMem + pt.Y * info.rowpitch + pt.X;
            byte* ptr = p;

            // Despite the names, v_min collects the largest sum and v_max the smallest; each sum
            // adds three bytes, hence the 765 start.
            int v_min = 0;
            int v_max = 255 * 3;

            int i;
            int n = s1;
            int n2 = s1;
            // rowpitch + 1 moves one row down and one column right, the step along this diagonal.
            int wd2 = info.rowpitch + 1;
            int v;
            int st_l = 0;
            int ed_l = 0;
            int st_r = 0;
            int ed_r = 0;
            bool isPassed1 = false;
            bool isPassed2 = false;

            // Each scan length is clipped so the walk stays inside the image. Example: pt.X = 3
            // and s1 = 10 give n = 3. Both sides are clipped on each axis.
            if (pt.X - n < 0)
                n -= (n - pt.X);
            if (pt.X + n2 >= info.width)
                n2 -= (n2 + pt.X - info.width + 1);
            if (pt.Y - n < 0)
                n -= (n - pt.Y);
            if (pt.Y + n2 >= info.height)
                n2 -= (n2 + pt.Y - info.height + 1);


            // side1[i] is the sum i steps up-left of p, with index 0 being p itself; the next loop
            // fills side2 the same way down-right.
            for (i = 0; i < n; i++)
            {
                side1[i] = *ptr + *(ptr - wd2) + *(ptr + wd2);
                v = side1[i];
                if (v > v_min)
                    v_min = v;
                if (v < v_max)
                    v_max = v;

                ptr -= wd2;
            }

            ptr = p;
            for (i = 0; i < n2; i++)
            {
                side2[i] = *ptr + *(ptr - wd2) + *(ptr + wd2);
                v = side2[i];
                if (v > v_min)
                    v_min = v;
                if (v < v_max)
                    v_max = v;

                ptr += wd2;
            }

            // The threshold is the midpoint of the largest and smallest sums seen on both sides.
            // Example: sums from 90 to 600 give 345.
            v_min = (v_min + v_max) >> 1;

            // st_l ends as the index of the first above-threshold sum on side1 (n when there is
            // none) and ed_r as the length of that first run; ed_l and st_r play the same roles on
            // side2. Index 0 is skipped, so runs are searched from the first neighbour outward.
            st_l = n;
            ed_l = n2;
            ed_r = 0;
            st_r = 0;
            isPassed1 = false;
            isPassed2 = false;
            for (i = 1; i < n; i++)
            {
                if (side1[i] > v_min)
                {
                    if (st_l == n)
                    {
                        st_l = i;
                        ed_r++;
                        isPassed1 = true;
                    }
                    else if (isPassed1)
                    {
                        ed_r++;
                    }
                }
                else if (isPassed1)
                {
                    break;
                }
            }
            for (i = 1; i < n2; i++)
            {
                if (side2[i] > v_min)
                {
                    if (ed_l == n2)
                    {
                        ed_l = i;
                        st_r++;
                        isPassed2 = true;
                    }
                    else if (isPassed2)
                    {
                        st_r++;
                    }
                }
                else if (isPassed2)
                {
                    break;
                }
            }

            // The nearer run wins, or the only one found. Example: st_l = 4 with a run of 3 moves
            // pt up-left by 4 + (3 >> 1) = 5 steps, to the run's middle.
            if (st_l < n && (st_l < ed_l || ed_l == n2))
            {
                v = st_l + (ed_r >> 1);
                pt.Y -= v;
                pt.X -= v;
                p -= v * wd2;
            }
            else if (st_l == ed_l && st_l < n && ed_l < n2)
            {
                // At equal distance the longer run wins; runs of equal length send the point
                // down-right.
                if (ed_r > st_r)
                {
                    v = st_l + (ed_r >> 1);
                    pt.Y -= v;
                    pt.X -= v;
                    p -= v * wd2;
                }
                else
                {
                    v = ed_l + (st_r >> 1);
                    pt.Y += v;
                    pt.X += v;
                    p += v * wd2;
                }
            }
            else if (ed_l < n2)
            {
                v = ed_l + (st_r >> 1);
                pt.Y += v;
                pt.X += v;
                p += v * wd2;
            }
            else
                return false;

            // Pass two recomputes the clipped lengths around the moved point with s2 and rebuilds
            // both sum arrays and the midpoint threshold.
            ptr = p;
            st_l = 0;
            ed_l = 0;
            st_r = 0;
            ed_r = 0;
            v_min = 0;
            v_max = 255 * 3;
            n = s2;
            n2 = s2;
            if (pt.X - n < 0)
                n -= (n - pt.X);
            if (pt.X + n2 >= info.width)
                n2 -= (n2 + pt.X - info.width + 1);
            if (pt.Y - n < 0)
                n -= (n - pt.Y);
            if (pt.Y + n2 >= info.height)
                n2 -= (n2 + pt.Y - info.height + 1);

            for (i = 0; i < n; i++)
            {
                v = *ptr + *(ptr - wd2) + *(ptr + wd2);

                if (v > v_min)
                    v_min = v;

                if (v < v_max)
                    v_max = v;

                side1[i] = v;

                ptr -= wd2;
            }

            ptr = p;
            for (i = 0; i < n2; i++)
            {
                v = *ptr + *(ptr - wd2) + *(ptr + wd2);

                if (v > v_min)
                    v_min = v;
                if (v < v_max) 
                    v_max = v;

                side2[i] = v;

                ptr += wd2;
            }

            v_min = (v_min + v_max) >> 1;
            v_max /= 3;

            // st_l becomes the first index up-left whose sum is at or below the threshold, that
            // is, the band's edge on that side; n means the whole scan stayed bright.
            st_l = n;
            for (i = 1; i < n; i++)
            {
                if (side1[i] <= v_min)
                {
                    st_l = i;
                    break;
                }
            }
            System.Drawing.Point pt1 = new System.Drawing.Point(pt.X - st_l, pt.Y - st_l);
            // When the scan never left the band, the walk continues from step n outward. It stops
            // on a dark sum, at the image border or after wd steps. Only a walk that stopped
            // before wd steps adds its distance, so otherwise pt1 stays at step n.
            if (st_l == n)
            {
                st_l = 0;
                ptr = p - n * wd2;
                while (pt1.X - st_l > 0 && pt1.Y - st_l > 0 && st_l < wd)
                {
                    v = *ptr + *(ptr - wd2) + *(ptr + wd2);

                    if (v <= v_min)
                        break;

                    st_l += 1;
                    ptr -= wd2;
                }
                if (st_l < wd)
                {
                    pt1.X -= st_l;
                    pt1.Y -= st_l;
                }
            }

            // The down-right edge pt2 is found the same way, with its own continued walk toward
            // the bottom and right borders.
            st_r = n2;
            for (i = 1; i < n2; i++)
            {
                if (side2[i] <= v_min)
                {
                    st_r = i;
                    break;
                }
            }
            System.Drawing.Point pt2 = new System.Drawing.Point(pt.X + st_r, pt.Y + st_r);
            if (st_r == n2)
            {
                st_r = 0;
                ptr = p + n2 * wd2;
                while (pt2.X + st_r < info.width - 1 && pt2.Y + st_r < info.height - 1 && st_r < wd)
                {
                    v = *ptr + *(ptr - wd2) + *(ptr + wd2);

                    if (v <= v_min)
                        break;

                    st_r += 1;
                    ptr += wd2;
                }
                if (st_r < wd)
                {
                    pt2.X += st_r;
                    pt2.Y += st_r;
                }
            }

            // The result is the midpoint of pt1 and pt2, with a half rounded upward. pt1 and pt2
            // lie on one diagonal, so their X and Y sums have the same parity and one diff serves
            // both. Example: pt1 = (47,37) and pt2 = (56,46) give X = 51 + 1 = 52 and Y = 41 + 1 =
            // 42.
            st_l = pt1.X + pt2.X;
            st_r = st_l >> 1;
            int diff = st_l - (st_r << 1);
            if (diff == 1)
            {
                pt.X = st_r + 1;
                pt.Y = (pt1.Y + pt2.Y >> 1) + 1;
            }
            else
            {
                pt.X = st_r;
                pt.Y = (pt1.Y + pt2.Y >> 1);
            }

            return true;
        }

        /// <summary>
        /// Returns the shift of the window [iLeft, iRight] along vGrays that gives the largest
        /// window sum: negative toward index 0, positive toward vLength, and 0 when no shifted
        /// window beats the unshifted one. imBuf needs at least max(iRight + 1, vLength - iLeft)
        /// entries. The level at iCen decides whether the early stop applies.
        /// </summary>
        private static int GrayCenterCalibrationLight(
            byte[] vGrays,
            int vLength,
            int iLeft,
            int iCen,
            int iRight,
            ushort[] imBuf)
        {
            try
            {
                int iExt = 0;
                int i;
                int j, sum, p, temp;
                byte gl_cen = vGrays[iCen], gl_max = 0, gl_min = 255, gl = 0, gl_temp;
                bool bIsPassedQuarter = false;

                i = iRight;
                j = 0;
                sum = 0;
                temp = 0;
                while (i >= iLeft)
                {
                    gl = vGrays[i];
                    sum += gl;
                    imBuf[j] = (ushort)sum;

                    if (gl > gl_max)
                        gl_max = gl;

                    if (gl < gl_min)
                        gl_min = gl;

                    j++;
                    i--;
                }
                // The early stop is armed only when the window's contrast exceeds 50 and its
                // centre lies above the lower third of that range. Example: min 20 and max 110 put
                // the cut at 50, so a centre of 60 arms it.
                if (gl_max - gl_min > 50 && gl_cen > gl_min + (gl_max - gl_min) / 3)
                    bIsPassedQuarter = true;
                // p starts as the unshifted window's sum, so only a strictly larger sum changes
                // the result; across both scans the first best sum is kept, so ties go to the
                // left.
                p = sum;
                int wd = j;
                int ext = 1;
                // Each step left adds one value, and temp is the sum of the last wd values, i.e.
                // the window moved left by ext. Example: window {90, 0} at indices 2..3 with
                // vGrays[1] = 90 gives temp = 180 at ext = 1, so iExt = -1.
                while (i >= 0)
                {
                    gl_temp = gl;
                    gl = vGrays[i];
                    sum += gl;
                    imBuf[j] = (ushort)sum;

                    if (gl > gl_max)
                        gl_max = gl;

                    if (gl < gl_min)
                        gl_min = gl;

                    // With the stop armed, the scan ends where the profile rises through the lower
                    // third of the range seen so far, which keeps the search from reaching a
                    // separate bright feature beyond a dark gap. Min and max keep widening during
                    // the scan, so the cut moves with them.
                    if (bIsPassedQuarter)
                    {
                        int v_low = gl_min + (gl_max - gl_min) / 3;
                        if (gl_temp < v_low && gl > v_low)
                            break;
                    }

                    // The subtraction against a stored ushort prefix gives the exact window sum
                    // only while the prefixes stay within 65535.
                    temp = sum - imBuf[j - wd];
                    if (temp > p)
                    {
                        p = temp;
                        iExt = -ext;
                    }
                    j++;
                    ext++;
                    i--;
                }

                // The right scan rebuilds the running sums from iLeft upward. gl restarts at
                // iRight; only gl_min and gl_max carry over from the left scan.
                i = iLeft;
                j = 0;
                sum = 0;
                temp = 0;
                ext = 1;
                while (i <= iRight)
                {
                    gl = vGrays[i];
                    sum += gl;
                    imBuf[j] = (ushort)sum;
                    j++;
                    i++;
                }
                // Right shifts are scored against p, which now holds the best sum from the left
                // scan.
                while (i < vLength)
                {
                    gl_temp = gl;
                    gl = vGrays[i];
                    sum += gl;
                    imBuf[j] = (ushort)sum;

                    if (gl > gl_max)
                        gl_max = gl;

                    if (gl < gl_min)
                        gl_min = gl;

                    if (bIsPassedQuarter)
                    {
                        int v_low = gl_min + (gl_max - gl_min) / 3;
                        if (gl_temp < v_low && gl > v_low)
                            break;
                    }

                    temp = sum - imBuf[j - wd];
                    if (temp > p)
                    {
                        p = temp;
                        iExt = ext;
                    }
                    j++;
                    ext++;
                    i++;
                }
                // iExt is still 0 here when neither scan found a larger sum.
                return iExt;
            }
            catch (Exception e)
            {
                ShowException(e);
                throw e;
            }
        }
        /// <summary>
        /// Same sliding-window search as GrayCenterCalibrationLight, but for the smallest window
        /// sum and with no early stop. It returns the shift, or 0 when no shifted window is
        /// strictly darker; left shifts are tried first, so on a tie the left one is kept.
        /// </summary>
        private static int GrayCenterCalibrationDark(
            byte[] vGrays,
            int vLength,
            int iLeft,
            int iRight,
            ushort[] imBuf)
        {
            try
            {
                int iExt = 0;
                int i = iRight;
                int j = 0;
                int sum = 0;
                int p;
                int temp = 0;
                while (i >= iLeft)
                {
                    sum += vGrays[i];
                    imBuf[j] = (ushort)sum;
                    j++;
                    i--;
                }
                p = sum;
                int wd = j;
                int ext = 1;
                while (i >= 0)
                {
                    sum += vGrays[i];
                    imBuf[j] = (ushort)sum;
                    temp = sum - imBuf[j - wd];
                    if (temp < p)
                    {
                        p = temp;
                        iExt = -ext;
                    }
                    j++;
                    ext++;
                    i--;
                }

                i = iLeft;
                j = 0;
                sum = 0;
                temp = 0;
                ext = 1;
                while (i <= iRight)
                {
                    sum += vGrays[i];
                    imBuf[j] = (ushort)sum;
                    j++;
                    i++;
                }
                while (i < vLength)
                {
                    sum += vGrays[i];
                    imBuf[j] = (ushort)sum;
                    temp = sum - imBuf[j - wd];
                    if (temp < p)
                    {
                        p = temp;
                        iExt = ext;
                    }
                    j++;
                    ext++;
                    i++;
                }
                return iExt;
            }
            catch (Exception e)
            {
                ShowException(e);
                throw e;
            }
        }

        /// <summary>
        /// Shifts pt.X to the brightest window along pt's row. The window is pt.X ± (iWd/2 - 1), at
        /// least ±1, clipped to the image; iWd = 7 gives a 5-pixel window. iExt caps the entries
        /// each scan writes, window included, so each direction reaches at most iExt minus the
        /// window length pixels. Scoring and early stop work as in GrayCenterCalibrationLight, with
        /// the level at pt as the centre value.
        /// </summary>
        private static unsafe void GrayCenterCalibrationV(
            UTCommonDOTNET.ImgInfo infoInsp,
            int iWd,
            int iExt,
            ushort[] imBuf,
            float fWtO,
            ref System.Drawing.Point pt)
        {
            try
            {
                int error = iWd >> 1;
                error -= 1;
                if (error <= 0)
                    error = 1;
                System.Drawing.Point pt_up = new System.Drawing.Point(pt.X - error, pt.Y);
                System.Drawing.Point pt_down = new System.Drawing.Point(pt.X + error, pt.Y);
                if (pt_up.X < 0)
                    pt_up.X = 0;
                if (pt_down.X >= infoInsp.width)
                    pt_down.X = infoInsp.width - 1;

                int offset = 0;
                int gl_max = 0;
                int gl_min = 255;
                int gl = 0;
                int gl_temp = 0;
                byte* ptr0 = (byte*)infoInsp.pImgMem + pt.Y * infoInsp.rowpitch + pt.X;
                byte gl_cen = *ptr0;
                bool bIsPassedQuarter = false;

                byte* ptr = (byte*)infoInsp.pImgMem + pt_down.Y * infoInsp.rowpitch + pt_down.X;
                int j = pt_down.X;
                int i = 0;
                int sum = 0;
                int temp = 0;
                int ext_temp = 0;
                // The first scan starts at the window's right end and walks left, so after the
                // window it goes on to the pixels left of it.
                while (j >= pt_up.X)
                {
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    if (gl > gl_max)
                        gl_max = gl;
                    if (gl < gl_min)
                        gl_min = gl;
                    i++;
                    j--;
                    ptr -= 1;
                }
                if (gl_max - gl_min > 50 && gl_cen > gl_min + (gl_max - gl_min) / 3)
                    bIsPassedQuarter = true;
                ext_temp = sum;
                int wd = i;
                int ext = 1;
                // ext counts pixels beyond the window, so offset = -ext moves pt left by that
                // many.
                while (j >= 0 && i < iExt)
                {
                    gl_temp = gl;
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    if (gl > gl_max)
                        gl_max = gl;
                    if (gl < gl_min)
                        gl_min = gl;
                    if (bIsPassedQuarter)
                    {
                        int v_low = gl_min + (gl_max - gl_min) / 3;
                        if (gl_temp < v_low && gl > v_low)
                            break;
                    }
                    temp = sum - imBuf[i - wd];
                    if (temp > ext_temp)
                    {
                        ext_temp = temp;
                        offset = -ext;
                    }
                    i++;
                    ext++;
                    j--;
                    ptr -= 1;
                }

                // Restarting from the left end of the window gives the rightward scan its own
                // running sums. gl restarts at this window's end; only the min/max carry over.
                ptr = (byte*)infoInsp.pImgMem + pt_up.Y * infoInsp.rowpitch + pt_up.X;
                j = pt_up.X;
                i = 0;
                sum = 0;
                temp = 0;
                ext = 1;
                while (j <= pt_down.X)
                {
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    i++;
                    j++;
                    ptr += 1;
                }
                // Right shifts compete with the best sum from the left scan held in ext_temp.
                while (j < infoInsp.width && i < iExt)
                {
                    gl_temp = gl;
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    if (gl > gl_max)
                        gl_max = gl;
                    if (gl < gl_min)
                        gl_min = gl;
                    if (bIsPassedQuarter)
                    {
                        int v_low = gl_min + (gl_max - gl_min) / 3;
                        if (gl_temp < v_low && gl > v_low)
                            break;
                    }
                    temp = sum - imBuf[i - wd];
                    if (temp > ext_temp)
                    {
                        ext_temp = temp;
                        offset = ext;
                    }
                    i++;
                    ext++;
                    j++;
                    ptr += 1;
                }
                // offset is 0 when no shifted window is brighter than the unshifted one.
                pt.X += offset;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Same search as GrayCenterCalibrationV, but down pt's column, stepping rowpitch bytes per
        /// pixel, and it moves pt.Y; a negative offset moves the point up.
        /// </summary>
        private static unsafe void GrayCenterCalibrationH(
            UTCommonDOTNET.ImgInfo infoInsp,
            int iWd,
            int iExt,
            ushort[] imBuf,
            float fWtO,
            ref System.Drawing.Point pt)
        {
            try
            {
                int error = iWd >> 1;
                error -= 1;
                if (error <= 0)
                    error = 1;
                System.Drawing.Point pt_up = new System.Drawing.Point(pt.X, pt.Y - error);
                System.Drawing.Point pt_down = new System.Drawing.Point(pt.X, pt.Y + error);
                if (pt_up.Y < 0)
                    pt_up.Y = 0;
                if (pt_down.Y >= infoInsp.height)
                    pt_down.Y = infoInsp.height - 1;

                int offset = 0;
                int gl_max = 0;
                int gl_min = 255;
                int gl = 0;
                int gl_temp = 0;
                byte* ptr0 = (byte*)infoInsp.pImgMem + pt.Y * infoInsp.rowpitch + pt.X;
                byte gl_cen = *ptr0;
                bool bIsPassedQuarter = false;

                byte* ptr = (byte*)infoInsp.pImgMem + pt_down.Y * infoInsp.rowpitch + pt_down.X;
                int j = pt_down.Y;
                int i = 0;
                int sum = 0;
                int temp = 0;
                int ext_temp = 0;
                while (j >= pt_up.Y)
                {
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    if (gl > gl_max)
                        gl_max = gl;
                    if (gl < gl_min)
                        gl_min = gl;
                    i++;
                    j--;
                    ptr -= infoInsp.rowpitch;
                }
                if (gl_max - gl_min > 50 && gl_cen > gl_min + (gl_max - gl_min) / 3)
                    bIsPassedQuarter = true;
                ext_temp = sum;
                int wd = i;
                int ext = 1;
                while (j >= 0 && i < iExt)
                {
                    gl_temp = gl;
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    if (gl > gl_max)
                        gl_max = gl;
                    if (gl < gl_min)
                        gl_min = gl;
                    if (bIsPassedQuarter)
                    {
                        int v_low = gl_min + (gl_max - gl_min) / 3;
                        if (gl_temp < v_low && gl > v_low)
                            break;
                    }
                    temp = sum - imBuf[i - wd];
                    if (temp > ext_temp)
                    {
                        ext_temp = temp;
                        offset = -ext;
                    }
                    i++;
                    ext++;
                    j--;
                    ptr -= infoInsp.rowpitch;
                }

                // The second scan starts at the window's top end and continues downward past its
                // bottom end.
                ptr = (byte*)infoInsp.pImgMem + pt_up.Y * infoInsp.rowpitch + pt_up.X;
                j = pt_up.Y;
                i = 0;
                sum = 0;
                temp = 0;
                ext = 1;
                while (j <= pt_down.Y)
                {
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    i++;
                    j++;
                    ptr += infoInsp.rowpitch;
                }
                while (j < infoInsp.height && i < iExt)
                {
                    gl_temp = gl;
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    if (gl > gl_max)
                        gl_max = gl;
                    if (gl < gl_min)
                        gl_min = gl;
                    if (bIsPassedQuarter)
                    {
                        int v_low = gl_min + (gl_max - gl_min) / 3;
                        if (gl_temp < v_low && gl > v_low)
                            break;
                    }
                    temp = sum - imBuf[i - wd];
                    if (temp > ext_temp)
                    {
                        ext_temp = temp;
                        offset = ext;
                    }
                    i++;
                    ext++;
                    j++;
                    ptr += infoInsp.rowpitch;
                }
                pt.Y += offset;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }

        /// <summary>
        /// Same search along the diagonal through pt that runs from up-right to down-left; rowpitch
        /// - 1 steps one row down and one column left. A negative offset moves pt down-left and a
        /// positive one up-right, since X takes +offset and Y takes -offset.
        /// </summary>
        private static unsafe void GrayCenterCalibration45(
            UTCommonDOTNET.ImgInfo infoInsp,
            int iWd,
            int iExt,
            ushort[] imBuf,
            float fWtO,
            ref System.Drawing.Point pt)
        {
            try
            {
                int error = iWd >> 1;
                error -= 1;
                if (error <= 0)
                    error = 1;
                System.Drawing.Point pt_up = new System.Drawing.Point(pt.X - error, pt.Y + error);
                System.Drawing.Point pt_down = new System.Drawing.Point(pt.X + error, pt.Y - error);
                // An end outside the image is moved back along the diagonal through pt, so both
                // scans walk the same diagonal.
                if (pt_up.X < 0)
                {
                    pt_up.Y += pt_up.X;
                    pt_up.X = 0;
                }
                if (pt_up.Y >= infoInsp.height)
                {
                    pt_up.X += pt_up.Y - (infoInsp.height - 1);
                    pt_up.Y = infoInsp.height - 1;
                }
                if (pt_down.X >= infoInsp.width)
                {
                    pt_down.Y += pt_down.X - (infoInsp.width - 1);
                    pt_down.X = infoInsp.width - 1;
                }
                if (pt_down.Y < 0)
                {
                    pt_down.X += pt_down.Y;
                    pt_down.Y = 0;
                }

                int offset = 0;
                int wdA = infoInsp.rowpitch - 1;
                int iMax = 0;
                int iMin = 255;
                int gl = 0;
                int gl_temp = 0;

                byte* ptr0 = (byte*)infoInsp.pImgMem + pt.Y * infoInsp.rowpitch + pt.X;
                byte gl_cen = *ptr0;
                bool bIsPassedQuarter = false;

                // The first scan starts at the upper-right end and walks down-left past pt_up,
                // bounded by the left and bottom borders.
                byte* ptr = (byte*)infoInsp.pImgMem + pt_down.Y * infoInsp.rowpitch + pt_down.X;
                int k = pt_down.X;
                int j = pt_down.Y;
                int i = 0;
                int sum = 0;
                int temp = 0;
                int ext_temp = 0;
                while (k >= pt_up.X && j <= pt_up.Y)
                {
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    if (gl > iMax)
                        iMax = gl;
                    if (gl < iMin)
                        iMin = gl;
                    i++;
                    j++;
                    k--;
                    ptr += wdA;
                }
                // Same arming test as in the row and column versions, using iMax and iMin.
                if (iMax - iMin > 50 && gl_cen > iMin + (iMax - iMin) / 3)
                    bIsPassedQuarter = true;
                ext_temp = sum;
                int wd = i;
                int ext = 1;
                while (k >= 0 && j < infoInsp.height && i < iExt)
                {
                    gl_temp = gl;
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    if (gl > iMax)
                        iMax = gl;
                    if (gl < iMin)
                        iMin = gl;
                    if (bIsPassedQuarter)
                    {
                        int v_low = iMin + (iMax - iMin) / 3;
                        if (gl_temp < v_low && gl > v_low)
                            break;
                    }
                    temp = sum - imBuf[i - wd];
                    if (temp > ext_temp)
                    {
                        ext_temp = temp;
                        offset = -ext;
                    }
                    i++;
                    ext++;
                    j++;
                    k--;
                    ptr += wdA;
                }

                // The second scan starts at the lower-left end and walks up-right; ext_temp still
                // holds the best sum from the first scan.
                ptr = (byte*)infoInsp.pImgMem + pt_up.Y * infoInsp.rowpitch + pt_up.X;
                k = pt_up.X;
                j = pt_up.Y;
                i = 0;
                sum = 0;
                temp = 0;
                ext = 1;
                while (k <= pt_down.X && j >= pt_down.Y)
                {
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    i++;
                    j--;
                    k++;
                    ptr -= wdA;
                }
                while (k < infoInsp.width && j >= 0 && i < iExt)
                {
                    gl_temp = gl;
                    gl = *ptr;
                    sum += gl;
                    imBuf[i] = (ushort)sum;
                    if (gl > iMax)
                        iMax = gl;
                    if (gl < iMin)
                        iMin = gl;
                    if (bIsPassedQuarter)
                    {
                        int v_low = iMin + (iMax - iMin) / 3;
                        if (gl_temp < v_low && gl > v_low)
                            break;
                    }
                    temp = sum - imBuf[i - wd];
                    if (temp > ext_temp)
                    {
                        ext_temp = temp;
                        offset = ext;
                    }
                    i++;
                    ext++;
                    j--;
                    k++;
                    ptr -= wdA;
                }
                // Example: offset = -2 moves pt two pixels left and two pixels down.
                pt.X += offset;
                pt.Y -= offset;
            }
            catch (Exception exp)
            {
                throw exp;
            }
        }
    }
}
