/*
 * For each point in line, samples a short gray profile straight across the point from an 8-bit
 * image, finds sub-pixel edges along it, and appends the distance between a chosen left and right
 * edge to fwidth. The four width methods differ in two ways: which direction codes they handle (2
 * samples down a column, 0 along a row, 1 and 3 along the two diagonals) and how they pick the
 * edge pair. All four call EdgeSubPixel, which copies the pixels into vGrays and passes them to
 * LineEdgeSubPixel or SpaceEdgeSubPixel. The caller's vGrays, firder, edge and str arrays are
 * scratch space overwritten for every point, and ct carries the number of edges found back from
 * the detector. Every point appends exactly one value, 0 when no usable pair is found, so fwidth
 * keeps step with line.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using UTCommonDOTNET;
using System.Xml.Linq;

namespace CyroTec
{
   public partial class OpenShort
    {
        /// <summary>
        /// Handles direction codes 2, 1 and 3. Code 2 steps down a column (stride rowpitch), code 1
        /// runs from upper right to lower left (stride rowpitch - 1), and code 3 runs from upper
        /// left to lower right (stride rowpitch + 1). Each profile is centred on line[index] and
        /// padded beyond the width hint iwidth[index]. The width runs from a negative-strength edge
        /// at or before the pivot to a positive-strength edge after it; in LineEdgeSubPixel that
        /// means a rise in gray followed by a fall. tmpt is a by-value scratch point that every
        /// handled case overwrites.
        /// </summary>
        private static void LineAngleWidthH(ImgInfo caminfo, ImgInfo gdinfo, int iCalcuMethod, int iThreshold, int iMinAmplitude, int uplimit
                                   , List<Point> line, List<int> iwidth, List<int> dir, Point tmpt
                                   , byte[] vGrays, int[] str, float[] edge, int[] firder, ref List<float> fwidth)
        {
            int PixelCount = line.Count;
            int shift_pixel = 0, length = 0;
            int i, pixelsubedge, left, right;
            int pixelFderMax;
            int maxPositive, maxNegative, maxDiff;
            int ct=0, w;
            int strength;
            // Diagonal profiles move one pixel in both X and Y per sample, so a distance counted
            // in samples is multiplied by sqrt(2) to give pixels.
            float cr = (float)Math.Sqrt(2);
            bool startS, endS;
            try
            {
                for (int index = 0; index < PixelCount; index++)
                {
                    w = iwidth[index];
                    switch (dir[index])
                    {
                        case 2:
                            {
                                // Code 2 profile is w + 16 samples starting (w >> 1) + 8 rows
                                // above the point, which leaves 8 spare rows beyond each side of
                                // the hinted width. Example: w = 20 at Y = 50 gives 36 samples
                                // over rows 32 to 67, with the point at sample 18.
                                length = w + 16;
                                tmpt = line[index];
                                tmpt.Y -= (w >> 1) + 8;
                                // A start above the image moves to row 0 and the profile loses the
                                // same number of samples, so the samples below row 0 are
                                // unchanged. Example: w = 20 at Y = 5 would start at -13, leaving
                                // 23 samples from row 0.
                                if (tmpt.Y < 0)
                                {
                                    length += tmpt.Y;
                                    tmpt.Y = 0;
                                }
                                // Trims the end so the last sample is row height - 1. Example:
                                // start 77 with 36 samples and height 100 drops length to 23.
                                if (tmpt.Y + length > gdinfo.height)
                                {
                                    length -= tmpt.Y + length - gdinfo.height;
                                }
                                // EdgeSubPixel addresses pixel (X, Y) at Y * rowpitch + X, so
                                // adding rowpitch moves one row down in the same column.
                                shift_pixel = gdinfo.rowpitch;
                                break;
                            }
                        case 1:       //右斜线
                            {
                                // Diagonal profile is w + 10 samples starting (w >> 1) + 5 pixels
                                // up and right of the point and stepping down-left. Example: w =
                                // 10 at (100, 50) starts at (110, 40) and ends at (91, 59), with
                                // the point at sample 10.
                                length = w + 10;
                                tmpt = line[index];
                                tmpt.X += (w >> 1) + 5;
                                tmpt.Y -= (w >> 1) + 5;
                                // Clipping slides the start along the same diagonal. Moving it
                                // down by -Y rows also moves it left by as many columns, and
                                // length loses those samples.
                                if (tmpt.Y < 0)
                                {
                                    tmpt.X += tmpt.Y;
                                    length += tmpt.Y;
                                    tmpt.Y = 0;
                                }
                                // A start beyond the last column slides down-left by the excess,
                                // so X becomes width - 1 and length shrinks by the same amount.
                                if (tmpt.X >= gdinfo.width)
                                {
                                    pixelsubedge = tmpt.X - gdinfo.width + 1;
                                    tmpt.Y += pixelsubedge;
                                    tmpt.X -= pixelsubedge;
                                    length -= pixelsubedge;
                                }
                                // After this trim Y + length equals height - 1, so the last sample
                                // lands on row height - 2.
                                if (tmpt.Y + length >= gdinfo.height)
                                {
                                    length -= tmpt.Y + length - gdinfo.height + 1;
                                }
                                // The profile moves one column left per sample. When it would pass
                                // column 0, length becomes tmpt.X, so the last sample is column 1.
                                if (tmpt.X - length < 0)
                                {
                                    length -= length - tmpt.X;
                                }
                                // rowpitch - 1 bytes is one row down and one column left.
                                shift_pixel = gdinfo.rowpitch - 1;
                                break;
                            }
                        // Mirror of code 1: starts (w >> 1) + 5 pixels up and left of the point
                        // and steps down-right. Example: w = 10 at (100, 50) runs from (90, 40) to
                        // (109, 59).
                        case 3:        //左斜线
                            {
                                length = w + 10;
                                tmpt = line[index];
                                tmpt.X -= (w >> 1) + 5;
                                tmpt.Y -= (w >> 1) + 5;
                                // A negative Y or X moves the start down and right along the
                                // diagonal by the overshoot and shortens length to match. The two
                                // checks run in turn, so a start beyond a corner is pulled in by
                                // both.
                                if (tmpt.Y < 0)
                                {
                                    tmpt.X += -tmpt.Y;
                                    length += tmpt.Y;
                                    tmpt.Y = 0;
                                }
                                if (tmpt.X < 0)
                                {
                                    tmpt.Y += -tmpt.X;
                                    length += tmpt.X;
                                    tmpt.X = 0;
                                }
                                // The two end trims leave Y + length at height - 1 and X + length
                                // at width - 1.
                                if (tmpt.Y + length >= gdinfo.height)
                                {
                                    length -= tmpt.Y + length - gdinfo.height + 1;
                                }
                                if (tmpt.X + length >= gdinfo.width)
                                {
                                    length -= tmpt.X + length - gdinfo.width + 1;
                                }
                                // rowpitch + 1 bytes is one row down and one column right.
                                shift_pixel = gdinfo.rowpitch + 1;
                                break;
                            }
                    }
                    #region 求亚像素点
                    // Reads and searches the profile. ct receives the number of edges written to
                    // edge and str. The return value is the index of the rising, negative-strength
                    // edge that LineEdgeSubPixel picked near the profile centre; it serves as the
                    // pivot for the pair search.
                    pixelFderMax = EdgeSubPixel(gdinfo, tmpt, length, shift_pixel, true, iCalcuMethod, iThreshold, iMinAmplitude, uplimit, vGrays, firder, ref edge, ref str, ref ct);

                    #endregion

                    i = 0;
                    left = 0;
                    right = 0;

                    startS = false;
                    endS = false;
                    // A pair needs at least two edges; with fewer, 0 is recorded for this point.
                    if (ct > 1)
                    {
                        // Backward scan for the left edge among negative strengths, starting at
                        // the pivot itself. The first negative met becomes left. A later one
                        // replaces it only if it sets a new largest negative magnitude and the gap
                        // between that magnitude and the largest positive seen so far in this scan
                        // beats the best gap. Example going back through -50, +80, -60: the -50
                        // edge stays, since |80 - 60| = 20 does not beat 50.
                        i = pixelFderMax;
                        maxPositive = 0;
                        maxNegative = 0;
                        maxDiff = 0;
                        while (i >= 0)
                        {
                            strength = str[i];
                            if (strength < 0)
                            {
                                if (!startS)
                                {
                                    left = i;
                                    startS = true;
                                }
                                if (-strength > maxNegative)
                                {
                                    maxNegative = -strength;
                                    // The gap compares magnitudes, not positions, so a strong
                                    // positive edge between candidates can keep an earlier, weaker
                                    // negative edge as left.
                                    if (Math.Abs(maxPositive - maxNegative) > maxDiff)
                                    {
                                        maxDiff = Math.Abs(maxPositive - maxNegative);
                                        left = i;
                                    }
                                }
                            }
                            else if (strength > maxPositive)
                            {
                                maxPositive = strength;
                            }
                            i--;
                        }
                        // Forward scan for the right edge among positive strengths, starting just
                        // after the pivot, with the same rule and signs swapped. The first
                        // positive becomes right; a larger positive replaces it only if its gap to
                        // the largest negative seen after the pivot beats the best gap.
                        i = pixelFderMax + 1;
                        maxPositive = 0;
                        maxNegative = 0;
                        maxDiff = 0;
                        while (i <= ct - 1)
                        {
                            strength = str[i];
                            if (strength > 0)
                            {
                                if (!endS)
                                {
                                    right = i;
                                    endS = true;
                                }
                                if (strength > maxPositive)
                                {
                                    maxPositive = strength;
                                    if (Math.Abs(maxPositive - maxNegative) > maxDiff)
                                    {
                                        maxDiff = Math.Abs(maxPositive - maxNegative);
                                        right = i;
                                    }
                                }
                            }
                            else if (-strength > maxNegative)
                            {
                                maxNegative = -strength;
                            }
                            i++;
                        }
                        // Edge positions are in profile samples and rise with their index, so
                        // right minus left is positive. Code 2 needs no scaling; diagonals are
                        // scaled. Example: edges 6.5 and 18.0 on a code 1 profile give 11.5 *
                        // 1.414 ≈ 16.26. If either side found no edge of the wanted sign, 0 is
                        // recorded.
                        if (startS && endS)
                            fwidth.Add(dir[index] == 2 ? edge[right] - edge[left] : (edge[right] - edge[left]) * cr);
                        else
                            fwidth.Add(0);
                    }
                    else
                        fwidth.Add(0);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Row-scanning counterpart of LineAngleWidthH. Direction code 0 samples along a row with
        /// stride 1 in place of code 2's column; the diagonal codes, the pivot and the pair search
        /// are handled the same way.
        /// </summary>
        private static void LineAngleWidthV(ImgInfo caminfo, ImgInfo gdinfo, int iCalcuMethod, int iThreshold, int iMinAmplitude, int uplimit
                                   , List<Point> line, List<int> iwidth, List<int> dir, Point tmpt
                                   , byte[] vGrays, int[] str, float[] edge, int[] firder, ref List<float> fwidth)
        {
            int PixelCount = line.Count;
            int shift_pixel = 0, length = 0;
            int i, pixelsubedge, left, right;
            int pixelFderMax;
            int maxPositive, maxNegative, maxDiff;
            int ct=0, w;
            int strength;
            float cr = (float)Math.Sqrt(2);
            bool startS, endS;

            try
            {
                for (int index = 0; index < PixelCount; index++)
                {
                    w = iwidth[index];
                    switch (dir[index])
                    {
                        // Code 0 profile is w + 16 samples starting (w >> 1) + 8 columns left of
                        // the point and clipped to columns 0 through width - 1. Example: w = 6 at
                        // X = 4 would start at -7, so it starts at column 0 with 15 samples.
                        case 0:       //纵线
                            {
                                length = w + 16;
                                tmpt = line[index];
                                tmpt.X -= (w >> 1) + 8;
                                if (tmpt.X < 0)
                                {
                                    length += tmpt.X;
                                    tmpt.X = 0;
                                }
                                if (tmpt.X + length > gdinfo.width)
                                {
                                    length -= tmpt.X + length - gdinfo.width;
                                }
                                // A stride of one byte moves one column right on the same row.
                                shift_pixel = 1;
                                break;
                            }
                        // The diagonal cases, including their clipping, match LineAngleWidthH
                        // exactly.
                        case 1:       //右斜线
                            {
                                length = w + 10;
                                tmpt = line[index];
                                tmpt.X += (w >> 1) + 5;
                                tmpt.Y -= (w >> 1) + 5;
                                if (tmpt.Y < 0)
                                {
                                    tmpt.X += tmpt.Y;
                                    length += tmpt.Y;
                                    tmpt.Y = 0;
                                }
                                if (tmpt.X >= gdinfo.width)
                                {
                                    pixelsubedge = tmpt.X - gdinfo.width + 1;
                                    tmpt.Y += pixelsubedge;
                                    tmpt.X -= pixelsubedge;
                                    length -= pixelsubedge;
                                }
                                if (tmpt.Y + length >= gdinfo.height)
                                {
                                    length -= tmpt.Y + length - gdinfo.height + 1;
                                }
                                if (tmpt.X - length < 0)
                                {
                                    length -= length - tmpt.X;
                                }
                                shift_pixel = gdinfo.rowpitch - 1;
                                break;
                            }
                        case 3:        //左斜线
                            {
                                length = w + 10;
                                tmpt = line[index];
                                tmpt.X -= (w >> 1) + 5;
                                tmpt.Y -= (w >> 1) + 5;
                                if (tmpt.Y < 0)
                                {
                                    tmpt.X += -tmpt.Y;
                                    length += tmpt.Y;
                                    tmpt.Y = 0;
                                }
                                if (tmpt.X < 0)
                                {
                                    tmpt.Y += -tmpt.X;
                                    length += tmpt.X;
                                    tmpt.X = 0;
                                }
                                if (tmpt.Y + length >= gdinfo.height)
                                {
                                    length -= tmpt.Y + length - gdinfo.height + 1;
                                }
                                if (tmpt.X + length >= gdinfo.width)
                                {
                                    length -= tmpt.X + length - gdinfo.width + 1;
                                }
                                shift_pixel = gdinfo.rowpitch + 1;
                                break;
                            }
                    }
                    #region 求亚像素点
                    // Same pivot as in LineAngleWidthH: the index of the rising edge picked near
                    // the profile middle, or 0 when none was found.
                    pixelFderMax =  EdgeSubPixel(gdinfo, tmpt, length, shift_pixel, true, iCalcuMethod, iThreshold, iMinAmplitude, uplimit, vGrays, firder, ref edge, ref str, ref ct);
                    #endregion

                    i = 0;
                    left = 0;
                    right = 0;

                    startS = false;
                    endS = false;

                    // The pair search matches LineAngleWidthH: a negative-strength left edge at or
                    // before the pivot and a positive-strength right edge after it.
                    if (ct > 1)
                    {
                        i = pixelFderMax;
                        maxPositive = 0;
                        maxNegative = 0;
                        maxDiff = 0;
                        while (i >= 0)
                        {
                            strength = str[i];
                            if (strength < 0)
                            {
                                if (!startS)
                                {
                                    left = i;
                                    startS = true;
                                }
                                if (-strength > maxNegative)
                                {
                                    maxNegative = -strength;
                                    if (Math.Abs(maxPositive - maxNegative) > maxDiff)
                                    {
                                        maxDiff = Math.Abs(maxPositive - maxNegative);
                                        left = i;
                                    }
                                }
                            }
                            else if (strength > maxPositive)
                            {
                                maxPositive = strength;
                            }
                            i--;
                        }
                        i = pixelFderMax + 1;
                        maxPositive = 0;
                        maxNegative = 0;
                        maxDiff = 0;
                        while (i <= ct - 1)
                        {
                            strength = str[i];
                            if (strength > 0)
                            {
                                if (!endS)
                                {
                                    right = i;
                                    endS = true;
                                }
                                if (strength > maxPositive)
                                {
                                    maxPositive = strength;
                                    if (Math.Abs(maxPositive - maxNegative) > maxDiff)
                                    {
                                        maxDiff = Math.Abs(maxPositive - maxNegative);
                                        right = i;
                                    }
                                }
                            }
                            else if (-strength > maxNegative)
                            {
                                maxNegative = -strength;
                            }
                            i++;
                        }
                        // Here code 0 is the unscaled case, and codes 1 and 3 get the sqrt(2)
                        // factor.
                        if (startS && endS)
                            fwidth.Add(dir[index] == 0 ? edge[right] - edge[left] : (edge[right] - edge[left]) * cr);
                        else
                            fwidth.Add(0);
                    }
                    else
                        fwidth.Add(0);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Space variant for codes 2, 1 and 3. The profile is searched by SpaceEdgeSubPixel, and
        /// the pair has the opposite signs: a positive-strength left edge and a negative-strength
        /// right edge. Candidates are also steered toward the width hint w: a replacement must
        /// bring the measured width closer to w than the best so far.
        /// </summary>
        private static void SpaceAngleWidthH(ImgInfo caminfo, ImgInfo gdinfo, int iCalcuMethod, int iThreshold
                                , List<Point> line, List<int> iwidth, List<int> dir, Point tmpt
                                , byte[] vGrays, int[] str, float[] edge, int[] firder, ref List<float> fwidth)
        {
            int PixelCount = line.Count;
            int shift_pixel = 0, length = 0;
            int i, pixelsubedge, left, right;
            int pixelFderMax;
            int maxNegative, maxPositive, maxDiff;

            // Total and half padding around the width hint. The diagonal values are separate
            // variables but equal to the axis ones, so diagonals get w + 16 samples with 8 to
            // spare on each side, against w + 10 in the line methods.
            int iSumPad = 16;
            int iHalfPad = 8;
            int iSumPad45 = 16;
            int iHalfPad45 = 8;

            int ct=0, w;
            int strength;
            float cr = (float)Math.Sqrt(2);
            bool startS, endS;
            float fWidth, fWidthDiff;
            try
            {
                for (int index = 0; index < PixelCount; index++)
                {
                    w = iwidth[index];
                    switch (dir[index])
                    {
                        // Same column profile and clipping as in LineAngleWidthH.
                        case 2:
                            {
                                length = w + iSumPad;
                                tmpt = line[index];
                                tmpt.Y -= (w >> 1) + iHalfPad;
                                if (tmpt.Y < 0)
                                {
                                    length += tmpt.Y;
                                    tmpt.Y = 0;
                                }
                                if (tmpt.Y + length > gdinfo.height)
                                {
                                    length -= tmpt.Y + length - gdinfo.height;
                                }
                                shift_pixel = gdinfo.rowpitch;
                                break;
                            }
                        // Same diagonal walk as in LineAngleWidthH with the larger pad. Example: w
                        // = 10 at (100, 50) starts at (113, 37) with 26 samples, putting the point
                        // at sample 13.
                        case 1:       //右斜线
                            {
                                length = w + iSumPad45;
                                tmpt = line[index];
                                tmpt.X += (w >> 1) + iHalfPad45;
                                tmpt.Y -= (w >> 1) + iHalfPad45;
                                if (tmpt.Y < 0)
                                {
                                    tmpt.X += tmpt.Y;
                                    length += tmpt.Y;
                                    tmpt.Y = 0;
                                }
                                if (tmpt.X >= gdinfo.width)
                                {
                                    pixelsubedge = tmpt.X - gdinfo.width + 1;
                                    tmpt.Y += pixelsubedge;
                                    tmpt.X -= pixelsubedge;
                                    length -= pixelsubedge;
                                }
                                if (tmpt.Y + length >= gdinfo.height)
                                {
                                    length -= tmpt.Y + length - gdinfo.height + 1;
                                }
                                if (tmpt.X - length < 0)
                                {
                                    length -= length - tmpt.X;
                                }
                                shift_pixel = gdinfo.rowpitch - 1;
                                break;
                            }
                        case 3:        //左斜线
                            {
                                length = w + iSumPad45;
                                tmpt = line[index];
                                tmpt.X -= (w >> 1) + iHalfPad45;
                                tmpt.Y -= (w >> 1) + iHalfPad45;
                                if (tmpt.Y < 0)
                                {
                                    tmpt.X += -tmpt.Y;
                                    length += tmpt.Y;
                                    tmpt.Y = 0;
                                }
                                if (tmpt.X < 0)
                                {
                                    tmpt.Y += -tmpt.X;
                                    length += tmpt.X;
                                    tmpt.X = 0;
                                }
                                if (tmpt.Y + length >= gdinfo.height)
                                {
                                    length -= tmpt.Y + length - gdinfo.height + 1;
                                }
                                if (tmpt.X + length >= gdinfo.width)
                                {
                                    length -= tmpt.X + length - gdinfo.width + 1;
                                }
                                shift_pixel = gdinfo.rowpitch + 1;
                                break;
                            }
                    }
                    #region 求亚像素点
                    // bLine false routes the profile to SpaceEdgeSubPixel. EdgeSubPixel does not
                    // forward the minimum amplitude argument to it; 255 is passed as uplimit.
                    pixelFderMax = EdgeSubPixel(gdinfo, tmpt, length, shift_pixel, false, iCalcuMethod, iThreshold, 0, 255, vGrays, firder, ref edge, ref str, ref ct);

                    #endregion

                    i = 0;
                    left = 0;
                    right = 0;

                    startS = false;
                    endS = false;
                    fWidth = 0;
                    fWidthDiff = float.MaxValue;

                    #region 求宽度
                    // With two or more edges, a first pair is taken by proximity to the pivot, and
                    // its width sets the reference error against w. Both sides are then searched
                    // again, and each candidate must beat both the contrast gap and that width
                    // error.
                    if (ct > 1)
                    {
                        #region find Left
                        // Nearest positive-strength entry at or before the pivot. If there is
                        // none, left stays 0.
                        i = pixelFderMax;
                        while (i >= 0)
                        {
                            strength = str[i];
                            if (strength > 0)
                            {
                                left = i;
                                break;
                            }
                            i--;
                        }
                        #endregion

                        #region find Right
                        // Nearest negative-strength entry after the pivot. If there is none, right
                        // stays 0.
                        i = pixelFderMax + 1;
                        while (i <= ct - 1)
                        {
                            strength = str[i];
                            if (strength < 0)
                            {
                                right = i;
                                break;
                            }
                            i++;
                        }
                        #endregion
                        #region 最优宽度（去除边角信号干扰）

                        // Reference width of the nearest pair, in profile samples, and its
                        // distance from the hint w. Example: edges 7.5 and 27.0 with w = 20 give
                        // 19.5 and an error of 0.5.
                        fWidth = edge[right] - edge[left];
                        fWidthDiff = Math.Abs(fWidth - w);

                        #region lefter search
                        // Backward scan over positive strengths. The first one met becomes left
                        // unconditionally; it is the same entry the nearest search found, so its
                        // error equals fWidthDiff and does not lower it.
                        i = pixelFderMax;
                        maxNegative = 0;
                        maxPositive = 0;
                        maxDiff = 0;
                        while (i >= 0)
                        {
                            strength = str[i];
                            if (strength > 0)
                            {
                                if (!startS)
                                {
                                    left = i;
                                    startS = true;
                                }
                                if (strength > maxPositive)
                                {
                                    maxPositive = strength;
                                    // A later candidate must set a new largest positive, widen the
                                    // gap to the largest negative seen, and give a width to the
                                    // current right closer to w than fWidthDiff. Example with
                                    // right at 27.0, w = 20 and fWidthDiff 0.5: an edge at 6.8
                                    // gives error 0.2 and wins, while one at 5.0 gives 2.0 and
                                    // does not.
                                    if (Math.Abs(maxNegative - maxPositive) > maxDiff && fWidthDiff > Math.Abs(edge[right] - edge[i] - w))
                                    {
                                        maxDiff = Math.Abs(maxNegative - maxPositive);
                                        fWidthDiff = Math.Abs(edge[right] - edge[i] - w);
                                        left = i;
                                    }
                                }
                            }
                            else if (-strength > maxNegative)
                            {
                                maxNegative = -strength;
                            }
                            i--;
                        }
                        #endregion

                        #region righter search
                        // Forward scan over negative strengths by the same rule, measuring each
                        // candidate against the left just chosen.
                        i = pixelFderMax + 1;
                        maxNegative = 0;
                        maxPositive = 0;
                        maxDiff = 0;
                        while (i <= ct - 1)
                        {
                            strength = str[i];
                            if (strength < 0)
                            {
                                if (!endS)
                                {
                                    right = i;
                                    endS = true;
                                }
                                if (-strength > maxNegative)
                                {
                                    maxNegative = -strength;
                                    // fWidthDiff carries over from the backward scan, so a new
                                    // right must fit w better than the best left did.
                                    if (Math.Abs(maxNegative - maxPositive) > maxDiff && fWidthDiff > Math.Abs(edge[i] - edge[left] - w))
                                    {
                                        maxDiff = Math.Abs(maxNegative - maxPositive);
                                        fWidthDiff = Math.Abs(edge[i] - edge[left] - w);
                                        right = i;
                                    }
                                }
                            }
                            else if (strength > maxPositive)
                            {
                                maxPositive = strength;
                            }
                            i++;
                        }
                        #endregion

                        // Both refined scans must have met an edge of the wanted sign; otherwise 0
                        // is recorded. Code 2 is used as is, and diagonals are scaled by sqrt(2).
                        if (startS && endS)
                            fwidth.Add(dir[index] == 2 ? edge[right] - edge[left] : (edge[right] - edge[left]) * cr);
                        else
                            fwidth.Add(0);
                        #endregion
                    }
                    else
                        fwidth.Add(0);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Row-scanning counterpart of SpaceAngleWidthH. Direction code 0 samples along a row with
        /// stride 1, while the diagonal codes and the width-guided pair search stay the same.
        /// </summary>
        private static void SpaceAngleWidthV(ImgInfo caminfo, ImgInfo gdinfo, int iCalcuMethod, int iThreshold
                                , List<Point> line, List<int> iwidth, List<int> dir, Point tmpt
                                , byte[] vGrays, int[] str, float[] edge, int[] firder, ref List<float> fwidth)
        {
            int PixelCount = line.Count;
            int shift_pixel = 0, length = 0;
            int i, pixelsubedge, left, right;
            int pixelFderMax;
            int maxNegative, maxPositive, maxDiff;

            // The padding values match SpaceAngleWidthH, so both axis and diagonal profiles get w
            // + 16 samples.
            int iSumPad = 16;
            int iHalfPad = 8;
            int iSumPad45 = 16;
            int iHalfPad45 = 8;

            int ct=0, w;
            int strength;
            float cr = (float)Math.Sqrt(2);
            bool startS, endS;
            float fWidth, fWidthDiff;
            try
            {
                for (int index = 0; index < PixelCount; index++)
                {
                    w = iwidth[index];
                    switch (dir[index])
                    {
                        // Row profile of w + 16 samples from (w >> 1) + 8 columns left of the
                        // point, clipped to the row as in LineAngleWidthV.
                        case 0:       //纵线
                            {
                                length = w + iSumPad;
                                tmpt = line[index];
                                tmpt.X -= (w >> 1) + iHalfPad;
                                if (tmpt.X < 0)
                                {
                                    length += tmpt.X;
                                    tmpt.X = 0;
                                }
                                if (tmpt.X + length > gdinfo.width)
                                {
                                    length -= tmpt.X + length - gdinfo.width;
                                }
                                shift_pixel = 1;
                                break;
                            }
                        // Diagonals use the larger iHalfPad45 offset, with the same clipping as
                        // the other methods.
                        case 1:       //右斜线
                            {
                                length = w + iSumPad45;
                                tmpt = line[index];
                                tmpt.X += (w >> 1) + iHalfPad45;
                                tmpt.Y -= (w >> 1) + iHalfPad45;
                                if (tmpt.Y < 0)
                                {
                                    tmpt.X += tmpt.Y;
                                    length += tmpt.Y;
                                    tmpt.Y = 0;
                                }
                                if (tmpt.X >= gdinfo.width)
                                {
                                    pixelsubedge = tmpt.X - gdinfo.width + 1;
                                    tmpt.Y += pixelsubedge;
                                    tmpt.X -= pixelsubedge;
                                    length -= pixelsubedge;
                                }
                                if (tmpt.Y + length >= gdinfo.height)
                                {
                                    length -= tmpt.Y + length - gdinfo.height + 1;
                                }
                                if (tmpt.X - length < 0)
                                {
                                    length -= length - tmpt.X;
                                }
                                shift_pixel = gdinfo.rowpitch - 1;
                                break;
                            }
                        case 3:        //左斜线
                            {
                                length = w + iSumPad45;
                                tmpt = line[index];
                                tmpt.X -= (w >> 1) + iHalfPad45;
                                tmpt.Y -= (w >> 1) + iHalfPad45;
                                if (tmpt.Y < 0)
                                {
                                    tmpt.X += -tmpt.Y;
                                    length += tmpt.Y;
                                    tmpt.Y = 0;
                                }
                                if (tmpt.X < 0)
                                {
                                    tmpt.Y += -tmpt.X;
                                    length += tmpt.X;
                                    tmpt.X = 0;
                                }
                                if (tmpt.Y + length >= gdinfo.height)
                                {
                                    length -= tmpt.Y + length - gdinfo.height + 1;
                                }
                                if (tmpt.X + length >= gdinfo.width)
                                {
                                    length -= tmpt.X + length - gdinfo.width + 1;
                                }
                                shift_pixel = gdinfo.rowpitch + 1;
                                break;
                            }
                    }
                    #region 求亚像素点
                    // Routed to SpaceEdgeSubPixel as in SpaceAngleWidthH.
                    pixelFderMax = EdgeSubPixel(gdinfo, tmpt, length, shift_pixel, false, iCalcuMethod, iThreshold, 0, 255, vGrays, firder, ref edge, ref str, ref ct);

                    #endregion

                    i = 0;
                    left = 0;
                    right = 0;

                    startS = false;
                    endS = false;
                    fWidth = 0;
                    fWidthDiff = float.MaxValue;

                    #region 求宽度
                    // Nearest pair, reference width and refined search follow SpaceAngleWidthH
                    // step for step.
                    if (ct > 1)
                    {
                        #region find Left
                        i = pixelFderMax;
                        while (i >= 0)
                        {
                            strength = str[i];
                            if (strength > 0)
                            {
                                left = i;
                                break;
                            }
                            i--;
                        }
                        #endregion

                        #region find Right
                        i = pixelFderMax + 1;
                        while (i <= ct - 1)
                        {
                            strength = str[i];
                            if (strength < 0)
                            {
                                right = i;
                                break;
                            }
                            i++;
                        }
                        #endregion
                        #region 最优宽度（去除边角信号干扰）

                        fWidth = edge[right] - edge[left];
                        fWidthDiff = Math.Abs(fWidth - w);

                        #region lefter search
                        i = pixelFderMax;
                        maxNegative = 0;
                        maxPositive = 0;
                        maxDiff = 0;
                        while (i >= 0)
                        {
                            strength = str[i];
                            if (strength > 0)
                            {
                                if (!startS)
                                {
                                    left = i;
                                    startS = true;
                                }
                                if (strength > maxPositive)
                                {
                                    maxPositive = strength;
                                    if (Math.Abs(maxNegative - maxPositive) > maxDiff && fWidthDiff > Math.Abs(edge[right] - edge[i] - w))
                                    {
                                        maxDiff = Math.Abs(maxNegative - maxPositive);
                                        fWidthDiff = Math.Abs(edge[right] - edge[i] - w);
                                        left = i;
                                    }
                                }
                            }
                            else if (-strength > maxNegative)
                            {
                                maxNegative = -strength;
                            }
                            i--;
                        }
                        #endregion

                        #region righter search
                        i = pixelFderMax + 1;
                        maxNegative = 0;
                        maxPositive = 0;
                        maxDiff = 0;
                        while (i <= ct - 1)
                        {
                            strength = str[i];
                            if (strength < 0)
                            {
                                if (!endS)
                                {
                                    right = i;
                                    endS = true;
                                }
                                if (-strength > maxNegative)
                                {
                                    maxNegative = -strength;
                                    if (Math.Abs(maxNegative - maxPositive) > maxDiff && fWidthDiff > Math.Abs(edge[i] - edge[left] - w))
                                    {
                                        maxDiff = Math.Abs(maxNegative - maxPositive);
                                        fWidthDiff = Math.Abs(edge[i] - edge[left] - w);
                                        right = i;
                                    }
                                }
                            }
                            else if (strength > maxPositive)
                            {
                                maxPositive = strength;
                            }
                            i++;
                        }
                        #endregion

                        // Code 0 is the unscaled case here; codes 1 and 3 are scaled by sqrt(2).
                        if (startS && endS)
                            fwidth.Add(dir[index] == 0 ? edge[right] - edge[left] : (edge[right] - edge[left]) * cr);
                        else
                            fwidth.Add(0);
                        #endregion
                    }
                    else
                        fwidth.Add(0);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Copies length pixels from the image, starting at start and moving shift bytes per
        /// sample, into vGrays. It then runs the line or space edge detector on them. Pixels are
        /// one byte each at pImgMem + Y * rowpitch + X, and the pointer walk does no bounds checks,
        /// so the callers clip start and length to the image first. vGrays must hold at least
        /// length bytes. Returns the detector's pivot index and leaves the edge count in ct.
        /// </summary>
        private static unsafe int EdgeSubPixel(ImgInfo testinfo, Point start
                                                , int length, int shift, bool bLine
                                                , int iCalcuMethod, int tolr, int minAmplitude, int uplimit
                                                , byte[] vGrays, int[] firder
                                                , ref float[] edge, ref int[] str, ref int ct)//求亚像素点
        {
            int num;
            try
            {
                // Fewer than 4 samples leave no room for a central difference plus a run, so no
                // edge search is done: no edges (ct 0) and 0 are returned.
                if (length < 4)
                {
                    ct = 0;
                    return 0;
                }

                num = 0;
                byte* pixel = (byte*)(testinfo.pImgMem + start.Y * testinfo.rowpitch + start.X);
                for (int i = 0; i < length; i++)
                {
                    // Sample i is i * shift bytes past the start. With shift rowpitch - 1, that is
                    // i rows down and i columns left.
                    vGrays[i] = *pixel;
                    pixel += shift;
                }

                // Only the line detector receives minAmplitude.
                if (bLine)
                {
                    num = LineEdgeSubPixel(vGrays, length, iCalcuMethod, tolr, minAmplitude, uplimit,firder, ref edge, ref str, ref ct);
                }
                else
                {
                    num = SpaceEdgeSubPixel(vGrays, length, iCalcuMethod, tolr, uplimit, firder, ref edge, ref str, ref ct);
                }
            }
            catch (Exception ex)
            {
                // Shows the exception, then passes it on to the width method, which rethrows it in
                // turn.
                ShowException(ex);
                throw ex;
            }

            return num;
        }

        /// <summary>
        /// Finds sub-pixel edges in a gray profile from its central differences. Consecutive
        /// differences beyond ±tolr with one sign form a run, and a run ends at a sign change or a
        /// sub-threshold difference. For each recorded run, str[ct] holds its summed excess,
        /// negative for a rise in gray and positive for a fall, and edge[ct] holds its sub-pixel
        /// position. Returns the index of the rising edge picked nearest the profile centre, or 0
        /// when none was found.
        /// </summary>
        private static int LineEdgeSubPixel(byte[] vGrays, int vLength, int iCalcuMethod, int tolr, int minAmplitude, int uplimit
                                    , int[] firder, ref float[] edge, ref int[] str, ref int ct)//求亚像素点
        {
            try
            {
                if (vLength < 4)
                {
                    ct = 0;
                    return 0;
                }
                #region Result name & Declaration

                int ipixel, accum, divisor = 0, pixelfderndex, nearestIndex = 0;
                int iMinSum = 0;
                // edgeindex is the profile centre in samples, e.g. 18 for 36 samples. tempf holds
                // the signed offset edgeindex minus the position of the current pick. nearestIndex
                // is the pick's index in edge and str.
                float edgeindex = (vLength >> 1), tempf = 10000, pixelindex;
                bool bFindAdd = false, bFindSub = false;
                byte startgray, endgray, graytemp;
                bool startS = false;
                bool bIsFirst;
                int sum = 0;
                #endregion

                // startgray and endgray form a sliding window over samples i - 1 and i, and
                // graytemp is sample i + 1, so the difference at i is vGrays[i + 1] - vGrays[i -
                // 1]. pixelfderndex marks the first difference of the run being built.
                startgray = vGrays[0];
                endgray = vGrays[1];
                pixelfderndex = 1;
                ct = 0;
                // Differences exist only for samples 1 through vLength - 2, so firder needs
                // vLength - 1 entries, and firder[0] is never written.
                for (int i = 1; i < vLength - 1; i++)
                {
                    graytemp = vGrays[i + 1];
                    // A neighbour brighter than uplimit zeroes the difference; it neither starts
                    // nor ends a run. With uplimit 255, a byte never exceeds it and this branch
                    // does not fire.
                    if (startgray > uplimit || graytemp > uplimit)
                    {
                        firder[i] = 0;
                        startgray = endgray;
                        endgray = graytemp;
                        // When no run is accumulating, the next run's start moves past the masked
                        // difference.
                        if (sum == 0)
                        {
                            pixelfderndex = i + 1;
                        }
                    }
                    else
                    {
                        // Raw central difference, kept in firder until it is reduced by tolr
                        // below.
                        firder[i] = ipixel = graytemp - startgray;
                        startgray = endgray;
                        endgray = graytemp;
                        if (ipixel >= tolr)
                        {
                            // A rise after a fall, or as the first over-threshold difference:
                            // bFindSub false means the last run was falling or none has occurred.
                            // Any pending falling run is closed with positive strength before the
                            // rise starts at i.
                            if (!bFindSub)
                            {
                                // The closing run covers firder[pixelfderndex] through firder[i -
                                // 1]. A run that started at i - 1 holds one difference and is
                                // dropped. startS requires an excess of at least minAmplitude
                                // somewhere in the run.
                                if (startS && sum >= iMinSum && pixelfderndex != i - 1)
                                {
                                    str[ct] = sum;
                                    pixelindex = pixelfderndex;
                                    #region 插值(加)
                                    if (iCalcuMethod == 0)
                                    {
                                        // Half-area interpolation walks the run, adding magnitudes
                                        // until the total reaches half the run's sum, then backs
                                        // off linearly within the crossing sample; sample k is
                                        // treated as spanning k to k + 1. Falling runs hold
                                        // negative values, hence the negations. Example:
                                        // magnitudes 2, 6, 2 from index 5 give half 5, total 8 at
                                        // index 6, overshoot 3, divisor 6, so the edge is 7 - 0.5
                                        // = 6.5. The walk stays inside the run because its
                                        // magnitudes add up to the full sum.
                                        sum = sum >> 1;
                                        accum = -firder[pixelfderndex];
                                        while (accum < sum)
                                        {
                                            pixelfderndex++;
                                            accum -= firder[pixelfderndex];
                                        }
                                        accum -= sum;
                                        divisor = -firder[pixelfderndex];
                                        // An excess of exactly 0 at the crossing sample would
                                        // divide by zero, so 1 is used instead.
                                        if (divisor == 0)
                                        {
                                            divisor = 1;
                                        }
                                        pixelindex = edge[ct] = pixelfderndex + 1 - (float)accum / divisor;
                                    }
                                    else if (iCalcuMethod == 1)
                                    {
                                        // ExpectedValue receives the run's start index and the
                                        // current index i as its bounds.
                                        edge[ct] = pixelindex = ExpectedValue(firder, pixelfderndex, i);
                                    }
                                    #endregion
                                    // A falling edge nearer the centre than tempf updates only
                                    // tempf, not nearestIndex. That raises the bar for later
                                    // rising edges to become the pick.
                                    if (bFindAdd && Math.Abs(edgeindex - pixelindex) < tempf)
                                    {
                                        tempf = edgeindex - pixelindex;
                                    }

                                    // ct advances only for recorded runs, so edge and str need
                                    // room for every run the profile can hold.
                                    ct++;
                                }
                                // The new rising run starts at i, with its sum and amplitude flag
                                // cleared.
                                pixelfderndex = i;
                                sum = 0;
                                startS = false;
                            }
                            // Only the part of the difference beyond tolr is stored and summed;
                            // e.g. a difference of 30 with tolr 10 adds 20. The reduced value
                            // overwrites firder, so interpolation weights use it too.
                            firder[i] = ipixel -= tolr;
                            sum += ipixel;
                            bFindSub = true;
                            if (ipixel >= minAmplitude)
                                startS = true;
                        }
                        else
                        {
                            // A fall of at least tolr mirrors the rising case. A pending rising
                            // run (bFindSub true) is closed as a negative-strength edge, which is
                            // a candidate for the returned pivot.
                            if (ipixel <= -tolr)
                            {
                                if (bFindSub)
                                {
                                    if (startS && sum >= iMinSum && pixelfderndex != i - 1)
                                    {
                                        str[ct] = -sum;
                                        pixelindex = pixelfderndex;
                                        #region 插值(减)
                                        if (iCalcuMethod == 0)
                                        {
                                            sum = sum >> 1;
                                            accum = firder[pixelfderndex];
                                            while (accum < sum)
                                            {
                                                pixelfderndex++;
                                                accum += firder[pixelfderndex];
                                            }
                                            accum -= sum;
                                            divisor = firder[pixelfderndex];
                                            if (divisor == 0)
                                            {
                                                divisor = 1;
                                            }
                                            pixelindex = edge[ct] = pixelfderndex + 1 - (float)accum / divisor;
                                        }
                                        else if (iCalcuMethod == 1)
                                        {
                                            edge[ct] = pixelindex = ExpectedValue(firder, pixelfderndex, i);
                                        }
                                        #endregion
                                        // The first rising edge becomes the pick outright. A later
                                        // one must be closer to edgeindex than tempf, and no
                                        // positive-strength edge recorded since the current pick
                                        // may lie beyond the centre. tempf keeps its sign, so once
                                        // a pick beyond the centre is taken, tempf is negative and
                                        // no later edge passes. Example, centre 18: rising edges
                                        // at 10.5 then 16.0 set tempf to 7.5 then 2.0, and
                                        // nearestIndex moves to the second.
                                        if (bFindAdd)
                                        {
                                            if (Math.Abs(edgeindex - pixelindex) < tempf)
                                            {
                                                bIsFirst = true;
                                                for (int j = nearestIndex + 1; j < ct; j++)
                                                {
                                                    if (str[j] > 0 && edge[j] > edgeindex)
                                                    {
                                                        bIsFirst = false;
                                                        break;
                                                    }
                                                }
                                                if (bIsFirst)
                                                {
                                                    tempf = edgeindex - pixelindex;
                                                    nearestIndex = ct;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            bFindAdd = true;
                                            tempf = edgeindex - pixelindex;
                                            nearestIndex = ct;
                                        }
                                        ct++;
                                    }
                                    pixelfderndex = i;
                                    sum = 0;
                                    startS = false;
                                }
                                // Falling excess: a difference of -30 with tolr 10 stores -20 and
                                // adds 20 to sum.
                                firder[i] = ipixel += tolr;
                                sum += -ipixel;
                                bFindSub = false;
                                // The amplitude flag tests the magnitude of the falling excess.
                                if (-ipixel >= minAmplitude)
                                    startS = true;
                            }
                            else
                            {
                                // A sub-threshold difference ends the current run. bFindSub gives
                                // its sign: true closes a rising run as a negative-strength pivot
                                // candidate, and false closes a falling run with positive
                                // strength. The interpolation and pick rules are the same as
                                // above.
                                if (startS && sum >= iMinSum && pixelfderndex != i - 1)
                                {
                                    if (bFindSub)
                                    {
                                        str[ct] = -sum;
                                        pixelindex = pixelfderndex;
                                        #region 插值(减)
                                        if (iCalcuMethod == 0)
                                        {
                                            sum = sum >> 1;
                                            accum = firder[pixelfderndex];
                                            while (accum < sum)
                                            {
                                                pixelfderndex++;
                                                accum += firder[pixelfderndex];
                                            }
                                            accum -= sum;
                                            divisor = firder[pixelfderndex];
                                            if (divisor == 0)
                                            {
                                                divisor = 1;
                                            }
                                            pixelindex = edge[ct] = pixelfderndex + 1 - (float)accum / divisor;
                                        }
                                        else if (iCalcuMethod == 1)
                                        {
                                            edge[ct] = pixelindex = ExpectedValue(firder, pixelfderndex, i);
                                        }
                                        #endregion
                                        if (bFindAdd)
                                        {
                                            if (Math.Abs(edgeindex - pixelindex) < tempf)
                                            {
                                                bIsFirst = true;
                                                for (int k = nearestIndex + 1; k < ct; k++)
                                                {
                                                    if (str[k] > 0 && edge[k] > edgeindex)
                                                    {
                                                        bIsFirst = false;
                                                        break;
                                                    }
                                                }
                                                if (bIsFirst)
                                                {
                                                    tempf = edgeindex - pixelindex;
                                                    nearestIndex = ct;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            bFindAdd = true;
                                            tempf = edgeindex - pixelindex;
                                            nearestIndex = ct;
                                        }
                                        ct++;
                                    }
                                    else
                                    {
                                        // A falling run closed on a sub-threshold difference gets
                                        // positive strength, and like other falling edges it only
                                        // adjusts tempf.
                                        str[ct] = sum;
                                        pixelindex = pixelfderndex;

                                        #region 插值(加)
                                        if (iCalcuMethod == 0)
                                        {
                                            sum = sum >> 1;
                                            accum = -firder[pixelfderndex];
                                            while (accum < sum)
                                            {
                                                pixelfderndex++;
                                                accum -= firder[pixelfderndex];
                                            }
                                            accum -= sum;
                                            divisor = -firder[pixelfderndex];
                                            if (divisor == 0)
                                            {
                                                divisor = 1;
                                            }
                                            pixelindex = edge[ct] = pixelfderndex + 1 - (float)accum / divisor;
                                        }
                                        else if (iCalcuMethod == 1)
                                        {
                                            edge[ct] = pixelindex = ExpectedValue(firder, pixelfderndex, i);
                                        }
                                        #endregion
                                        if (bFindAdd && Math.Abs(edgeindex - pixelindex) < tempf)
                                        {
                                            tempf = edgeindex - pixelindex;
                                        }
                                        ct++;
                                    }
                                }
                                // The next run can start no earlier than the following difference.
                                pixelfderndex = i + 1;
                                sum = 0;
                                startS = false;
                            }
                        }
                    }
                }
                // A run still open at the end is recorded only if a rising edge was found earlier
                // and the run reached minAmplitude. It is also skipped if it started at the last
                // difference, vLength - 2. It never changes nearestIndex.
                if (startS && bFindAdd && sum >= iMinSum && pixelfderndex != vLength - 2)
                {
                    if (bFindSub)
                    {
                        str[ct] = -sum;
                        if (iCalcuMethod == 0)
                        {
                            sum = sum >> 1;
                            accum = firder[pixelfderndex];
                            while (accum < sum)
                            {
                                pixelfderndex++;
                                accum += firder[pixelfderndex];
                            }
                            accum -= sum;
                            divisor = firder[pixelfderndex];
                            if (divisor == 0)
                            {
                                divisor = 1;
                            }
                            edge[ct] = pixelfderndex + 1 - (float)accum / divisor;
                        }
                        else if (iCalcuMethod == 1)
                        {
                            // The end bound passed to ExpectedValue is vLength - 1, one past the
                            // last difference.
                            edge[ct] = ExpectedValue(firder, pixelfderndex, vLength - 1);
                        }
                        ct++;
                    }
                    else
                    {
                        str[ct] = sum;
                        if (iCalcuMethod == 0)
                        {
                            sum = sum >> 1;
                            accum = -firder[pixelfderndex];
                            while (accum < sum)
                            {
                                pixelfderndex++;
                                accum -= firder[pixelfderndex];
                            }
                            accum -= sum;
                            divisor = -firder[pixelfderndex];
                            if (divisor == 0)
                            {
                                divisor = 1;
                            }
                            edge[ct] = pixelfderndex + 1 - (float)accum / divisor;
                        }
                        else if (iCalcuMethod == 1)
                        {
                            edge[ct] = ExpectedValue(firder, pixelfderndex, vLength - 1);
                        }
                        ct++;
                    }
                }
                // Index into edge and str of the chosen rising edge; the callers use it as the
                // pivot of their pair search.
                return nearestIndex;
            }
            catch (Exception ex)
            {
                ShowException(ex);
                throw ex;
            }
        }
    }
}
