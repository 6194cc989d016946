/*
 * Measures bright (non-zero) shapes in 8-bit, one-byte-per-pixel images through raw row-pitch
 * pointer arithmetic. RoundContourLocate labels blobs, traces each large blob's contour and scores
 * it with GetRoundness; it paints the contour into a second image when the score falls below a
 * threshold. CAMLineAngleWidthH and CAMLineAngleWidthV walk each point list in a LINEINFO and
 * measure the run of lit pixels across the line at every point. Where the local slope is diagonal
 * and CAMPointAngleWidthCondition agrees, they switch to a diagonal run, and they append one
 * direction-code list per line. CAMLineGaugeExt turns the same 0 to 3 codes into step vectors and
 * counts how far each side of a line reaches before meeting another skeleton pixel.
 * EndPointConnection edits a skeleton in place, lighting the center of windows whose lit
 * neighbours sit on opposite sides.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using UTCommonDOTNET;
using UTImg;


namespace CyroTec
{
    public partial class OpenShort
    {
        // Round 검사
        private static unsafe void RoundContourLocate(ImgInfo caminfo, int round_th, ImgInfo coninfo)
        {
            // The blob and path helpers are declared outside the try so the finally block can
            // dispose them. Each blob larger than 10000 pixels is traced, then scored by
            // GetRoundness around its f_Limit_Center_X/Y point. When the score is below round_th,
            // its contour pixels are set to 255 in coninfo, which the contour coordinates index
            // directly, so coninfo must be at least as large as caminfo.
            UTBlob64.UTBlob blob = new UTBlob64.UTBlob();
            UTPathVector pathVector = new UTPathVector();

            try
            {
                // Blob을 이용하여 라벨링한 후, 가장 면적이 큰 객체만 남기기
                // Max Area의 객체의 Contour가 검출 가능하도록 ...
                blob.SetConnexity(UT_OBJECT_CONNEXITY.UT_OBJECT_CONNEXITY_8);
                // The same level 254 is passed to ImgContour below, so labeling and contour
                // tracing use one foreground level.
                blob.SetThreshold(254);
                blob.BuildObjects(caminfo, true);
                // Area drives the sort and the 10000-pixel filter, the contour start point seeds
                // ImgContour, and the limit center is the reference point for GetRoundness.
                blob.AnalysisFeature((int)UT_OBJECT_FEATURES.UT_OBJECT_AREA | (int)UT_OBJECT_FEATURES.UT_OBJECT_LIMIT
                                     | (int)UT_OBJECT_FEATURES.UT_OBJECT_CONTOUR | (int)UT_OBJECT_FEATURES.UT_OBJECT_CENTER_TX
                                     | (int)UT_OBJECT_FEATURES.UT_OBJECT_CENTER_TY);
                blob.SelectAllObjects();

                // 가장 큰 면적의 CC를 찾기 위하여 1등
                // Sort
                blob.SortObjectsUsingFeature(UT_OBJECT_FEATURES.UT_OBJECT_AREA, UT_SORT_OPTIONS.UT_SORT_DESCENDING);
                int nCnt = blob.GetNumObjects();
                if (nCnt > 0)
                {
                    for (int i = 0; i < nCnt; ++i)
                    {
                        UTObjectData blobInfo = blob.GetSelObjectData(i);

                        int nSelArea = blobInfo.n_Area;
                        // Blobs of 10000 pixels or fewer, for example a 100 by 100 square, are
                        // skipped.
                        if (nSelArea <= 10000)
                            continue;

                        float iGravityX = blobInfo.f_Limit_Center_X;
                        float iGravityY = blobInfo.f_Limit_Center_Y;
                        int nContourX = blobInfo.n_Contour_X;
                        int nContourY = blobInfo.n_Contour_Y;
                        // Tracing starts at this blob's own contour point, so pathVector holds
                        // this blob's outline; the same pathVector object is reused for every blob
                        // in the loop.
                        UTImgProc.Vector.ImgContour(caminfo, UT_CONTOUR_MODE.UT_CONTOUR_MODE_ALL,
                                                    nContourX, nContourY, UT_CONTOUR_THRESHOLD.UT_CONTOUR_THRESHOLD_AUTO,
                                                    254, UT_CONNEXITY.UT_CONNEXITY_8, pathVector);

                        int nSelCnt = pathVector.GetNumElements();
                        if (nSelCnt <= 0) continue;

                        // Lower scores mean the outline stays closer to a constant distance from
                        // the center; blobs scoring at or above round_th are left undrawn.
                        float dfRoundVal = GetRoundness(iGravityX, iGravityY, pathVector);
                        if (dfRoundVal >= round_th)
                            continue;

                        // contour 그리기
                        int nCon = pathVector.GetNumElements();
                        if (nCon <= 0) continue;
                        // Each contour point sets the byte at Y * rowpitch + X, so coninfo is
                        // addressed as one byte per pixel.
                        byte* pColorChar = (byte*)coninfo.pImgMem;
                        for (int k = 0; k < nCon; ++k)
                        {
                            UTPath path = pathVector.GetElement(k);
                            *(pColorChar + path.m_nY * coninfo.rowpitch + path.m_nX) = 255;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                blob.Dispose();
                pathVector.Dispose();
            }
        }

        /// <summary>
        /// Scores how far a contour departs from a circle around the given center. Each point's
        /// distance d is computed, then the larger of sum(d - min) and sum(max - d) is divided by
        /// the point count. A perfect circle centered on the point gives 0. Example: distances 10,
        /// 10 and 14 give min 10, max 14, sums 4 and 8, so the result is 8 / 3, about 2.67.
        /// </summary>
        private static float GetRoundness(float _iGravityX, float _iGravityY, UTPathVector pathVector)
        {
            try
            {
                UTPath path;
                int nX, nY;
                float fMaxVal = 0.0f;
                float fMinVal = 1000.0f;
                float fMinSum = 0.0f;
                float fMaxSum = 0.0f;

                int nCnt = pathVector.GetNumElements();
                float[] fDef = new float[nCnt + 1];
                float fResult = 100;

                // Empty paths and paths over 300000 points return 100 before any distance is
                // computed, so they count as not round against any round_th up to 100.
                if (nCnt == 0 || nCnt > 300000)
                    return fResult;

                for (int i = 0; i < nCnt; ++i)
                {
                    path = pathVector.GetElement(i);
                    nX = path.m_nX;
                    nY = path.m_nY;
                    // Squared Euclidean distance to the center; the square root is stored so min,
                    // max and both sums are in pixels.
                    float fDis = (nX - _iGravityX) * (nX - _iGravityX) + (nY - _iGravityY) * (nY - _iGravityY);
                    fDef[i] = (float)Math.Sqrt(fDis);

                    if (fDef[i] > fMaxVal)
                        fMaxVal = fDef[i];
                    if (fDef[i] < fMinVal)
                        fMinVal = fDef[i];
                }

                for (int i = 0; i < nCnt; ++i)
                {
                    fMinSum += (fDef[i] - fMinVal);
                    fMaxSum += (fMaxVal - fDef[i]);
                }

                // fMinSum grows when most points lie well outside the nearest point, and fMaxSum
                // grows when most lie well inside the farthest point; the larger mean is reported.
                fResult = (fMaxSum > fMinSum) ? fMaxSum / nCnt : fMinSum / nCnt;

                return fResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Accepts a diagonal measurement when its two half-runs differ by at most 5 pixels, which
        /// keeps the skeleton point near the middle of the run. Their total must also be strictly
        /// shorter than the current width wd. Example: wd 12 with halves 4 and 6 gives a difference
        /// of 2 and a total of 10, so the result is true; halves 2 and 9 fail on the difference.
        /// </summary>
        private static bool CAMPointAngleWidthCondition(int wd, int wd1, int wd2)
        {
            if (Math.Abs(wd1 - wd2) <= 5 && wd1 + wd2 < wd)
                return true;
            else
                return false;
        }
        /// <summary>
        /// Measures the vertical run of non-zero pixels through tmpt. wd1 counts downward starting
        /// at tmpt itself, and wd2 counts upward from the row above, so wd1 + wd2 is the whole run
        /// and both stay 0 when tmpt is dark. tmpt must lie inside the image; each walk stops at
        /// the first zero pixel or at the image edge.
        /// </summary>
        private static unsafe void CAMPointAngleWidthSearchH(ImgInfo caminfo, Point tmpt, ref int wd1, ref int wd2)
        {
            int y;
            // The byte offset of tmpt is Y * rowpitch + X, with one byte per pixel; each row step
            // adds or subtracts rowpitch.
            byte* gray = (byte*)caminfo.pImgMem + (tmpt.Y * caminfo.rowpitch + tmpt.X);

            wd2 = wd1 = 0;

            //lower
            byte* ptr = gray;
            for (y = tmpt.Y; y < caminfo.height; ++y)
            {
                if (*ptr > 0)
                {
                    ++wd1;
                    ptr += caminfo.rowpitch;
                }
                else
                    break;
            }

            //upper
            ptr = gray - caminfo.rowpitch;
            // The upward walk starts one row above tmpt so the start pixel is counted only once,
            // in wd1.
            for (y = tmpt.Y - 1; y >= 0; --y)
            {
                if (*ptr > 0)
                {
                    ++wd2;
                    ptr -= caminfo.rowpitch;
                }
                else
                    break;
            }
        }
        /// <summary>
        /// Same as CAMPointAngleWidthSearchH but along the row. wd1 counts rightward including
        /// tmpt, and wd2 counts leftward from the pixel before it, giving the horizontal run
        /// length.
        /// </summary>
        private static unsafe void CAMPointAngleWidthSearchV(ImgInfo caminfo, Point tmpt, ref int wd1, ref int wd2)
        {
            int x;
            byte* gray = (byte*)caminfo.pImgMem + (tmpt.Y * caminfo.rowpitch + tmpt.X);

            wd2 = wd1 = 0;

            //right
            byte* ptr = gray;
            for (x = tmpt.X; x < caminfo.width; ++x)
            {
                if (*ptr > 0)
                {
                    ++wd1;
                    ++ptr;
                }
                else
                    break;
            }

            //left
            ptr = gray - 1;
            for (x = tmpt.X - 1; x >= 0; --x)
            {
                if (*ptr > 0)
                {
                    ++wd2;
                    --ptr;
                }
                else
                    break;
            }
        }
        /// <summary>
        /// Diagonal run through tmpt on the down-left and up-right axis. A down-left step moves one
        /// row down and one column left, which is rowpitch - 1 bytes, and wd1 counts those steps
        /// including tmpt. wd2 counts up-right from (X+1, Y-1). With y growing downward, this axis
        /// crosses lines whose chord slope is positive. Counts are diagonal steps, each about 1.41
        /// pixels long.
        /// </summary>
        private static unsafe void CAMPointAngleWidthSearch45(ImgInfo caminfo, Point tmpt, ref int wd1, ref int wd2)
        {
            int x, y;
            byte* gray = (byte*)caminfo.pImgMem + (tmpt.Y * caminfo.rowpitch + tmpt.X);

            wd2 = wd1 = 0;

            //lower
            byte* ptr = gray;
            // Both the x and the y bound are checked on every step, so the walk stops at whichever
            // image edge it reaches first.
            for (x = tmpt.X, y = tmpt.Y; x >= 0 && y < caminfo.height; --x, ++y)
            {
                if (*ptr > 0)
                {
                    ++wd1;
                    ptr += (caminfo.rowpitch - 1);
                }
                else
                    break;
            }

            //upper
            ptr = gray - caminfo.rowpitch + 1;
            // Starts at the up-right neighbour so tmpt itself is counted only in wd1.
            for (x = tmpt.X + 1, y = tmpt.Y - 1; x < caminfo.width && y >= 0; ++x, --y)
            {
                if (*ptr > 0)
                {
                    ++wd2;
                    ptr -= (caminfo.rowpitch - 1);
                }
                else
                    break;
            }
        }
        /// <summary>
        /// Diagonal run on the down-right and up-left axis, using rowpitch + 1 bytes per step. wd1
        /// counts down-right including tmpt, and wd2 counts up-left from (X-1, Y-1). This axis
        /// crosses lines whose chord slope is negative.
        /// </summary>
        private static unsafe void CAMPointAngleWidthSearch135(ImgInfo caminfo, Point tmpt, ref int wd1, ref int wd2)
        {
            int x, y;
            byte* gray = (byte*)caminfo.pImgMem + (tmpt.Y * caminfo.rowpitch + tmpt.X);

            wd2 = wd1 = 0;

            //lower
            byte* ptr = gray;
            for (x = tmpt.X, y = tmpt.Y; x < caminfo.width && y < caminfo.height; ++x, ++y)
            {
                if (*ptr > 0)
                {
                    ++wd1;
                    ptr += (caminfo.rowpitch + 1);
                }
                else
                    break;
            }

            //upper
            ptr = gray - caminfo.rowpitch - 1;
            for (x = tmpt.X - 1, y = tmpt.Y - 1; x >= 0 && y >= 0; --x, --y)
            {
                if (*ptr > 0)
                {
                    ++wd2;
                    ptr -= (caminfo.rowpitch + 1);
                }
                else
                    break;
            }
        }
        /// <summary>
        /// Returns the width at point i of a line measured by vertical runs and appends exactly one
        /// direction code to dir. The code is 2 for the vertical measurement, or 1 or 3 when a
        /// diagonal run passes CAMPointAngleWidthCondition. An accepted diagonal also overwrites
        /// iwidth[i] with its count. The tmpt argument is replaced by line[i].
        /// </summary>
        private static int CAMPointAngleWidthH(ImgInfo caminfo, List<Point> line, List<int> iwidth, int i, Point tmpt, ref List<int> dir)
        {
            try
            {
                int offset = 4;     //skeleton으로부터 계산할 angle의 좌우 offset
                // The guard keeps line[i - 4] and line[i + 4] in range. It returns before any
                // dir.Add, so callers must pass only indices 4 to Count - 5 to keep dir aligned
                // with the points.
                if (i < offset || i >= line.Count - offset) return iwidth[i];

                tmpt = line[i];
                int wd1 = 0, wd2 = 0;
                int currW;
                float angle;
                // deg22_5 is pi/8 (22.5 degrees) and deg67_5 is 3*pi/8 (67.5
                // degrees). They split the Atan range of -90 to 90 degrees into sectors.
                float deg22_5 = (float)Math.PI / 8.0f;
                float deg45 = (float)Math.PI / 4.0f;
                float deg67_5 = deg45 + deg22_5;

                // The slope is taken over points i-4 and i+4 to smooth out the one-pixel steps of
                // the skeleton. A vertical chord sets 1.2 rad, about 69 degrees, which is at or
                // above deg67_5 and so takes the straight branch.
                if (line[i + offset].X - line[i - offset].X != 0)
                    angle = (float)Math.Atan((double)(line[i + offset].Y - line[i - offset].Y) / (line[i + offset].X - line[i - offset].X));
                else
                    angle = 1.2f;

                // A width of 0 marks an unmeasured point and is filled by a vertical search; a
                // nonzero width from the caller is kept as the starting value.
                if (iwidth[i] == 0)
                {
                    CAMPointAngleWidthSearchH(caminfo, tmpt, ref wd1, ref wd2);
                    iwidth[i] = wd1 + wd2;
                }

                currW = iwidth[i];

                // Near-horizontal and near-vertical chords both keep the vertical measurement with
                // code 2; only the two diagonal sectors try a diagonal run.
                if (angle >= -deg22_5 && angle <= deg22_5)
                {
                    dir.Add(2);
                }
                else if (angle >= deg67_5 || angle <= -deg67_5)
                {
                    dir.Add(2);
                }
                else if (angle > deg22_5 && angle < deg67_5)
                {
                    CAMPointAngleWidthSearch45(caminfo, tmpt, ref wd1, ref wd2);
                    // Example: a vertical width of 12 with diagonal halves 4 and 5 passes, so the
                    // point gets code 1 and width 9.
                    if (CAMPointAngleWidthCondition(currW, wd1, wd2))
                    {
                        dir.Add(1);
                        currW = wd1 + wd2;
                        iwidth[i] = wd1 + wd2;
                    }
                    else
                        dir.Add(2);
                }
                else if (angle < -deg22_5 && angle > -deg67_5)
                {
                    CAMPointAngleWidthSearch135(caminfo, tmpt, ref wd1, ref wd2);
                    if (CAMPointAngleWidthCondition(currW, wd1, wd2))
                    {
                        dir.Add(3);
                        currW = wd1 + wd2;
                        iwidth[i] = wd1 + wd2;
                    }
                    else
                        dir.Add(2);
                }
                else
                {
                    // Every finite angle falls in one of the sectors above; this branch still
                    // appends a code so dir keeps one entry per point.
                    dir.Add(2);
                }

                return currW;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Mirror of CAMPointAngleWidthH for lines measured by horizontal runs. A zero width is
        /// filled by CAMPointAngleWidthSearchV, and near-vertical or near-horizontal chords append
        /// code 0. The diagonal sectors append 1 or 3 and replace iwidth[i] when the diagonal run
        /// passes CAMPointAngleWidthCondition. Points within 4 of an end return early and append
        /// nothing.
        /// </summary>
        private static int CAMPointAngleWidthV(ImgInfo caminfo, List<Point> line, List<int> iwidth, int i, Point tmpt, ref List<int> dir)
        {
            try
            {
                int offset = 4;     //skeleton으로부터 계산할 angle의 좌우 offset
                if (i < offset || i >= line.Count - offset)
                    return iwidth[i];

                tmpt = line[i];
                int wd1 = 0, wd2 = 0;
                int currW;
                float angle;
                float deg22_5 = (float)Math.PI / 8.0f;
                float deg45 = (float)Math.PI / 4.0f;
                float deg67_5 = deg45 + deg22_5;

                if (iwidth[i] == 0)
                {
                    CAMPointAngleWidthSearchV(caminfo, tmpt, ref wd1, ref wd2);
                    iwidth[i] = wd1 + wd2;
                }

                currW = iwidth[i];
                // The chord angle is computed as in CAMPointAngleWidthH, with 1.2 rad standing for
                // a vertical chord.
                if (line[i + offset].X - line[i - offset].X != 0)
                    angle = (float)Math.Atan((double)(line[i + offset].Y - line[i - offset].Y) / (line[i + offset].X - line[i - offset].X));
                else
                    angle = 1.2f;

                if (angle >= deg67_5 || angle <= -deg67_5)
                {
                    dir.Add(0);
                }
                else if (angle >= -deg22_5 && angle <= deg22_5)
                {
                    dir.Add(0);
                }
                else if (angle > deg22_5 && angle < deg67_5)
                {
                    CAMPointAngleWidthSearch45(caminfo, tmpt, ref wd1, ref wd2);
                    if (CAMPointAngleWidthCondition(currW, wd1, wd2))
                    {
                        dir.Add(1);
                        currW = wd1 + wd2;
                        iwidth[i] = wd1 + wd2;
                    }
                    else
                        dir.Add(0);
                }
                else if (angle < -deg22_5 && angle > -deg67_5)
                {
                    CAMPointAngleWidthSearch135(caminfo, tmpt, ref wd1, ref wd2);
                    if (CAMPointAngleWidthCondition(currW, wd1, wd2))
                    {
                        dir.Add(3);
                        currW = wd1 + wd2;
                        iwidth[i] = wd1 + wd2;
                    }
                    else
                        dir.Add(0);
                }
                else
                {
                    dir.Add(0);
                }

                return currW;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// For each point list in lineinfo.ph, builds a direction list of the same length and an
        /// all-zero group list, appending them to lineinfo.dirh and lineinfo.grouph. It also fills
        /// or corrects the matching widths in lineinfo.wdh in place, so wdh[i] must have at least
        /// as many entries as ph[i], with 0 meaning unmeasured. Lines under 9 points get code 2
        /// everywhere. Longer lines get a per-point code in the middle, and at each end the code
        /// that appears most often in the nearest middle stretch.
        /// </summary>
        private static void CAMLineAngleWidthH(ImgInfo caminfo, ref LINEINFO lineinfo)
        {
            try
            {
                int offset = 4;     //skeleton으로부터 계산할 angle의 좌우 offset

                int i, j;
                // count4 = 2 * 4 + 1 = 9, the fewest points that leave one middle point with four
                // neighbours on each side for its slope chord.
                int count4 = (offset << 1) + 1;
                // Caps the span of middle codes examined for each end.
                int limitCnt = 10;

                int currW;

                int N = lineinfo.ph.Count;
                Point tmpt = new Point();

                // Reserves room for one entry per line; the loop appends exactly one dir list and
                // one group list per line, short lines included.
                lineinfo.dirh.Capacity = N;
                lineinfo.grouph.Capacity = N;
                for (i = 0; i < N; ++i)
                {
                    List<int> dir = new List<int>();
                    List<int> gp = new List<int>();

                    int M = lineinfo.ph[i].Count;

                    dir.Capacity = M;
                    gp.Capacity = M;

                    // Too short for any slope chord, so every point keeps the vertical measurement
                    // and code 2.
                    if (M < count4)
                    {
                        for (j = 0; j < M; ++j)
                        {
                            dir.Add(2);
                            gp.Add(0);

                            if (lineinfo.wdh[i][j] == 0)
                            {
                                tmpt = lineinfo.ph[i][j];
                                int wd1 = 0, wd2 = 0;
                                CAMPointAngleWidthSearchH(caminfo, tmpt, ref wd1, ref wd2);
                                lineinfo.wdh[i][j] = wd1 + wd2;
                            }
                        }

                        lineinfo.dirh.Add(dir);
                        lineinfo.grouph.Add(gp);

                        continue;
                    }

                    // The first 4 points get provisional code 2 and a vertical width; they are
                    // revisited once the middle codes exist.
                    for (j = 0; j < offset; ++j)
                    {
                        dir.Add(2);
                        gp.Add(0);

                        if (lineinfo.wdh[i][j] == 0)
                        {
                            tmpt = lineinfo.ph[i][j];
                            int wd1 = 0, wd2 = 0;
                            CAMPointAngleWidthSearchH(caminfo, tmpt, ref wd1, ref wd2);
                            lineinfo.wdh[i][j] = wd1 + wd2;
                        }
                    }

                    // Each call appends one code, so after this loop dir has M - 4 entries and
                    // dir[j] matches point j.
                    for (j = offset; j < M - offset; ++j)
                    {
                        currW = CAMPointAngleWidthH(caminfo, lineinfo.ph[i], lineinfo.wdh[i], j, tmpt, ref dir);
                        gp.Add(0);
                    }

                    //최고 개체수인 dir 찾기

                    //dir 탐색 구간
                    int dirStart = offset, dirEnd = M - offset - 1;

                    // Tail window: dirEnd = M - 5. Example: M = 30 gives 4 to 25, narrowed to 15
                    // to 25; M = 12 gives 4 to 7, left as is.
                    if (dirEnd - dirStart > limitCnt)
                        dirStart = dirEnd - limitCnt;

                    // The result is compared only with 1 and 3 below; any other value leaves the
                    // tail points at code 2.
                    int mostAppear = FindMostAppearDirValue(dir, dirStart, dirEnd);

                    // The last 4 points are appended with code 2 first, so dir[j] exists when a
                    // diagonal result replaces it.
                    for (j = M - offset; j < M; ++j)
                    {
                        dir.Add(2);
                        gp.Add(0);

                        tmpt = lineinfo.ph[i][j];
                        int wd1 = 0;
                        int wd2 = 0;

                        if (lineinfo.wdh[i][j] == 0)
                        {
                            CAMPointAngleWidthSearchH(caminfo, tmpt, ref wd1, ref wd2);
                            lineinfo.wdh[i][j] = wd1 + wd2;
                        }

                        // A diagonal majority changes an end point only if its own diagonal run
                        // passes CAMPointAngleWidthCondition against that point's vertical width.
                        if (mostAppear == 1)
                        {
                            CAMPointAngleWidthSearch45(caminfo, tmpt, ref wd1, ref wd2);
                            if (CAMPointAngleWidthCondition(lineinfo.wdh[i][j], wd1, wd2))
                            {
                                dir[j] = mostAppear;
                                lineinfo.wdh[i][j] = wd1 + wd2;
                            }
                        }
                        else if (mostAppear == 3)
                        {
                            CAMPointAngleWidthSearch135(caminfo, tmpt, ref wd1, ref wd2);
                            if (CAMPointAngleWidthCondition(lineinfo.wdh[i][j], wd1, wd2))
                            {
                                dir[j] = mostAppear;
                                lineinfo.wdh[i][j] = wd1 + wd2;
                            }
                        }
                    }


                    // Head window: the first middle codes, from index 4 up to at most 14, even
                    // though dir is now full length.
                    dirStart = offset;
                    dirEnd = M - offset - 1;

                    if (dirEnd - dirStart > limitCnt)
                        dirEnd = dirStart + limitCnt;

                    mostAppear = FindMostAppearDirValue(dir, dirStart, dirEnd);

                    // Head widths were already filled in the first loop, so only the diagonal
                    // correction runs here.
                    for (j = 0; j < offset; ++j)
                    {
                        tmpt = lineinfo.ph[i][j];
                        int wd1 = 0;
                        int wd2 = 0;
                        if (mostAppear == 1)
                        {
                            CAMPointAngleWidthSearch45(caminfo, tmpt, ref wd1, ref wd2);
                            if (CAMPointAngleWidthCondition(lineinfo.wdh[i][j], wd1, wd2))
                            {
                                dir[j] = mostAppear;
                                lineinfo.wdh[i][j] = wd1 + wd2;
                            }
                        }
                        else if (mostAppear == 3)
                        {
                            CAMPointAngleWidthSearch135(caminfo, tmpt, ref wd1, ref wd2);
                            if (CAMPointAngleWidthCondition(lineinfo.wdh[i][j], wd1, wd2))
                            {
                                dir[j] = mostAppear;
                                lineinfo.wdh[i][j] = wd1 + wd2;
                            }
                        }
                    }

                    // One dir list and one group list are appended per line, keeping dirh and
                    // grouph parallel to ph.
                    lineinfo.dirh.Add(dir);
                    lineinfo.grouph.Add(gp);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Same procedure as CAMLineAngleWidthH over lineinfo.pv and lineinfo.wdv, writing to
        /// lineinfo.dirv and lineinfo.groupv. It uses horizontal runs from
        /// CAMPointAngleWidthSearchV and default code 0 in place of vertical runs and code 2.
        /// </summary>
        private static void CAMLineAngleWidthV(ImgInfo caminfo, ref LINEINFO lineinfo)
        {
            try
            {
                int offset = 4;     //skeleton으로부터 계산할 angle의 좌우 offset

                int i, j;
                int count4 = (offset << 1) + 1;
                int limitCnt = 10;

                int currW;

                int N = lineinfo.pv.Count;
                Point tmpt = new Point();

                lineinfo.dirv.Capacity = N;
                lineinfo.groupv.Capacity = N;
                for (i = 0; i < N; ++i)
                {
                    List<int> dir = new List<int>();
                    List<int> gp = new List<int>();

                    int M = lineinfo.pv[i].Count;

                    dir.Capacity = M;
                    gp.Capacity = M;

                    // Lines under 9 points keep code 0 and a horizontal width for every point.
                    if (M < count4)
                    {
                        for (j = 0; j < M; ++j)
                        {
                            dir.Add(0);
                            gp.Add(0);

                            if (lineinfo.wdv[i][j] == 0)
                            {
                                tmpt = lineinfo.pv[i][j];
                                int wd1 = 0, wd2 = 0;
                                CAMPointAngleWidthSearchV(caminfo, tmpt, ref wd1, ref wd2);
                                lineinfo.wdv[i][j] = wd1 + wd2;
                            }
                        }

                        lineinfo.dirv.Add(dir);
                        lineinfo.groupv.Add(gp);

                        continue;
                    }

                    for (j = 0; j < offset; ++j)
                    {
                        dir.Add(0);
                        gp.Add(0);

                        if (lineinfo.wdv[i][j] == 0)
                        {
                            tmpt = lineinfo.pv[i][j];
                            int wd1 = 0, wd2 = 0;
                            CAMPointAngleWidthSearchV(caminfo, tmpt, ref wd1, ref wd2);
                            lineinfo.wdv[i][j] = wd1 + wd2;
                        }
                    }

                    for (j = offset; j < M - offset; ++j)
                    {
                        // As in the H pass, each call appends one code, keeping dir[j] aligned
                        // with point j.
                        currW = CAMPointAngleWidthV(caminfo, lineinfo.pv[i], lineinfo.wdv[i], j, tmpt, ref dir);
                        gp.Add(0);
                    }

                    //최고 개체수인 dir 찾기

                    //dir 탐색 구간
                    int dirStart = offset, dirEnd = M - offset - 1;

                    if (dirEnd - dirStart > limitCnt)
                        dirStart = dirEnd - limitCnt;

                    int mostAppear = FindMostAppearDirValue(dir, dirStart, dirEnd);

                    // Tail points follow the same majority and CAMPointAngleWidthCondition test as
                    // in the H pass.
                    for (j = M - offset; j < M; ++j)
                    {
                        dir.Add(0);
                        gp.Add(0);

                        tmpt = lineinfo.pv[i][j];
                        int wd1 = 0;
                        int wd2 = 0;

                        if (lineinfo.wdv[i][j] == 0)
                        {
                            CAMPointAngleWidthSearchV(caminfo, tmpt, ref wd1, ref wd2);
                            lineinfo.wdv[i][j] = wd1 + wd2;
                        }

                        if (mostAppear == 1)
                        {
                            CAMPointAngleWidthSearch45(caminfo, tmpt, ref wd1, ref wd2);
                            if (CAMPointAngleWidthCondition(lineinfo.wdv[i][j], wd1, wd2))
                            {
                                dir[j] = mostAppear;
                                lineinfo.wdv[i][j] = wd1 + wd2;
                            }
                        }
                        else if (mostAppear == 3)
                        {
                            CAMPointAngleWidthSearch135(caminfo, tmpt, ref wd1, ref wd2);
                            if (CAMPointAngleWidthCondition(lineinfo.wdv[i][j], wd1, wd2))
                            {
                                dir[j] = mostAppear;
                                lineinfo.wdv[i][j] = wd1 + wd2;
                            }
                        }
                    }


                    dirStart = offset;
                    dirEnd = M - offset - 1;

                    if (dirEnd - dirStart > limitCnt)
                        dirEnd = dirStart + limitCnt;

                    // Head window from index 4 to at most 14, as in the H pass.
                    mostAppear = FindMostAppearDirValue(dir, dirStart, dirEnd);
                    for (j = 0; j < offset; ++j)
                    {
                        tmpt = lineinfo.pv[i][j];
                        int wd1 = 0;
                        int wd2 = 0;
                        if (mostAppear == 1)
                        {
                            CAMPointAngleWidthSearch45(caminfo, tmpt, ref wd1, ref wd2);
                            if (CAMPointAngleWidthCondition(lineinfo.wdv[i][j], wd1, wd2))
                            {
                                dir[j] = mostAppear;
                                lineinfo.wdv[i][j] = wd1 + wd2;
                            }
                        }
                        else if (mostAppear == 3)
                        {
                            CAMPointAngleWidthSearch135(caminfo, tmpt, ref wd1, ref wd2);
                            if (CAMPointAngleWidthCondition(lineinfo.wdv[i][j], wd1, wd2))
                            {
                                dir[j] = mostAppear;
                                lineinfo.wdv[i][j] = wd1 + wd2;
                            }
                        }
                    }

                    lineinfo.dirv.Add(dir);
                    lineinfo.groupv.Add(gp);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// For each point of each line in pt, appends to fext a PointF. X is the step count outward
        /// on the minus side and Y on the plus side, from the line's edge to the next skeleton
        /// pixel across a gap. -1 marks a side where nothing was found within the limit or inside
        /// the image. pt, dir and wd must be parallel lists of equal shape. When bLearn is false,
        /// every point gets (-1, -1).
        /// </summary>
        private static void CAMLineGaugeExt(ImgInfo camInfo, ImgInfo skeletonInfo, bool bLearn, List<List<Point>> pt, List<List<int>> dir, List<List<int>> wd, ref List<List<PointF>> fext)
        {
            try
            {
                int i, j;
                int N = pt.Count;

                UTImage camImage = new UTImage();
                UTImage skelImage = new UTImage();
                camImage.FromImgInfo(camInfo);
                skelImage.FromImgInfo(skeletonInfo);

                //memory outside의 접근에 대비하여 camera image 이미지 경계에서 1pixel 안쪽으로만 검출하도록
                Rectangle rt = new Rectangle(1, 1, camInfo.width - 2, camInfo.height - 2);

                // fext is appended to, one list per line, so any entries the caller already had
                // stay ahead of these.
                fext.Capacity = N;
                List<Point> ptseg;
                List<int> dirseg;
                List<int> wdseg;

                for (i = 0; i < N; ++i)
                {
                    ptseg = pt[i];
                    dirseg = dir[i];
                    wdseg = wd[i];

                    List<PointF> extseg = new List<PointF>();
                    extseg.Capacity = ptseg.Count;

                    for (j = 0; j < ptseg.Count; ++j)
                    {
                        Point lpt = ptseg[j];
                        Point pt1 = lpt, pt2 = lpt;
                        PointF iext = new PointF(-1.0f, -1.0f);

                        if (bLearn)
                        {
                            int i_sx, i_sy;
                            bool b_x_e, b_y_e, b_x_end, b_y_end, m_end;
                            int cnt_x, cnt_y;

                            // Example: width 7 gives halfwd 3 and limitcnt 14; width 20 gives
                            // limitcnt 30, because the search is capped at 30 steps.
                            int segWd = wdseg[j];
                            int halfwd = segWd >> 1;
                            int doublewd = segWd << 1;
                            int limitcnt = doublewd > 30 ? 30 : doublewd;

                            // Direction codes map to a unit step across the line: 0 is (1, 0), 1
                            // is (-1, 1), 2 is (0, 1) and 3 is (1, 1), matching the runs the width
                            // passes measured.
                            switch (dirseg[j])
                            {
                                case 0:
                                    i_sx = 1;
                                    i_sy = 0;
                                    break;
                                case 1:
                                    i_sx = -1;
                                    i_sy = 1;
                                    break;
                                case 2:
                                    i_sx = 0;
                                    i_sy = 1;
                                    break;
                                case 3:
                                    i_sx = 1;
                                    i_sy = 1;
                                    break;
                                // An unknown code records (-1, -1), and continue moves on to the
                                // next point of the for loop rather than only leaving the switch.
                                default:
                                    extseg.Add(iext);
                                    continue;
                            }

                            // Both walks start half a width from the skeleton point, on opposite
                            // sides. Example: code 2 with width 7 at (50, 80) starts pt1 at (50,
                            // 77) and pt2 at (50, 83).
                            int stx = i_sx * halfwd;
                            int sty = i_sy * halfwd;

                            pt1.X -= stx;
                            pt1.Y -= sty;
                            pt2.X += stx;
                            pt2.Y += sty;

                            b_x_e = b_y_e = false;
                            b_x_end = b_y_end = m_end = false;
                            cnt_x = cnt_y = 0;

                            // Each pass advances each side by at most one step. A side ends when
                            // it leaves rt, finds the stop pattern, or has taken more than
                            // limitcnt steps; the loop stops once both sides have ended.
                            while (!m_end)
                            {
                                if ((b_x_end == false) && rt.Contains(pt1))
                                {
                                    bool next = false;
                                    byte d1 = 0, d2 = 0;

                                    skelImage.GetPixel(pt1.X, pt1.Y, ref d1);
                                    skelImage.GetPixel(pt1.X - i_sx, pt1.Y - i_sy, ref d2);

                                    // The walk stops when the current skeleton pixel is 0 and the
                                    // next one outward is set, that is, just before it reaches
                                    // another skeleton pixel. cnt_x is then the number of steps
                                    // taken.
                                    if (d2 != 0 && d1 == 0)
                                        next = false;
                                    else
                                        next = true;

                                    if (next)
                                    {
                                        pt1.X -= i_sx;
                                        pt1.Y -= i_sy;
                                        ++cnt_x;
                                    }
                                    else
                                        b_x_e = b_x_end = true;
                                }
                                else
                                    b_x_end = true;

                                if ((b_y_end == false) && rt.Contains(pt2))
                                {
                                    bool next = false;
                                    byte d1 = 0, d2 = 0;

                                    skelImage.GetPixel(pt2.X, pt2.Y, ref d1);
                                    skelImage.GetPixel(pt2.X + i_sx, pt2.Y + i_sy, ref d2);

                                    // Same stop pattern as the minus side, looking one step
                                    // further along +i_sx, +i_sy.
                                    if (d2 != 0 && d1 == 0)
                                        next = false;
                                    else
                                        next = true;

                                    if (next)
                                    {
                                        pt2.X += i_sx;
                                        pt2.Y += i_sy;
                                        ++cnt_y;
                                    }
                                    else
                                        b_y_e = b_y_end = true;
                                }
                                else
                                    b_y_end = true;

                                // A hit can therefore be reported at up to limitcnt steps; once a
                                // count passes limitcnt, that side stops with no hit.
                                if (cnt_x > limitcnt)
                                    b_x_end = true;
                                if (cnt_y > limitcnt)
                                    b_y_end = true;

                                m_end = b_y_end & b_x_end;
                            }

                            // Sides without a hit report -1, so X and Y stand for the minus and
                            // plus sides, not for axes.
                            iext.X = b_x_e ? cnt_x : -1.0f;
                            iext.Y = b_y_e ? cnt_y : -1.0f;
                        }

                        extseg.Add(iext);
                    }
                    fext.Add(extseg);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        // Skeleton 제어하는 함수
        // End Point 주변을 이어주기 위한 함수
        private static unsafe void EndPointConnection(ImgInfo info)
        {
            try
            {
                // Scans every interior pixel in raster order with nine pointers on the 3x3 window.
                // cenP is the center, topP1 to topP3 the row above from left to right, tmpP1 and
                // tmpP2 the pixels left and right of the center, and tmpP3 to tmpP5 the row below
                // from left to right. Edits are made in place, so pixels changed at one position
                // are seen by later windows. The neighbour sums assume a 0/255 image.
                byte* rowP = (byte*)info.pImgMem + (uint)info.rowpitch + 1;
                byte* cenP = rowP;
                byte* topP1 = (byte*)info.pImgMem + 0;
                byte* topP2 = topP1 + 1;
                byte* topP3 = topP2 + 1;
                byte* tmpP1 = (byte*)info.pImgMem + info.rowpitch;
                byte* tmpP2 = cenP + 1;
                byte* tmpP3 = tmpP1 + info.rowpitch;
                byte* tmpP4 = tmpP3 + 1;
                byte* tmpP5 = tmpP4 + 1;

                // Cam Image를 이루는 모든 픽셀 처리
                for (int iY = 1; iY < info.height - 1; iY++)
                {
                    for (int iX = 1; iX < info.width - 1; iX++)
                    {
                        // A neighbour sum of 510 means exactly two lit neighbours. Each pair
                        // tested lies on non-touching sides of the center, and the center is set
                        // to 255 to join them. Pairs that touch, or lie along the same side such
                        // as top-left with top-right, are left alone. Example: lit (x-1, y-1) and
                        // (x+1, y+1) around a dark center become a three-pixel diagonal.
                        if ((*topP1 + *topP2 + *topP3 + *tmpP1 + *tmpP2 + *tmpP3 + *tmpP4 + *tmpP5) == (255 + 255))
                        {
                            if (*topP1 == 255)
                            {
                                if (*tmpP2 == 255) *cenP = 255;

                                else if (*tmpP4 == 255) *cenP = 255;
                                else if (*tmpP5 == 255) *cenP = 255;
                            }
                            else if (*topP2 == 255)
                            {
                                if (*tmpP3 == 255) *cenP = 255;

                                else if (*tmpP4 == 255) *cenP = 255;
                                else if (*tmpP5 == 255) *cenP = 255;
                            }
                            else if (*topP3 == 255)
                            {
                                if (*tmpP1 == 255) *cenP = 255;

                                else if (*tmpP3 == 255) *cenP = 255;
                                else if (*tmpP4 == 255) *cenP = 255;
                            }
                            else if (*tmpP1 == 255)
                            {
                                if (*tmpP2 == 255) *cenP = 255;

                                else if (*tmpP5 == 255) *cenP = 255;
                            }
                            else if (*tmpP2 == 255)
                            {
                                if (*tmpP3 == 255) *cenP = 255;
                            }
                        }
                        else if ((*topP1 + *topP2 + *topP3 + *tmpP1 + *tmpP2 + *tmpP3 + *tmpP4 + *tmpP5) == (255 + 255 + 255))
                        {
                            if (*topP1 == 255)
                            {
                                if ((*tmpP2 + *tmpP5) == (255 + 255))
                                {
                                    *cenP = 255;
                                    *tmpP2 = 0;
                                }
                                else if ((*tmpP4 + *tmpP5) == (255 + 255))
                                {
                                    *cenP = 255;
                                    *tmpP4 = 0;
                                }
                            }
                            else if (*topP3 == 255)
                            {
                                if ((*tmpP1 + *tmpP3) == (255 + 255))
                                {
                                    *cenP = 255;
                                    *tmpP1 = 0;
                                }
                                else if ((*tmpP3 + *tmpP4) == (255 + 255))
                                {
                                    *cenP = 255;
                                    *tmpP4 = 0;
                                }
                            }
                            else if (*tmpP3 == 255)
                            {
                                if ((*topP2 + *topP3) == (255 + 255))
                                {
                                    *cenP = 255;
                                    *topP2 = 0;
                                }
                                else if ((*topP3 + *tmpP2) == (255 + 255))
                                {
                                    *cenP = 255;
                                    *tmpP2 = 0;
                                }
                            }
                            else if (*tmpP5 == 255)
                            {
                                if ((*topP1 + *topP2) == (255 + 255))
                                {
                                    *cenP = 255;
                                    *topP2 = 0;
                                }
                                else if ((*topP1 + *tmpP1) == (255 + 255))
                                {
                                    *cenP = 255;
                                    *tmpP1 = 0;
                                }
                            }
                        }

                        // All nine pointers advance together, so the window slides one column to
                        // the right.
                        cenP++;

                        topP1++;
                        topP2++;
                        topP3++;

                        tmpP1++;
                        tmpP2++;
                        tmpP3++;
                        tmpP4++;
                        tmpP5++;
                    }

                    // 다음 라인으로 넘어감
                    rowP += info.rowpitch;
                    // rowP tracks column 1 of each row, so the center restarts there and every
                    // neighbour pointer is rebuilt from it; this skips the edge columns and any
                    // row padding.
                    cenP = rowP;

                    // 다시 가장 왼쪽열로 넘어간 뒤 오른쪽으로 검사를 진행
                    topP1 = cenP - info.rowpitch - 1;
                    topP2 = topP1 + 1;
                    topP3 = topP2 + 1;

                    tmpP1 = topP1 + info.rowpitch;
                    tmpP2 = cenP + 1;
                    tmpP3 = tmpP1 + info.rowpitch;
                    tmpP4 = tmpP3 + 1;
                    tmpP5 = tmpP4 + 1;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
