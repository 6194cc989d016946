/*
 * Builds centre-line and width data from a binary image, then turns blob pixels into per-blob
 * lists. CenterLineScanMaskH walks each column top to bottom and CenterLineScanMaskV walks each
 * row left to right. Each run starts at a 255 pixel and ends at a 0 pixel or the image edge. At
 * the run's midpoint the scan writes a marker to a byte map (254 when the mask is 255 at the run's
 * start or end, else 255) and stores the run length at the same spot in a ushort buffer. The
 * CenterLinePointAndWidth overloads then visit every pixel of every blob. For each pixel they
 * append its point, the buffer's value, whether the source pixel is 255, and a region label to
 * four parallel per-blob lists.
 */
using System;
using System.Collections.Generic;
using UTCommonDOTNET;
using UTBlobCommonDOTNET;
using UTMatchDOTNET;
using System.Drawing;
using UTBlob64;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// Marks the midpoint of each vertical run of 255 pixels in every column and records the
        /// run's length there. A run starts at a pixel equal to 255 and ends at the first later
        /// pixel equal to 0. Values other than 0 and 255 neither start nor end a run. Source and
        /// mask are both stepped by info.rowpitch, so the mask must share the source's size and row
        /// pitch. Only run midpoints are written to dstinfo and camwd; every other byte keeps what
        /// the caller left there. No bounds are checked, so dstinfo and camwd must span at least
        /// info.height rows and info.width columns.
        /// </summary>
        private static void CenterLineScanMaskH(
            ImgInfo info, ImgInfo mask, ImgInfo dstinfo,
            ref IntPtr camwd)
        {
            try
            {
                unsafe
                {
                    // open and short check
                    // horizontal scan
                    byte* psrc = (byte*)info.pImgMem;
                    // The mask is read through its own base pointer but is advanced with the
                    // source's rowpitch, not with mask.rowpitch.
                    byte* pmask = (byte*)mask.pImgMem;
                    // rowsrc and rowmask walk down the current column one row at a time. psrc and
                    // pmask stay on the column's top pixel, so the next column is reached with a
                    // single increment.
                    byte* rowsrc = psrc;
                    byte* rowmask = pmask;

                    // bst is true while inside a run. bshadow records whether the mask was 255 at
                    // the run's first pixel or at the pixel that ends it. startrow holds the first
                    // row of the open run.
                    bool bst = false, bshadow = false;
                    int startrow = 0, rowcenter = 0;

                    // for width data
                    ushort* wdarray = (ushort*)camwd;

                    // center line map
                    byte* cltmp = (byte*)dstinfo.pImgMem;

                    // Columns are processed independently, so a run never continues from one
                    // column into the next.
                    for (int col = 0; col < info.width; col++)
                    {
                        // Clearing both flags drops any state left from the previous column. A run
                        // that reached the bottom was already written by the last-row check.
                        bst = false;
                        bshadow = false;
                        for (int row = 0; row < info.height; row++)
                        {
                            if (!bst)
                            {
                                // Only a pixel exactly equal to 255 opens a run; a nonzero value
                                // other than 255 outside a run is skipped.
                                if (*rowsrc == 255)
                                {
                                    bst = true;
                                    startrow = row;
                                    // The mask is sampled at the run's first pixel, and a 255
                                    // there makes the run's marker 254.
                                    if (*rowmask == 255)
                                    {
                                        bshadow = true;
                                    }
                                }
                            }
                            else
                            {
                                // Only a pixel exactly equal to 0 closes the run, so a value such
                                // as 128 inside a run is treated as part of it.
                                if (*rowsrc == 0)
                                {
                                    // The mask is also sampled at this closing 0 pixel, which lies
                                    // just below the run, so a mask hit at either end of the run
                                    // sets the flag.
                                    if (*rowmask == 255)
                                    {
                                        bshadow = true;
                                    }

                                    bst = false;
                                    // The closing row is exclusive. Example: a run opening at row
                                    // 4 with the first 0 at row 9 covers rows 4 to 8, giving
                                    // centre (4+9)>>1 = 6 and width 5. For an even width the
                                    // centre falls on the later of the two middle rows: rows 4 to
                                    // 7 give centre 6.
                                    rowcenter = (startrow + row) >> 1;

                                    // center line map
                                    *(cltmp + rowcenter * dstinfo.rowpitch + col)
                                        = (byte)(bshadow == true ? 254 : 255);

                                    // width
                                    *(wdarray + rowcenter * dstinfo.width + col)
                                        = (ushort)(row - startrow);

                                    // This reset is needed because opening a run only ever sets
                                    // bshadow to true, never clears it. Without the reset, the
                                    // next run in the same column would inherit a 254 marker.
                                    bshadow = false;
                                }
                            }
                            // Both pointers move down one row using the source pitch.
                            rowsrc += info.rowpitch;
                            rowmask += info.rowpitch;
                        }

                        // last row check
                        if (bst == true)
                        {
                            // A run that reaches the bottom edge has no closing 0 pixel. After the
                            // inner loop rowmask points one row past the column's end, so stepping
                            // back one pitch samples the mask at the run's last pixel instead.
                            if (*(rowmask - info.rowpitch) == 255)
                            {
                                bshadow = true;
                            }

                            // info.height is used as the exclusive end row. Example: with height
                            // 10 and a run opening at row 7, the run covers rows 7 to 9, the
                            // centre is (7+10)>>1 = 8 and the width is 3.
                            rowcenter = (startrow + info.height) >> 1;

                            // center line map
                            *(cltmp + rowcenter * dstinfo.rowpitch + col)
                                = (byte)(bshadow == true ? 254 : 255);

                            // width
                            *(wdarray + rowcenter * dstinfo.width + col)
                                = (ushort)(info.height - startrow);

                            // This reset has the same effect as the one at the top of the next
                            // column.
                            bshadow = false;
                        }

                        // Moving the column base by one byte reaches the next column's top pixel,
                        // and the walking pointers restart from there.
                        psrc++;
                        pmask++;

                        rowsrc = psrc;
                        rowmask = pmask;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is passed on to the caller; nothing is handled here.
                throw ex;
            }
        }

        /// <summary>
        /// Performs the row-wise counterpart of CenterLineScanMaskH. Each row is walked left to
        /// right and runs of 255 ending at a 0 pixel or the right edge are found. The marker and
        /// width are written at the run's centre column in that same row. Within a row, consecutive
        /// pixels are one byte apart, while source and mask rows are advanced by info.rowpitch. The
        /// same rules apply: only 255 opens a run, only 0 closes one, and only centre positions are
        /// written.
        /// </summary>
        private static void CenterLineScanMaskV(
            ImgInfo info, ImgInfo mask, ImgInfo dstinfo,
            ref IntPtr camwd)
        {
            try
            {
                unsafe
                {
                    // open and short check
                    // Vertical scan
                    byte* psrc = (byte*)info.pImgMem;
                    // As in the column scan, the mask is advanced with info.rowpitch rather than
                    // its own pitch, so both images must share one layout.
                    byte* pmask = (byte*)mask.pImgMem;
                    byte* rowsrc = psrc;
                    byte* rowmask = pmask;

                    bool bst = false, bshadow = false;
                    int startcol = 0, colcenter = 0;

                    // for width data
                    ushort* wdarray = (ushort*)camwd;

                    // center line map
                    byte* cltmp = (byte*)dstinfo.pImgMem;

                    // Each row is scanned independently, so runs never wrap onto the next row.
                    for (int row = 0; row < info.height; row++)
                    {
                        // Both flags start cleared for every row; a run that touched the right
                        // edge was already written by the last-column check.
                        bst = false;
                        bshadow = false;
                        for (int col = 0; col < info.width; col++)
                        {
                            if (!bst)
                            {
                                // A run opens only on a pixel equal to 255, and a 255 in the mask
                                // at that first column marks it as 254.
                                if (*rowsrc == 255)
                                {
                                    bst = true;
                                    startcol = col;
                                    if (*rowmask == 255)
                                    {
                                        bshadow = true;
                                    }
                                }
                            }
                            else
                            {
                                // Only a pixel equal to 0 ends the run; any other value keeps it
                                // open.
                                if (*rowsrc == 0)
                                {
                                    // The mask at the closing 0 column, just right of the run,
                                    // also counts toward the flag.
                                    if (*rowmask == 255)
                                    {
                                        bshadow = true;
                                    }

                                    bst = false;
                                    // The end column is exclusive. Example: startcol 3 and the
                                    // first 0 at col 8 give centre 5 and width 5.
                                    colcenter = (startcol + col) >> 1;

                                    // center line map
                                    *(cltmp + row * dstinfo.rowpitch + colcenter)
                                        = (byte)(bshadow == true ? 254 : 255);

                                    // width
                                    *(wdarray + row * dstinfo.width + colcenter)
                                        = (ushort)(col - startcol);

                                    // Clearing the flag stops the next run in this row from
                                    // inheriting a 254 marker, since opening a run never clears
                                    // it.
                                    bshadow = false;
                                }
                            }

                            // Both pointers advance one byte to the next column.
                            rowsrc++;
                            rowmask++;
                        }

                        // last col check
                        if (bst == true)
                        {
                            // With no closing 0, rowmask sits one byte past the row's last pixel,
                            // so stepping back reads the mask at the run's final column.
                            if (*(rowmask - 1) == 255)
                            {
                                bshadow = true;
                            }

                            // info.width is the exclusive end. Example: with width 12 and a run
                            // opening at column 9, the run covers columns 9 to 11, giving centre
                            // (9+12)>>1 = 10 and width 3.
                            colcenter = (startcol + info.width) >> 1;

                            // center line map
                            *(cltmp + row * dstinfo.rowpitch + colcenter)
                                = (byte)(bshadow == true ? 254 : 255);

                            // width
                            *(wdarray + row * dstinfo.width + colcenter)
                                = (ushort)(info.width - startcol);

                            bshadow = false;
                        }

                        // The row bases move down one pitch, and the walking pointers restart at
                        // the new row's first pixel.
                        psrc += info.rowpitch;
                        rowsrc = psrc;
                        pmask += info.rowpitch;
                        rowmask = pmask;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions reach the caller without handling.
                throw ex;
            }
        }

        /// <summary>
        /// Collects four values for every blob and every pixel in its runs: the pixel's point, the
        /// width in camwd at that pixel, whether the source pixel equals 255, and a region label
        /// from the ushort map. Each blob adds one inner list to each of the four outer lists, so
        /// index i in every outer list refers to the same blob and index j to the same pixel.
        /// Nonzero map values are stored minus one. With bForceSearchMatchRegion set, zero values
        /// are replaced from the previous point or by a nearest-label search. reduceLearnData thins
        /// every inner list afterwards.
        /// </summary>
        private static unsafe void CenterLinePointAndWidth(
            ImgInfo info, UTBlob blob, char dir,
            IntPtr camwd, IntPtr map,
            bool bForceSearchMatchRegion, bool reduceLearnData,
            ref List<List<Point>> listpt, ref List<List<int>> listwd,
            ref List<List<bool>> listblw, ref List<List<int>> listreg,
            ref int bufsize)
        {
            try
            {
                int nblobcount;
                int n32ScanIndex;

                int fsize = info.width * info.height;
                Point p = new Point();

                // camwd and the map are both indexed as y * info.width + x, a packed layout
                // without row padding. The source image at psrc is indexed with rowpitch instead.
                ushort* pcamarr = (ushort*)camwd;
                byte* psrc = (byte*)info.pImgMem;
                // The map holds one ushort per pixel, and each nonzero value read from it ends up
                // in lstreg reduced by one.
                ushort* pshadowarr = (ushort*)map;

                // Horizontal Case
                if (dir == 'H')
                {
                    // Reserve enough size to create list
                    nblobcount = blob.GetNumObjects();
                    // Setting Capacity below a list's current Count throws
                    // ArgumentOutOfRangeException, so the outer lists must hold no more than
                    // nblobcount entries when passed in. New inner lists are appended after any
                    // existing ones.
                    listwd.Capacity = nblobcount;
                    listpt.Capacity = nblobcount;
                    listblw.Capacity = nblobcount;
                    listreg.Capacity = nblobcount;

                    // The 'H' branch takes each blob's runs from the vector filled by
                    // GetObjectRunSortX. Any other dir value goes to the else branch, which reads
                    // runs with GetObjectRun.
                    for (int blobIndex = 0; blobIndex < nblobcount; blobIndex++)
                    {
                        List<Int32> lstwd = new List<int>();
                        List<Int32> lstreg = new List<int>();
                        List<bool> lstblw = new List<bool>();
                        List<Point> lstpt = new List<Point>();

                        UTObjectData objData = blob.GetObjectData(blobIndex);
                        // Room for n_Area entries is reserved in each per-pixel list before any
                        // pixel is appended.
                        lstwd.Capacity = objData.n_Area;
                        lstreg.Capacity = objData.n_Area;
                        lstblw.Capacity = objData.n_Area;
                        lstpt.Capacity = objData.n_Area;

                        // run_count comes from the blob, and the loop below reads that many
                        // elements from the vector.
                        int run_count = blob.GetObjectNumRuns(blobIndex);

                        // The using block disposes the vector once this blob's lists have been
                        // appended, before the next blob is read.
                        using (UTVectorRun blobRunSortx = new UTVectorRun())
                        {
                            blob.GetObjectRunSortX(blobIndex, blobRunSortx);

                            for (int runIndex = 0; runIndex < run_count; runIndex++)
                            {
                                var blobRun = blobRunSortx.GetElement(runIndex);

                                // Each run is a horizontal span of n32Len pixels starting at
                                // (n32OrgX, n32OrgY), so every pixel in it shares the run's row.
                                for (int i = 0; i < blobRun.n32Len; i++)
                                {
                                    p.X = blobRun.n32OrgX + i;
                                    p.Y = blobRun.n32OrgY;
                                    n32ScanIndex = p.Y * info.width + p.X;

                                    // val for shadow
                                    int val = pshadowarr[n32ScanIndex];
                                    // nearest neigborhood search
                                    if (bForceSearchMatchRegion)
                                    {
                                        // In forced mode a zero map value is never stored as read;
                                        // it is first replaced.
                                        if (val == 0)
                                        {
                                            if (lstreg.Count > 0)
                                            {
                                                // Later zero pixels in the same blob copy the value
                                                // stored for the previous point. That value is
                                                // already reduced by one, so it is not decremented
                                                // again. Example: if the previous point stored 2,
                                                // this point also stores 2.
                                                val = lstreg[lstreg.Count - 1];
                                            }
                                            else
                                            {
                                                // The search looks at p's own row and the rows
                                                // above and below, at offsets 0 to 999, and within
                                                // each row at horizontal offsets 0 to 999. It keeps
                                                // the nonzero map value at the smallest Euclidean
                                                // distance. If nothing is found, val stays 0.
                                                double dist = Double.MaxValue;
                                                // The search runs only when the blob's first point
                                                // has a zero map value, since later points copy
                                                // their predecessor. ss caps both the row offset and
                                                // the column offset at 999, so the search covers at
                                                // most a 1999 by 1999 window around p.
                                                int ss = 1000;
                                                int idx = p.Y * info.width;
                                                // idx walks upward and idxd walks downward, one row
                                                // per outer step. Both start at p's own row.
                                                int idxd = idx;
                                                bool lu = false, ld = false;

                                                // pidx is the row offset: each step checks row p.Y -
                                                // pidx through idx and row p.Y + pidx through idxd.
                                                for (int pidx = 0; pidx < ss; pidx++)
                                                {
                                                    // Any row at offset pidx is at least pidx away, so
                                                    // once pidx exceeds the best distance no closer
                                                    // label can remain. dist starts at Double.MaxValue,
                                                    // so this cannot trigger before a first hit.
                                                    if (pidx > dist)
                                                    {
                                                        break;
                                                    }

                                                    bool bu = false, bd = false;
                                                    // The squared row offset is shared by the upward and
                                                    // downward checks of this step.
                                                    double pow2 = Math.Pow(pidx, 2);
                                                    // up
                                                    if (!lu)
                                                    {
                                                        // Once the upward row would be above row 0, the
                                                        // upward direction is switched off for the rest of
                                                        // the search.
                                                        if (p.Y - pidx < 0)
                                                        {
                                                            lu = true;
                                                        }
                                                        else
                                                        {
                                                            // uidx2 is p's column within the row being checked,
                                                            // and offsets pidx2 are taken to its left and right.
                                                            int uidx2 = idx + p.X;
                                                            bool bl = false, br = false;
                                                            for (int pidx2 = 0; pidx2 < ss; pidx2++)
                                                            {
                                                                // Columns farther than the current best distance
                                                                // cannot give a closer point, so the scan of this
                                                                // row stops.
                                                                if (pidx2 > dist)
                                                                {
                                                                    break;
                                                                }

                                                                bool bs = false, be = false;
                                                                if (!bl)
                                                                {
                                                                    // Left and right are stopped separately at the image
                                                                    // edges, so a pixel near one border still scans the
                                                                    // other side.
                                                                    if (p.X - pidx2 < 0)
                                                                    {
                                                                        bl = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        // The left read stays within the row because p.X -
                                                                        // pidx2 was checked to be non-negative.
                                                                        if (pshadowarr[uidx2 - pidx2] != 0)
                                                                        {
                                                                            bs = true;
                                                                        }
                                                                    }
                                                                }

                                                                if (!br)
                                                                {
                                                                    if (p.X + pidx2 >= info.width)
                                                                    {
                                                                        br = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (pshadowarr[uidx2 + pidx2] != 0)
                                                                        {
                                                                            be = true;
                                                                        }
                                                                    }
                                                                }

                                                                // When both sides are past the borders, the row has
                                                                // nothing left to check.
                                                                if (bl && br)
                                                                {
                                                                    break;
                                                                }

                                                                int aval = 0;
                                                                // If both sides hold a nonzero label at the same
                                                                // offset, the left one is taken because it is
                                                                // checked first; both are at the same distance.
                                                                if (bs)
                                                                {
                                                                    aval = pshadowarr[uidx2 - pidx2];
                                                                }
                                                                else if (be)
                                                                {
                                                                    aval = pshadowarr[uidx2 + pidx2];
                                                                }
                                                                else
                                                                {
                                                                    // With no label at this offset, no distance is
                                                                    // computed and the next offset is tried.
                                                                    continue;
                                                                }

                                                                double pow2x = Math.Pow(pidx2, 2);
                                                                // tdist is the Euclidean distance to the candidate.
                                                                // Example: p at (10, 5) with its only nearby label
                                                                // at (12, 5) is found at pidx 0, pidx2 2, giving
                                                                // tdist 2. Rows 4 and 6, then 3 and 7, are checked
                                                                // up to column offset 2, and the loop ends at pidx
                                                                // 3.
                                                                double tdist = Math.Sqrt(pow2x + pow2);
                                                                // Only a strictly closer candidate replaces the
                                                                // best, so among equal distances the first one found
                                                                // is kept. The stored label is the map value minus
                                                                // one, matching the decrement applied to directly
                                                                // read values.
                                                                if (dist > tdist)
                                                                {
                                                                    dist = tdist;
                                                                    val = aval - 1;
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // down
                                                    if (!ld)
                                                    {
                                                        // Reaching the last row ends the downward direction.
                                                        if (p.Y + pidx >= info.height)
                                                        {
                                                            ld = true;
                                                        }
                                                        else
                                                        {
                                                            // didx2 is p's column in the row below. The downward
                                                            // check repeats the upward one, with the same
                                                            // left-first preference and distance rules.
                                                            int didx2 = idxd + p.X;
                                                            bool bl = false, br = false;
                                                            for (int pidx2 = 0; pidx2 < ss; pidx2++)
                                                            {
                                                                if (pidx2 > dist)
                                                                {
                                                                    break;
                                                                }

                                                                bool bs = false, be = false;
                                                                if (!bl)
                                                                {
                                                                    if (p.X - pidx2 < 0)
                                                                    {
                                                                        bl = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (pshadowarr[didx2 - pidx2] != 0)
                                                                        {
                                                                            bs = true;
                                                                        }
                                                                    }
                                                                }

                                                                if (!br)
                                                                {
                                                                    if (p.X + pidx2 >= info.width)
                                                                    {
                                                                        br = true;
                                                                    }
                                                                    else
                                                                    {
                                                                        if (pshadowarr[didx2 + pidx2] != 0)
                                                                        {
                                                                            be = true;
                                                                        }
                                                                    }
                                                                }

                                                                if (bl && br)
                                                                {
                                                                    break;
                                                                }

                                                                int aval = 0;
                                                                if (bs)
                                                                {
                                                                    aval = pshadowarr[didx2 - pidx2];
                                                                }
                                                                else if (be)
                                                                {
                                                                    aval = pshadowarr[didx2 + pidx2];
                                                                }
                                                                else
                                                                {
                                                                    continue;
                                                                }

                                                                double pow2x = Math.Pow(pidx2, 2);
                                                                double tdist = Math.Sqrt(pow2x + pow2);
                                                                if (dist > tdist)
                                                                {
                                                                    dist = tdist;
                                                                    val = aval - 1;
                                                                }
                                                            }
                                                        }
                                                    }

                                                    // The search ends early once both the upward and
                                                    // downward rows have run off the image.
                                                    if (lu && ld)
                                                    {
                                                        break;
                                                    }

                                                    idx -= info.width;
                                                    idxd += info.width;
                                                }
                                            }

                                        }
                                        else
                                        {
                                            // A nonzero map value is stored minus one. Example:
                                            // map value 3 is stored as 2.
                                            --val;
                                        }
                                    }
                                    else
                                    {
                                        // Without the forced search, a zero map value is stored as
                                        // 0 and any larger value minus one, so a map value of 1 is
                                        // also stored as 0.
                                        if (val > 0)
                                        {
                                            --val;
                                        }
                                    }

                                    // All four per-blob lists are appended together, so their
                                    // counts stay equal and an index j refers to the same pixel in
                                    // each.
                                    lstreg.Add(val);
                                    lstpt.Add(p);
                                    lstwd.Add(pcamarr[n32ScanIndex]);
                                    // The source pixel is read with rowpitch, unlike the packed
                                    // camwd and map arrays. The flag is true only for a value of
                                    // exactly 255.
                                    if (psrc[p.Y * info.rowpitch + p.X] == 255)
                                    {
                                        lstblw.Add(true);
                                    }
                                    else
                                    {
                                        lstblw.Add(false);
                                    }
                                }
                            }

                            // Each blob adds one inner list to each outer list, even when it
                            // contributes no pixels, keeping blob indices aligned across all four.
                            listwd.Add(lstwd);
                            listpt.Add(lstpt);
                            listblw.Add(lstblw);
                            listreg.Add(lstreg);

                            // bufsize only grows: it ends as the largest point count among these
                            // blobs or its value on entry, whichever is greater.
                            if (lstwd.Count > bufsize)
                            {
                                bufsize = lstwd.Count;
                            }
                        }
                    }
                }
                // Vertical Case
                else
                {
                    // Reserve enough size to create list
                    nblobcount = blob.GetNumObjects();
                    // Any dir value other than 'H' lands here, including a lowercase 'h'.
                    listwd.Capacity = nblobcount;
                    listpt.Capacity = nblobcount;
                    listblw.Capacity = nblobcount;
                    listreg.Capacity = nblobcount;

                    for (int blobIndex = 0; blobIndex < nblobcount; blobIndex++)
                    {
                        List<Int32> lstwd = new List<int>();
                        List<Int32> lstreg = new List<int>();
                        List<bool> lstblw = new List<bool>();
                        List<Point> lstpt = new List<Point>();

                        UTObjectData objData = blob.GetObjectData(blobIndex);
                        lstwd.Capacity = objData.n_Area;
                        lstreg.Capacity = objData.n_Area;
                        lstblw.Capacity = objData.n_Area;
                        lstpt.Capacity = objData.n_Area;

                        int run_count = blob.GetObjectNumRuns(blobIndex);

                        for (int runIndex = 0; runIndex < run_count; runIndex++)
                        {
                            // Runs are read one at a time straight from the blob in its own index
                            // order, without the vector used in the 'H' branch. The per-pixel
                            // handling that follows matches the 'H' branch.
                            var blobRun = blob.GetObjectRun(blobIndex, runIndex);
                            for (int i = 0; i < blobRun.n32Len; i++)
                            {
                                p.X = blobRun.n32OrgX + i;
                                p.Y = blobRun.n32OrgY;
                                n32ScanIndex = p.Y * info.width + p.X;

                                // val for shadow
                                int val = pshadowarr[n32ScanIndex];
                                // nearest neigborhood search
                                if (bForceSearchMatchRegion)
                                {
                                    if (val == 0)
                                    {
                                        if (lstreg.Count > 0)
                                        {
                                            // The previous point's stored value is reused, where
                                            // the previous point is the one before it in this
                                            // blob's run order.
                                            val = lstreg[lstreg.Count - 1];
                                        }
                                        else
                                        {
                                            // This is the same bounded nearest-label search as in
                                            // the horizontal case: it checks p's own row and the
                                            // rows above and below, left before right, and
                                            // replaces the best only on a strictly closer distance.
                                            double dist = Double.MaxValue;
                                            int ss = 1000;
                                            int idx = p.Y * info.width;
                                            int idxd = idx;
                                            bool lu = false, ld = false;

                                            // The row-offset loop and its early exits match the
                                            // 'H' branch. It stops when pidx exceeds the best
                                            // distance, when both directions leave the image, or
                                            // after 1000 offsets.
                                            for (int pidx = 0; pidx < ss; pidx++)
                                            {
                                                if (pidx > dist)
                                                {
                                                    break;
                                                }

                                                bool bu = false, bd = false;
                                                double pow2 = Math.Pow(pidx, 2);
                                                // up
                                                if (!lu)
                                                {
                                                    if (p.Y - pidx < 0)
                                                    {
                                                        lu = true;
                                                    }
                                                    else
                                                    {
                                                        int uidx2 = idx + p.X;
                                                        bool bl = false, br = false;
                                                        for (int pidx2 = 0; pidx2 < ss; pidx2++)
                                                        {
                                                            if (pidx2 > dist)
                                                            {
                                                                break;
                                                            }

                                                            bool bs = false, be = false;
                                                            if (!bl)
                                                            {
                                                                if (p.X - pidx2 < 0)
                                                                {
                                                                    bl = true;
                                                                }
                                                                else
                                                                {
                                                                    if (pshadowarr[uidx2 - pidx2] != 0)
                                                                    {
                                                                        bs = true;
                                                                    }
                                                                }
                                                            }

                                                            if (!br)
                                                            {
                                                                if (p.X + pidx2 >= info.width)
                                                                {
                                                                    br = true;
                                                                }
                                                                else
                                                                {
                                                                    if (pshadowarr[uidx2 + pidx2] != 0)
                                                                    {
                                                                        be = true;
                                                                    }
                                                                }
                                                            }

                                                            if (bl && br)
                                                            {
                                                                break;
                                                            }

                                                            int aval = 0;
                                                            if (bs)
                                                            {
                                                                aval = pshadowarr[uidx2 - pidx2];
                                                            }
                                                            else if (be)
                                                            {
                                                                aval = pshadowarr[uidx2 + pidx2];
                                                            }
                                                            else
                                                            {
                                                                continue;
                                                            }

                                                            double pow2x = Math.Pow(pidx2, 2);
                                                            double tdist = Math.Sqrt(pow2x + pow2);
                                                            if (dist > tdist)
                                                            {
                                                                dist = tdist;
                                                                // Labels found by the search get the same minus-one
                                                                // conversion here.
                                                                val = aval - 1;
                                                            }
                                                        }
                                                    }
                                                }
                                                // down
                                                if (!ld)
                                                {
                                                    if (p.Y + pidx >= info.height)
                                                    {
                                                        ld = true;
                                                    }
                                                    else
                                                    {
                                                        int didx2 = idxd + p.X;
                                                        bool bl = false, br = false;
                                                        for (int pidx2 = 0; pidx2 < ss; pidx2++)
                                                        {
                                                            if (pidx2 > dist)
                                                            {
                                                                break;
                                                            }

                                                            bool bs = false, be = false;
                                                            if (!bl)
                                                            {
                                                                if (p.X - pidx2 < 0)
                                                                {
                                                                    bl = true;
                                                                }
                                                                else
                                                                {
                                                                    if (pshadowarr[didx2 - pidx2] != 0)
                                                                    {
                                                                        bs = true;
                                                                    }
                                                                }
                                                            }

                                                            if (!br)
                                                            {
                                                                if (p.X + pidx2 >= info.width)
                                                                {
                                                                    br = true;
                                                                }
                                                                else
                                                                {
                                                                    if (pshadowarr[didx2 + pidx2] != 0)
                                                                    {
                                                                        be = true;
                                                                    }
                                                                }
                                                            }

                                                            if (bl && br)
                                                            {
                                                                break;
                                                            }

                                                            int aval = 0;
                                                            if (bs)
                                                            {
                                                                aval = pshadowarr[didx2 - pidx2];
                                                            }
                                                            else if (be)
                                                            {
                                                                aval = pshadowarr[didx2 + pidx2];
                                                            }
                                                            else
                                                            {
                                                                continue;
                                                            }

                                                            double pow2x = Math.Pow(pidx2, 2);
                                                            double tdist = Math.Sqrt(pow2x + pow2);
                                                            if (dist > tdist)
                                                            {
                                                                dist = tdist;
                                                                val = aval - 1;
                                                            }
                                                        }
                                                    }
                                                }

                                                if (lu && ld)
                                                {
                                                    break;
                                                }

                                                idx -= info.width;
                                                idxd += info.width;
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // A nonzero map value is stored minus one here as well.
                                        --val;
                                    }
                                }
                                else
                                {
                                    // The unforced rule is the same as in the 'H' branch: zero
                                    // stays zero and other values drop by one.
                                    if (val > 0)
                                    {
                                        --val;
                                    }
                                }

                                lstreg.Add(val);
                                lstpt.Add(p);
                                lstwd.Add(pcamarr[n32ScanIndex]);
                                if (psrc[p.Y * info.rowpitch + p.X] == 255)
                                {
                                    lstblw.Add(true);
                                }
                                else
                                {
                                    lstblw.Add(false);
                                }
                            }
                        }

                        listwd.Add(lstwd);
                        listpt.Add(lstpt);
                        listblw.Add(lstblw);
                        listreg.Add(lstreg);

                        // bufsize is updated per blob, as in the 'H' branch.
                        if (lstwd.Count > bufsize)
                        {
                            bufsize = lstwd.Count;
                        }
                    }
                }

                // Thinning runs after all blobs are gathered and covers every inner list in the
                // outer lists, including any present on entry. bufsize is not updated, so it still
                // holds the point count from before thinning.
                if (reduceLearnData)
                {
                    for (int i = 0; i < listpt.Count; i++)
                    {
                        // Indices are removed from the end downward in steps of two, so no removal
                        // shifts an index still to be visited. Example: with 5 points (indices 0
                        // to 4), indices 4, 2 and 0 go and 1 and 3 remain. With 4 points, indices
                        // 3 and 1 go and 0 and 2 remain.
                        for (int j = listpt[i].Count - 1; j >= 0; j -= 2)
                        {
                            // The same index is removed from all four lists so they stay aligned.
                            listwd[i].RemoveAt(j);
                            listpt[i].RemoveAt(j);
                            listblw[i].RemoveAt(j);
                            listreg[i].RemoveAt(j);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the blob library or the pointer reads reach the caller without
                // handling.
                throw ex;
            }
        }

        /// <summary>
        /// Gathers the same four parallel per-blob lists as the other overload, but reads each
        /// pixel's region label unchanged from the int array imAreaMap. There is no decrement, no
        /// forced neighbour search and no thinning. imAreaMap, like camwd, is indexed as y *
        /// info.width + x, so it needs an entry for every blob pixel in that packed layout.
        /// </summary>
        private static unsafe void CenterLinePointAndWidth(
            ImgInfo info, UTBlob blob, char dir,
            IntPtr camwd, int[] imAreaMap,
            ref List<List<Point>> listpt, ref List<List<int>> listwd,
            ref List<List<bool>> listblw, ref List<List<int>> listreg,
            ref int bufsize)
        {
            try
            {
                int nblobcount;
                int n32ScanIndex;

                int fsize = info.width * info.height;
                Point p = new Point();

                // camwd is read as packed ushort values, and the source image as bytes addressed
                // by rowpitch.
                ushort* pcamarr = (ushort*)camwd;
                byte* psrc = (byte*)info.pImgMem;

                // Horizontal Case
                if (dir == 'H')
                {
                    // Reserve enough size to create list
                    nblobcount = blob.GetNumObjects();
                    // As in the other overload, the outer lists must not already hold more than
                    // nblobcount entries, or setting Capacity throws.
                    listwd.Capacity = nblobcount;
                    listpt.Capacity = nblobcount;
                    listblw.Capacity = nblobcount;
                    listreg.Capacity = nblobcount;

                    for (int blobIndex = 0; blobIndex < nblobcount; blobIndex++)
                    {
                        List<Int32> lstwd = new List<int>();
                        List<Int32> lstreg = new List<int>();
                        List<bool> lstblw = new List<bool>();
                        List<Point> lstpt = new List<Point>();

                        UTObjectData objData = blob.GetObjectData(blobIndex);
                        lstwd.Capacity = objData.n_Area;
                        lstreg.Capacity = objData.n_Area;
                        lstblw.Capacity = objData.n_Area;
                        lstpt.Capacity = objData.n_Area;

                        int run_count = blob.GetObjectNumRuns(blobIndex);

                        // The 'H' branch again walks each blob's runs through the vector filled by
                        // GetObjectRunSortX, disposed once that blob is done.
                        using (UTVectorRun blobRunSortx = new UTVectorRun())
                        {
                            blob.GetObjectRunSortX(blobIndex, blobRunSortx);

                            for (int runIndex = 0; runIndex < run_count; runIndex++)
                            {
                                var blobRun = blobRunSortx.GetElement(runIndex);

                                for (int i = 0; i < blobRun.n32Len; i++)
                                {
                                    p.X = blobRun.n32OrgX + i;
                                    p.Y = blobRun.n32OrgY;
                                    n32ScanIndex = p.Y * info.width + p.X;

                                    // val for shadow
                                    int val = imAreaMap[n32ScanIndex];

                                    // The label is stored exactly as read, with zero and negative
                                    // values kept.
                                    lstreg.Add(val);
                                    lstpt.Add(p);
                                    lstwd.Add(pcamarr[n32ScanIndex]);
                                    // True only when the source pixel is exactly 255.
                                    if (psrc[p.Y * info.rowpitch + p.X] == 255)
                                    {
                                        lstblw.Add(true);
                                    }
                                    else
                                    {
                                        lstblw.Add(false);
                                    }
                                }
                            }

                            listwd.Add(lstwd);
                            listpt.Add(lstpt);
                            listblw.Add(lstblw);
                            listreg.Add(lstreg);

                            // bufsize keeps the largest per-blob point count, starting from its
                            // value on entry.
                            if (lstwd.Count > bufsize)
                            {
                                bufsize = lstwd.Count;
                            }
                        }
                    }
                }
                // Vertical Case
                else
                {
                    // Reserve enough size to create list
                    nblobcount = blob.GetNumObjects();
                    // Any dir other than 'H' reads runs directly from the blob in its index order,
                    // as in the other overload.
                    listwd.Capacity = nblobcount;
                    listpt.Capacity = nblobcount;
                    listblw.Capacity = nblobcount;
                    listreg.Capacity = nblobcount;

                    for (int blobIndex = 0; blobIndex < nblobcount; blobIndex++)
                    {
                        List<Int32> lstwd = new List<int>();
                        List<Int32> lstreg = new List<int>();
                        List<bool> lstblw = new List<bool>();
                        List<Point> lstpt = new List<Point>();

                        UTObjectData objData = blob.GetObjectData(blobIndex);
                        lstwd.Capacity = objData.n_Area;
                        lstreg.Capacity = objData.n_Area;
                        lstblw.Capacity = objData.n_Area;
                        lstpt.Capacity = objData.n_Area;

                        int run_count = blob.GetObjectNumRuns(blobIndex);

                        for (int runIndex = 0; runIndex < run_count; runIndex++)
                        {
                            var blobRun = blob.GetObjectRun(blobIndex, runIndex);
                            for (int i = 0; i < blobRun.n32Len; i++)
                            {
                                p.X = blobRun.n32OrgX + i;
                                p.Y = blobRun.n32OrgY;
                                n32ScanIndex = p.Y * info.width + p.X;

                                // val for shadow
                                int val = imAreaMap[n32ScanIndex];

                                // Labels, points, widths and flags are appended together, so the
                                // four lists keep matching indices.
                                lstreg.Add(val);
                                lstpt.Add(p);
                                lstwd.Add(pcamarr[n32ScanIndex]);
                                if (psrc[p.Y * info.rowpitch + p.X] == 255)
                                {
                                    lstblw.Add(true);
                                }
                                else
                                {
                                    lstblw.Add(false);
                                }
                            }
                        }

                        listwd.Add(lstwd);
                        listpt.Add(lstpt);
                        listblw.Add(lstblw);
                        listreg.Add(lstreg);

                        // The same running maximum is kept in this branch.
                        if (lstwd.Count > bufsize)
                        {
                            bufsize = lstwd.Count;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions reach the caller without handling.
                throw ex;
            }
        }
    }
}
