/*
 * Refines the centre of a bright feature in an 8-bit grayscale image, one byte per pixel addressed
 * through info.pImgMem and info.rowpitch, along a vertical, horizontal or anti-diagonal line
 * through pt. Each method works in two passes over sums of three neighbouring pixels taken along
 * the scan line, so every sum lies between 0 and 765. The first pass, with range s1, finds the
 * nearest run of sums above the midpoint on either side and jumps pt to the middle of that run.
 * The second pass, with range s2, walks out to the first sum at or below the midpoint on each
 * side, stretching up to wd further pixels when none lies in range, and sets pt midway between the
 * two edges. Both passes overwrite the caller's side1 and side2 buffers, which must each hold at
 * least as many elements as the larger of s1 and s2.
 */
using UTCommonDOTNET;
using System.Drawing;
using UTMatchDOTNET;


namespace CyroTec
{
    /// <summary>
    /// Check Open/Short and find Position of Short.
    /// </summary>
    public partial class OpenShort
    {

        /// <summary>
        /// Center calibration of circular(Horizontal/Vertical)
        /// </summary>
        /// <param name="wd">boundary limit position point --> gray value</param>
        /// <param name="s1">first  search range</param>
        /// <param name="s2">second search range</param>
        /// <param name="side1">array ( size = first  search range) --> first   search range gray value</param>
        /// <param name="side2">array ( size = second search range) --> second  search range gray value</param>
        /// <param name="pt">Returns the center coordinates(calibration).</param>
        unsafe static float GrayCenterCalibrationH(ImgInfo info, int wd, int s1 , int s2 , int[] side1, int[] side2, ref Point pt)
        {

            // Keeps the start off the first and last rows, because every sum below also reads the
            // rows directly above and below the current pixel; pt.X is neither checked nor changed
            // by this method.
            if (pt.Y == 0)
                pt.Y++;
            else if (pt.Y == info.height - 1)
                pt.Y--;

            // p is the start pixel's address; bp keeps it so each later scan can restart from the
            // centre, and bp is moved together with pt when the centre jumps.
            byte* p = (byte*)info.pImgMem + pt.Y * info.rowpitch + pt.X;
            byte* bp = p;
            // In this first pass the roles are reversed: minPV starts at 0 and collects the
            // largest sum, maxPV starts at 765 and collects the smallest, so their average at the
            // end is the midpoint threshold.
            int PV = 0, maxPV = 255 * 3, minPV = 0, cnt = 0;

            // sw_1 counts steps upward (decreasing Y) and sh_1 steps downward; after the clipping
            // below they equal min(s1, pt.Y) and min(s1, info.height - 1 - pt.Y).
            int sw_1 = s1, sh_1 = s1;

            // Shorten the scan so it never walks past the top or bottom row. Both sides are
            // clipped, so a range longer than the image is kept inside it.
            if ((pt.Y - sw_1) < 0)
                sw_1 -= sw_1 - pt.Y;
            if ((pt.Y + sh_1 >= info.height))
                sh_1 -= (sh_1 + pt.Y - info.height + 1);


            // side1[k] is the sum for the pixel k rows above the start, index 0 being the start
            // itself; when clipped, the last step reads row 0 only as a neighbour.
            for (int y = 0; y < sw_1; y++)
            {

                PV = side1[y] = *(p) + *(p - info.rowpitch) + *(p + info.rowpitch);
                if (PV > minPV)
                    minPV = PV;
                if (PV < maxPV)
                    maxPV = PV;

                p -= info.rowpitch;
            }

            p = bp;

            // side2 mirrors side1 downward, with index k the pixel k rows below the start.
            for (int y = 0; y < sh_1; y++)
            {
                PV = side2[y] = *(p) + *(p - info.rowpitch) + *(p + info.rowpitch);
                if (PV > minPV)
                    minPV = PV;
                if (PV < maxPV)
                    maxPV = PV;
                p += info.rowpitch;
            }

            // Threshold halfway between the smallest and largest sums seen on both sides, e.g. 90
            // and 600 give 345.
            maxPV = (maxPV + minPV) / 2;

            // upIndex and downIndex stay equal to their range lengths (kept in CountOfUp and
            // CountOfDown) when no bright sum is found, which is how the choice below tells a
            // missing run from a found one.
            int upIndex = sw_1, downIndex = sh_1;
            int CountOfUp = sw_1, CountOfDown = sh_1;
            int sideUpLength = 0, sideDownLength = 0;
            int Bcnt = 0, Ecnt = 0;
            bool Cb = false, Ce = false;

            // The scan starts at index 1 so the start pixel is never part of a run: upIndex takes
            // the first bright index, sideUpLength counts that contiguous bright run, and the loop
            // stops at the first dark sum after it. Example: side1 = 100, 120, 500, 520, 510, 130
            // with threshold 345 gives upIndex 2 and length 3.
            for (int y = 1; y < sw_1; y++)
            {
                if (side1[y] > maxPV)
                {
                    if (upIndex == CountOfUp)
                    {
                        upIndex = y;
                        sideUpLength++;
                        Cb = true;
                    }
                    else if (Cb == true)
                    {
                        sideUpLength++;
                    }
                }
                else if (Cb == true)
                    break;
            }

            // Same run search on the downward side, filling downIndex, sideDownLength and Ce.
            for (int y = 1; y < sh_1; y++)
            {
                if (side2[y] > maxPV)
                {
                    
                    if (downIndex == CountOfDown)
                    {
                        downIndex = y;
                        sideDownLength++;
                        Ce = true;
                    }
                    else if (Ce == true)
                    {
                        sideDownLength++;
                    }
                }
                else if (Ce == true)
                    break;
            }

            // The nearer bright run wins, and a found run beats a side with none. When both runs
            // start at the same distance, the longer one wins, and equal lengths go downward.
            if (upIndex < sw_1 && (upIndex < downIndex || downIndex == sh_1))
            {
                // Jumps to the middle of the run: upIndex 2 and length 3 give Bcnt 2 + 1 = 3, so
                // pt.Y drops by 3 and bp moves up three rows with it.
                Bcnt = upIndex + (sideUpLength >> 1);
                pt.Y -= Bcnt;
                bp -= info.rowpitch * Bcnt;
            }
            else if (upIndex == downIndex && upIndex < sw_1 && downIndex < sh_1)
            {
                if (sideUpLength > sideDownLength)
                {
                    Bcnt = upIndex + (sideUpLength >> 1);
                    pt.Y -= Bcnt;
                    bp -= info.rowpitch * Bcnt;
                }
                else
                {
                    Ecnt = downIndex + (sideDownLength >> 1);
                    pt.Y += Ecnt;
                    bp += info.rowpitch * Ecnt;
                }


            }
            else if (downIndex < sh_1)
            {
                // Reached when only the downward side has a run or it starts nearer; if neither
                // side has one, the method returns 0 with pt changed at most by the border nudge.
                Ecnt = downIndex + (sideDownLength >> 1);
                pt.Y += Ecnt;
                bp += info.rowpitch * Ecnt;
            }
            else
                return 0.0f;



            //================================================//
            //===========CoordinateY=========================//
            p = bp;
            // From here the names carry their usual meaning: maxPV collects the largest sum and
            // minPV the smallest, over range s2 around the moved centre.
            maxPV = 0;
            minPV = 255 * 3;

            /* find Up And Down max/min of Pixel value*/

            sh_1 = sw_1 = s2;

            // Same clipping as in the first pass, now measured from the moved pt.Y.
            if ((pt.Y - sw_1) < 0)
                sw_1 -= sw_1 - pt.Y;
            if ((pt.Y + sh_1 >= info.height))
                sh_1 -= (sh_1 + pt.Y - info.height + 1);

            for (int y = 0; y < sw_1; y++)
            {

                PV = *(p) + *(p - info.rowpitch) + *(p + info.rowpitch);
                if (PV > maxPV)
                    maxPV = PV;
                if (PV < minPV)
                    minPV = PV;
                side1[y] = PV; p -= info.rowpitch;
            }
            p = bp;
            for (int y = 0; y < sh_1; y++)
            {

                PV = *(p) + *(p - info.rowpitch) + *(p + info.rowpitch);
                if (PV > maxPV)
                    maxPV = PV;
                if (PV < minPV)
                    minPV = PV;
                side2[y] = PV; p += info.rowpitch;
            }
            maxPV = (maxPV + minPV) / 2;        /* (Max+Min)/2 */

            // cnt defaults to sw_1, meaning no dark sum lies in range; otherwise it becomes the
            // first index at or below the threshold, which is the distance to the upper edge.
            cnt = sw_1;
            for (int y = 1; y < sw_1; y++)
            {

                if (side1[y] <= maxPV)
                {
                    cnt = y;
                    break;
                }


            }

            // upEdge is the row of the first dark sum above the centre, or the far end of the
            // range when none was found.
            int upEdge = (pt.Y) - cnt;

            // With no edge inside the range, keep walking upward from row upEdge for at most wd
            // more rows; y tracks the row above p, so the walk ends before that neighbour read
            // would leave the image.
            if (cnt == sw_1)
            {
                cnt = 0; p = bp - sw_1 * info.rowpitch;

                for (int y = upEdge - 1; y > 0 && cnt < wd; y--)
                {
                    if ((*(p) + *(p - info.rowpitch) + *(p + info.rowpitch)) <= maxPV)
                        break;
                    cnt++;
                    p -= info.rowpitch;
                }
                // The edge moves only if a dark sum or the top stopped the walk before wd steps.
                // Example: range ends at row 40, wd 10, and the fifth sum checked (row 36) is
                // dark, so cnt is 4 and upEdge becomes 36; after wd bright steps upEdge stays at
                // 40.
                if (cnt < wd)
                upEdge = upEdge - cnt;
            }



            // Downward mirror of the edge search: cnt becomes the distance to the first dark sum
            // below the centre, or sh_1.
            cnt = sh_1;
            for (int y = 1; y < sh_1; y++)
            {
                if (side2[y] <= maxPV)
                {
                    cnt = y;
                    break;
                }
            }

            int downEdge = (pt.Y) + cnt;

            if (cnt == sh_1)
            {
                // p starts at row downEdge and y tracks the row below p, so the walk stops before
                // that neighbour passes the last row.
                cnt = 0; p = bp + sh_1 * info.rowpitch;
                for (int y = downEdge + 1; y < info.height - 1 && cnt < wd; y++)
                {
                    if ((*(p) + *(p - info.rowpitch) + *(p + info.rowpitch)) <= maxPV)
                        break;
                    cnt++;
                    p += info.rowpitch;
                }


                if (cnt < wd)
                downEdge = downEdge + cnt;
            }


            // Both branches return (upEdge + downEdge + 1) / 2 as a float while pt.Y keeps its
            // integer part. Example: edges 10 and 21 sum to 31, odd, so pt.Y = 16 and 16 is
            // returned; edges 10 and 20 sum to 30, so pt.Y = 15 and 15.5 is returned.
            int yAll = upEdge + downEdge;

            int halfSum = yAll >> 1;
            // parity is the low bit of yAll, found as yAll minus twice its half.
            int parity = yAll - (halfSum << 1);

            if (parity == 1)
            {
                pt.Y = ++halfSum;
                return pt.Y;
            }
            else
            {
                pt.Y = (halfSum);
                return pt.Y + 0.5F;
            }

        }


        ///// V-direction //////////////////////////////////////
        /// <summary>
        /// Center calibration of circular(Horizontal/Vertical)
        /// </summary>
        /// <param name="wd">boundary limit position point --> gray value</param>
        /// <param name="s1">first  search range</param>
        /// <param name="s2">second search range</param>
        /// <param name="side1">array ( size = first  search range) --> first   search range gray value</param>
        /// <param name="side2">array ( size = second search range) --> second  search range gray value</param>
        /// <param name="pt">Returns the center coordinates(calibration).</param>
        unsafe static float GrayCenterCalibrationV(ImgInfo info, int wd, int s1 , int s2 , int[] side1, int[] side2, ref Point pt)
        {

            // Same procedure as the vertical method but along the row: the start is kept off the
            // first and last columns because each sum reads the pixels to its left and right, and
            // only pt.X changes.
            if (pt.X == 0)
                pt.X++;
            else if (pt.X == info.width - 1)
                pt.X--;
            byte* p = (byte*)info.pImgMem + pt.Y * info.rowpitch + pt.X;
            byte* bp = p;
            int PV = 0, maxPV = 255 * 3, minPV = 0, cnt = 0;

            // sw_1 counts steps left and sh_1 steps right; the clipping caps them at pt.X and
            // info.width - 1 - pt.X.
            int sw_1 = s1, sh_1 = s1;

            // Shorten the scan so it never walks past the left or right column. As above, both
            // sides are clipped.
            if ((pt.X - sw_1) < 0)
                sw_1 -= sw_1 - pt.X;
            if ((pt.X + sh_1 >= info.width))
                sh_1 -= (sh_1 + pt.X - info.width + 1);



            // side1[k] is the sum for the pixel k columns left of the start, the pointer moving
            // one byte per step; minPV and maxPV again hold the largest and smallest sums in this
            // pass.
            for (int y = 0; y < sw_1; y++)
            {

                PV = side1[y] = *(p) + *(p - 1) + *(p + 1);
                if (PV > minPV)
                    minPV = PV;
                if (PV < maxPV)
                    maxPV = PV;

                p--;
            }

            p = bp;

            for (int y = 0; y < sh_1; y++)
            {
                PV = side2[y] = *(p) + *(p - 1) + *(p + 1);
                if (PV > minPV)
                    minPV = PV;
                if (PV < maxPV)
                    maxPV = PV;
                p++;
            }

            maxPV = (maxPV + minPV) / 2;

            int upIndex = sw_1, downIndex = sh_1;

            int CountOfUp = sw_1, CountOfDown = sh_1;
            int sideUpLength = 0, sideDownLength = 0;
            int Bcnt = 0, Ecnt = 0;
            bool Cb = false, Ce = false;

            // Nearest bright run to the left, with upIndex left at sw_1 when there is none; the
            // run rules match the vertical method.
            for (int y = 1; y < sw_1; y++)
            {
                if (side1[y] > maxPV)
                {
                    if (upIndex == CountOfUp)
                    {
                        upIndex = y;
                        sideUpLength++;
                        Cb = true;
                    }
                    else if (Cb == true)
                    {
                        sideUpLength++;
                    }
                }
                else if (Cb == true)
                    break;
            }

            for (int y = 1; y < sh_1; y++)
            {
                if (side2[y] > maxPV)
                {

                    if (downIndex == CountOfDown)
                    {
                        downIndex = y;
                        sideDownLength++;
                        Ce = true;
                    }
                    else if (Ce == true)
                    {
                        sideDownLength++;
                    }
                }
                else if (Ce == true)
                    break;
            }

            // Same choice of side as the vertical method; pt.X and bp shift together by the run's
            // midpoint offset.
            if (upIndex < sw_1 && (upIndex < downIndex || downIndex == sh_1))
            {
                Bcnt = upIndex + (sideUpLength >> 1);
                pt.X -= Bcnt;
                bp -= Bcnt;
            }
            else if (upIndex == downIndex && upIndex < sw_1 && downIndex < sh_1)
            {
                if (sideUpLength > sideDownLength)
                {
                    Bcnt = upIndex + (sideUpLength >> 1);
                    pt.X -= Bcnt;
                    bp -= Bcnt;
                }
                else
                {
                    Ecnt = downIndex + (sideDownLength >> 1);
                    pt.X += Ecnt;
                    bp += Ecnt;
                }


            }
            else if (downIndex < sh_1)
            {
                // If neither side has a run, the method returns 0 with pt.X changed at most by the
                // border nudge.
                Ecnt = downIndex + (sideDownLength >> 1);
                pt.X += Ecnt;
                bp += Ecnt;
            }
            else
                return 0.0F;



            //================================================//
            //===========CoordinateX=========================//
            p = bp;
            // Second pass over range s2 from the moved centre, with maxPV and minPV now holding
            // the largest and smallest sums.
            maxPV = 0;
            minPV = 255 * 3;

            /* find Up And Down max/min of Pixel value*/
            sh_1 = sw_1 = s2;

            if ((pt.X - sw_1) < 0)
                sw_1 -= sw_1 - pt.X;
            if ((pt.X + sh_1 >= info.width))
                sh_1 -= (sh_1 + pt.X - info.width + 1);

            for (int y = 0; y < sw_1; y++)
            {

                PV = *(p) + *(p - 1) + *(p + 1);
                if (PV > maxPV)
                    maxPV = PV;
                if (PV < minPV)
                    minPV = PV;
                side1[y] = PV; p--;
            }

            // upIndex and downIndex are reused as edge distances, defaulting to the range lengths
            // when no dark sum lies in range.
            upIndex = sw_1;

           
            p = bp;
            for (int y = 0; y < sh_1; y++)
            {

                PV = *(p) + *(p - 1) + *(p + 1);
                if (PV > maxPV)
                    maxPV = PV;
                if (PV < minPV)
                    minPV = PV;
                side2[y] = PV; p += 1;
            }
            maxPV = (maxPV + minPV) / 2;        /* (Max+Min)/2 */

            downIndex = sh_1;
            for (int y = 1; y < sw_1; y++)
            {

                if (side1[y] <= maxPV)
                {
                    upIndex = y;
                    break;
                }

            }

            int upEdge = (pt.X) - upIndex;

            // With no left edge in range, p starts at column upEdge and y tracks the column left
            // of it, so at most wd further columns are checked without passing the left border.
            if (upIndex == sw_1)
            {
                cnt = 0;
                p = bp - sw_1;
                for (int y = upEdge - 1; y > 0 && cnt < wd; y--)
                {
                    PV = *(p) + *(p - 1) + *(p + 1);
                    if ((PV) <= maxPV)
                        break; 
                    cnt++;
                    p--;
                }

                // As in the vertical method, the edge moves only when the walk stops before wd
                // steps.
                if (cnt < wd)
                upEdge = upEdge - cnt;
            }



            for (int y = 1; y < sh_1; y++)
            {
                if (side2[y] <= maxPV)
                {
                    downIndex = y;
                    break;
                }
            }

            int downEdge = (pt.X) + downIndex;

            // Rightward mirror: p starts at column downEdge and y tracks the column to its right,
            // stopping before the last column.
            if (downIndex == sh_1)
            {
                cnt = 0;
                p = bp + sh_1;
                for (int y = downEdge + 1; y < info.width - 1 && cnt < wd; y++)
                {
                    PV = *(p) + *(p - 1) + *(p + 1);
                    if ((PV) <= maxPV)
                        break;
                    cnt++;
                    p += 1;
                }

                if (cnt < wd)
                downEdge = downEdge + cnt;
            }


            // Same rounding as the vertical method: returns (leftEdge + rightEdge + 1) / 2 and
            // leaves the integer part in pt.X.
            int xAll = upEdge + downEdge;

            int halfSum = xAll >> 1;
            int parity = xAll - (halfSum << 1);

            if (parity == 1)
            {
                pt.X = ++halfSum;
                return pt.X;
            }
            else
            {
                pt.X = (halfSum);
                return pt.X + 0.5F;
            }

        }

        /// <summary>
        /// Center calibration of circular(Horizontal/Vertical)
        /// </summary>
        /// <param name="wd">boundary limit position point --> gray value</param>
        /// <param name="s1">first  search range</param>
        /// <param name="s2">second search range</param>
        /// <param name="side1">array ( size = first  search range) --> first   search range gray value</param>
        /// <param name="side2">array ( size = second search range) --> second  search range gray value</param>
        /// <param name="pt">Returns the center coordinates(calibration).</param>
        unsafe static bool GrayCenterCalibration45(ImgInfo info, int wd, int s1 , int s2 , int[] side1, int[] side2, ref Point pt)
        {

            // A point in or next to the top-left or bottom-right corner lies on an anti-diagonal
            // with no inner pixel, so the search is abandoned before any pixel is read.
            if (pt.X + pt.Y <= 1 || pt.X + pt.Y >= info.width + info.height - 3)
            {
                return false;
            }

            // A point on the top row or right column moves one step down-left, and one on the left
            // column or bottom row one step up-right; both moves keep X + Y unchanged, so the
            // point stays on its anti-diagonal.
            if (pt.Y == 0 || pt.X == info.width - 1)
            {
                pt.X -= 1;
                pt.Y += 1;

            }
            else if (pt.X == 0 || pt.Y == info.height - 1)
            {
                pt.X += 1;
                pt.Y -= 1;
            }


            byte* p = (byte*)info.pImgMem + pt.Y * info.rowpitch + pt.X;
            byte* bp = p;
            int PV = 0, maxPV = 255 * 3, minPV = 0, cnt = 0;

            int sw_1 = s1, sh_1 = s1;

            // Subtracting rowpitch - 1 bytes moves one row up and one column right, and adding it
            // moves one row down and one column left, so p walks the anti-diagonal through pt and
            // each sum's neighbours lie on that same line.
            int rpx_1 = info.rowpitch - 1;

            // sw_1 counts up-right steps and sh_1 down-left steps; the four checks cap them at
            // min(s1, pt.Y, info.width - 1 - pt.X) and min(s1, info.height - 1 - pt.Y, pt.X).
            if ((pt.Y - sw_1) < 0)
                sw_1 -= sw_1 - pt.Y;
            if ((pt.Y + sh_1 >= info.height))
                sh_1 -= (sh_1 + pt.Y - info.height + 1);

            if ((pt.X + sw_1 >= info.width))
                sw_1 -= (sw_1 + pt.X - info.width + 1);
            if ((pt.X - sh_1 < 0))
                sh_1 -= (sh_1 - pt.X);


            // side1[k] is the sum at (pt.X + k, pt.Y - k) and side2[k] the sum at (pt.X - k, pt.Y
            // + k); as in the other methods, minPV gathers the largest sum and maxPV the smallest
            // in this pass.
            for (int y = 0; y < sw_1; y++)
            {

                PV = side1[y] = (*p) + *(p - rpx_1) + *(p + rpx_1);
                if (PV > minPV)
                    minPV = PV;
                if (PV < maxPV)
                    maxPV = PV;

                p -= rpx_1;
            }

            p = bp;
            for (int y = 0; y < sh_1; y++)
            {
                PV = side2[y] = (*p) + *(p - rpx_1) + *(p + rpx_1);
                if (PV > minPV)
                    minPV = PV;
                if (PV < maxPV)
                    maxPV = PV;
                p += rpx_1;
            }

            maxPV = (maxPV + minPV) / 2;

            int upIndex = sw_1, downIndex = sh_1;
            int CountOfUp = sw_1, CountOfDown = sh_1;
            int sideUpLength = 0, sideDownLength = 0;
            int Bcnt = 0, Ecnt = 0;
            bool Cb = false, Ce = false;

            // Nearest bright run in each diagonal direction, using the same run rules as the other
            // two methods.
            for (int y = 1; y < sw_1; y++)
            {
                if (side1[y] > maxPV)
                {
                    if (upIndex == CountOfUp)
                    {
                        upIndex = y;
                        sideUpLength++;
                        Cb = true;
                    }
                    else if (Cb == true)
                    {
                        sideUpLength++;
                    }
                }
                else if (Cb == true)
                    break;
            }

            for (int y = 1; y < sh_1; y++)
            {
                if (side2[y] > maxPV)
                {
                    if (downIndex == CountOfDown)
                    {
                        downIndex = y;
                        sideDownLength++;
                        Ce = true;
                    }
                    else if (Ce == true)
                    {
                        sideDownLength++;
                    }
                }
                else if (Ce == true)
                    break;
            }

            // The chosen run's midpoint offset moves pt diagonally: up-right subtracts from Y and
            // adds to X, down-left does the reverse, and bp follows by the same number of rpx_1
            // steps.
            if (upIndex < sw_1 && (upIndex < downIndex || downIndex == sh_1))
            {
                Bcnt = upIndex + (sideUpLength >> 1);
                pt.Y -= Bcnt;
                pt.X += Bcnt;
                bp -= rpx_1 * Bcnt;
            }
            else if (upIndex == downIndex && upIndex < sw_1 && downIndex < sh_1)
            {
                if (sideUpLength > sideDownLength)
                {
                    Bcnt = upIndex + (sideUpLength >> 1);
                    pt.Y -= Bcnt;
                    pt.X += Bcnt;
                    bp -= rpx_1 * Bcnt;
                }
                else
                {
                    Ecnt = downIndex + (sideDownLength >> 1);
                    pt.Y += Ecnt;
                    pt.X -= Ecnt;
                    bp += rpx_1 * Ecnt;
                }


            }
            else if (downIndex < sh_1)
            {
                // If neither side has a bright run, the method returns false, and pt keeps only
                // the border nudge.
                Ecnt = downIndex + (sideDownLength >> 1);
                pt.Y += Ecnt;
                pt.X -= Ecnt;
                bp += rpx_1 * Ecnt;
            }
            else
                return false;



            //==============================================================//
            //===========CoordinateX=========================//
            p = bp;
            maxPV = 0;
            minPV = 255 * 3;

            /* find Up And Down max/min of Pixel value*/
            sh_1 = sw_1 = s2;

            // Clipping is redone for range s2 from the moved point, with the same four caps as the
            // first pass.
            if ((pt.Y - sw_1) < 0)
                sw_1 -= sw_1 - pt.Y;
            if ((pt.Y + sh_1 >= info.height))
                sh_1 -= (sh_1 + pt.Y - info.height + 1);

            if ((pt.X + sw_1 >= info.width))
                sw_1 -= (sw_1 + pt.X - info.width + 1);
            if ((pt.X - sh_1 < 0))
                sh_1 -= (sh_1 - pt.X);

            for (int y = 0; y < sw_1; y++)
            {

                PV = (*p) + *(p - rpx_1) + *(p + rpx_1);
                if (PV > maxPV)
                    maxPV = PV;
                if (PV < minPV)
                    minPV = PV;
                side1[y] = PV; p -= rpx_1;
            }

            p = bp;
            for (int y = 0; y < sh_1; y++)
            {

                PV = (*p) + *(p - rpx_1) + *(p + rpx_1);
                if (PV > maxPV)
                    maxPV = PV;
                if (PV < minPV)
                    minPV = PV;
                side2[y] = PV; p += rpx_1;
            }
            maxPV = (maxPV + minPV) / 2;        /* (Max+Min)/2 */
            // cnt becomes the distance to the first dark sum up-right of the centre, or sw_1 when
            // none lies in range.
            cnt = sw_1;

            for (int y = 1; y < sw_1; y++)
            {

                if (side1[y] <= maxPV)
                {
                    cnt = y;
                    break;
                }
            }



            // upPt is the up-right edge, cnt steps along the anti-diagonal from the centre.
            Point upPt = new Point(pt.X + cnt, pt.Y - cnt);

            // Without an edge in range, keep walking up-right for at most wd more steps while p
            // stays off the right column and top row, so its up-right neighbour is still inside;
            // upPt moves only if the walk ends before wd steps.
            if (cnt == sw_1)
            {
                cnt = 0;
                p = bp - sw_1 * rpx_1;

                while (upPt.X + cnt < info.width - 1 && upPt.Y - cnt > 0 && cnt < wd)
                {
                    PV = *(p) + *(p - rpx_1) + *(p + rpx_1);
                    if ((PV) <= maxPV)
                        break;
                    cnt++;
                    p -= rpx_1;
                }


                if (cnt < wd)
                {
                    upPt.X = upPt.X + cnt;
                    upPt.Y = upPt.Y - cnt;
                }
            }


            cnt = sh_1;

            for (int y = 1; y < sh_1; y++)
            {
                if (side2[y] <= maxPV)
                {
                    cnt = y;
                    break;
                }
            }

            // downPt is the down-left edge, found with the same rule on side2.
            Point downPt = new Point(pt.X - cnt, pt.Y + cnt);

            if (cnt == sh_1)
            {
                cnt = 0;
                p = bp + sh_1 * rpx_1;
                // The down-left walk keeps p off the left column and bottom row so its down-left
                // neighbour stays inside the image.
                while (downPt.X - cnt > 0 && downPt.Y + cnt < info.height - 1 && cnt < wd)
                {
                    PV = *(p) + *(p - rpx_1) + *(p + rpx_1);
                    if ((PV) <= maxPV)
                        break;
                    cnt++;
                    p += rpx_1;
                }


                if (cnt < wd)
                {
                    downPt.X = downPt.X - cnt;
                    downPt.Y = downPt.Y + cnt;
                }
            }

            // The centre is the midpoint of upPt and downPt, with both coordinates rounded up when
            // the X sum is odd. Example: upPt (20,10) and downPt (11,19) give X sum 31, so pt
            // becomes (16, (29 >> 1) + 1) = (16,15); upPt (20,10) and downPt (12,18) give (16,14).
            int xAll = upPt.X + downPt.X;

            int halfSum = xAll >> 1;

            int parity = xAll - (halfSum << 1);

            if (parity == 1)
            {
                pt.X = ++halfSum;
                pt.Y = (upPt.Y + downPt.Y) >> 1;
                pt.Y += 1;
            }
            else
            {
                pt.X = (halfSum);
                pt.Y = (upPt.Y + downPt.Y) >> 1;
            }
            // Success is reported only through the return value; the refined centre is left in pt.
            return true;

        }

    }

}
