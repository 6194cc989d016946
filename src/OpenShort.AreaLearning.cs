/*
 * Splits each CAM piece rectangle into a grid of tiles, learns one match pattern from the learn
 * image for each usable tile, and records which kept tiles touch each other. A second routine
 * samples gray levels across the points of each line in a golden image and marks where each line's
 * bright run starts and ends. Tile learning walks rows of full-size tiles, folding leftover width
 * into the last column and leftover height into the last row. It keeps patterns, learn rectangles
 * and tile rectangles in parallel lists, so one index names one tile in all of them, and the
 * neighbor lists built afterwards use those same indices. The end-point routine fills lineinfo.eph
 * and lineinfo.epv before passing them by ref to the cover-area checks.
 */
using System;
using System.Drawing;

using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Win32;

using UTCommonDOTNET;
using UTMatchDOTNET;
using UTBlob64;
using UTImgProc;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// Fills the three ref lists from scratch: lstPats gets one learned matcher per kept tile,
        /// lstRecs the matching learn rectangle, and lstRecNbs the neighbor indices of each kept
        /// tile. Pixel statistics and blob trimming run on infoCAM, while patterns are learned from
        /// infoLrn, so both images must share one coordinate frame. minReducedArea is handed to
        /// each matcher, and a negative iLineMinArea turns blob trimming off so each whole tile is
        /// learned.
        /// </summary>
        public unsafe static void CAMAreaLearn(ImgInfo infoCAM, ImgInfo infoLrn,  // Learn CAM area
                List<Rectangle> lstRecPcs, int iWdROI, int iHtROI, int minReducedArea, int iLineMinArea,
                ref List<Rectangle> lstRecs, ref List<UTMatch> lstPats, ref List<List<int>> lstRecNbs)
        {
            // ROI changes go to these copies rather than to infoCAM and infoLrn; both copies and
            // the blob analyzer are released in finally.
            ImgInfo infoLrnTmp = new ImgInfo();
            ImgInfo infoCAMTmp = new ImgInfo();
            UTBlob64.UTBlob blob64 = new UTBlob64.UTBlob();
            try
            {
                infoLrnTmp.CopyImgInfo(infoLrn);
                infoLrnTmp.bROI = true;
                infoCAMTmp.CopyImgInfo(infoCAM);
                infoCAMTmp.bROI = true;
                // Clearing first means a call returns only this run's results; on failure the
                // catch disposes whatever patterns were already added.
                lstPats.Clear();
                lstRecs.Clear();
                lstRecNbs.Clear();

                // Tile rectangles of every kept tile, in the same order as lstPats and lstRecs;
                // used only to find neighbors once all pieces are tiled.
                List<Rectangle> lstRecTmp = new List<Rectangle>();
                float fSigma = 0.0f;
                float fMean = 0.0f;
                int nT = 0;
                // Each piece is tiled on its own: nrow-1 rows of ncol-1 full tiles, each row
                // closed by a wider last tile, then a taller last row, then the bottom-right tile.
                while (nT < lstRecPcs.Count)
                {
                    // A leftover strip wider than 256 pixels becomes its own column or row,
                    // otherwise it is merged into the last one. Example with iWdROI 300: width
                    // 1170 gives 3 with remainder 270, so ncol is 4, with tiles at offsets 0, 300
                    // and 600 and a last tile 270 wide; width 1100 gives ncol 3 and a last tile
                    // 500 wide.
                    int ncol = lstRecPcs[nT].Width / iWdROI;
                    int nrow = lstRecPcs[nT].Height / iHtROI;
                    if (lstRecPcs[nT].Width % iWdROI > 256) ncol++;
                    if (lstRecPcs[nT].Height % iHtROI > 256) nrow++;
                    // A piece smaller than one tile still yields one tile, which is then the
                    // bottom-right tile covering the whole piece.
                    if (ncol == 0) ncol = 1;
                    if (nrow == 0) nrow = 1;
                    // iorgx and iorgy advance through the grid; the right and bottom edges let the
                    // last column and row absorb whatever is left.
                    int iorgx = lstRecPcs[nT].Left;
                    int iorgx_r = lstRecPcs[nT].Right;
                    int iorgy = lstRecPcs[nT].Top;
                    int iorgy_b = lstRecPcs[nT].Bottom;
                    int ii = 0;
                    // Rows before the last: each gets ncol-1 full-size tiles followed by one tile
                    // stretching to the right edge.
                    while (ii < nrow - 1)
                    {
                        int ij = 0;
                        while (ij < ncol - 1)
                        {
                            Rectangle rectTmp = new Rectangle();
                            // Chained assignment keeps the CAM ROI, learn ROI and tile rectangle
                            // identical before any trimming.
                            infoLrnTmp.ROI.orgx = infoCAMTmp.ROI.orgx = rectTmp.X = iorgx;
                            infoLrnTmp.ROI.width = infoCAMTmp.ROI.width = rectTmp.Width = iWdROI;
                            infoLrnTmp.ROI.orgy = infoCAMTmp.ROI.orgy = rectTmp.Y = iorgy;
                            infoLrnTmp.ROI.height = infoCAMTmp.ROI.height = rectTmp.Height = iHtROI;
                            // Advanced before the tile is checked, so a skipped tile still moves
                            // the origin on to the next column.
                            iorgx += iWdROI;
                            // A CAM tile whose returned mean is zero is skipped: it adds no
                            // pattern, learn rectangle or tile rectangle.
                            UTImgProc.Statistic.UTImgPixelVariance(infoCAMTmp, ref fMean, ref fSigma);
                            if (fMean == 0)
                                goto SKIP;
                            // Without blob trimming the learn rectangle stays equal to the tile.
                            Rectangle rectLrn = new Rectangle();
                            rectLrn = rectTmp;
                            if (iLineMinArea >= 0)
                            {
                                // Blobs are built on the CAM tile with iLineMinArea as the area
                                // floor; a tile with no blob is skipped.
                                blob64.SetAreaLowThreshold(iLineMinArea);
                                blob64.BuildObjects(infoCAMTmp, true);
                                blob64.AnalysisFeature(UTObjectData.AREA_ID);
                                if (blob64.GetNumObjects() > 0)
                                {
                                    // Starts from the first blob's bounding box, then grows it to
                                    // the union with every other blob's box.
                                    UTObjectData objData = blob64.GetObjectDataEx(0);
                                    rectLrn.X = (int)objData.f_Limit_Left;
                                    rectLrn.Y = (int)objData.f_Limit_Top;
                                    rectLrn.Width = (int)objData.f_Limit_Width;
                                    rectLrn.Height = (int)objData.f_Limit_Height;
                                    // Example: boxes (10,10,20,20) and (50,5,10,40) give left 10,
                                    // top 5, right 60 and bottom 45, so the union is (10,5,50,40).
                                    for (int ci = 1; ci < blob64.GetNumObjects(); ci++)
                                    {
                                        int iLeft = rectLrn.X;
                                        int iRight = rectLrn.X + rectLrn.Width;
                                        int iTop = rectLrn.Y;
                                        int iBottom = rectLrn.Y + rectLrn.Height;
                                        objData = blob64.GetObjectDataEx(ci);
                                        if (iLeft > objData.f_Limit_Left)
                                            iLeft = (int)objData.f_Limit_Left;
                                        if (iRight < (objData.f_Limit_Left + objData.f_Limit_Width))
                                            iRight = (int)(objData.f_Limit_Left + objData.f_Limit_Width);
                                        if (iTop > objData.f_Limit_Top)
                                            iTop = (int)objData.f_Limit_Top;
                                        if (iBottom < (objData.f_Limit_Top + objData.f_Limit_Height))
                                            iBottom = (int)(objData.f_Limit_Top + objData.f_Limit_Height);
                                        rectLrn.X = iLeft;
                                        rectLrn.Y = iTop;
                                        rectLrn.Width = iRight - iLeft;
                                        rectLrn.Height = iBottom - iTop;
                                    }
                                    // Blob limits are added to the tile origin, so they are used
                                    // as offsets inside the tile; the box then gets a 20-pixel
                                    // margin on each side and is clipped back to the tile.
                                    // Example: tile (300,0,300,300) and union (5,60,100,80) give
                                    // (305,60), then (285,40,140,120), clipped to
                                    // (300,40,125,120).
                                    rectLrn.X += rectTmp.X;
                                    rectLrn.Y += rectTmp.Y;
                                    rectLrn.X -= 20;
                                    rectLrn.Y -= 20;
                                    rectLrn.Width += 40;
                                    rectLrn.Height += 40;
                                    rectLrn.Intersect(rectTmp);
                                    // Only the learn ROI is narrowed; the CAM ROI keeps the full
                                    // tile, and both are set again before the next tile.
                                    infoLrnTmp.ROI.orgx = rectLrn.X;
                                    infoLrnTmp.ROI.orgy = rectLrn.Y;
                                    infoLrnTmp.ROI.width = rectLrn.Width;
                                    infoLrnTmp.ROI.height = rectLrn.Height;
                                }
                                else
                                    goto SKIP;
                            }

                            // Adding to all three lists together keeps index i pointing at the
                            // same tile in lstPats, lstRecTmp and lstRecs.
                            UTMatchDOTNET.UTMatch pat = new UTMatchDOTNET.UTMatch();
                            pat.SetMinReducedArea(minReducedArea);
                            pat.LearnPattern(infoLrnTmp);
                            pat.SetMaxPositions(2);
                            lstPats.Add(pat);
                            lstRecTmp.Add(rectTmp);
                            lstRecs.Add(rectLrn);
                        // Both skip paths land here, so the column counter still advances.
                        SKIP:
                            ij++;
                        }
                        // Last tile of the row starts where the full tiles stopped and runs to the
                        // piece's right edge. Its width is the remainder alone when that exceeded
                        // 256, otherwise iWdROI plus the remainder.
                        Rectangle rectTmp1 = new Rectangle();
                        infoLrnTmp.ROI.orgx = infoCAMTmp.ROI.orgx = rectTmp1.X = iorgx;
                        infoLrnTmp.ROI.width = infoCAMTmp.ROI.width = rectTmp1.Width = iorgx_r - rectTmp1.X;
                        infoLrnTmp.ROI.orgy = infoCAMTmp.ROI.orgy = rectTmp1.Y = iorgy;
                        infoLrnTmp.ROI.height = infoCAMTmp.ROI.height = rectTmp1.Height = iHtROI;
                        // The origin is set back to the left edge and moved down one row before
                        // this tile is checked, so a skip here does not stall the grid.
                        iorgx = lstRecPcs[nT].Left;
                        iorgy += iHtROI;
                        // Same emptiness test, blob trimming and learning as the full tiles, using
                        // the stretched rectangle.
                        UTImgProc.Statistic.UTImgPixelVariance(infoCAMTmp, ref fMean, ref fSigma);
                        if (fMean == 0)
                            goto SKIP1;
                        Rectangle rectLrn1 = new Rectangle();
                        rectLrn1 = rectTmp1;
                        if (iLineMinArea >= 0)
                        {
                            blob64.SetAreaLowThreshold(iLineMinArea);
                            blob64.BuildObjects(infoCAMTmp, true);
                            blob64.AnalysisFeature(UTObjectData.AREA_ID);
                            if (blob64.GetNumObjects() > 0)
                            {
                                UTObjectData objData = blob64.GetObjectDataEx(0);
                                rectLrn1.X = (int)objData.f_Limit_Left;
                                rectLrn1.Y = (int)objData.f_Limit_Top;
                                rectLrn1.Width = (int)objData.f_Limit_Width;
                                rectLrn1.Height = (int)objData.f_Limit_Height;
                                for (int ci = 1; ci < blob64.GetNumObjects(); ci++)
                                {
                                    int iLeft = rectLrn1.X;
                                    int iRight = rectLrn1.X + rectLrn1.Width;
                                    int iTop = rectLrn1.Y;
                                    int iBottom = rectLrn1.Y + rectLrn1.Height;
                                    objData = blob64.GetObjectDataEx(ci);
                                    if (iLeft > objData.f_Limit_Left)
                                        iLeft = (int)objData.f_Limit_Left;
                                    if (iRight < (objData.f_Limit_Left + objData.f_Limit_Width))
                                        iRight = (int)(objData.f_Limit_Left + objData.f_Limit_Width);
                                    if (iTop > objData.f_Limit_Top)
                                        iTop = (int)objData.f_Limit_Top;
                                    if (iBottom < (objData.f_Limit_Top + objData.f_Limit_Height))
                                        iBottom = (int)(objData.f_Limit_Top + objData.f_Limit_Height);
                                    rectLrn1.X = iLeft;
                                    rectLrn1.Y = iTop;
                                    rectLrn1.Width = iRight - iLeft;
                                    rectLrn1.Height = iBottom - iTop;
                                }
                                rectLrn1.X += rectTmp1.X;
                                rectLrn1.Y += rectTmp1.Y;
                                rectLrn1.X -= 20;
                                rectLrn1.Y -= 20;
                                rectLrn1.Width += 40;
                                rectLrn1.Height += 40;
                                rectLrn1.Intersect(rectTmp1);
                                infoLrnTmp.ROI.orgx = rectLrn1.X;
                                infoLrnTmp.ROI.orgy = rectLrn1.Y;
                                infoLrnTmp.ROI.width = rectLrn1.Width;
                                infoLrnTmp.ROI.height = rectLrn1.Height;
                            }
                            else
                                goto SKIP1;
                        }

                        UTMatchDOTNET.UTMatch pat1 = new UTMatchDOTNET.UTMatch();
                        pat1.SetMinReducedArea(minReducedArea);
                        pat1.LearnPattern(infoLrnTmp);
                        pat1.SetMaxPositions(2);
                        lstPats.Add(pat1);
                        lstRecTmp.Add(rectTmp1);
                        lstRecs.Add(rectLrn1);
                    SKIP1:
                        ii++;
                    }
                    // Last row: iorgy now sits at the start of the final row, and iorgx is at the
                    // left edge, either reset by the row loop or unchanged when nrow is 1.
                    int ii1 = 0;
                    while (ii1 < ncol - 1)
                    {
                        Rectangle rectTmp = new Rectangle();
                        infoLrnTmp.ROI.orgx = infoCAMTmp.ROI.orgx = rectTmp.X = iorgx;
                        infoLrnTmp.ROI.width = infoCAMTmp.ROI.width = rectTmp.Width = iWdROI;
                        infoLrnTmp.ROI.orgy = infoCAMTmp.ROI.orgy = rectTmp.Y = iorgy;
                        // Height covers everything left below iorgy, the row remainder included,
                        // mirroring how the last column takes the width remainder.
                        infoLrnTmp.ROI.height = infoCAMTmp.ROI.height = rectTmp.Height = iorgy_b - rectTmp.Y;
                        iorgx += iWdROI;
                        UTImgProc.Statistic.UTImgPixelVariance(infoCAMTmp, ref fMean, ref fSigma);
                        // Goes to this loop's own SKIP label, which advances ii1.
                        if (fMean == 0)
                            goto SKIP;
                        Rectangle rectLrn = new Rectangle();
                        rectLrn = rectTmp;
                        if (iLineMinArea >= 0)
                        {
                            blob64.SetAreaLowThreshold(iLineMinArea);
                            blob64.BuildObjects(infoCAMTmp, true);
                            blob64.AnalysisFeature(UTObjectData.AREA_ID);
                            if (blob64.GetNumObjects() > 0)
                            {
                                UTObjectData objData = blob64.GetObjectDataEx(0);
                                rectLrn.X = (int)objData.f_Limit_Left;
                                rectLrn.Y = (int)objData.f_Limit_Top;
                                rectLrn.Width = (int)objData.f_Limit_Width;
                                rectLrn.Height = (int)objData.f_Limit_Height;
                                for (int ci = 1; ci < blob64.GetNumObjects(); ci++)
                                {
                                    int iLeft = rectLrn.X;
                                    int iRight = rectLrn.X + rectLrn.Width;
                                    int iTop = rectLrn.Y;
                                    int iBottom = rectLrn.Y + rectLrn.Height;
                                    objData = blob64.GetObjectDataEx(ci);
                                    if (iLeft > objData.f_Limit_Left)
                                        iLeft = (int)objData.f_Limit_Left;
                                    if (iRight < (objData.f_Limit_Left + objData.f_Limit_Width))
                                        iRight = (int)(objData.f_Limit_Left + objData.f_Limit_Width);
                                    if (iTop > objData.f_Limit_Top)
                                        iTop = (int)objData.f_Limit_Top;
                                    if (iBottom < (objData.f_Limit_Top + objData.f_Limit_Height))
                                        iBottom = (int)(objData.f_Limit_Top + objData.f_Limit_Height);
                                    rectLrn.X = iLeft;
                                    rectLrn.Y = iTop;
                                    rectLrn.Width = iRight - iLeft;
                                    rectLrn.Height = iBottom - iTop;
                                }
                                rectLrn.X += rectTmp.X;
                                rectLrn.Y += rectTmp.Y;
                                rectLrn.X -= 20;
                                rectLrn.Y -= 20;
                                rectLrn.Width += 40;
                                rectLrn.Height += 40;
                                rectLrn.Intersect(rectTmp);
                                infoLrnTmp.ROI.orgx = rectLrn.X;
                                infoLrnTmp.ROI.orgy = rectLrn.Y;
                                infoLrnTmp.ROI.width = rectLrn.Width;
                                infoLrnTmp.ROI.height = rectLrn.Height;
                            }
                            else
                                goto SKIP;
                        }

                        UTMatchDOTNET.UTMatch pat = new UTMatchDOTNET.UTMatch();
                        pat.SetMinReducedArea(minReducedArea);
                        pat.LearnPattern(infoLrnTmp);
                        pat.SetMaxPositions(2);
                        lstPats.Add(pat);
                        lstRecTmp.Add(rectTmp);
                        lstRecs.Add(rectLrn);
                    SKIP:
                        ii1++;
                    }
                    // Bottom-right tile of the piece takes both remainders; it is the only tile
                    // when ncol and nrow are both 1.
                    Rectangle rectTmp2 = new Rectangle();
                    infoLrnTmp.ROI.orgx = infoCAMTmp.ROI.orgx = rectTmp2.X = iorgx;
                    infoLrnTmp.ROI.width = infoCAMTmp.ROI.width = rectTmp2.Width = iorgx_r - rectTmp2.X;
                    infoLrnTmp.ROI.orgy = infoCAMTmp.ROI.orgy = rectTmp2.Y = iorgy;
                    infoLrnTmp.ROI.height = infoCAMTmp.ROI.height = rectTmp2.Height = iorgy_b - rectTmp2.Y;
                    // A skip here jumps straight to the next piece.
                    UTImgProc.Statistic.UTImgPixelVariance(infoCAMTmp, ref fMean, ref fSigma);
                    if (fMean == 0)
                        goto SKIP2;
                    Rectangle rectLrn2 = new Rectangle();
                    rectLrn2 = rectTmp2;
                    if (iLineMinArea >= 0)
                    {
                        blob64.SetAreaLowThreshold(iLineMinArea);
                        blob64.BuildObjects(infoCAMTmp, true);
                        blob64.AnalysisFeature(UTObjectData.AREA_ID);
                        if (blob64.GetNumObjects() > 0)
                        {
                            UTObjectData objData = blob64.GetObjectDataEx(0);
                            rectLrn2.X = (int)objData.f_Limit_Left;
                            rectLrn2.Y = (int)objData.f_Limit_Top;
                            rectLrn2.Width = (int)objData.f_Limit_Width;
                            rectLrn2.Height = (int)objData.f_Limit_Height;
                            for (int ci = 1; ci < blob64.GetNumObjects(); ci++)
                            {
                                int iLeft = rectLrn2.X;
                                int iRight = rectLrn2.X + rectLrn2.Width;
                                int iTop = rectLrn2.Y;
                                int iBottom = rectLrn2.Y + rectLrn2.Height;
                                objData = blob64.GetObjectDataEx(ci);
                                if (iLeft > objData.f_Limit_Left)
                                    iLeft = (int)objData.f_Limit_Left;
                                if (iRight < (objData.f_Limit_Left + objData.f_Limit_Width))
                                    iRight = (int)(objData.f_Limit_Left + objData.f_Limit_Width);
                                if (iTop > objData.f_Limit_Top)
                                    iTop = (int)objData.f_Limit_Top;
                                if (iBottom < (objData.f_Limit_Top + objData.f_Limit_Height))
                                    iBottom = (int)(objData.f_Limit_Top + objData.f_Limit_Height);
                                rectLrn2.X = iLeft;
                                rectLrn2.Y = iTop;
                                rectLrn2.Width = iRight - iLeft;
                                rectLrn2.Height = iBottom - iTop;
                            }
                            rectLrn2.X += rectTmp2.X;
                            rectLrn2.Y += rectTmp2.Y;
                            rectLrn2.X -= 20;
                            rectLrn2.Y -= 20;
                            rectLrn2.Width += 40;
                            rectLrn2.Height += 40;
                            rectLrn2.Intersect(rectTmp2);
                            infoLrnTmp.ROI.orgx = rectLrn2.X;
                            infoLrnTmp.ROI.orgy = rectLrn2.Y;
                            infoLrnTmp.ROI.width = rectLrn2.Width;
                            infoLrnTmp.ROI.height = rectLrn2.Height;
                        }
                        else
                            goto SKIP2;
                    }

                    UTMatchDOTNET.UTMatch pat2 = new UTMatchDOTNET.UTMatch();
                    pat2.SetMinReducedArea(minReducedArea);
                    pat2.LearnPattern(infoLrnTmp);
                    pat2.SetMaxPositions(2);
                    lstPats.Add(pat2);
                    lstRecTmp.Add(rectTmp2);
                    lstRecs.Add(rectLrn2);
                SKIP2:
                    nT++;
                }
                // Neighbor search over the kept tiles: eight probe points just outside the tile's
                // corners and edges are each matched to the first tile rectangle that contains
                // them.
                Point pp = new Point();
                int iT = 0;
                while (iT < lstRecTmp.Count)
                {
                    List<int> lstNb = new List<int>();
                    //---1nd point---
                    pp.X = lstRecTmp[iT].X - 1;
                    pp.Y = lstRecTmp[iT].Y - 1;
                    // Example: for tile (300,0,300,300) on a piece's top edge in a three-column
                    // grid, the three top probes find nothing, while (600,0), (600,300),
                    // (300,300), (299,300) and (299,0) find the right, bottom-right, bottom,
                    // bottom-left and left tiles when those were kept.
                    int ij = 0;
                    while (ij < lstRecTmp.Count)
                    {
                        if (lstRecTmp[ij].Contains(pp))
                        {
                            lstNb.Add(ij);
                            // Break keeps only the first containing tile, so overlapping pieces
                            // contribute one index per probe.
                            break;
                        }
                        ij++;
                    }
                    //---2st point---
                    pp.X = lstRecTmp[iT].X;
                    pp.Y = lstRecTmp[iT].Y - 1;
                    ij = 0;
                    while (ij < lstRecTmp.Count)
                    {
                        if (lstRecTmp[ij].Contains(pp))
                        {
                            lstNb.Add(ij);
                            break;
                        }
                        ij++;
                    }
                    //---3nd point---
                    pp.X = lstRecTmp[iT].Right;
                    pp.Y = lstRecTmp[iT].Y - 1;
                    ij = 0;
                    while (ij < lstRecTmp.Count)
                    {
                        if (lstRecTmp[ij].Contains(pp))
                        {
                            lstNb.Add(ij);
                            break;
                        }
                        ij++;
                    }
                    //---4nd point---
                    pp.X = lstRecTmp[iT].Right;
                    pp.Y = lstRecTmp[iT].Y;
                    ij = 0;
                    while (ij < lstRecTmp.Count)
                    {
                        if (lstRecTmp[ij].Contains(pp))
                        {
                            lstNb.Add(ij);
                            break;
                        }
                        ij++;
                    }
                    //---5nd point---
                    pp.X = lstRecTmp[iT].Right;
                    pp.Y = lstRecTmp[iT].Bottom;
                    ij = 0;
                    while (ij < lstRecTmp.Count)
                    {
                        if (lstRecTmp[ij].Contains(pp))
                        {
                            lstNb.Add(ij);
                            break;
                        }
                        ij++;
                    }
                    //---6nd point---
                    pp.X = lstRecTmp[iT].X;
                    pp.Y = lstRecTmp[iT].Bottom;
                    ij = 0;
                    while (ij < lstRecTmp.Count)
                    {
                        if (lstRecTmp[ij].Contains(pp))
                        {
                            lstNb.Add(ij);
                            break;
                        }
                        ij++;
                    }
                    //---7nd point---
                    pp.X = lstRecTmp[iT].X - 1;
                    pp.Y = lstRecTmp[iT].Bottom;
                    ij = 0;
                    while (ij < lstRecTmp.Count)
                    {
                        if (lstRecTmp[ij].Contains(pp))
                        {
                            lstNb.Add(ij);
                            break;
                        }
                        ij++;
                    }
                    //---8nd point---
                    pp.X = lstRecTmp[iT].X - 1;
                    pp.Y = lstRecTmp[iT].Y;
                    ij = 0;
                    while (ij < lstRecTmp.Count)
                    {
                        if (lstRecTmp[ij].Contains(pp))
                        {
                            lstNb.Add(ij);
                            break;
                        }
                        ij++;
                    }
                    // Added once per kept tile in lstRecTmp order, so lstRecNbs[i] belongs to
                    // lstPats[i] and lstRecs[i].
                    lstRecNbs.Add(lstNb);
                    iT++;
                }

            }
            catch (Exception ex)
            {
                // Patterns learned before the failure are disposed and the list emptied, so the
                // caller receives no partial pattern set; lstRecs and lstRecNbs keep whatever had
                // been added.
                for (int ni = 0; ni < lstPats.Count; ni++)
                {
                    lstPats[ni].Dispose();
                }
                lstPats.Clear();
                throw ex;
            }
            finally
            {
                // Runs on success and failure; the learned matchers in lstPats are not disposed
                // here and stay with the caller.
                infoLrnTmp.Dispose();
                infoCAMTmp.Dispose();
                blob64.Dispose();
            }
        }
        //-----learn the whole cam area-----
        public static void CAMAreaLearn(ImgInfo infoCAM, ImgInfo infoLrn, 
                        List<Rectangle> lstRecPcs, int iWdROI, int iHtROI, 
                        ref List<Rectangle> lstRecs, ref List<UTMatch> lstPats, ref List<List<int>> lstRecNbs)
        {
            // Passes 128 as the minimum reduced area and -1 as the line area, which turns blob
            // trimming off so each tile with a nonzero mean is learned whole.
            OpenShort.CAMAreaLearn(infoCAM, infoLrn, lstRecPcs, iWdROI, iHtROI, 128, -1, ref lstRecs, ref lstPats, ref lstRecNbs);

        }

        //------end points record and line center disable------
        public static void GoldenOpenEndPointRecord(ImgInfo infoGold, ImgInfo infoTmp8, LINEINFO lineinfo, byte bThreshold)
        {
            try
            {
                // Image diagonal, computed in long so width*width cannot overflow int; it sizes
                // the sample buffer for the longest possible line. Example: 640x480 gives 800, so
                // bBuffer holds 820 bytes.
                long wdSquare = (long)infoGold.width * (long)infoGold.width;
                long hSquare = (long)infoGold.height * (long)infoGold.height;
                long lSquare = wdSquare + hSquare;
                int iLine = (int)System.Math.Sqrt(lSquare);

                int offset = 0;
                Point p = new Point();
                unsafe
                {
                    // One average per point of the current line, reused for every line;
                    // lineinfo.iBufferSize must be at least the largest point count of any line.
                    // Slots of unflagged points are never written in a pass, and the scans below
                    // skip them.
                    byte[] bAvg = new byte[lineinfo.iBufferSize];
                    byte[] bBuffer = new byte[iLine + 20];
                    //--learn the first line
                    int ihlen = lineinfo.ph.Count();
                    lineinfo.eph = new int[ihlen, 2];
                    int ii = 0;
                    while (ii < ihlen)
                    {
                        int ij;
                        int cnt = lineinfo.ph[ii].Count();
                        int ci;
                        List<bool> blwh = lineinfo.blwh[ii];
                        List<int> wdh = lineinfo.wdh[ii];
                        List<Point> ph = lineinfo.ph[ii];
                        List<int> dirh = lineinfo.dirh[ii];
                        for (ij = 0; ij < cnt; ij++)
                        {
                            // Only points whose blwh flag is set are sampled.
                            if (!blwh[ij])
                                continue;
                            // Sample length is the width minus twice a quarter of it, roughly half
                            // the width, centered on the point. Example: width 20 gives ci 5 and
                            // length 10; width 23 gives ci 5 and length 13.
                            ci = wdh[ij] >> 2;
                            p.X = ph[ij].X;
                            p.Y = ph[ij].Y;
                            iLine = wdh[ij] - (ci + ci);
                            // ROTATE90 samples a vertical run: the start moves up by half the
                            // length, the step is one row, and the run is cut at the image top and
                            // bottom. Example: point y 2 with length 10 starts at y -3, so the
                            // length drops to 7 and the start to 0.
                            if (dirh[ij] == (int)ROTATE_DEGREE.ROTATE90)
                            {
                                p.Y -= (iLine >> 1);
                                if (p.Y < 0)
                                {
                                    iLine += p.Y;
                                    p.Y = 0;
                                }
                                else if ((p.Y + iLine) > infoGold.height)
                                {
                                    iLine -= (iLine + p.Y - infoGold.height);
                                }
                                offset = infoGold.rowpitch;
                            }
                            else if (dirh[ij] == (int)ROTATE_DEGREE.ROTATE45)
                            {
                                p.Y -= (iLine >> 1);
                                p.X += (iLine >> 1);
                                if (p.Y <= 0)
                                {
                                    p.X += p.Y;
                                    iLine += p.Y;
                                    p.Y = 0;
                                }
                                else if ((p.Y + iLine) >= infoGold.height)
                                {
                                    iLine -= (p.Y + iLine - infoGold.height + 1);
                                }
                                // A start past the right edge is slid down-left along the diagonal
                                // by the overshoot; otherwise the length is capped at p.X so the
                                // leftward walk stays in the image. offset briefly holds the
                                // overshoot before it is set to the step.
                                if (p.X >= infoGold.width)
                                {
                                    offset = p.X - infoGold.width + 1;
                                    p.Y += offset;
                                    p.X -= offset;
                                    iLine -= offset;
                                }
                                else if (iLine > p.X)
                                {
                                    iLine -= iLine - p.X;
                                }
                                offset = infoGold.rowpitch - 1;
                            }
                            else
                            {
                                p.Y -= (iLine >> 1);
                                p.X -= (iLine >> 1);
                                if (p.Y <= 0)
                                {
                                    p.X -= p.Y;
                                    iLine += p.Y;
                                    p.Y = 0;
                                }
                                else if ((p.Y + iLine) >= infoGold.height)
                                {
                                    iLine -= (p.Y + iLine - infoGold.height + 1);
                                }
                                if (p.X <= 0)
                                {
                                    p.Y -= p.X;
                                    iLine += p.X;
                                    p.X = 0;
                                }
                                else if ((p.X + iLine) >= infoGold.width)
                                {
                                    iLine -= (p.X + iLine - infoGold.width + 1);
                                }
                                offset = infoGold.rowpitch + 1;
                            }
                            // GrayLineAndAvg gets the clipped start, pixel step, length and
                            // scratch buffer, and writes its result into this point's bAvg slot
                            // through ref.
                            GrayLineAndAvg(infoGold, offset, p, iLine, bBuffer, ref bAvg[ij]);
                        }
                        // Start is the first flagged point whose average exceeds bThreshold, and
                        // end is one past the last such point. Example: 6 points with averages
                        // above threshold at indices 2 to 4 give 2 and 5; with none above, the
                        // defaults cnt-1 and 0 remain.
                        int iorg = cnt - 1;
                        int ie = 0;
                        for (ci = 0; ci < cnt; ci++)
                        {
                            if (!blwh[ci])
                                continue;
                            if (bAvg[ci] > bThreshold)
                            {
                                iorg = ci;
                                break;
                            }
                        }
                        for (ci = cnt - 1; ci >= 0; ci--)
                        {
                            if (!blwh[ci])
                                continue;
                            if (bAvg[ci] > bThreshold)
                            {
                                ie = ci + 1;
                                break;
                            }
                        }
                        // Row ii of eph holds the half-open index range from start to end of that
                        // ph line's points.
                        lineinfo.eph[ii, 0] = iorg; lineinfo.eph[ii, 1] = ie;
                        ii++;
                    }
                    //---learn the second line---
                    ihlen = lineinfo.pv.Count();
                    lineinfo.epv = new int[ihlen, 2];
                    ii = 0;
                    while (ii < ihlen)
                    {
                        int ij;
                        int cnt = lineinfo.pv[ii].Count();
                        int ci;
                        List<bool> blwv = lineinfo.blwv[ii];
                        List<int> wdv = lineinfo.wdv[ii];
                        List<Point> pv = lineinfo.pv[ii];
                        List<int> dirv = lineinfo.dirv[ii];
                        for (ij = 0; ij < cnt; ij++)
                        {
                            if (!blwv[ij])
                                continue;
                            ci = wdv[ij] >> 2;
                            p.X = pv[ij].X;
                            p.Y = pv[ij].Y;
                            iLine = wdv[ij] - (ci + ci);
                            // ROTATE0 samples a horizontal run: the start moves left by half the
                            // length, the step is one pixel, and the run is cut at the left and
                            // right image edges.
                            if (dirv[ij] == (int)ROTATE_DEGREE.ROTATE0)
                            {
                                p.X -= (iLine >> 1);
                                if (p.X < 0)
                                {
                                    iLine += p.X;
                                    p.X = 0;
                                }
                                else if ((p.X + iLine) > infoGold.width)
                                {
                                    iLine -= (iLine + p.X - infoGold.width);
                                }
                                offset = 1;
                            }
                            else if (dirv[ij] == (int)ROTATE_DEGREE.ROTATE45)
                            {
                                p.Y -= (iLine >> 1);
                                p.X += (iLine >> 1);
                                if (p.Y <= 0)
                                {
                                    p.X += p.Y;
                                    iLine += p.Y;
                                    p.Y = 0;
                                }
                                else if ((p.Y + iLine) >= infoGold.height)
                                {
                                    iLine -= (p.Y + iLine - infoGold.height + 1);
                                }
                                if (p.X >= infoGold.width)
                                {
                                    offset = p.X - infoGold.width + 1;
                                    p.Y += offset;
                                    p.X -= offset;
                                    iLine -= offset;
                                }
                                else if (iLine > p.X)
                                {
                                    iLine -= iLine - p.X;
                                }
                                offset = infoGold.rowpitch - 1;
                            }
                            else
                            {
                                p.Y -= (iLine >> 1);
                                p.X -= (iLine >> 1);
                                if (p.Y <= 0)
                                {
                                    p.X -= p.Y;
                                    iLine += p.Y;
                                    p.Y = 0;
                                }
                                else if ((p.Y + iLine) >= infoGold.height)
                                {
                                    iLine -= (p.Y + iLine - infoGold.height + 1);
                                }
                                if (p.X <= 0)
                                {
                                    p.Y -= p.X;
                                    iLine += p.X;
                                    p.X = 0;
                                }
                                else if ((p.X + iLine) >= infoGold.width)
                                {
                                    iLine -= (p.X + iLine - infoGold.width + 1);
                                }
                                offset = infoGold.rowpitch + 1;
                            }
                            // Same per-point averaging as the first pass; bAvg is shared across
                            // lines, and each line rewrites the flagged slots it later reads.
                            GrayLineAndAvg(infoGold, offset, p, iLine, bBuffer, ref bAvg[ij]);
                        }
                        // Start and end search as in the first pass, stored in epv.
                        int iorg = cnt - 1;
                        int ie = 0;
                        for (ci = 0; ci < cnt; ci++)
                        {
                            if (!blwv[ci])
                                continue;
                            if (bAvg[ci] > bThreshold)
                            {
                                iorg = ci;
                                break;
                            }
                        }
                        for (ci = cnt - 1; ci >= 0; ci--)
                        {
                            if (!blwv[ci])
                                continue;
                            if (bAvg[ci] > bThreshold)
                            {
                                ie = ci + 1;
                                break;
                            }
                        }
                        lineinfo.epv[ii, 0] = iorg; lineinfo.epv[ii, 1] = ie;
                        ii++;
                    }
                    #region centerhvline
                    // Each CenterLinesSave call runs just before the cover-area check that
                    // receives the same infoTmp8: first mode 1 with the ph lines and eph, then
                    // mode 0 with the pv lines and epv, each with the other direction's points as
                    // the second list. eph and epv go by ref, so the checks can change the ranges
                    // recorded above.
                    OpenShort.CenterLinesSave(lineinfo, 1, infoTmp8, null);
                    OpenShort.EndPointCoverAreaCheck(infoTmp8, lineinfo.ph, lineinfo.pv, ref lineinfo.eph);

                    OpenShort.CenterLinesSave(lineinfo, 0, infoTmp8, null);
                    OpenShort.EndPointCoverAreaCheck(infoTmp8, lineinfo.pv, lineinfo.ph, ref lineinfo.epv);
                    #endregion
                }
            }
            catch (Exception ex)
            {
                // Rethrows to the caller; nothing is cleaned up on this path.
                throw ex;
            }
        }

    }
}
