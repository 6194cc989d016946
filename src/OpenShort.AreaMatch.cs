/*
 * Finds, for each rectangle in lstRecs, how far the inspection image is shifted at that spot,
 * writes it into ptmShifts, and then repairs doubtful shifts from neighbouring rectangles. Each
 * rectangle is matched in one of two ways: by its own pattern inside a widened inspection window,
 * or, when the window is only partly inside inspRange, by a template cut from the inspection image
 * and searched in the golden image. When handle is an InspBuffer with a matchBuffer, AreaMatch
 * leaves its failed-region list there, and AreaMatchFailReg later returns a copy of it. The
 * remaining methods run the line open/width inspection, either over the whole image or with flags
 * cleared around each defect found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.IO;

using UTMatchDOTNET;
using UTCommonDOTNET;
using UTImgProc;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// lstPats, lstRecNbs and ptmShifts are indexed in parallel with lstRecs and need at least
        /// lstRecs.Count entries. For each region, areaMatchResult is 1 for a direct match, -1 when
        /// the match was accepted through ImgCompareScore, and 0 when the region failed or was
        /// skipped.
        /// </summary>
        public static void AreaMatch(ImgInfo goldenInfo, ImgInfo inspInfo, ImgInfo tmpInfo, ROIInfo inspRange, List<Rectangle> lstRecs, List<UTMatch> lstPats, List<List<int>> lstRecNbs, PARAMINFO param, ref Point[] ptmShifts, object handle)
        {
            ImgInfo tmpGoldenInfo = new ImgInfo();
            ImgInfo tmpInspInfo = new ImgInfo();
            ImgInfo tmpInfoForComp = new ImgInfo();
            ImgInfo patternImage = new ImgInfo();
            CorrelationAlign ca = new CorrelationAlign();
            IntPtr pTmpImgMem = tmpInfo.pImgMem;
            // The byte size of the scratch buffer is computed in 64 bits so that a large rowpitch
            // times height cannot overflow an int. When pTmpImgMem is IntPtr.Zero, the plain Match
            // overloads are used in place of MatchEx.
            Int64 szTmpMemInByte = ((Int64)tmpInfo.rowpitch) * ((Int64)tmpInfo.height);
            bool bMatchOnly = param.bMatchOnly;
            int matchshiftlimit = param.iMatchShiftLimit;
            int iMatchExt = param.iMatchExt;
            float fMatchMinScore = param.fMatchMinScore;

            string patternImgFolder = OpenShort.srcFileFolder + "\\" + OpenShort.srcFileName + "_Match\\";

            // debugging
            if (param.bDebugMatch)
            {
                // Debug output goes to a folder named after the source file. Existing files are
                // deleted so the folder holds only images from this call.
                if (!Directory.Exists(patternImgFolder))
                    Directory.CreateDirectory(patternImgFolder);
                else
                {
                    string[] files = Directory.GetFiles(patternImgFolder);
                    foreach (string file in files)
                        if (File.Exists(file))
                            File.Delete(file);
                }
            }

            try
            {
                // The working ImgInfo objects have their ROI rewritten for every rectangle. No ROI
                // is assigned on inspInfo or goldenInfo themselves.
                tmpInspInfo.CopyImgInfo(inspInfo);
                tmpInspInfo.bROI = true;

                tmpInfoForComp.CopyImgInfo(tmpInfo);
                tmpInfoForComp.bROI = true;

                if (goldenInfo != null)
                {
                    tmpGoldenInfo.CopyImgInfo(goldenInfo);
                    tmpGoldenInfo.bROI = true;
                }

                Rectangle curRect = new Rectangle();
                int iRecCount = lstRecs.Count();

                bool bComp = false;

                List<int> failreg;
                int[] areaMatchResult;
                // With a buffered handle, the failed list and result array are reused across
                // calls. The list is cleared first, and the array must hold at least iRecCount
                // entries.
                InspBuffer inspBuffer = handle as InspBuffer;
                if (inspBuffer != null && inspBuffer.matchBuffer != null)
                {
                    failreg = inspBuffer.matchBuffer.failreg;
                    failreg.Clear();
                    areaMatchResult = inspBuffer.matchBuffer.bMatch;
                }
                else
                {
                    failreg = new List<int>();
                    areaMatchResult = new int[iRecCount];
                }

                // In the golden-side path this is the offset of the inspection template inside the
                // golden ROI. It is reset to iMatchExt for every rectangle.
                int iGoldenShiftPtX = iMatchExt;
                int iGoldenShiftPtY = iMatchExt;

                for (int i = 0; i < iRecCount; i++)
                {
                    int iInspShiftX = iMatchExt;
                    int iInspShiftY = iMatchExt;

                    curRect = lstRecs[i];

                    areaMatchResult[i] = 0;

                    iGoldenShiftPtX = iGoldenShiftPtY = iMatchExt;

                    // The shift is zeroed first, so a region that is skipped or never repaired
                    // reports (0,0).
                    ptmShifts[i].X = ptmShifts[i].Y = 0;

                    bComp = true;

                    // The search window is the rectangle widened by iMatchExt on every side. For
                    // example, rect (10,20,100,50) with ext 16 gives (-6,4,132,82).
                    tmpInspInfo.ROI.orgx = curRect.Left - iMatchExt;
                    tmpInspInfo.ROI.width = curRect.Width + (iMatchExt << 1);
                    tmpInspInfo.ROI.orgy = curRect.Top - iMatchExt;
                    tmpInspInfo.ROI.height = curRect.Height + (iMatchExt << 1);

                    // Clipping at the left or top also moves the expected match position. In the
                    // example, orgx -6 becomes 0, width becomes 126 and iInspShiftX becomes 10, so
                    // a match found at x=10 still means zero shift.
                    if (tmpInspInfo.ROI.orgx < 0)
                    {
                        tmpInspInfo.ROI.width += tmpInspInfo.ROI.orgx;
                        iInspShiftX += tmpInspInfo.ROI.orgx;
                        tmpInspInfo.ROI.orgx = 0;
                    }

                    if (tmpInspInfo.ROI.orgy < 0)
                    {
                        tmpInspInfo.ROI.height += tmpInspInfo.ROI.orgy;
                        iInspShiftY += tmpInspInfo.ROI.orgy;
                        tmpInspInfo.ROI.orgy = 0;
                    }

                    // Clipping at the right or bottom keeps the origin, so the expected position
                    // does not change.
                    if (tmpInspInfo.ROI.orgx + tmpInspInfo.ROI.width > tmpInspInfo.width)
                    {
                        tmpInspInfo.ROI.width -= (tmpInspInfo.ROI.orgx + tmpInspInfo.ROI.width - tmpInspInfo.width);
                    }

                    if (tmpInspInfo.ROI.orgy + tmpInspInfo.ROI.height > tmpInspInfo.height)
                    {
                        tmpInspInfo.ROI.height -= (tmpInspInfo.ROI.orgy + tmpInspInfo.ROI.height - tmpInspInfo.height);
                    }

                    // With a golden image, a window outside inspRange on both axes is skipped.
                    // Such a region is not added to failreg. Any relation other than INSIDE on
                    // both axes sends the region to the golden-side path. Without a golden image,
                    // the pattern path is always used.
                    if (goldenInfo != null)
                    {
                        ROIRELATION relation = ROIRelation(inspRange, tmpInspInfo.ROI);
                        if (relation.m_X == ROIRELATIONX.OUTSIDE && relation.m_Y == ROIRELATIONY.OUTSIDE)
                            continue;

                        if (relation.m_X != ROIRELATIONX.INSIDE || relation.m_Y != ROIRELATIONY.INSIDE)
                            bComp = false;
                    }

                    if (bComp)
                    {
                        // Two candidate positions are kept, and the one with the highest score is
                        // chosen below.
                        lstPats[i].SetMaxPositions(2);
                        if (pTmpImgMem == IntPtr.Zero)
                            lstPats[i].Match(tmpInspInfo);
                        else
                            lstPats[i].MatchEx(tmpInspInfo, pTmpImgMem, szTmpMemInByte);

                        if ((param.bDebugMatch))
                        {
                            lstPats[i].Save(patternImgFolder + "\\" + i.ToString("#00") + "_pattern.bmp");
                            SaveImage(tmpInspInfo, patternImgFolder + "\\" + i.ToString("#00") + "_src.bmp");
                        }

                        float iSx = 0;
                        float iSy = 0;
                        float fScore = 0;

                        // If there are no positions, fScore stays 0, which is below any positive
                        // minimum score.
                        if (lstPats[i].GetNumPositions() > 0)
                        {
                            MatchPos matchpos = lstPats[i].GetPosition(0);

                            for (int k = 1; k < lstPats[i].GetNumPositions(); ++k)
                            {
                                MatchPos tmp = lstPats[i].GetPosition(k);

                                if (matchpos.fScore < tmp.fScore)
                                    matchpos = tmp;
                            }

                            fScore = matchpos.fScore;

                            iSx = matchpos.xLeft;
                            iSy = matchpos.yTop;
                        }

                        // In match-only mode, fCorScore keeps the minimum score, so only the
                        // pattern score decides success.
                        float fCorScore = fMatchMinScore;
                        int iCorShiftX = 0;
                        int iCorShiftY = 0;

                        if (bMatchOnly == false)
                        {
                            lstPats[i].GetPatternImage(patternImage);
                            // The correlation aligner learns the stored pattern image and searches
                            // the same window. Its shift uses the same window coordinates as the
                            // pattern match.
                            ca.Learn(patternImage);

                            fCorScore = ca.Align(tmpInspInfo, ref iCorShiftX, ref iCorShiftY, pTmpImgMem, szTmpMemInByte);
                        }

                        // The region fails when neither method reaches fMatchMinScore, or when
                        // match-only mode is on and the pattern score is too low.
                        if ((fScore < fMatchMinScore && fCorScore < fMatchMinScore) || (bMatchOnly == true && fScore < fMatchMinScore))
                        {
                            failreg.Add(i);
                            continue;
                        }

                        // The method with the higher score supplies the position, and ties go to
                        // the pattern match. Otherwise the correlation shift is kept.
                        if (fScore >= fCorScore)
                        {
                            iCorShiftX = (int)iSx;
                            iCorShiftY = (int)iSy;
                        }

                        bool bRstComp = false;

                        // The shift is relative to the expected position. For example, with
                        // iInspShiftX 16 and a match at x=19, the shift is +3.
                        int iCurShiftX = iCorShiftX - iInspShiftX;
                        int iCurShiftY = iCorShiftY - iInspShiftY;

                        // An oversized shift is only checked by image comparison when
                        // bMatchRstComp is set. If the comparison returns true and
                        // fInspRstScore*0.8 < fGoldenRstScore (for example 10*0.8=8 < 9), the
                        // position falls back to iGoldenShiftPt. That is iMatchExt here, and it
                        // gives zero shift when the window was not clipped.
                        if (goldenInfo != null && param.bMatchRstComp == true && (Math.Abs(iCurShiftX) > matchshiftlimit || Math.Abs(iCurShiftY) > matchshiftlimit))
                        {
                            float fInspRstScore = 0f;
                            float fGoldenRstScore = 0f;

                            bRstComp = ImgCompareScore(goldenInfo, inspInfo, tmpInfo, tmpInspInfo.ROI, 0, 0, iCurShiftX, iCurShiftY, out fInspRstScore, out fGoldenRstScore);

                            if (bRstComp)
                            {
                                if ((fInspRstScore * 0.8) < fGoldenRstScore)
                                {
                                    iCorShiftX = iGoldenShiftPtX;
                                    iCorShiftY = iGoldenShiftPtY;
                                }
                            }
                        }

                        // A shift confirmed by comparison is accepted at any size. Otherwise both
                        // axes must be within matchshiftlimit, or the region goes to failreg.
                        if (bRstComp || (bRstComp == false && Math.Abs(iCorShiftX - iInspShiftX) <= matchshiftlimit && Math.Abs(iCorShiftY - iInspShiftY) <= matchshiftlimit))
                        {
                            ptmShifts[i].X = iCorShiftX - iInspShiftX;
                            ptmShifts[i].Y = iCorShiftY - iInspShiftY;
                            areaMatchResult[i] = bRstComp ? -1 : 1;
                        }
                        else
                            failreg.Add(i);
                    }
                    else
                    {
                        // Golden-side path: the window is clipped to inspRange, and the golden ROI
                        // is narrowed to the limits FindLimitWithProject returns. Because the
                        // limits start at the full ROI, the ROI stays the same if they are left
                        // unchanged.
                        ROICheck(inspRange, ref tmpInspInfo.ROI);

                        tmpGoldenInfo.ROI = tmpInspInfo.ROI;
                        int iXMinLimit = 0, iXMaxLimit = tmpGoldenInfo.ROI.width - 1, iYMinLimit = 0, iYMaxLimit = tmpGoldenInfo.ROI.height - 1;
                        FindLimitWithProject(tmpGoldenInfo, ref iXMinLimit, ref iXMaxLimit, ref iYMinLimit, ref iYMaxLimit);
                        tmpGoldenInfo.ROI.orgx += iXMinLimit;
                        tmpGoldenInfo.ROI.orgy += iYMinLimit;
                        tmpGoldenInfo.ROI.width = iXMaxLimit - iXMinLimit + 1;
                        tmpGoldenInfo.ROI.height = iYMaxLimit - iYMinLimit + 1;

                        // The template is the golden ROI shrunk by the offset on each side, so it
                        // can move inside the golden ROI. For example, a width of 300 with offset
                        // 16 gives a template 268 wide that starts at 16.
                        tmpInspInfo.ROI = tmpGoldenInfo.ROI;
                        tmpInspInfo.ROI.orgx += iGoldenShiftPtX;
                        tmpInspInfo.ROI.orgy += iGoldenShiftPtY;
                        tmpInspInfo.ROI.width -= (iGoldenShiftPtX + iGoldenShiftPtX);
                        tmpInspInfo.ROI.height -= (iGoldenShiftPtY + iGoldenShiftPtY);

                        // If ROICheck reports that it adjusted the template, the offset is
                        // recomputed from the actual origins.
                        if (ROICheck(tmpGoldenInfo.ROI, ref tmpInspInfo.ROI))
                        {
                            iGoldenShiftPtX = tmpInspInfo.ROI.orgx - tmpGoldenInfo.ROI.orgx;
                            iGoldenShiftPtY = tmpInspInfo.ROI.orgy - tmpGoldenInfo.ROI.orgy;
                        }

                        // The region is skipped only when both sides are under 200. It keeps
                        // result 0 and is not added to failreg.
                        if (tmpInspInfo.ROI.width < 200 && tmpInspInfo.ROI.height < 200)
                            continue;

                        // A temporary pattern is learned from the inspection template, using the
                        // stored pattern's minimum reduced area. The copied maximum position count
                        // is then overridden with 2.
                        UTMatch pat = new UTMatch();
                        pat.SetMinReducedArea(lstPats[i].GetMinReducedArea());
                        pat.LearnPattern(tmpInspInfo);
                        pat.SetMaxPositions(lstPats[i].GetMaxPositions());
                        pat.SetMaxPositions(2);

                        if (pTmpImgMem == IntPtr.Zero)
                            pat.Match(tmpGoldenInfo);
                        else
                            pat.MatchEx(tmpGoldenInfo, pTmpImgMem, szTmpMemInByte);

                        if ((param.bDebugMatch))
                        {
                            pat.Save(patternImgFolder + "\\" + i.ToString("#00") + "_pattern.bmp");
                            SaveImage(tmpGoldenInfo, patternImgFolder + "\\" + i.ToString("#00") + "_src.bmp");
                        }

                        float iSx = 0;
                        float iSy = 0;
                        float fScore = 0;

                        if (pat.GetNumPositions() > 0)
                        {
                            MatchPos matchpos = pat.GetPosition(0);

                            for (int k = 1; k < pat.GetNumPositions(); ++k)
                            {
                                MatchPos tmp = pat.GetPosition(k);

                                if (matchpos.fScore < tmp.fScore)
                                    matchpos = tmp;
                            }

                            iSx = matchpos.xLeft;
                            iSy = matchpos.yTop;
                            fScore = matchpos.fScore;
                        }

                        // The temporary pattern is disposed as soon as its positions have been
                        // read.
                        pat.Dispose();

                        float fCorScore = fMatchMinScore;
                        int iCorShiftX = 0;
                        int iCorShiftY = 0;

                        if (bMatchOnly == false)
                        {
                            // The correlation aligner also learns the inspection template and
                            // searches the golden ROI, so both methods give a position in golden
                            // ROI coordinates.
                            ca.Learn(tmpInspInfo);

                            fCorScore = ca.Align(tmpGoldenInfo, ref iCorShiftX, ref iCorShiftY, pTmpImgMem, szTmpMemInByte);
                        }

                        if ((fScore < fMatchMinScore && fCorScore < fMatchMinScore) || (bMatchOnly == true && fScore < fMatchMinScore))
                        {
                            failreg.Add(i);
                            continue;
                        }

                        if (fScore >= fCorScore)
                        {
                            iCorShiftX = (int)iSx;
                            iCorShiftY = (int)iSy;
                        }

                        bool bRstComp = false;

                        // The sign is negated because the inspection template was searched in the
                        // golden image. For example, an offset of 16 and a match at 13 give a
                        // shift of +3.
                        int iCurShiftX = -(iCorShiftX - iGoldenShiftPtX);
                        int iCurShiftY = -(iCorShiftY - iGoldenShiftPtY);

                        // goldenInfo needs no null check here, because this branch is only reached
                        // when a golden image was given.
                        if (param.bMatchRstComp == true && (Math.Abs(iCurShiftX) > matchshiftlimit || Math.Abs(iCurShiftY) > matchshiftlimit))
                        {
                            float fInspRstScore = 0f;
                            float fGoldenRstScore = 0f;

                            bRstComp = ImgCompareScore(goldenInfo, inspInfo, tmpInfo, tmpGoldenInfo.ROI, 0, 0, iCurShiftX, iCurShiftY, out fInspRstScore, out fGoldenRstScore);

                            if (bRstComp)
                            {
                                if ((fInspRstScore * 0.8) < fGoldenRstScore)
                                {
                                    iCorShiftX = iGoldenShiftPtX;
                                    iCorShiftY = iGoldenShiftPtY;
                                }
                            }
                        }


                        // The acceptance rule is the same as in the pattern path, measured against
                        // the golden offset in place of the inspection offset.
                        if (bRstComp || (bRstComp == false && Math.Abs(iCorShiftX - iGoldenShiftPtX) <= matchshiftlimit && Math.Abs(iCorShiftY - iGoldenShiftPtY) <= matchshiftlimit))
                        {
                            ptmShifts[i].X = -(iCorShiftX - iGoldenShiftPtX);
                            ptmShifts[i].Y = -(iCorShiftY - iGoldenShiftPtY);
                            areaMatchResult[i] = bRstComp ? -1 : 1;
                        }
                        else
                            failreg.Add(i);

                    }
                }


                // Only directly matched regions (result 1) are checked. Their neighbours are read
                // in index order, so a neighbour with a lower index may already hold its replaced
                // shift.
                if (param.bMatchShiftCheck == true)
                {
                    for (int i = 0; i < iRecCount; ++i)
                    {
                        if (areaMatchResult[i] < 1)
                            continue;

                        int iSumShiftX = 0;
                        int iSumShiftY = 0;
                        int iNbCount = 0;
                        // These are sentinel bounds. If no neighbour is counted they stay crossed,
                        // but iNbCount < 2 already rejects that case.
                        int iMaxShiftX = -1000;
                        int iMinShiftX = +1000;
                        int iMaxShiftY = -1000;
                        int iMinShiftY = +1000;

                        for (int j = 0; j < lstRecNbs[i].Count; ++j)
                        {
                            // Only neighbours with result 1 and a shift within matchshiftlimit
                            // count toward the consensus.
                            if (areaMatchResult[lstRecNbs[i][j]] < 1)
                                continue;

                            Point ptShift = ptmShifts[lstRecNbs[i][j]];

                            if (Math.Abs(ptShift.X) > matchshiftlimit || Math.Abs(ptShift.Y) > matchshiftlimit)
                                continue;

                            iSumShiftX += ptShift.X;
                            iSumShiftY += ptShift.Y;
                            iNbCount++;

                            if (iMaxShiftX < ptShift.X)
                                iMaxShiftX = ptShift.X;

                            if (iMinShiftX > ptShift.X)
                                iMinShiftX = ptShift.X;

                            if (iMaxShiftY < ptShift.Y)
                                iMaxShiftY = ptShift.Y;

                            if (iMinShiftY > ptShift.Y)
                                iMinShiftY = ptShift.Y;
                        }

                        // A consensus needs at least two neighbours whose shifts spread no more
                        // than 5 pixels on each axis.
                        if (iNbCount < 2 || iMaxShiftX < iMinShiftX || iMaxShiftY < iMinShiftY || (iMaxShiftX - iMinShiftX) > 5 || (iMaxShiftY - iMinShiftY) > 5)
                            continue;

                        // Integer division truncates toward zero. For example, neighbour X shifts
                        // 2, 3 and 4 give an average of 3.
                        iSumShiftX /= iNbCount;
                        iSumShiftY /= iNbCount;

                        float fInspRstScore = 0f, fGoldenRstScore = 0f;
                        bool bRstComp = false;

                        // The comparison of the current and averaged shifts runs only with a
                        // golden image and bMatchShiftCandidateComp. When it does not run, the
                        // average is applied without a score check.
                        if (goldenInfo != null && param.bMatchShiftCandidateComp == true)
                            bRstComp = ImgCompareScore(goldenInfo, inspInfo, tmpInfo, new ROIInfo(lstRecs[i].Left, lstRecs[i].Top, lstRecs[i].Width, lstRecs[i].Height), ptmShifts[i].X, ptmShifts[i].Y, iSumShiftX, iSumShiftY, out fInspRstScore, out fGoldenRstScore);

                        // The average is applied when the comparison did not run or failed, or
                        // when fGoldenRstScore*0.9 < fInspRstScore. Each axis is replaced only if
                        // it differs by more than 5. For example, own X 12 against an average of 3
                        // differs by 9, so X becomes 3.
                        if (bRstComp == false || (bRstComp == true && fGoldenRstScore * 0.9f < fInspRstScore))
                        {
                            if (Math.Abs(ptmShifts[i].X - iSumShiftX) > 5)
                                ptmShifts[i].X = iSumShiftX;

                            if (Math.Abs(ptmShifts[i].Y - iSumShiftY) > 5)
                                ptmShifts[i].Y = iSumShiftY;
                        }
                    }
                }

                // one more check failreg block
                if (failreg.Count > 0)
                {
                    if (param.bDebugMatch)
                        Console.WriteLine("failreg: " + failreg.Count);

                    // A failed region gets the mean shift of its neighbours with result 1, and
                    // neighbours with -1 are ignored. Without any such neighbour it keeps (0,0).
                    // Its result stays 0, so later failed regions never average a filled value.
                    for (int i = 0; i < failreg.Count; i++)
                    {
                        int iCur = failreg[i];
                        int iSumShX = 0;
                        int iSumShY = 0;
                        int iSumNb = 0;

                        if (areaMatchResult[iCur] != 0)
                            continue;

                        for (int j = 0; j < lstRecNbs[iCur].Count; ++j)
                        {
                            if (areaMatchResult[lstRecNbs[iCur][j]] == 1)
                            {
                                iSumShX += ptmShifts[lstRecNbs[iCur][j]].X;
                                iSumShY += ptmShifts[lstRecNbs[iCur][j]].Y;
                                iSumNb++;
                            }
                        }

                        if (iSumNb > 0)
                        {
                            ptmShifts[iCur].X = iSumShX / iSumNb;
                            ptmShifts[iCur].Y = iSumShY / iSumNb;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                // The exception is shown before it is rethrown.
                ShowException(ex);
                // Rethrowing with `throw ex` resets the stack trace. The temporary images are
                // still disposed in finally.
                throw ex;
            }
            finally
            {
                // The temporary images and the aligner are disposed on every exit, including
                // exceptions.
                tmpGoldenInfo.Dispose();
                tmpInspInfo.Dispose();
                tmpInfoForComp.Dispose();
                patternImage.Dispose();
                ca.Dispose();
            }
        }

        /// <summary>
        /// Returns a copy of the buffered failed-region list, so it is not affected when the next
        /// AreaMatch call clears the buffered list. handle must be an InspBuffer with a
        /// matchBuffer.
        /// </summary>
        public static List<int> AreaMatchFailReg(object handle)
        {
            InspBuffer inspBuffer = handle as InspBuffer;
            List<int> listFailReg = new List<int>();
            listFailReg.AddRange(inspBuffer.matchBuffer.failreg);
            return listFailReg;
        }

        /// <summary>
        /// Runs the line inspection with bCalibrate set to false, then clears the line flags around
        /// each defect found.
        /// </summary>
        public static void GoldenLineOpenWidthInspection(ImgInfo infoInsp, LINEINFO lineinfo, Point[] ptmShifts, PARAMINFO paraminfo,
            object handle, ImgInfo infoNoInspect = null)
        {
            try
            {
                List<DEFECTINFO> DefectList = new List<DEFECTINFO>();

                paraminfo.bCalibrate = false;

                LineOpenWidthInspection(infoInsp, lineinfo, ptmShifts, paraminfo, ref DefectList, handle, infoNoInspect);

                for (int def = 0; def < DefectList.Count; def++)
                {
                    DEFECTINFO tmpdef = DefectList[def];
                    // The cleared span is iPointIndex ± iLength/2, limited to the list bounds. For
                    // example, iLength 5 clears p-2 through p+2, and iLength 0 or 1 clears only p.
                    int iStep = tmpdef.iLength >> 1;

                    // ihv 0 selects the blwh flag lists, and any other value selects blwv.
                    // iLineIndex picks the list.
                    if (tmpdef.ihv == 0)
                    {
                        for (int j = -iStep; j <= iStep; j++)
                        {
                            int iIndex = tmpdef.iPointIndex + j;

                            if (iIndex >= 0 && iIndex < lineinfo.blwh[tmpdef.iLineIndex].Count)
                                lineinfo.blwh[tmpdef.iLineIndex][iIndex] = false;
                        }
                    }
                    else
                    {
                        for (int j = -iStep; j <= iStep; j++)
                        {
                            int iIndex = tmpdef.iPointIndex + j;
                            if (iIndex >= 0 && iIndex < lineinfo.blwv[tmpdef.iLineIndex].Count)
                                lineinfo.blwv[tmpdef.iLineIndex][iIndex] = false;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void LineOpenWidthInspection(ImgInfo infoInsp, LINEINFO lineinfo, Point[] ptmShifts, PARAMINFO paraminfo,
            ref List<DEFECTINFO> DefectList, object handle, ImgInfo infoNoInspect = null)
        {
            //inspection full image
            ROIInfo inspROI = new ROIInfo(0, 0, infoInsp.width, infoInsp.height);

            // Delegates with an ROI that covers the whole image.
            LineOpenWidthInspection(infoInsp, inspROI, lineinfo, ptmShifts, paraminfo, ref DefectList, handle, infoNoInspect);
        }

        public static void LineOpenWidthInspection(ImgInfo infoInsp, LINEINFO lineinfo, Point[] ptmShifts, PARAMINFO paraminfo,
            ref List<DEFECTINFO> DefectList, ImgInfo outputLineMask, object handle, ImgInfo infoNoInspect = null)
        {
            //inspection full image
            ROIInfo inspROI = new ROIInfo(0, 0, infoInsp.width, infoInsp.height);

            // Same as the whole-image overload, but forwards the caller's output line mask.
            LineOpenWidthInspection(infoInsp, inspROI, lineinfo, ptmShifts, paraminfo, ref DefectList, outputLineMask, handle, infoNoInspect);
        }

        public static void LineOpenWidthInspection(ImgInfo infoInsp, ROIInfo inspRange, LINEINFO lineinfo, Point[] ptmShifts, PARAMINFO paraminfo,
            ref List<DEFECTINFO> DefectList, object handle, ImgInfo infoNoInspect = null)
        {
            // Line-mask creation is turned off, and null is passed as the mask to the overload
            // that takes a mask.
            paraminfo.bCreateLineMask = false;

            LineOpenWidthInspection(infoInsp, inspRange, lineinfo, ptmShifts, paraminfo, ref DefectList, null, handle, infoNoInspect);
        }
    }
}
