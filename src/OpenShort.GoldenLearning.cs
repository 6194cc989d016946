/*
 * Finds where each traced line of a golden image ends and measures line and space widths along
 * those lines, all stored in a shared LINEINFO. GoldenShortEndPointRecord samples a short gray
 * profile across every flagged point and keeps the first and last point whose mean is below a
 * threshold as start and end indices in eph/epv. It then draws one set of center lines into a
 * scratch image and checks the other set's end points against it, marking lines whose two ends
 * touch different reference lines. The width methods pass each line to per-line helpers and append
 * the results to fwdh/fwdv. The AreaMatch overloads fill in a full-image range and parameters, and
 * AreaMatchEx first relearns the patterns that fall inside that range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using UTCommonDOTNET;
using UTImgProc;
using UTImg;
using UTMatchDOTNET;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// Fills lineinfo.eph for the ph lines and lineinfo.epv for the pv lines, then may
        /// overwrite both through EndPointCoverAreaCheck. infoTmp8 is cleared and redrawn as
        /// scratch, so its contents are lost. ph, blwh, wdh and dirh (and the pv counterparts) must
        /// have matching counts per line.
        /// </summary>
        public static void GoldenShortEndPointRecord(ImgInfo infoGold, ImgInfo infoTmp8, LINEINFO lineinfo, Byte bThreshold)
        {
            try
            {
                // The 64-bit sum avoids int overflow for large images. Example: a 1000x1000 image
                // gives 2,000,000, so iDia = 1414.
                Int64 idiaSq = (Int64)infoGold.width * (Int64)infoGold.width
                             + (Int64)infoGold.height * (Int64)infoGold.height;
                Int32 iDia = (Int32)Math.Sqrt(idiaSq);

                int i, j, k, len, ofs = 0;
                Point pt = new Point();

                byte[] bAvg = new byte[lineinfo.iBufferSize];
                // One profile buffer is reused for every sample. Its size is the image diagonal
                // plus a margin, which is the longest straight run any step direction can take
                // inside the image.
                byte[] pGrayLine = new byte[iDia + 20];

                {
                    int count;
                    List<bool> blw;
                    List<int> wid, dir;
                    List<Point> pts;

                    count = lineinfo.ph.Count();
                    // Row i belongs to line i. Column 0 holds the start index and column 1 holds
                    // the exclusive end index.
                    lineinfo.eph = new Int32[count, 2];

                    for(i = 0; i < count; ++i)
                    {
                        //! 0 : X방향, 세로 Line
                        j = lineinfo.ph[i].Count();
                        // These four lists are parallel, so index k in each refers to the same
                        // point of line i: use flag, local width, position and direction code.
                        blw = lineinfo.blwh[i];
                        wid = lineinfo.wdh[i];
                        pts = lineinfo.ph[i];
                        dir = lineinfo.dirh[i];
                        for(k = 0; k < j; ++k)
                        {
                            // Unflagged points get no new average, so bAvg[k] keeps whatever an
                            // earlier line left there. Both threshold searches below skip these
                            // points in the same way, so the stale value is never read.
                            if (blw[k] == false)
                                continue;

                            //! Gray Line 처리후 평균값 만들기
                            len = wid[k] >> 2;
                            pt.X = pts[k].X;
                            pt.Y = pts[k].Y;
                            // Keeps the middle of the width by dropping a quarter from each side.
                            // Example: wid = 10 gives 10 >> 2 = 2 and len = 10 - 2 - 2 = 6. wid =
                            // 7 gives len = 5.
                            len = wid[k] - len - len;
                            // Code 2 samples a vertical run centered on the point, and the run is
                            // then clipped to the image rows. Example: Y = 2 and len = 6 give a
                            // start at Y = -1, so the start moves to 0 and len becomes 5. On a
                            // 100-row image, Y = 97 and len = 6 leave len = 100 - 97 = 3.
                            if (dir[k] == 2)
                            {
                                pt.Y -= len >> 1;
                                if (pt.Y < 0)
                                {
                                    len += pt.Y;
                                    pt.Y = 0;
                                }
                                else if (pt.Y + len > infoGold.height)
                                {
                                    len -= len + pt.Y - infoGold.height;
                                }
                                // ofs is the memory step between samples. One rowpitch moves down
                                // one row in the same column.
                                ofs = infoGold.rowpitch;
                            }
                            else if (dir[k] == 1)
                            {
                                // Code 1 runs down and to the left. The start is placed up and to
                                // the right by half the length, and each step is rowpitch - 1
                                // (next row, previous column).
                                pt.Y -= len >> 1;
                                pt.X += len >> 1;
                                if (pt.Y <= 0)
                                {
                                    // Moving a negative start down to row 0 also moves it left by
                                    // the same amount along this diagonal, which is why X shifts
                                    // by Y.
                                    pt.X += pt.Y;
                                    len += pt.Y;
                                    pt.Y = 0;
                                }
                                else if (pt.Y + len >= infoGold.height)
                                {
                                    len -= pt.Y + len - infoGold.height + 1;
                                }
                                // ofs is borrowed here as a temporary overshoot count. A start
                                // past the right edge slides down-left along the diagonal by that
                                // amount, and the length shrinks to match.
                                if (pt.X >= infoGold.width)
                                {
                                    ofs = pt.X - infoGold.width + 1;
                                    pt.Y += ofs;
                                    pt.X -= ofs;
                                    len -= ofs;
                                }
                                else if (pt.X <= len)
                                {
                                    len -= len - pt.X;
                                }
                                // ofs must be set to the step after the clipping above, because
                                // the clipping may have used it as a temporary.
                                ofs = infoGold.rowpitch - 1;
                            }
                            else
                            {
                                // Any other code runs down and to the right with a step of
                                // rowpitch + 1. The start is placed up and to the left by half the
                                // length, and both the top edge and the left edge clip it.
                                pt.Y -= len >> 1;
                                pt.X -= len >> 1;
                                if (pt.Y <= 0)
                                {
                                    pt.X += -pt.Y;
                                    len += pt.Y;
                                    pt.Y = 0;
                                }
                                else if (pt.Y + len >= infoGold.height)
                                {
                                    len -= pt.Y + len - infoGold.height + 1;
                                }
                                // A negative X is moved to column 0 by walking down the diagonal,
                                // which raises Y by the same amount and shortens the run.
                                if (pt.X <= 0)
                                {
                                    pt.Y += -pt.X;
                                    len += pt.X;
                                    pt.X = 0;
                                }
                                else if (pt.X + len >= infoGold.width)
                                {
                                    len -= pt.X + len - infoGold.width + 1;
                                }
                                ofs = infoGold.rowpitch + 1;
                            }
                            // The mean of the clipped profile for sample k is written into
                            // bAvg[k]. bAvg is sized from iBufferSize, so that size must be at
                            // least the largest point count of any line.
                            GrayLineAndAvg(infoGold, ofs, pt, len, pGrayLine, ref bAvg[k]);
                        }

                        //! 임계치 이상을 찾을때까지 탐색
                        Int32 iStart = j - 1, iEnd = 0;

                        // Searches forward for the first flagged point whose mean is darker than
                        // bThreshold, and keeps that point as the start.
                        for (k = 0; k < j; ++k)
                        {
                            if (blw[k] == false)
                                continue;

                            if (bAvg[k] < bThreshold)
                            {
                                iStart = k;
                                break;
                            }
                        }
                        // Searches backward for the last dark flagged point. iEnd is one past that
                        // point, so [iStart, iEnd) covers the dark run. Example: j = 10 with dark
                        // points 2 through 7 gives iStart = 2 and iEnd = 8.
                        for (k = j - 1; k >= 0; --k)
                        {
                            if (blw[k] == false)
                                continue;

                            if (bAvg[k] < bThreshold)
                            {
                                iEnd = k + 1;
                                break;
                            }
                        }

                        // When no flagged point is dark, the pair stays at (j - 1, 0), so the
                        // start lies after the end.
                        lineinfo.eph[i, 0] = iStart;
                        lineinfo.eph[i, 1] = iEnd;
                    }
                }
                {
                    int count;
                    List<bool> blw;
                    List<int> wid, dir;
                    List<Point> pts;

                    count = lineinfo.pv.Count();
                    lineinfo.epv = new Int32[count, 2];

                    for(i = 0; i < count; ++i)
                    {
                        //! 0 : Y방향, 가로 Line
                        j = lineinfo.pv[i].Count();
                        blw = lineinfo.blwv[i];
                        wid = lineinfo.wdv[i];
                        pts = lineinfo.pv[i];
                        dir = lineinfo.dirv[i];
                        for(k = 0; k < j; ++k)
                        {
                            if (blw[k] == false)
                                continue;

                            //! Gray Line 처리후 평균값 만들기
                            len = wid[k] >> 2;
                            pt.X = pts[k].X;
                            pt.Y = pts[k].Y;
                            len = wid[k] - len - len;
                            // This block repeats the ph logic for the pv lines. Here code 0
                            // samples a horizontal run clipped to the image columns, and code 2
                            // falls into the down-right branch.
                            if (dir[k] == 0)
                            {
                                pt.X -= len >> 1;
                                if (pt.X < 0)
                                {
                                    len += pt.X;
                                    pt.X = 0;
                                }
                                else if (pt.X + len > infoGold.width)
                                {
                                    len -= len + pt.X - infoGold.width;
                                }
                                // A step of 1 is the next pixel in the same row.
                                ofs = 1;
                            }
                            else if (dir[k] == 1)
                            {
                                pt.Y -= len >> 1;
                                pt.X += len >> 1;
                                if (pt.Y <= 0)
                                {
                                    pt.X += pt.Y;
                                    len += pt.Y;
                                    pt.Y = 0;
                                }
                                else if (pt.Y + len >= infoGold.height)
                                {
                                    len -= (pt.Y + len) - infoGold.height + 1;
                                }
                                if (pt.X >= infoGold.width)
                                {
                                    ofs = pt.X - infoGold.width + 1;
                                    pt.Y += ofs;
                                    pt.X -= ofs;
                                    len -= ofs;
                                }
                                else if (pt.X <= len)
                                {
                                    len -= len - pt.X;
                                }
                                ofs = infoGold.rowpitch - 1;

                            }
                            else
                            {
                                pt.Y -= len >> 1;
                                pt.X -= len >> 1;
                                if (pt.Y <= 0)
                                {
                                    pt.X += -pt.Y;
                                    len += pt.Y;
                                    pt.Y = 0;
                                }
                                else if (pt.Y + len >= infoGold.height)
                                {
                                    len -= (pt.Y + len) - infoGold.height + 1;
                                }
                                if (pt.X <= 0)
                                {
                                    pt.Y += -pt.X;
                                    len += pt.X;
                                    pt.X = 0;
                                }
                                else if (pt.X + len >= infoGold.width)
                                {
                                    len -= pt.X + len - infoGold.width + 1;
                                }
                                ofs = infoGold.rowpitch + 1;
                            }
                            GrayLineAndAvg(infoGold, ofs, pt, len, pGrayLine, ref bAvg[k]);
                        }

                        //! 임계치 이상을 찾을때까지 탐색
                        Int32 iStart = j - 1, iEnd = 0;

                        for (k = 0; k < j; ++k)
                        {
                            if (blw[k] == false)
                                continue;

                            if (bAvg[k] < bThreshold)
                            {
                                iStart = k;
                                break;
                            }
                        }

                        for (k = j - 1; k >= 0; --k)
                        {
                            if (blw[k] == false)
                                continue;

                            if (bAvg[k] < bThreshold)
                            {
                                //! 그 다음 인덱스를 넣어줘야 함. Loop 상에서는 +1 되지 않음.
                                iEnd = k + 1;
                                break;
                            }
                        }

                        lineinfo.epv[i, 0] = iStart;
                        lineinfo.epv[i, 1] = iEnd;
                    }
                }

                // The order matters. Drawing the pv lines (dir 1) fills infoTmp8 with the
                // references for checking the ph end points. Drawing the ph lines next replaces
                // the image, so the pv end points are checked against the ph lines. The second
                // drawing reads eph after the first check may have set its -1 / Count+1 markers.
                CenterLinesSave(lineinfo, 1, infoTmp8, null);
                EndPointCoverAreaCheck(infoTmp8, lineinfo.ph, lineinfo.pv, ref lineinfo.eph);
                CenterLinesSave(lineinfo, 0, infoTmp8, null);
                EndPointCoverAreaCheck(infoTmp8, lineinfo.pv, lineinfo.ph, ref lineinfo.epv);


            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Measures a line width at every point of every ph and pv line through LineAngleWidthH/V,
        /// and appends one float list per line to fwdh and fwdv in line order.
        /// </summary>
        public static void GoldenLineWidthMeasure(ImgInfo infoCAM, ImgInfo infoGold, int iGaugeCalcuMethod, int iGaugeThreshold, int iMinAmplitude, int iUpLimit, ref LINEINFO lineinfo)
        {
            try
            {
                Int64 idiaSq = (Int64)infoCAM.width * (Int64)infoCAM.width
                             + (Int64)infoCAM.height * (Int64)infoCAM.height;
                Int32 iDia = (Int32)Math.Sqrt(idiaSq);
                // These scratch buffers are sized from the camera image diagonal and shared by
                // every per-line call, so only one measurement can use them at a time.
                int[] buf = new int[iDia];
                float[] bwf = new float[iDia];
                int[] ewArr = new int[iDia + 20];
                byte[] pGrayLine = new byte[iDia + 20];

                Point pt = new Point();

                int i, j, k;

                {
                    j = lineinfo.ph.Count;

                    // List<T> throws when Capacity is set below Count, so fwdh must hold at most j
                    // entries here. fwdh[i] matches ph line i only if the list started out empty.
                    lineinfo.fwdh.Capacity = j;

                    List<float> wlfs;

                    for (i = 0; i < j; ++i)
                    {
                        k = lineinfo.ph[i].Count;
                        wlfs = new List<float>();
                        wlfs.Capacity = k;

                        // The helper receives line i's points, widths and direction codes, and it
                        // fills wlfs, a new list pre-sized to the line's point count.
                        LineAngleWidthH(infoCAM, infoGold, iGaugeCalcuMethod, iGaugeThreshold, iMinAmplitude, iUpLimit ,
                                        lineinfo.ph[i], lineinfo.wdh[i], lineinfo.dirh[i], pt, pGrayLine,
                                        buf, bwf, ewArr, ref wlfs);

                        lineinfo.fwdh.Add(wlfs);
                    }
                }

                {
                    // This block handles the pv lines in the same way and appends their results to
                    // fwdv.
                    j = lineinfo.pv.Count;

                    lineinfo.fwdv.Capacity = j;

                    List<float> wlfs;

                    for (i = 0; i < j; ++i)
                    {
                        k = lineinfo.pv[i].Count;
                        wlfs = new List<float>();
                        wlfs.Capacity = k;

                        LineAngleWidthV(infoCAM, infoGold, iGaugeCalcuMethod, iGaugeThreshold, iMinAmplitude, iUpLimit ,
                                        lineinfo.pv[i], lineinfo.wdv[i], lineinfo.dirv[i], pt, pGrayLine,
                                        buf, bwf, ewArr, ref wlfs);

                        lineinfo.fwdv.Add(wlfs);
                    }
                }

            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Measures space widths along the same lines through SpaceAngleWidthH/V. It has no
        /// amplitude or upper-limit parameters.
        /// </summary>
        public static void GoldenSpaceWidthMeasure(ImgInfo infoCAM, ImgInfo infoGold, int iGaugeCalcuMethod, int iGaugeThreshold, ref LINEINFO lineinfo)
        {
            try
            {
                Int64 idiaSq = (Int64)infoCAM.width * (Int64)infoCAM.width
                             + (Int64)infoCAM.height * (Int64)infoCAM.height;
                Int32 iDia = (Int32)Math.Sqrt(idiaSq);
                int[] buf = new int[iDia];
                float[] bwf = new float[iDia];
                // The margin here is 24, not 20, which gives the space helpers a slightly larger
                // profile buffer.
                int[] ewArr = new int[iDia + 24];
                byte[] pGrayLine = new byte[iDia + 24];

                Point pt = new Point();

                int i, j, k;

                {
                    j = lineinfo.ph.Count;

                    // Results go into the same fwdh/fwdv lists that GoldenLineWidthMeasure fills.
                    // Running both methods on one LINEINFO appends the second set after the first
                    // and fails the Capacity rule above if the first set holds more lists than
                    // there are lines.
                    lineinfo.fwdh.Capacity = j;

                    List<float> wlfs;

                    for (i = 0; i < j; ++i)
                    {
                        k = lineinfo.ph[i].Count;
                        wlfs = new List<float>();
                        wlfs.Capacity = k;

                        SpaceAngleWidthH(infoCAM, infoGold, iGaugeCalcuMethod, iGaugeThreshold ,
                                        lineinfo.ph[i], lineinfo.wdh[i], lineinfo.dirh[i], pt, pGrayLine,
                                        buf, bwf, ewArr, ref wlfs);

                        lineinfo.fwdh.Add(wlfs);
                    }
                }

                {
                    j = lineinfo.pv.Count;

                    lineinfo.fwdv.Capacity = j;

                    List<float> wlfs;

                    for (i = 0; i < j; ++i)
                    {
                        k = lineinfo.pv[i].Count;
                        wlfs = new List<float>();
                        wlfs.Capacity = k;

                        SpaceAngleWidthV(infoCAM, infoGold, iGaugeCalcuMethod, iGaugeThreshold ,
                                        lineinfo.pv[i], lineinfo.wdv[i], lineinfo.dirv[i], pt, pGrayLine,
                                        buf, bwf, ewArr, ref wlfs);

                        lineinfo.fwdv.Add(wlfs);
                    }
                }

            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Builds a mask in coninfo. The image is zeroed, the round contour found by
        /// RoundContourLocate is drawn into it, and the result is dilated in place with a disk of
        /// half-size dilate_half.
        /// </summary>
        public static void MakeRoundMask(ImgInfo caminfo, Int32 round_thresh, uint dilate_half, ImgInfo coninfo)
        {
            try
            {
                // Clearing first makes sure only the located contour survives into the dilation.
                ImgOper8.ImgCopy((Byte)0, coninfo);
                RoundContourLocate(caminfo, round_thresh, coninfo);
                Morphology.ImgDilateDisk(coninfo, coninfo, dilate_half);
            }
            catch (Exception err)
            {
                throw err;
            }
        }

        /// <summary>
        /// Clears info and writes each point of the ph lines (dir 0) or the pv lines (any other
        /// dir) straight into its memory. Every point must lie inside the image, because the
        /// pointer writes are not range-checked. When filename is not null, the image is also
        /// saved.
        /// </summary>
        public unsafe static void CenterLinesSave(LINEINFO lineinfo, int dir, ImgInfo info, string filename)
        {
            UTImage img = new UTImage();

            try
            {
                ImgOper8.ImgCopy((Byte)0, info);

                if (dir == 0)
                {
                    byte* ptr = (byte*)info.pImgMem;
                    for (int i = 0; i < lineinfo.ph.Count; i++)
                    {
                        // Each pixel value is (code + 2) * 40. For example, code 0 gives 80, code
                        // 1 gives 120 and code 2 gives 160, so any non-negative code leaves a
                        // nonzero pixel for EndPointCoverAreaCheck to find.
                        for (int j = 0; j < lineinfo.ph[i].Count; j++)
                        {
                            *(ptr + lineinfo.ph[i][j].Y * info.rowpitch + lineinfo.ph[i][j].X) = (byte)((lineinfo.dirh[i][j] + 2) * 40);
                        }
                        // Exceptions from the end-point lookup, for example when eph is null or
                        // has fewer rows than ph, are caught here so that drawing continues with
                        // the next line.
                        try
                        {
                            // -1 and Count + 1 are the markers EndPointCoverAreaCheck writes.
                            // Those end points are drawn at 255 so they stand out from the
                            // direction shades.
                            if (lineinfo.eph[i, 0] == -1)
                            {
                                *(ptr + lineinfo.ph[i][0].Y * info.rowpitch + lineinfo.ph[i][0].X) = (byte)255;
                            }
                            if (lineinfo.eph[i, 1] == lineinfo.ph[i].Count + 1)
                            {
                                *(ptr + lineinfo.ph[i][lineinfo.ph[i].Count - 1].Y * info.rowpitch + lineinfo.ph[i][lineinfo.ph[i].Count - 1].X) = (byte)255;
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }
                else
                {
                    byte* ptr = (byte*)info.pImgMem;
                    for (int i = 0; i < lineinfo.pv.Count; i++)
                    {
                        for (int j = 0; j < lineinfo.pv[i].Count; j++)
                        {
                            *(ptr + lineinfo.pv[i][j].Y * info.rowpitch + lineinfo.pv[i][j].X) = (byte)((lineinfo.dirv[i][j] + 2) * 40);
                        }

                        try
                        {
                            if (lineinfo.epv[i, 0] == -1)
                            {
                                *(ptr + lineinfo.pv[i][0].Y * info.rowpitch + lineinfo.pv[i][0].X) = (byte)255;
                            }

                            // This repeats the end marking for the pv lines using epv.
                            if (lineinfo.epv[i, 1] == lineinfo.pv[i].Count + 1)
                            {
                                *(ptr + lineinfo.pv[i][lineinfo.pv[i].Count - 1].Y * info.rowpitch + lineinfo.pv[i][lineinfo.pv[i].Count - 1].X) = (byte)255;
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                // A null filename, as used by GoldenShortEndPointRecord, only leaves the drawing
                // in info.
                if (filename != null)
                {
                    img.SetImagePtr(info.GetWidth(), info.GetHeight(), info.GetImagePtr(), info.GetRowPitch(), info.GetBitPerPixel());
                    img.Save(filename);
                }
            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                // img is disposed on every path, including when saving throws.
                img.Dispose();
            }
        }

        /// <summary>
        /// For each line in ptList, tests whether its first and last points lie on the lines drawn
        /// in infoSkeleton (ptRefList). When most sampled points at both ends sit near reference
        /// lines, and the reference line seen most often at the start differs from the one seen
        /// most often at the end, ep[i] becomes (-1, Length + 1).
        /// </summary>
        private static void EndPointCoverAreaCheck(ImgInfo infoSkeleton, List<List<Point>> ptList, List<List<Point>> ptRefList, ref int[,] ep)
        {
            // The window is 7x7, so roiHalf = 3 and the window spans the point plus or minus 3
            // pixels.
            int roiSize = 7;
            int roiHalf = roiSize >> 1;
            int edgeRange = 4;
            // A copy of the image info with bROI set lets each pixel-max query cover only the
            // window around the current point.
            ImgInfo tmp = new ImgInfo();
            tmp.CopyImgInfo(infoSkeleton);

            tmp.bROI = true;

            int i, j, k;
            {
                // The lists are copied to arrays once so the nested searches below index plain
                // arrays.
                Point[][] ptArr = new Point[ptList.Count][];
                for (i = 0; i < ptList.Count; i++)
                    ptArr[i] = ptList[i].ToArray();

                Point[][] ptRefArr = new Point[ptRefList.Count][];
                for (i = 0; i < ptRefList.Count; i++)
                    ptRefArr[i] = ptRefList[i].ToArray();
                byte val = 0;

                // tmpData1 and tmpData2 collect the reference line and point indices matched at
                // the start, and tmpData3 and tmpData4 collect the ones matched at the end. They
                // are cleared for each line.
                List<int> tmpData1 = new List<int>();
                tmpData1.Capacity = 100;
                List<int> tmpData2 = new List<int>();
                tmpData2.Capacity = 100;

                List<int> tmpData3 = new List<int>();
                tmpData3.Capacity = 100;
                List<int> tmpData4 = new List<int>();
                tmpData4.Capacity = 100;

                for (i = 0; i < ptArr.Length; i++)
                {
                    Point[] tmpPts = ptArr[i];
                    int endIdx = Math.Min(tmpPts.Length, edgeRange);
                    int startHitCount = 0;
                    // The start range covers the first 4 points, or the stored start index if that
                    // is larger. Example: a 20-point line with ep[i, 0] = 6 scans points 0 through
                    // 5.
                    endIdx = (ep[i, 0] > endIdx) ? ep[i, 0] : endIdx;
                    tmpData1.Clear();
                    tmpData2.Clear();
                    for (j = 0; j < endIdx; j++)
                    {
                        int indx = tmpPts[j].X;
                        int indy = tmpPts[j].Y;


                        tmp.ROI.orgx = indx - roiHalf;
                        tmp.ROI.orgy = indy - roiHalf;
                        tmp.ROI.width = roiSize;
                        tmp.ROI.height = roiSize;
                        ROICheck(tmp.width, tmp.height, ref tmp.ROI);
                        val = 0;
                        // A nonzero maximum means some reference line pixel lies in the window,
                        // since the scratch image holds only drawn lines on a zero background.
                        Statistic.UTImgPixelMax(tmp, ref val);
                        if (val != 0)
                        {
                            int imgIdx = -1;
                            int ptIdx = -1;

                            double shortLen = double.MaxValue;
                            for (k = 0; k < ptRefArr.Length; k++)
                            {
                                Point[] tmpRefPts = ptRefArr[k];
                                // Coarse pre-filter: a reference line is skipped when its first
                                // point is more than its length plus 10 away in x or in y.
                                if ((Math.Abs(tmpRefPts[0].X - indx) > tmpRefPts.Length + 10)
                                    || (Math.Abs(tmpRefPts[0].Y - indy) > tmpRefPts.Length + 10))
                                    continue;
                                for (int s = 0; s < tmpRefPts.Length; s++)
                                {
                                    int refIdx = tmpRefPts[s].X;
                                    int refIdy = tmpRefPts[s].Y;
                                    // The comparisons are strict, so only reference points within
                                    // plus or minus 2 of the point in each axis count. Example:
                                    // with roiHalf = 3, an offset of 3 is rejected. This is a 5x5
                                    // area inside the 7x7 window.
                                    if ((indx - roiHalf >= refIdx
                                        || refIdx >= indx + roiHalf
                                            || indy - roiHalf >= refIdy
                                            || refIdy >= indy + roiHalf))
                                        continue;
                                    double gap = Math.Sqrt(Math.Pow(indx - refIdx, 2) + Math.Pow(indy - refIdy, 2));
                                    if (gap < shortLen)
                                    {
                                        shortLen = gap;
                                        imgIdx = k;
                                        ptIdx = s;
                                    }
                                    // The search stops at the first match within distance 2, which
                                    // may not be the closest overall.
                                    if (shortLen <= 2d)
                                        break;
                                }
                                if (shortLen <= 2d)
                                    break;
                            }
                            // A point counts as a hit only if some reference point passed the
                            // window test, even when the pixel maximum was nonzero.
                            if ((imgIdx != -1) && (ptIdx != -1))
                            {
                                tmpData1.Add(imgIdx);
                                tmpData2.Add(ptIdx);
                                startHitCount++;
                            }
                        }
                    }
                    // The end range starts 4 points before the end, and is empty for lines of 4 points
                    // or fewer. It starts earlier when the stored end index is smaller.
                    int endRangeStart = tmpPts.Length > edgeRange ? tmpPts.Length - edgeRange : tmpPts.Length;
                    int endHitCount = 0;
                    endRangeStart = (ep[i, 1] < endRangeStart) ? ep[i, 1] : endRangeStart;
                    tmpData3.Clear();
                    tmpData4.Clear();
                    for (j = endRangeStart; j < tmpPts.Length; j++)
                    {
                        int indx = tmpPts[j].X;
                        int indy = tmpPts[j].Y;
                        tmp.ROI.orgx = indx - roiHalf;
                        tmp.ROI.orgy = indy - roiHalf;
                        tmp.ROI.width = roiSize;
                        tmp.ROI.height = roiSize;
                        ROICheck(tmp.width, tmp.height, ref tmp.ROI);
                        val = 0;
                        Statistic.UTImgPixelMax(tmp, ref val);
                        if (val != 0)
                        {
                            int imgIdx = -1;
                            int ptIdx = -1;

                            double shortLen = double.MaxValue;
                            for (k = 0; k < ptRefArr.Length; k++)
                            {
                                Point[] tmpRefPts = ptRefArr[k];
                                if ((Math.Abs(tmpRefPts[0].X - indx) > tmpRefPts.Length + 10)
                                    || (Math.Abs(tmpRefPts[0].Y - indy) > tmpRefPts.Length + 10))
                                    continue;
                                for (int s = 0; s < tmpRefPts.Length; s++)
                                {
                                    int refIdx = tmpRefPts[s].X;
                                    int refIdy = tmpRefPts[s].Y;
                                    if ((indx - roiHalf >= refIdx
                                        || refIdx >= indx + roiHalf
                                            || indy - roiHalf >= refIdy
                                            || refIdy >= indy + roiHalf))
                                        continue;
                                    double gap = Math.Sqrt(Math.Pow(indx - refIdx, 2) + Math.Pow(indy - refIdy, 2));
                                    if (gap < shortLen)
                                    {
                                        shortLen = gap;
                                        imgIdx = k;
                                        ptIdx = s;
                                    }
                                    if (shortLen <= 2d)
                                        break;
                                }
                                if (shortLen <= 2d)
                                    break;
                            }
                            if ((imgIdx != -1) && (ptIdx != -1))
                            {
                                tmpData3.Add(imgIdx);
                                tmpData4.Add(ptIdx);
                                endHitCount++;
                            }
                        }
                    }
                    // 일정비율보다 높은 ref를 갖고있지 않으면 Subtract로 검출한다.
                    const float StartHitRatio = 0.5f;
                    const float EndHitRatio = 0.5f;
                    // More than half of the scanned points at each end must hit. Example: a
                    // 4-point range needs at least 3 hits, since 2 > 2 is false.
                    bool b1 = (startHitCount > endIdx * StartHitRatio); // 엣지 검출 비율..
                    bool b2 = (endHitCount > (tmpPts.Length - endRangeStart) * EndHitRatio);
                    if (b1 && b2)
                    {
                        //최대값 찾기..
                        int key0 = tmpData1.GroupBy(n => n).OrderByDescending(g => g.Count()).First().Key;
                        int key1 = tmpData3.GroupBy(n => n).OrderByDescending(g => g.Count()).First().Key;
                        if (key0 != -1 && key1 != -1 && key0 != key1)
                        {
                            // These are the marker values that CenterLinesSave draws at 255. The
                            // whole line is then treated as running from one reference line to
                            // another.
                            ep[i, 0] = -1;
                            ep[i, 1] = tmpPts.Length + 1;
                        }
                        //Refarr에서 어느 Line에서 주로 관측되는지 보고 EP를 잡아서 새로 갱신해준다.

                    }
                }
            }
        }

        #region AreaMatch 
        /// <summary>
        /// Matches against the whole inspection image with no golden image, by passing a full-image
        /// range to the main AreaMatchEx overload.
        /// </summary>
        public static void AreaMatchEx(ImgInfo inspInfo, ImgInfo tmpInfo, List<Rectangle> lstRecs, List<UTMatch> lstPats, List<List<int>> lstRecNbs, PARAMINFO param, ref Point[] ptmShifts, object handle)
        {
            ROIInfo inspRange = new ROIInfo(0, 0, inspInfo.width, inspInfo.height);
            AreaMatchEx(null, inspInfo, tmpInfo, inspRange, lstRecs, lstPats, lstRecNbs, param, ref ptmShifts, handle);
        }

        /// <summary>
        /// Builds a temporary set of patterns aligned with lstRecs. A pattern is relearned from the
        /// stored one only where its rectangle overlaps inspRange, and the set is then passed to
        /// AreaMatch. The caller's lstPats are left as they are.
        /// </summary>
        public static void AreaMatchEx(ImgInfo goldenInfo, ImgInfo inspInfo, ImgInfo tmpInfo, ROIInfo inspRange, List<Rectangle> lstRecs, List<UTMatch> lstPats, List<List<int>> lstRecNbs, PARAMINFO param, ref Point[] ptmShifts, object handle)
        {
            List<UTMatch> lstPats2 = new List<UTMatch>();
            Rectangle rect = new Rectangle(inspRange.orgx, inspRange.orgy, inspRange.width, inspRange.height);
            try
            {
                for (int i = 0; i < lstRecs.Count; i++)
                {
                    UTMatch pat = new UTMatch();
                    // Rectangle.Intersect gives an empty rectangle when there is no overlap, and
                    // an overlap that only touches an edge also has zero width or height.
                    Rectangle rectInsp = Rectangle.Intersect(rect, lstRecs[i]);
                    if (rectInsp.Width != 0 && rectInsp.Height != 0)
                    {
                        ImgInfo infoTmp = new ImgInfo();
                        lstPats[i].GetPatternImage(infoTmp);
                        pat.SetMinReducedArea(lstPats[i].GetMinReducedArea());
                        pat.LearnPattern(infoTmp);
                    }
                    // An unlearned pattern is still added for rectangles outside the range, so
                    // that index i keeps matching lstRecs[i] and lstRecNbs.
                    lstPats2.Add(pat);
                }

                AreaMatch(goldenInfo, inspInfo, tmpInfo, inspRange, lstRecs, lstPats2, lstRecNbs, param, ref ptmShifts, handle);
            }
            catch (Exception err)
            {
                // The error is shown and then rethrown to the caller. The finally block still
                // disposes the temporary patterns.
                ShowException(err);
                throw err;
            }
            finally
            {
                // The temporary patterns are disposed also when matching throws.
                foreach (UTMatch pat in lstPats2)
                    pat.Dispose();
                lstPats2.Clear();
            }
        }

        /// <summary>
        /// Builds the parameters from the arguments, with a fixed shift limit of 25 and a default
        /// minimum score of 0.75, and matches across the full image without a golden image.
        /// </summary>
        public static void AreaMatch(ImgInfo infoInsp, ImgInfo tmpInfo, List<Rectangle> lstRecs, List<UTMatch> lstPats, List<List<int>> lstRecNbs, int iExt, ref Point[] ptmShifts, object handle, float fScoreMin = 0.75f, bool bMatchOnly = false)
        {
            ROIInfo inspRange = new ROIInfo(0, 0, infoInsp.width, infoInsp.height);
            PARAMINFO param = new PARAMINFO();
            param.iMatchExt = iExt;
            param.iMatchShiftLimit = 25;
            param.fMatchMinScore = fScoreMin;
            param.bMatchOnly = bMatchOnly;
            AreaMatch(null, infoInsp, tmpInfo, inspRange, lstRecs, lstPats, lstRecNbs, param, ref ptmShifts, handle);
        }

        /// <summary>
        /// Matches across the full inspection image with caller-supplied parameters and no golden
        /// image.
        /// </summary>
        public static void AreaMatch(ImgInfo infoInsp, ImgInfo tmpInfo, List<Rectangle> lstRecs, List<UTMatch> lstPats, List<List<int>> lstRecNbs, PARAMINFO param, ref Point[] ptmShifts, object handle)
        {
            ROIInfo inspRange = new ROIInfo(0, 0, infoInsp.width, infoInsp.height);
            AreaMatch(null, infoInsp, tmpInfo, inspRange, lstRecs, lstPats, lstRecNbs, param, ref ptmShifts, handle);
        }
        #endregion
    }
}
