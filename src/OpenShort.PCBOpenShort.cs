/*
 * Scans each horizontal trace, then each vertical trace, of an 8-bit image for open and short
 * defects, and appends the reported trace points to two caller lists. Each sample point is moved
 * by its region shift and re-centred across the trace, by a calibration helper on alternate points
 * or by the carried shift on the others. Two gray profiles are then taken across the trace: a
 * narrow one inside the conductor for the open check and a wider one reaching into the gaps for
 * the short check. A histogram of re-centring offsets gives each trace a dominant offset, and the
 * profile values of samples near it set that trace's two gray thresholds. Check helpers then walk
 * the trimmed trace, keep a run of defective samples through ref bounds, and the run's end points
 * are reported when the run is long enough.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UTCommonDOTNET;
using System.Drawing;
namespace CyroTec
{
    unsafe public partial class OpenShort
    {
        /// <summary>
        /// Results are only appended with Add and the lists are never cleared here, so a caller
        /// reusing them must empty them first. ptmShifts is indexed by the region id of every
        /// sample, so it must cover every id in regh and regv. The per-sample buffers below are
        /// sized by lineinfo.iBufferSize, so no trace may hold more samples than that.
        /// </summary>
        public static void PCBOpenShort(ImgInfo infoInsp, LINEINFO lineinfo, Point[] ptmShifts, PARAMINFO paraminfo, ref List<Point> DefectList, ref List<Point> DefectListShort)
        {
            // With both checks off, nothing is sampled and both lists are left untouched.
            if (!(paraminfo.bOpenCheck || paraminfo.bShortCheck))
            {
                return;
            }
            // The gray limits are clamped into 0..255 and the weights below are raised to zero or
            // more. Together these keep both thresholds within 0..255, so their later casts to
            // byte cannot wrap.
            if (paraminfo.openGrayMax < 0)
            {
                paraminfo.openGrayMax = 0;
            }
            if (paraminfo.openGrayMax > 255)
            {
                paraminfo.openGrayMax = 255;
            }
            if (paraminfo.lineGrayMin < 0)
            {
                paraminfo.lineGrayMin = 0;
            }
            if (paraminfo.lineGrayMin > 255)
            {
                paraminfo.lineGrayMin = 255;
            }
            if (paraminfo.spaceGrayMax < 0)
            {
                paraminfo.spaceGrayMax = 0;
            }
            if (paraminfo.spaceGrayMax > 255)
            {
                paraminfo.spaceGrayMax = 255;
            }
            // A weight of zero makes the open threshold fall to lineGrayMin and the short
            // threshold to 0, whatever the measured averages are.
            if (paraminfo.wtO <= 0)
            {
                paraminfo.wtO = 0;
            }
            if (paraminfo.wtS <= 0)
            {
                paraminfo.wtS = 0;
            }

            // blEdge is true right after a dropped sample. It forces the next valid sample through
            // a calibration helper instead of reusing the shift carried from its neighbour, which
            // may be stale across the gap.
            bool blEdge = false;
            // Offsets from -iHalfLen to iHalfLen-1 map to histogram bins 0..iHistLen-1. For
            // example, lineMax 20 gives iHalfLen 40 and 80 bins, and an offset of -3 lands in bin
            // 37.
            int iHalfLen = paraminfo.lineMax + paraminfo.lineMax;
            int iHistLen = iHalfLen << 1;
            int iHistBin;
            int wtSGray;
            int iTotalHor = 0;
            int iTotalVer = 0;
            int iVerShift = 0;
            int iHorShift = 0;
            // Total extra length of the short profile: PCB_iShortExt pixels on each side of the
            // trace width.
            int iExtW = paraminfo.PCB_iShortExt << 1;
            Point ptOpen, ptShort = new Point(), ptShift;
            // These per-sample buffers are shared by every trace of both passes and indexed by
            // sample number j. Every entry below cnt of blEffectiveH is rewritten in the first
            // loop of each trace before it is read.
            bool[] blEffectiveH = new bool[lineinfo.iBufferSize];
            byte[] graylengthOpenH = new byte[lineinfo.iBufferSize];
            byte[] graylengthShortH = new byte[lineinfo.iBufferSize];
            int[] shiftsOffH = new int[lineinfo.iBufferSize];
            int[] hist = new int[iHistLen];
            Point[] ptms = new Point[lineinfo.iBufferSize];
            // Scratch arrays handed to the calibration helpers.
            int[] shiftlinesMagOpen = new int[paraminfo.lineMax];
            int[] shiftlinesMagShort = new int[paraminfo.lineMax];
            int[] shiftlinesAngleH = new int[lineinfo.iBufferSize];
            // Scratch profile buffer passed to the profile helper and to the check helpers.
            byte[] grayH = new byte[paraminfo.lineMax + 50];
            // ph, blwh, wdh, regh and dirh are parallel per-trace lists, read together by the same
            // trace index i.
            int lines = lineinfo.ph.Count();
            for (int i = 0; i < lines; i++)
            {
                // For sample j: its point, a usability flag, the measured width, a region id into
                // ptmShifts and a direction code.
                List<Point> pHor = lineinfo.ph[i];
                List<bool> blwhHor = lineinfo.blwh[i];
                List<int> wdHor = lineinfo.wdh[i];
                List<int> regHor = lineinfo.regh[i];
                List<int> dirHor = lineinfo.dirh[i];
                int cnt = pHor.Count();
                int cntValid = 0;
                int maxV = 0;
                int maxIdxH = cnt;
                // Cleared for each trace, so the dominant offset reflects only this trace's
                // samples.
                Array.Clear(hist, 0, iHistLen);
                for (int j = 0; j < cnt; j++)
                {
                    int wdT = wdHor[j];
                    // A sample whose width lies outside lineMin..lineMax or whose flag is false is
                    // dropped, and blEdge makes the next valid sample recalibrate.
                    if (wdT > paraminfo.lineMax || wdT < paraminfo.lineMin || !blwhHor[j])
                    {
                        blEffectiveH[j] = false;
                        blEdge = true;
                        continue;
                    }
                    ptOpen = pHor[j];
                    // Applies the shift of the sample's region before any pixel is read.
                    Point ptRegShift = ptmShifts[regHor[j]];
                    ptOpen.X += ptRegShift.X;
                    ptOpen.Y += ptRegShift.Y;
                    // The point must lie strictly inside a one-pixel border. For example, an image
                    // 1000 wide accepts X from 1 to 998.
                    if (ptOpen.X <= 0 || ptOpen.X >= infoInsp.width - 1 || ptOpen.Y <= 0 || ptOpen.Y >= infoInsp.height - 1)
                    {
                        blEffectiveH[j] = false;
                        blEdge = true;
                        continue;
                    }
                    // Addresses one byte per pixel using rowpitch as the row stride. A zero pixel
                    // drops the sample the same way an out-of-range width does.
                    byte* pointer = (byte*)infoInsp.pImgMem + ptOpen.Y * infoInsp.rowpitch + ptOpen.X;
                    if (*pointer == 0)
                    {
                        blEffectiveH[j] = false;
                        blEdge = true;
                        continue;
                    }
                    // ptms keeps the region-shifted point before calibration. It is the reference
                    // for the measured offset and is passed to the check helpers.
                    ptms[j] = ptOpen;
                    // A quarter of the width is trimmed from each end of the open profile, so that
                    // profile covers roughly the central half of the conductor. The minimum of 8
                    // only affects the calibration call, because the open length is recomputed
                    // before sampling.
                    int tmpExt = wdT >> 2;
                    int iLenOpen = wdT;
                    int iLenShort = wdT + iExtW;
                    if (iLenOpen < 8)
                    {
                        iLenOpen = 8;
                    }
                    // In the horizontal pass, direction 1 samples down-left with a step of
                    // rowpitch-1, direction 2 samples straight down with a step of rowpitch, and
                    // direction 3 samples down-right with a step of rowpitch+1.
                    switch (dirHor[j])
                    {
                        case 1:
                            // Even samples, and the first sample after a drop, are calibrated. Odd
                            // samples reuse the previous shift, applied along the diagonal: Y
                            // moves down and X moves left by the same amount.
                            if (j % 2 == 0 || blEdge)
                            {
                                GrayCenterCalibration45(infoInsp, iLenOpen, iLenOpen, iLenOpen - tmpExt, shiftlinesMagOpen, shiftlinesMagShort, ref ptOpen);
                                blEdge = false;
                            }
                            else
                            {
                                ptOpen.Y += iHorShift;
                                ptOpen.X -= iHorShift;
                            }
                            // In the horizontal pass the offset is measured in Y. It is stored per
                            // sample and carried to the next odd sample.
                            shiftsOffH[j] = iHorShift = ptOpen.Y - ptms[j].Y;
                            iHistBin = shiftsOffH[j] + iHalfLen;
                            // An offset outside the histogram range is not counted, but the sample
                            // stays usable.
                            if (iHistBin >= 0 && iHistBin < iHistLen)
                            {
                                hist[iHistBin]++;
                            }
                            // Both profiles start from the calibrated centre, so ptShort is copied
                            // before ptOpen is moved.
                            ptShort = ptOpen;
                            if (paraminfo.bOpenCheck)
                            {
                                // For example, with width 20, tmpExt is 5 and the length is 10.
                                // The start moves 5 up and 5 right, and 10 samples then run
                                // down-left through the centre.
                                iLenOpen = (wdT - tmpExt) - tmpExt;
                                ptOpen.Y -= iLenOpen >> 1;
                                ptOpen.X += iLenOpen >> 1;
                                // If the start lies above row 0, it slides along the diagonal to
                                // row 0 and the length shrinks by the same count. For example, Y
                                // -3 gives X-3, length-3 and Y 0.
                                if (ptOpen.Y <= 0)
                                {
                                    ptOpen.X += ptOpen.Y;
                                    iLenOpen += ptOpen.Y;
                                    ptOpen.Y = 0;
                                }
                                // Trims the length so the last sample falls on row height-2 or
                                // above.
                                if (ptOpen.Y + iLenOpen >= infoInsp.height)
                                {
                                    iLenOpen = iLenOpen - ((ptOpen.Y + iLenOpen) - infoInsp.height + 1);
                                }
                                // If the start lies past the right edge, it slides k steps along
                                // the diagonal to X = width-1, dropping k samples.
                                if (ptOpen.X >= infoInsp.width)
                                {
                                    tmpExt = ptOpen.X - infoInsp.width + 1;
                                    ptOpen.Y += tmpExt;
                                    ptOpen.X -= tmpExt;
                                    iLenOpen -= tmpExt;
                                }
                                // Each step moves one column left, so capping the length at X
                                // keeps the last sample in column 1 or more. For example, X 6 and
                                // length 10 become length 6, covering columns 6 down to 1.
                                if (ptOpen.X <= iLenOpen)
                                {
                                    iLenOpen -= (iLenOpen - ptOpen.X);
                                }
                            }
                            if (paraminfo.bShortCheck)
                            {
                                // The short profile starts wd/2+ext before the centre and runs
                                // wd+2·ext samples, reaching ext pixels past each conductor edge.
                                // For example, width 20 with ext 3 starts 13 back and takes 26
                                // samples. It is clipped the same way as the open profile.
                                ptShort.Y -= (wdT >> 1) + paraminfo.PCB_iShortExt;
                                ptShort.X += (wdT >> 1) + paraminfo.PCB_iShortExt;
                                if (ptShort.Y <= 0)
                                {
                                    ptShort.X += ptShort.Y;
                                    iLenShort += ptShort.Y;
                                    ptShort.Y = 0;
                                }
                                if (ptShort.Y + iLenShort >= infoInsp.height)
                                {
                                    iLenShort = iLenShort - ((ptShort.Y + iLenShort) - infoInsp.height + 1);
                                }
                                if (ptShort.X >= infoInsp.width)
                                {
                                    tmpExt = ptShort.X - infoInsp.width + 1;
                                    ptShort.Y += tmpExt;
                                    ptShort.X -= tmpExt;
                                    iLenShort -= tmpExt;
                                }
                                if (ptShort.X <= iLenShort)
                                {
                                    iLenShort -= (iLenShort - ptShort.X);
                                }
                            }
                            // Byte step between samples along the down-left diagonal: one row
                            // down, one column left.
                            iTotalHor = infoInsp.rowpitch - 1;
                            break;
                        case 2:
                            // Direction 2 profiles straight down the column, so only Y is
                            // adjusted, both for the carried shift and for clipping.
                            if (j % 2 == 0 || blEdge)
                            {
                                GrayCenterCalibrationH(infoInsp, iLenOpen, iLenOpen, iLenOpen - tmpExt, shiftlinesMagOpen, shiftlinesMagShort, ref ptOpen);
                                blEdge = false;
                            }
                            else
                            {
                                ptOpen.Y += iHorShift;
                            }
                            shiftsOffH[j] = iHorShift = ptOpen.Y - ptms[j].Y;
                            iHistBin = shiftsOffH[j] + iHalfLen;
                            if (iHistBin >= 0 && iHistBin < iHistLen)
                            {
                                hist[iHistBin]++;
                            }
                            ptShort = ptOpen;
                            if (paraminfo.bOpenCheck)
                            {
                                // For example, width 20 centred on row 100 gives length 10
                                // starting at row 95, covering rows 95..104.
                                iLenOpen = (wdT - tmpExt) - tmpExt;
                                ptOpen.Y -= iLenOpen >> 1;
                                // The bounds here are strict, so the profile may reach row
                                // height-1, unlike on the diagonals, which stop at height-2.
                                if (ptOpen.Y < 0)
                                {
                                    iLenOpen += ptOpen.Y;
                                    ptOpen.Y = 0;
                                }
                                if (ptOpen.Y + iLenOpen > infoInsp.height)
                                {
                                    iLenOpen = iLenOpen - ((ptOpen.Y + iLenOpen) - infoInsp.height);
                                }
                            }
                            if (paraminfo.bShortCheck)
                            {
                                ptShort.Y -= (wdT >> 1) + paraminfo.PCB_iShortExt;
                                if (ptShort.Y < 0)
                                {
                                    iLenShort += ptShort.Y;
                                    ptShort.Y = 0;
                                }
                                if (ptShort.Y + iLenShort > infoInsp.height)
                                {
                                    iLenShort = iLenShort - ((ptShort.Y + iLenShort) - infoInsp.height);
                                }
                            }
                            // One full row per sample.
                            iTotalHor = infoInsp.rowpitch;
                            break;
                        case 3:
                            // Direction 3 runs down-right, so a carried shift moves X and Y by the
                            // same amount in the same direction.
                            if (j % 2 == 0 || blEdge)
                            {
                                GrayCenterCalibration135(infoInsp, iLenOpen, iLenOpen, iLenOpen - tmpExt, shiftlinesMagOpen, shiftlinesMagShort, ref ptOpen);
                                blEdge = false;
                            }
                            else
                            {
                                ptOpen.Y += iHorShift;
                                ptOpen.X += iHorShift;
                            }
                            shiftsOffH[j] = iHorShift = ptOpen.Y - ptms[j].Y;
                            iHistBin = shiftsOffH[j] + iHalfLen;
                            if (iHistBin >= 0 && iHistBin < iHistLen)
                            {
                                hist[iHistBin]++;
                            }
                            ptShort = ptOpen;
                            if (paraminfo.bOpenCheck)
                            {
                                // The start moves up and left by half the length, so the samples
                                // run down-right through the centre.
                                iLenOpen = (wdT - tmpExt) - tmpExt;
                                ptOpen.Y -= iLenOpen >> 1;
                                ptOpen.X -= iLenOpen >> 1;
                                // Sliding down the diagonal toward row 0 also moves the start
                                // right by the same count.
                                if (ptOpen.Y <= 0)
                                {
                                    ptOpen.X += -ptOpen.Y;
                                    iLenOpen += ptOpen.Y;
                                    ptOpen.Y = 0;
                                }
                                if (ptOpen.Y + iLenOpen >= infoInsp.height)
                                {
                                    iLenOpen = iLenOpen - ((ptOpen.Y + iLenOpen) - infoInsp.height + 1);
                                }
                                // A start left of column 0 slides down-right to column 0, trimming
                                // the same number of samples.
                                if (ptOpen.X <= 0)
                                {
                                    ptOpen.Y += -ptOpen.X;
                                    iLenOpen += ptOpen.X;
                                    ptOpen.X = 0;
                                }
                                // Trims the length so the last sample falls on column width-2 or
                                // before.
                                if (ptOpen.X + iLenOpen >= infoInsp.width)
                                {
                                    iLenOpen = iLenOpen - ((ptOpen.X + iLenOpen) - infoInsp.width + 1);
                                }
                            }
                            if (paraminfo.bShortCheck)
                            {
                                ptShort.Y -= (wdT >> 1) + paraminfo.PCB_iShortExt;
                                ptShort.X -= (wdT >> 1) + paraminfo.PCB_iShortExt;
                                if (ptShort.Y <= 0)
                                {
                                    ptShort.X += -ptShort.Y;
                                    iLenShort += ptShort.Y;
                                    ptShort.Y = 0;
                                }
                                if (ptShort.Y + iLenShort >= infoInsp.height)
                                {
                                    iLenShort = iLenShort - ((ptShort.Y + iLenShort) - infoInsp.height + 1);
                                }
                                if (ptShort.X <= 0)
                                {
                                    ptShort.Y += -ptShort.X;
                                    iLenShort += ptShort.X;
                                    ptShort.X = 0;
                                }
                                if (ptShort.X + iLenShort >= infoInsp.width)
                                {
                                    iLenShort = iLenShort - ((ptShort.X + iLenShort) - infoInsp.width + 1);
                                }
                            }
                            // One row down and one column right per sample.
                            iTotalHor = infoInsp.rowpitch + 1;
                            break;
                    }
                    // The short profile is taken first. If a profile helper returns false the
                    // sample is dropped, but blEdge is not set, so the next odd sample still
                    // reuses the carried shift. Both calls share openGrayMax and the grayH
                    // scratch, and each writes the sample's value through its ref argument.
                    if (paraminfo.bShortCheck && !GrayLineAndAvgOpen(infoInsp, iTotalHor, ptShort, iLenShort, paraminfo.openGrayMax, grayH, ref graylengthShortH[j]))
                    {
                        blEffectiveH[j] = false;
                        continue;
                    }
                    if (paraminfo.bOpenCheck && !GrayLineAndAvgOpen(infoInsp, iTotalHor, ptOpen, iLenOpen, paraminfo.openGrayMax, grayH, ref graylengthOpenH[j]))
                    {
                        blEffectiveH[j] = false;
                        continue;
                    }
                    // A sample counts as valid only when every enabled profile succeeded.
                    blEffectiveH[j] = true;
                    cntValid++;
                }
                // A trace with no valid sample reports nothing.
                if (cntValid == 0)
                {
                    continue;
                }
                // Takes the mode of the offsets, and ties go to the bin nearer the zero-offset
                // centre. For example, with iHalfLen 40 and bins 38 and 41 both at 5, bin 41 wins
                // and the offset is +1. If all bins are empty, the tie rule settles on iHalfLen,
                // an offset of 0.
                maxV = hist[0];
                maxIdxH = 0;
                for (int j = 1; j < iHistLen; j++)
                {
                    if (hist[j] > maxV)
                    {
                        maxV = hist[j];
                        maxIdxH = j;
                    }
                    else
                    {
                        if (hist[j] == maxV && Math.Abs(j - iHalfLen) < Math.Abs(maxIdxH - iHalfLen))
                        {
                            maxV = hist[j];
                            maxIdxH = j;
                        }
                    }
                }
                // Dominant offset of this trace, in pixels.
                int iOffH = maxIdxH - iHalfLen;
                int iGrayCountOpenAvg = 0;
                int iGrayCountShortAvg = 0;
                int iGrayCountOpen = 0;
                int iGrayCountShort = 0;
                int iOpenGrayThreshold = 255, iShortGrayThreshold = 255;
                // Only valid samples within 2 pixels of the dominant offset, and only non-zero
                // profile values, enter the averages. This keeps badly centred samples from
                // skewing the thresholds.
                for (int j = 0; j < cnt; j++)
                {
                    if (blEffectiveH[j])
                    {
                        if (Math.Abs(shiftsOffH[j] - iOffH) < 3)
                        {
                            if (paraminfo.bOpenCheck)
                            {
                                if (graylengthOpenH[j] > 0)
                                {
                                    iGrayCountOpenAvg += graylengthOpenH[j];
                                    iGrayCountOpen++;
                                }
                            }
                            if (paraminfo.bShortCheck)
                            {
                                if (graylengthShortH[j] > 0)
                                {
                                    iGrayCountShortAvg += graylengthShortH[j];
                                    iGrayCountShort++;
                                }
                            }
                        }
                    }
                }
                // A trace is skipped only when both averages are empty; an empty one is taken as 0.
                if (iGrayCountOpen == 0 && iGrayCountShort == 0)
                {
                    continue;
                }
                // Open threshold is average × wtO, kept within lineGrayMin..255. For example,
                // average 180 with wtO 0.6 gives 108, raised to 120 when lineGrayMin is 120. An
                // empty open average yields lineGrayMin.
                if (paraminfo.bOpenCheck)
                {
                    iGrayCountOpenAvg = iGrayCountOpen > 0 ? iGrayCountOpenAvg / iGrayCountOpen : 0;
                    iOpenGrayThreshold = (int)(iGrayCountOpenAvg * paraminfo.wtO);
                    if (iOpenGrayThreshold < paraminfo.lineGrayMin)
                    {
                        iOpenGrayThreshold = paraminfo.lineGrayMin;
                    }
                    else if (iOpenGrayThreshold > 255)
                    {
                        iOpenGrayThreshold = 255;
                    }
                }
                // Short threshold is average × wtS, capped at spaceGrayMax. For example, average
                // 40 with wtS 1.5 gives 60, lowered to 50 when spaceGrayMax is 50. A disabled
                // check keeps its threshold at 255, which is then not used.
                if (paraminfo.bShortCheck)
                {
                    iGrayCountShortAvg = iGrayCountShort > 0 ? iGrayCountShortAvg / iGrayCountShort : 0;
                    iShortGrayThreshold = (int)(iGrayCountShortAvg * paraminfo.wtS);
                    if (iShortGrayThreshold > paraminfo.spaceGrayMax)
                    {
                        iShortGrayThreshold = paraminfo.spaceGrayMax;
                    }
                    else if (iShortGrayThreshold > 255)
                    {
                        iShortGrayThreshold = 255;
                    }
                }
                // The run end starts at cnt and the start at -1, meaning no run yet. The checks
                // after the loop add points only when a bound has moved into St..Ed.
                int iOpenEnd = cnt;
                int iOpenStart = -1;
                int iShortEnd = cnt;
                int iShortStart = -1;
                // The scan skips ep samples at each end of the trace's end-point range, and Ed is
                // exclusive. For example, eph (0, 100) with ep 5 scans samples 5..94. Both bounds
                // index the per-sample buffers.
                int St = lineinfo.eph[i, 0] + paraminfo.ep;
                int Ed = lineinfo.eph[i, 1] - paraminfo.ep;
                bool bDefect, bDefectShort;
                for (int j = St; j < Ed; j++)
                {
                    // Dropped samples are passed over without calling either check helper.
                    if (blEffectiveH[j])
                    {
                        if (paraminfo.bOpenCheck)
                        {
                            // The check helper updates the run end iOpenEnd and start iOpenStart by
                            // reference. A point is added when the helper reports a defect and the
                            // run length test passes.
                            bDefect = OpenDefectCheckHOri(infoInsp, paraminfo, wdHor, dirHor, grayH, graylengthOpenH, St, Ed, j, cnt, iOffH, (byte)iOpenGrayThreshold, ptms[j], ref iOpenEnd, ref iOpenStart);
                            if (bDefect)
                            {
                                if ((iOpenEnd - iOpenStart + 1) >= paraminfo.PCB_iOpenLength)
                                {
                                    // The reported point is the raw trace point from pHor, without
                                    // region shift or calibration. For example, a run from 10 to
                                    // 14 has length 5 and is reported when PCB_iOpenLength is 5 or
                                    // less.
                                    DefectList.Add(pHor[iOpenEnd]);
                                }
                            }
                        }
                        if (paraminfo.bShortCheck)
                        {
                            // The short check follows the same pattern, with the short profile
                            // values, the short threshold and its own pair of run bounds.
                            bDefectShort = OpenExtDefectCheckH(infoInsp, paraminfo, wdHor, dirHor, grayH, graylengthShortH, St, Ed, j, cnt, iOffH, (byte)iShortGrayThreshold, ptms[j], ref iShortEnd, ref iShortStart);
                            if (bDefectShort)
                            {
                                if ((iShortEnd - iShortStart + 1) >= paraminfo.PCB_iShortLength)
                                {
                                    // Short runs are measured the same way and compared against
                                    // PCB_iShortLength.
                                    DefectListShort.Add(pHor[iShortEnd]);
                                }
                            }
                        }
                    }
                }
                // After the scan, the run's end and start points are reported. The start point is
                // reported only when it differs from the end, so a one-sample run is not listed
                // twice.
                if (paraminfo.bOpenCheck)
                {
                    // An end still at cnt means no run was found; it falls outside St..Ed, so
                    // nothing is added.
                    if (iOpenEnd >= St && iOpenEnd < Ed)
                    {
                        if ((iOpenEnd - iOpenStart + 1) >= paraminfo.PCB_iOpenLength)
                        {
                            DefectList.Add(pHor[iOpenEnd]);
                        }
                    }
                    if (iOpenStart >= St && iOpenStart < Ed && iOpenStart != iOpenEnd)
                    {
                        if ((iOpenEnd - iOpenStart + 1) >= paraminfo.PCB_iOpenLength)
                        {
                            DefectList.Add(pHor[iOpenStart]);
                        }
                    }
                }
                if (paraminfo.bShortCheck)
                {
                    if (iShortEnd >= St && iShortEnd < Ed)
                    {
                        if ((iShortEnd - iShortStart + 1) >= paraminfo.PCB_iShortLength)
                        {
                            DefectListShort.Add(pHor[iShortEnd]);
                        }
                    }
                    if (iShortStart >= St && iShortStart < Ed && iShortStart != iShortEnd)
                    {
                        if ((iShortEnd - iShortStart + 1) >= paraminfo.PCB_iShortLength)
                        {
                            DefectListShort.Add(pHor[iShortStart]);
                        }
                    }
                }
            }
            // The vertical pass repeats the horizontal steps with the same buffers. Here offsets
            // are measured in X, and the end points come from epv.
            lines = lineinfo.pv.Count();
            if (lines > 0)
            {
                blEdge = false;
                // blEdge is reset, and the carried shift starts from the last horizontal shift;
                // the first vertical sample at index 0 is calibrated anyway.
                iVerShift = iHorShift;
                for (int i = 0; i < lines; i++)
                {
                    List<Point> pVer = lineinfo.pv[i];
                    List<bool> blwvVer = lineinfo.blwv[i];
                    List<int> wdVer = lineinfo.wdv[i];
                    List<int> regVer = lineinfo.regv[i];
                    List<int> dirVer = lineinfo.dirv[i];
                    int cnt = pVer.Count();
                    int cntValid = 0;
                    int maxV = 0;
                    int maxIdxH = cnt;
                    Array.Clear(hist, 0, iHistLen);
                    for (int j = 0; j < cnt; j++)
                    {
                        int wdT = wdVer[j];
                        // The same width, flag, border and zero-pixel filters as in the horizontal
                        // pass.
                        if (wdT > paraminfo.lineMax || wdT < paraminfo.lineMin || !blwvVer[j])
                        {
                            blEffectiveH[j] = false;
                            blEdge = true;
                            continue;
                        }
                        ptOpen = pVer[j];
                        Point ptRegShift = ptmShifts[regVer[j]];
                        ptOpen.X += ptRegShift.X;
                        ptOpen.Y += ptRegShift.Y;
                        if (ptOpen.X <= 0 || ptOpen.X >= infoInsp.width - 1 || ptOpen.Y <= 0 || ptOpen.Y >= infoInsp.height - 1)
                        {
                            blEffectiveH[j] = false;
                            blEdge = true;
                            continue;
                        }
                        byte* pointer = (byte*)infoInsp.pImgMem + ptOpen.Y * infoInsp.rowpitch + ptOpen.X;
                        if (*pointer == 0)
                        {
                            blEffectiveH[j] = false;
                            blEdge = true;
                            continue;
                        }
                        ptms[j] = ptOpen;
                        int tmpExt = wdT >> 2;
                        int iLenOpen = wdT;
                        int iLenShort = wdT + iExtW;
                        // The vertical pass uses a calibration length of at least 6, not 8.
                        if (iLenOpen < 6)
                        {
                            iLenOpen = 6;
                        }
                        // In this pass, direction 0 samples along a row with a step of 1,
                        // direction 1 down-left with a step of rowpitch-1, and direction 3
                        // down-right with a step of rowpitch+1.
                        switch (dirVer[j])
                        {
                            case 0:
                                // Direction 0 is calibrated across the trace in X, and odd samples
                                // reuse the carried shift in X only.
                                if (j % 2 == 0 || blEdge)
                                {
                                    GrayCenterCalibrationV(infoInsp, iLenOpen, iLenOpen, iLenOpen - tmpExt, shiftlinesMagOpen, shiftlinesMagShort, ref ptOpen);
                                    blEdge = false;
                                }
                                else
                                {
                                    ptOpen.X += iVerShift;
                                }
                                // The offset is measured in X in the vertical pass.
                                shiftsOffH[j] = iVerShift = ptOpen.X - ptms[j].X;
                                iHistBin = shiftsOffH[j] + iHalfLen;
                                if (iHistBin >= 0 && iHistBin < iHistLen)
                                {
                                    hist[iHistBin]++;
                                }
                                ptShort = ptOpen;
                                if (paraminfo.bOpenCheck)
                                {
                                    iLenOpen = (wdT - tmpExt) - tmpExt;
                                    // For example, width 20 centred on column 200 gives length 10
                                    // starting at column 195, covering columns 195..204. The
                                    // strict bounds allow the last column, width-1.
                                    ptOpen.X -= iLenOpen >> 1;
                                    if (ptOpen.X < 0)
                                    {
                                        iLenOpen += ptOpen.X;
                                        ptOpen.X = 0;
                                    }
                                    if (ptOpen.X + iLenOpen > infoInsp.width)
                                    {
                                        iLenOpen = iLenOpen - ((ptOpen.X + iLenOpen) - infoInsp.width);
                                    }
                                }
                                if (paraminfo.bShortCheck)
                                {
                                    // The start is moved back by half the short length. With width
                                    // 20 and ext 3 that is 13, so 26 samples are taken across the
                                    // trace.
                                    ptShort.X -= iLenShort >> 1;
                                    if (ptShort.X < 0)
                                    {
                                        iLenShort += ptShort.X;
                                        ptShort.X = 0;
                                    }
                                    if (ptShort.X + iLenShort > infoInsp.width)
                                    {
                                        iLenShort = iLenShort - ((ptShort.X + iLenShort) - infoInsp.width);
                                    }
                                }
                                // One byte per sample, moving along the row.
                                iTotalVer = 1;
                                break;
                            case 1:
                                // A carried shift moves X right and Y up by the same amount,
                                // staying on the down-left diagonal. The offset is still read from
                                // X.
                                if (j % 2 == 0 || blEdge)
                                {
                                    GrayCenterCalibration45(infoInsp, iLenOpen, iLenOpen, iLenOpen - tmpExt, shiftlinesMagOpen, shiftlinesMagShort, ref ptOpen);
                                    blEdge = false;
                                }
                                else
                                {
                                    ptOpen.X += iVerShift;
                                    ptOpen.Y -= iVerShift;
                                }
                                shiftsOffH[j] = iVerShift = ptOpen.X - ptms[j].X;
                                iHistBin = shiftsOffH[j] + iHalfLen;
                                if (iHistBin >= 0 && iHistBin < iHistLen)
                                {
                                    hist[iHistBin]++;
                                }
                                ptShort = ptOpen;
                                if (paraminfo.bOpenCheck)
                                {
                                    // The open and short profiles are started and clipped exactly
                                    // as for direction 1 in the horizontal pass.
                                    iLenOpen = (wdT - tmpExt) - tmpExt;
                                    ptOpen.Y -= iLenOpen >> 1;
                                    ptOpen.X += iLenOpen >> 1;
                                    if (ptOpen.Y <= 0)
                                    {
                                        ptOpen.X += ptOpen.Y;
                                        iLenOpen += ptOpen.Y;
                                        ptOpen.Y = 0;
                                    }
                                    if (ptOpen.Y + iLenOpen >= infoInsp.height)
                                    {
                                        iLenOpen = iLenOpen - ((ptOpen.Y + iLenOpen) - infoInsp.height + 1);
                                    }
                                    if (ptOpen.X >= infoInsp.width)
                                    {
                                        tmpExt = ptOpen.X - infoInsp.width + 1;
                                        ptOpen.Y += tmpExt;
                                        ptOpen.X -= tmpExt;
                                        iLenOpen -= tmpExt;
                                    }
                                    if (ptOpen.X <= iLenOpen)
                                    {
                                        iLenOpen -= (iLenOpen - ptOpen.X);
                                    }
                                }
                                if (paraminfo.bShortCheck)
                                {
                                    ptShort.Y -= (wdT >> 1) + paraminfo.PCB_iShortExt;
                                    ptShort.X += (wdT >> 1) + paraminfo.PCB_iShortExt;
                                    if (ptShort.Y <= 0)
                                    {
                                        ptShort.X += ptShort.Y;
                                        iLenShort += ptShort.Y;
                                        ptShort.Y = 0;
                                    }
                                    if (ptShort.Y + iLenShort >= infoInsp.height)
                                    {
                                        iLenShort = iLenShort - ((ptShort.Y + iLenShort) - infoInsp.height + 1);
                                    }
                                    if (ptShort.X >= infoInsp.width)
                                    {
                                        tmpExt = ptShort.X - infoInsp.width + 1;
                                        ptShort.Y += tmpExt;
                                        ptShort.X -= tmpExt;
                                        iLenShort -= tmpExt;
                                    }
                                    if (ptShort.X <= iLenShort)
                                    {
                                        iLenShort -= (iLenShort - ptShort.X);
                                    }
                                }
                                // One row down and one column left per sample.
                                iTotalVer = infoInsp.rowpitch - 1;
                                break;
                            case 2:

                                break;
                            case 3:
                                // A carried shift moves X and Y together along the down-right
                                // diagonal, and the offset is read from X.
                                if (j % 2 == 0 || blEdge)
                                {
                                    GrayCenterCalibration135(infoInsp, iLenOpen, iLenOpen, iLenOpen - tmpExt, shiftlinesMagOpen, shiftlinesMagShort, ref ptOpen);
                                    blEdge = false;
                                }
                                else
                                {
                                    ptOpen.X += iVerShift;
                                    ptOpen.Y += iVerShift;
                                }
                                shiftsOffH[j] = iVerShift = ptOpen.X - ptms[j].X;
                                iHistBin = shiftsOffH[j] + iHalfLen;
                                if (iHistBin >= 0 && iHistBin < iHistLen)
                                {
                                    hist[iHistBin]++;
                                }
                                ptShort = ptOpen;
                                if (paraminfo.bOpenCheck)
                                {
                                    // The open and short profiles are started and clipped as for
                                    // direction 3 in the horizontal pass.
                                    iLenOpen = (wdT - tmpExt) - tmpExt;
                                    ptOpen.Y -= iLenOpen >> 1;
                                    ptOpen.X -= iLenOpen >> 1;
                                    if (ptOpen.Y <= 0)
                                    {
                                        ptOpen.X += -ptOpen.Y;
                                        iLenOpen += ptOpen.Y;
                                        ptOpen.Y = 0;
                                    }
                                    if (ptOpen.Y + iLenOpen >= infoInsp.height)
                                    {
                                        iLenOpen = iLenOpen - ((ptOpen.Y + iLenOpen) - infoInsp.height + 1);
                                    }
                                    if (ptOpen.X <= 0)
                                    {
                                        ptOpen.Y += -ptOpen.X;
                                        iLenOpen += ptOpen.X;
                                        ptOpen.X = 0;
                                    }
                                    if (ptOpen.X + iLenOpen >= infoInsp.width)
                                    {
                                        iLenOpen = iLenOpen - ((ptOpen.X + iLenOpen) - infoInsp.width + 1);
                                    }
                                }
                                if (paraminfo.bShortCheck)
                                {
                                    ptShort.Y -= (wdT >> 1) + paraminfo.PCB_iShortExt;
                                    ptShort.X -= (wdT >> 1) + paraminfo.PCB_iShortExt;
                                    if (ptShort.Y <= 0)
                                    {
                                        ptShort.X += -ptShort.Y;
                                        iLenShort += ptShort.Y;
                                        ptShort.Y = 0;
                                    }
                                    if (ptShort.Y + iLenShort >= infoInsp.height)
                                    {
                                        iLenShort = iLenShort - ((ptShort.Y + iLenShort) - infoInsp.height + 1);
                                    }
                                    if (ptShort.X <= 0)
                                    {
                                        ptShort.Y += -ptShort.X;
                                        iLenShort += ptShort.X;
                                        ptShort.X = 0;
                                    }
                                    if (ptShort.X + iLenShort >= infoInsp.width)
                                    {
                                        iLenShort = iLenShort - ((ptShort.X + iLenShort) - infoInsp.width + 1);
                                    }
                                }
                                // One row down and one column right per sample.
                                iTotalVer = infoInsp.rowpitch + 1;
                                break;
                        }
                        // The short profile is taken before the open one; a failed profile drops
                        // the sample without forcing the next one to recalibrate.
                        if (paraminfo.bShortCheck && !GrayLineAndAvgOpen(infoInsp, iTotalVer, ptShort, iLenShort, paraminfo.openGrayMax, grayH, ref graylengthShortH[j]))
                        {
                            blEffectiveH[j] = false;
                            continue;
                        }
                        if (paraminfo.bOpenCheck && !GrayLineAndAvgOpen(infoInsp, iTotalVer, ptOpen, iLenOpen, paraminfo.openGrayMax, grayH, ref graylengthOpenH[j]))
                        {
                            blEffectiveH[j] = false;
                            continue;
                        }
                        blEffectiveH[j] = true;
                        cntValid++;
                    }
                    // A vertical trace with no valid sample is skipped.
                    if (cntValid == 0)
                    {
                        continue;
                    }
                    // The offset mode is chosen as in the horizontal pass: the highest count wins,
                    // and ties go to the bin nearer zero offset.
                    maxV = hist[0];
                    maxIdxH = 0;
                    for (int j = 1; j < iHistLen; j++)
                    {
                        if (hist[j] > maxV)
                        {
                            maxV = hist[j];
                            maxIdxH = j;
                        }
                        else
                        {
                            if (hist[j] == maxV && Math.Abs(j - iHalfLen) < Math.Abs(maxIdxH - iHalfLen))
                            {
                                maxV = hist[j];
                                maxIdxH = j;
                            }
                        }
                    }
                    int iOffH = maxIdxH - iHalfLen;
                    int iGrayCountOpenAvg = 0;
                    int iGrayCountShortAvg = 0;
                    int iGrayCountOpen = 0;
                    int iGrayCountShort = 0;
                    int iOpenGrayThreshold = 255, iShortGrayThreshold = 255;
                    // Only valid samples within 2 pixels of the dominant X offset, and only
                    // non-zero profile values, enter the averages.
                    for (int j = 0; j < cnt; j++)
                    {
                        if (blEffectiveH[j])
                        {
                            if (Math.Abs(shiftsOffH[j] - iOffH) < 3)
                            {
                                if (paraminfo.bOpenCheck)
                                {
                                    if (graylengthOpenH[j] > 0)
                                    {
                                        iGrayCountOpenAvg += graylengthOpenH[j];
                                        iGrayCountOpen++;
                                    }
                                }
                                if (paraminfo.bShortCheck)
                                {
                                    if (graylengthShortH[j] > 0)
                                    {
                                        iGrayCountShortAvg += graylengthShortH[j];
                                        iGrayCountShort++;
                                    }
                                }
                            }
                        }
                    }
                    // As in the horizontal pass, the trace is skipped only when both averages are
                    // empty.
                    if (iGrayCountOpen == 0 && iGrayCountShort == 0)
                    {
                        continue;
                    }
                    // The open threshold is scaled by wtO and kept within lineGrayMin..255.
                    if (paraminfo.bOpenCheck)
                    {
                        iGrayCountOpenAvg = iGrayCountOpen > 0 ? iGrayCountOpenAvg / iGrayCountOpen : 0;
                        iOpenGrayThreshold = (int)(iGrayCountOpenAvg * paraminfo.wtO);
                        if (iOpenGrayThreshold < paraminfo.lineGrayMin)
                        {
                            iOpenGrayThreshold = paraminfo.lineGrayMin;
                        }
                        else if (iOpenGrayThreshold > 255)
                        {
                            iOpenGrayThreshold = 255;
                        }
                    }
                    // The short threshold is scaled by wtS and capped at spaceGrayMax.
                    if (paraminfo.bShortCheck)
                    {
                        iGrayCountShortAvg = iGrayCountShort > 0 ? iGrayCountShortAvg / iGrayCountShort : 0;
                        iShortGrayThreshold = (int)(iGrayCountShortAvg * paraminfo.wtS);
                        if (iShortGrayThreshold > paraminfo.spaceGrayMax)
                        {
                            iShortGrayThreshold = paraminfo.spaceGrayMax;
                        }
                        else if (iShortGrayThreshold > 255)
                        {
                            iShortGrayThreshold = 255;
                        }
                    }
                    // Run bounds start as "no run": the end at cnt and the start at -1.
                    int iOpenEnd = cnt;
                    int iOpenStart = -1;
                    int iShortEnd = cnt;
                    int iShortStart = -1;
                    // The window comes from the vertical end points, trimmed by ep at both ends,
                    // with an exclusive end.
                    int St = lineinfo.epv[i, 0] + paraminfo.ep;
                    int Ed = lineinfo.epv[i, 1] - paraminfo.ep;
                    bool bDefect, bDefectShort;
                    for (int j = St; j < Ed; j++)
                    {
                        if (blEffectiveH[j])
                        {
                            if (paraminfo.bOpenCheck)
                            {
                                // The vertical open check helper updates the run bounds by
                                // reference, as the horizontal helper does.
                                bDefect = OpenDefectCheckVOri(infoInsp, paraminfo, wdVer, dirVer, grayH, graylengthOpenH, St, Ed, j, cnt, iOffH, (byte)iOpenGrayThreshold, ptms[j], ref iOpenEnd, ref iOpenStart);
                                if (bDefect)
                                {
                                    if ((iOpenEnd - iOpenStart + 1) >= paraminfo.PCB_iOpenLength)
                                    {
                                        // Reports the raw vertical trace point, not its shifted or
                                        // calibrated position.
                                        DefectList.Add(pVer[iOpenEnd]);
                                    }
                                }
                            }
                            if (paraminfo.bShortCheck)
                            {
                                // The vertical short check uses the short profile values, the
                                // short threshold and its own run bounds.
                                bDefectShort = OpenExtDefectCheckV(infoInsp, paraminfo, wdVer, dirVer, grayH, graylengthShortH, St, Ed, j, cnt, iOffH, (byte)iShortGrayThreshold, ptms[j], ref iShortEnd, ref iShortStart);
                                if (bDefectShort)
                                {
                                    if ((iShortEnd - iShortStart + 1) >= paraminfo.PCB_iShortLength)
                                    {
                                        DefectListShort.Add(pVer[iShortEnd]);
                                    }
                                }
                            }
                        }
                    }
                    // After the scan, the run's end is reported, and its start too when it is a
                    // different sample, if both lie in the window and pass the length test.
                    if (paraminfo.bOpenCheck)
                    {
                        if (iOpenEnd >= St && iOpenEnd < Ed)
                        {
                            if ((iOpenEnd - iOpenStart + 1) >= paraminfo.PCB_iOpenLength)
                            {
                                DefectList.Add(pVer[iOpenEnd]);
                            }
                        }
                        if (iOpenStart >= St && iOpenStart < Ed && iOpenStart != iOpenEnd)
                        {
                            if ((iOpenEnd - iOpenStart + 1) >= paraminfo.PCB_iOpenLength)
                            {
                                DefectList.Add(pVer[iOpenStart]);
                            }
                        }
                    }
                    if (paraminfo.bShortCheck)
                    {
                        if (iShortEnd >= St && iShortEnd < Ed)
                        {
                            if ((iShortEnd - iShortStart + 1) >= paraminfo.PCB_iShortLength)
                            {
                                DefectListShort.Add(pVer[iShortEnd]);
                            }
                        }
                        if (iShortStart >= St && iShortStart < Ed && iShortStart != iShortEnd)
                        {
                            if ((iShortEnd - iShortStart + 1) >= paraminfo.PCB_iShortLength)
                            {
                                DefectListShort.Add(pVer[iShortStart]);
                            }
                        }
                    }
                }
            }
            // All results are delivered through the two lists.
            return;
        }
    }
}
