/*
 * Splits a camera image into rectangular piece regions from its row and column brightness
 * profiles, turns such rectangles into a per-pixel label map, and learns skeleton points, widths
 * and region ids of horizontal and vertical lines in two separate scan passes. The learned
 * LINEINFO data and a rectangle list are packed by Init into an InspBuffer. RecordDefect turns a
 * run of skeleton points into a DEFECTINFO with both raw and shift-corrected positions. The
 * remaining methods save and load parameters and defect lists as XML. CAMLineLearning reads a
 * region map of the same shapes AreaMapTable writes: a 16-bit image or an int array.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;

using UTCommonDOTNET;
using UTBlob64;
using UTImgProc;

using System.Linq;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// Builds an InspBuffer and fills only the parts whose input is non-null: the match part
        /// from the rectangles, the short part from lineinfoShort (flag true) and the open part
        /// from lineinfoOpen (flag false), both sharing paraminfo. A null input leaves that member
        /// as the InspBuffer constructor set it. The result is typed as object, so callers must
        /// cast it back to InspBuffer before using its parts.
        /// </summary>
        public static object Init(List<Rectangle> lstRecs, LINEINFO lineinfoShort, LINEINFO lineinfoOpen, PARAMINFO paraminfo)
        {
            try
            {
                InspBuffer _InspBuffer = new InspBuffer();
                if (lstRecs != null)
                {
                    _InspBuffer.matchBuffer = new InspBuffer.MatchBuffer(lstRecs);
                }
                if (lineinfoShort != null)
                {
                    _InspBuffer.shortBuffer = new InspBuffer.LineBuffer(lineinfoShort, paraminfo, true);
                }
                if (lineinfoOpen != null)
                {
                    _InspBuffer.openBuffer = new InspBuffer.LineBuffer(lineinfoOpen, paraminfo, false);
                }
                return _InspBuffer;
            }
            catch (Exception _Err)
            {
                // Any failure in building a part is passed on to the caller, so no half-filled
                // buffer is ever returned.
                throw _Err;
            }
        }

        /// <summary>
        /// Writes param as XML to sSavePath. FileMode.Create creates the file or truncates an
        /// existing one, so an earlier file at that path is replaced.
        /// </summary>
        public static void ParamSerializeXML(PARAMINFO param, string sSavePath)
        {
            using (FileStream fs = new FileStream(sSavePath, FileMode.Create))
            {
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(PARAMINFO));
                xs.Serialize(fs, param);
                fs.Close();
            }
        }

        /// <summary>
        /// Reads a PARAMINFO written by ParamSerializeXML. FileMode.Open throws if the file is
        /// missing, and XML that does not match PARAMINFO makes Deserialize throw, so null is
        /// returned only if the document itself deserializes to null.
        /// </summary>
        public static PARAMINFO ParamDeSerializeXML(string sFilePath)
        {
            PARAMINFO param = null;
            using (FileStream fs = new FileStream(sFilePath, FileMode.Open))
            {
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(PARAMINFO));
                param = (PARAMINFO)xs.Deserialize(fs);
                fs.Close();
            }
            return param;
        }

        /// <summary>
        /// Builds one DEFECTINFO from a run of iLength skeleton points starting at iPointStIndex in
        /// cache_ph_i and appends it to DefectList. cache_regh_i gives each point's region index,
        /// and ptmShifts gives that region's offset, which moves a skeleton point into
        /// inspection-image coordinates. The CAM fields keep the raw skeleton points, while the
        /// Insp fields and, in some cases, ptPos carry the shifted ones.
        /// </summary>
        private static void RecordDefect(ImgInfo infoInsp, PARAMINFO paraminfo, List<Point> cache_ph_i, Point[] ptmShifts, List<int> cache_regh_i, ref List<DEFECTINFO> DefectList, 
            DEFECT_TYPE eType, int ihv, float fWidth, byte bAvg, int iLength, float fArea, float fRate, int iLineIndex, int iPointIndex, int iPointStIndex, int iUseParam = 0)
        {
            DEFECTINFO _DefectInfo = new DEFECTINFO();

            Point ptPos;
            // The end index is clamped to the last point. For example, with start 95, length 10
            // and 100 points, 95 + 10 - 1 = 104 is out of range, so the end becomes 99.
            int iPointEdIndex = (iPointStIndex + iLength - 1 < cache_ph_i.Count) ? iPointStIndex + iLength - 1 : cache_ph_i.Count - 1;
            _DefectInfo.ihv = ihv;
            _DefectInfo.iLineIndex = iLineIndex;
            // The reported point is the run start when bDefectStPos is set or when the run is
            // longer than 100 points; otherwise it is the caller's iPointIndex.
            _DefectInfo.iPointIndex = (paraminfo.bDefectStPos) ? iPointStIndex :
                                      (iLength > 100) ? iPointStIndex : iPointIndex;
            _DefectInfo.iUseParam = iUseParam;

            // Point is a struct, so ptPosCAM and ptPos are separate copies, and shifting ptPos
            // below leaves ptPosCAM at the raw skeleton position.
            _DefectInfo.ptPosCAM = _DefectInfo.ptPos = cache_ph_i[_DefectInfo.iPointIndex];

            _DefectInfo.ptPosSt = cache_ph_i[iPointStIndex];

            // ptPos is shifted when bDefectRealPos is set and the defect is not a LINE_SKEW that
            // must keep the original skeleton position, that is, when the type is not LINE_SKEW or
            // bLineSkewOrgSkeltonPos is false.
            if (paraminfo.bDefectRealPos && (eType != DEFECT_TYPE.LINE_SKEW || (eType == DEFECT_TYPE.LINE_SKEW && !paraminfo.bLineSkewOrgSkeltonPos)))
            {
                // The shift is taken from the region of the chosen point, and the result is handed
                // to BoundaryProtectionPoint with the inspection image's width and height.
                ptPos = ptmShifts[cache_regh_i[_DefectInfo.iPointIndex]];
                _DefectInfo.ptPos.X += ptPos.X;
                _DefectInfo.ptPos.Y += ptPos.Y;
                BoundaryProtectionPoint(ref _DefectInfo.ptPos, infoInsp.width, infoInsp.height);
            }

            // The start, centre and end points are always stored twice: the CAM copies stay raw,
            // and the Insp copies are shifted below whatever the bDefectRealPos setting.
            _DefectInfo.ptPosInspSt = _DefectInfo.ptPosCAMSt = cache_ph_i[iPointStIndex];
            // The centre uses the iPointIndex argument itself, not the index chosen above, so it
            // can differ from ptPos when the start position was chosen.
            _DefectInfo.ptPosInspCen = _DefectInfo.ptPosCAMCen = cache_ph_i[iPointIndex];
            _DefectInfo.ptPosInspEd = _DefectInfo.ptPosCAMEd = cache_ph_i[iPointEdIndex];

            // Each Insp point uses the shift of its own region, so the start, centre and end of a
            // run crossing regions can get different offsets.
            ptPos = ptmShifts[cache_regh_i[iPointStIndex]];
            _DefectInfo.ptPosInspSt.X += ptPos.X;
            _DefectInfo.ptPosInspSt.Y += ptPos.Y;
            BoundaryProtectionPoint(ref _DefectInfo.ptPosInspSt, infoInsp.width, infoInsp.height);

            ptPos = ptmShifts[cache_regh_i[iPointIndex]];
            _DefectInfo.ptPosInspCen.X += ptPos.X;
            _DefectInfo.ptPosInspCen.Y += ptPos.Y;
            BoundaryProtectionPoint(ref _DefectInfo.ptPosInspCen, infoInsp.width, infoInsp.height);

            ptPos = ptmShifts[cache_regh_i[iPointEdIndex]];
            _DefectInfo.ptPosInspEd.X += ptPos.X;
            _DefectInfo.ptPosInspEd.Y += ptPos.Y;
            BoundaryProtectionPoint(ref _DefectInfo.ptPosInspEd, infoInsp.width, infoInsp.height);


            _DefectInfo.eType = eType;
            _DefectInfo.iLength = iLength;
            _DefectInfo.fArea = fArea;
            _DefectInfo.bAvg = bAvg;
            _DefectInfo.fWidth = fWidth;
            _DefectInfo.fRate = fRate;
            DefectList.Add(_DefectInfo);
        }

        /// <summary>
        /// Writes the whole defect list as one XML document, creating or truncating the file at
        /// sSavePath.
        /// </summary>
        public static void DefectSerializeXML(List<DEFECTINFO> defectList, string sSavePath)
        {
            using (FileStream fs = new FileStream(sSavePath, FileMode.Create))
            {
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(List<DEFECTINFO>));
                xs.Serialize(fs, defectList);
                fs.Close();
            }
        }

        /// <summary>
        /// Reads back a list written by DefectSerializeXML. A missing file or XML that does not
        /// match List&lt;DEFECTINFO&gt; throws.
        /// </summary>
        public static List<DEFECTINFO> DefectDeSerializeXML(string sFilePath)
        {
            List<DEFECTINFO> lstDefect = null;
            using (FileStream fs = new FileStream(sFilePath, FileMode.Open))
            {
                System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(typeof(List<DEFECTINFO>));
                lstDefect = (List<DEFECTINFO>)xs.Deserialize(fs);
                fs.Close();
            }
            return lstDefect;
        }

        /// <summary>
        /// Allocating overload: it makes an 8-bit work image with infoCAM's layout and a
        /// zeroed-on-use 16-bit scratch image, runs the full learning with match-region search and
        /// gauge extension on and data reduction off, then frees both.
        /// </summary>
        public static void CAMLineLearning(ImgInfo infoCAM, ImgInfo infoMask, ImgInfo infoMap, ref OpenShort.LINEINFO lineinfo)
        {
            try
            {
                ImgInfo infoBuffer = new ImgInfo();
                infoBuffer.CopyImgInfo(infoCAM);
                // The allocation uses the copied rowpitch times height, so this buffer has the
                // same geometry that the size check in the worker overload compares against.
                infoBuffer.pImgMem = Marshal.AllocHGlobal(infoBuffer.rowpitch * infoBuffer.height);

                ImgInfo infoBuffer16 = new ImgInfo();
                infoBuffer16.bROI = false;  //Learn 시 Buffer의 Roi에 의해 dir*라인들이 mask되는 문제 방지
                infoBuffer16.bitPerPixel = 16;
                // The 16-bit scratch needs two bytes per pixel, so width * 2 exactly meets the
                // worker's minimum rowpitch check.
                infoBuffer16.rowpitch = infoCAM.width * 2;
                infoBuffer16.width = infoCAM.width;
                infoBuffer16.height = infoCAM.height;
                infoBuffer16.pImgMem = Marshal.AllocHGlobal(infoBuffer16.rowpitch * infoBuffer16.height);

                CAMLineLearning(infoCAM, infoMask, infoMap, infoBuffer, infoBuffer16, ref lineinfo, true, true, false);

                // The unmanaged blocks are freed here explicitly before Dispose, because they were
                // allocated with AllocHGlobal in this method.
                Marshal.FreeHGlobal(infoBuffer.pImgMem);
                infoBuffer.Dispose();
                Marshal.FreeHGlobal(infoBuffer16.pImgMem);
                infoBuffer16.Dispose();
            }
            catch (Exception _Err)
            {
                throw _Err;
            }
        }

        /// <summary>
        /// Learns line data in two passes over shared work buffers: horizontal lines fill ph, wdh,
        /// blwh, regh and fexth, then vertical lines fill pv, wdv, blwv, regv and fextv. Each pass
        /// clears both buffers, scans the CAM image under the mask, joins end points, labels blobs
        /// and extracts centre points and widths against the region map. It then derives angles and
        /// widths, and finally the gauge extension.
        /// </summary>
        public static void CAMLineLearning(ImgInfo infoCAM, ImgInfo infoMask, ImgInfo infoMap, ImgInfo infoBuf, ImgInfo infoBuf16, ref OpenShort.LINEINFO lineinfo,
                                                    bool bForceSearchMatchRegion = true, bool bLearnGaugeExt = true, bool reduceLearnData = false)
        {
            // The buffers are reused row by row with infoCAM's pitch, so the 8-bit buffer must
            // match exactly and the 16-bit one must be at least two bytes per pixel wide and as
            // tall as the image.
            if (infoBuf.width != infoCAM.width || infoBuf.height != infoCAM.height || infoBuf.rowpitch != infoCAM.rowpitch
                || infoBuf16.rowpitch < infoCAM.width * 2 || infoBuf16.height < infoCAM.height)
            {
                // When the caller's buffers do not fit, work falls back to the allocating
                // overload, which builds buffers from infoCAM and calls back here. The caller's
                // match-search, gauge and reduction flags are not forwarded; that overload always
                // uses true, true, false.
                CAMLineLearning(infoCAM, infoMask, infoMap, ref lineinfo);
                return;
            }

            UTBlob _UTBlobWork = new UTBlob();
            UTBlob _UTBlobWork2 = new UTBlob();
            try
            {
                // iBufferSize is reset once and then passed by ref to both the horizontal and
                // vertical CenterLinePointAndWidth calls, so both passes work on the same running
                // value.
                lineinfo.iBufferSize = 0;

                IntPtr pBuffer = infoBuf16.pImgMem;
                // The byte count is computed in 64 bits so that rowpitch times height cannot
                // overflow int on large images.
                UIntPtr iNumBytes = (UIntPtr)((Int64)infoBuf16.rowpitch * infoBuf.height);

                // Both buffers must start at zero before each scan, because the scan and end-point
                // steps write into them and leftover data from an earlier pass would be labelled
                // as lines.
                ImgOper8.ImgCopy((byte)0, infoBuf);
                WinAPI.MemSet(pBuffer, 0, iNumBytes);
                CenterLineScanMaskH(infoCAM, infoMask, infoBuf, ref pBuffer);
                EndPointConnection(infoBuf);

                _UTBlobWork.SetAreaLowThreshold(10);
                _UTBlobWork.SetThreshold((byte)128);
                // Blobs are built from pixels at or above threshold 128, and objects under 10
                // pixels of area are dropped before centre points are taken.
                _UTBlobWork.BuildObjects(infoBuf, false);

                CenterLinePointAndWidth(infoBuf, _UTBlobWork, 'H', pBuffer, infoMap.pImgMem, bForceSearchMatchRegion, reduceLearnData, ref lineinfo.ph, ref lineinfo.wdh, ref lineinfo.blwh, ref lineinfo.regh, ref lineinfo.iBufferSize);

                // CAMLineAngleWidthH receives lineinfo by ref and runs before CAMLineGaugeExt,
                // which reads lineinfo.dirh and wdh, so these two calls must keep this order.
                CAMLineAngleWidthH(infoCAM, ref lineinfo);
                CAMLineGaugeExt(infoCAM, infoBuf, bLearnGaugeExt, lineinfo.ph, lineinfo.dirh, lineinfo.wdh, ref lineinfo.fexth);

                // The vertical pass reuses the same buffers, so they are cleared again to remove
                // the horizontal scan's output.
                ImgOper8.ImgCopy((byte)0, infoBuf);
                WinAPI.MemSet(pBuffer, 0, iNumBytes);
                CenterLineScanMaskV(infoCAM, infoMask, infoBuf, ref pBuffer);
                EndPointConnection(infoBuf);

                // A second blob object is used for the vertical labelling, and both are disposed
                // in finally even when a step throws.
                _UTBlobWork2.SetAreaLowThreshold(10);
                _UTBlobWork2.SetThreshold((byte)128);
                _UTBlobWork2.BuildObjects(infoBuf, false);
                CenterLinePointAndWidth(infoBuf, _UTBlobWork2, 'V', pBuffer, infoMap.pImgMem, bForceSearchMatchRegion, reduceLearnData, ref lineinfo.pv, ref lineinfo.wdv, ref lineinfo.blwv, ref lineinfo.regv, ref lineinfo.iBufferSize);
                CAMLineAngleWidthV(infoCAM, ref lineinfo);
                CAMLineGaugeExt(infoCAM, infoBuf, bLearnGaugeExt, lineinfo.pv, lineinfo.dirv, lineinfo.wdv, ref lineinfo.fextv);

            }
            catch (Exception _Err)
            {
                throw _Err;
            }
            finally
            {// 메모리 해제
                _UTBlobWork.Dispose();
                _UTBlobWork2.Dispose();
            }
        }


        /// <summary>
        /// Same allocate, learn and free sequence as the map-image overload, but the region map is
        /// a plain int array and the worker takes no extra flags.
        /// </summary>
        public static void CAMLineLearning(ImgInfo infoCAM, ImgInfo infoMask, int[] imMap, ref OpenShort.LINEINFO lineinfo)
        {
            try
            {
                ImgInfo infoBuffer = new ImgInfo();
                infoBuffer.CopyImgInfo(infoCAM);
                infoBuffer.pImgMem = Marshal.AllocHGlobal(infoBuffer.rowpitch * infoBuffer.height);

                ImgInfo infoBuffer16 = new ImgInfo();
                infoBuffer16.bROI = false;
                infoBuffer16.bitPerPixel = 16;
                infoBuffer16.rowpitch = infoCAM.width * 2;
                infoBuffer16.width = infoCAM.width;
                infoBuffer16.height = infoCAM.height;
                infoBuffer16.pImgMem = Marshal.AllocHGlobal(infoBuffer16.rowpitch * infoBuffer16.height);

                CAMLineLearning(infoCAM, infoMask, imMap, infoBuffer, infoBuffer16, ref lineinfo);

                Marshal.FreeHGlobal(infoBuffer.pImgMem);
                infoBuffer.Dispose();
                Marshal.FreeHGlobal(infoBuffer16.pImgMem);
                infoBuffer16.Dispose();
            }
            catch (Exception _Err)
            {
                throw _Err;
            }
        }

        /// <summary>
        /// Int-map worker. Unlike the image-map version, it sets no blob threshold, passes no
        /// match-search or reduction flags, and computes no gauge extension, so fexth and fextv are
        /// left untouched.
        /// </summary>
        public static void CAMLineLearning(ImgInfo infoCAM, ImgInfo infoMask, int[] imMap, ImgInfo infoBuf, ImgInfo infoBuf16, ref OpenShort.LINEINFO lineinfo)
        {
            if (infoBuf.width != infoCAM.width || infoBuf.height != infoCAM.height || infoBuf.rowpitch != infoCAM.rowpitch
                || infoBuf16.rowpitch < infoCAM.width * 2 || infoBuf16.height < infoCAM.height)
            {
                // Mismatched buffers are replaced by ones the allocating overload builds from
                // infoCAM, and work then comes back here.
                CAMLineLearning(infoCAM, infoMask, imMap, ref lineinfo);
                return;
            }

            UTBlob _UTBlobWork = new UTBlob();
            UTBlob _UTBlobWork2 = new UTBlob();
            try
            {
                lineinfo.iBufferSize = 0;

                IntPtr pBuffer = infoBuf16.pImgMem;
                UIntPtr iNumBytes = (UIntPtr)((Int64)infoBuf16.rowpitch * infoBuf.height);

                ImgOper8.ImgCopy((byte)0, infoBuf);
                WinAPI.MemSet(pBuffer, 0, iNumBytes);
                CenterLineScanMaskH(infoCAM, infoMask, infoBuf, ref pBuffer);
                EndPointConnection(infoBuf);

                _UTBlobWork.SetAreaLowThreshold(10);
                _UTBlobWork.BuildObjects(infoBuf, false);
                CenterLinePointAndWidth(infoBuf, _UTBlobWork, 'H', pBuffer, imMap, ref lineinfo.ph, ref lineinfo.wdh, ref lineinfo.blwh, ref lineinfo.regh, ref lineinfo.iBufferSize);
                CAMLineAngleWidthH(infoCAM, ref lineinfo);

                ImgOper8.ImgCopy((byte)0, infoBuf);
                WinAPI.MemSet(pBuffer, 0, iNumBytes);
                CenterLineScanMaskV(infoCAM, infoMask, infoBuf, ref pBuffer);
                EndPointConnection(infoBuf);

                _UTBlobWork2.SetAreaLowThreshold(10);
                _UTBlobWork2.BuildObjects(infoBuf, false);
                CenterLinePointAndWidth(infoBuf, _UTBlobWork2, 'V', pBuffer, imMap, ref lineinfo.pv, ref lineinfo.wdv, ref lineinfo.blwv, ref lineinfo.regv, ref lineinfo.iBufferSize);
                CAMLineAngleWidthV(infoCAM, ref lineinfo);
            }
            catch (Exception _Err)
            {
                throw _Err;
            }
            finally
            {// 메모리 해제
                _UTBlobWork.Dispose();
                _UTBlobWork2.Dispose();
            }
        }

        /// <summary>
        /// Fills a 16-bit label image in which each pixel of rectangle k holds k + 1, so 0 marks
        /// pixels outside every rectangle. Where rectangles overlap, the later one wins.
        /// </summary>
        public static bool AreaMapTable(List<Rectangle> lstRecs, int iExt, int iWd, int iHt, ref ImgInfo infoMap)
        {
            try
            {
                // The map must already be 16-bit and exactly iWd by iHt. Otherwise nothing is
                // written and false is returned.
                if (infoMap.bitPerPixel != 16 || infoMap.GetWidth() != iWd || infoMap.GetHeight() != iHt)
                    return false;

                ImgOper16.ImgCopy((UInt16)0, infoMap);

                Rectangle recInt = new Rectangle();

                unsafe
                {
                    UInt16* pMap = (UInt16*)infoMap.pImgMem;

                    for (int k = 0; k < lstRecs.Count; k++)
                    {
                        recInt = lstRecs[k];
                        int l = recInt.Left;
                        int r = recInt.Right;
                        int t = recInt.Top;
                        int b = recInt.Bottom;

                        // Edges within iExt of the image border are pushed out to the border. For
                        // example, with iExt 10 and iWd 1000, a rectangle spanning X 8..995 is
                        // written over X 0..1000.
                        if (l <= iExt)
                            l = 0;
                        if (t <= iExt)
                            t = 0;

                        if (r >= iWd - iExt)
                            r = iWd;
                        if (b >= iHt - iExt)
                            b = iHt;

                        // Indexing assumes a packed row of iWd pixels. tempidx keeps the start of
                        // the current row so that each new row restarts at column l one row lower.
                        int startidx = t * iWd + l;
                        int tempidx = startidx;
                        for (int Y = t; Y < b; Y++)
                        {
                            for (int X = l; X < r; X++)
                            {
                                pMap[startidx++] = (UInt16)(k + 1);
                            }
                            tempidx += iWd;
                            startidx = tempidx;
                        }
                    }
                }
                return true;
            }
            catch (Exception _Err)
            {
                throw _Err;
            }
        }

        /// <summary>
        /// Int-array variant of the label map with the same border snapping, but each cell holds
        /// the 0-based index k. A cleared cell and a cell of the first rectangle therefore both
        /// read 0.
        /// </summary>
        public static void AreaMapTable(List<Rectangle> lstRecs, int iExt, int iWd, int iHt, ref int[] imMap)
        {
            try
            {
                // Clearing first means cells not covered by any rectangle keep 0.
                Array.Clear(imMap, 0, imMap.Length);
                Rectangle recInt = new Rectangle();

                for (int k = 0; k < lstRecs.Count; k++)
                {
                    recInt = lstRecs[k];
                    int l = recInt.Left;
                    int r = recInt.Right;
                    int t = recInt.Top;
                    int b = recInt.Bottom;

                    if (l <= iExt)
                        l = 0;
                    if (t <= iExt)
                        t = 0;

                    if (r >= iWd - iExt)
                        r = iWd;
                    if (b >= iHt - iExt)
                        b = iHt;

                    int startidx = t * iWd + l;
                    int tempidx = startidx;
                    for (int Y = t; Y < b; Y++)
                    {
                        for (int X = l; X < r; X++)
                        {
                            imMap[startidx++] = k;
                        }
                        tempidx += iWd;
                        startidx = tempidx;
                    }
                }
            }
            catch (Exception _Err)
            {
                throw _Err;
            }
        }

        /// <summary>
        /// Finds piece rectangles by thresholding the image's two projection profiles and grouping
        /// bright runs separated by wide dark gaps. Each profile is cut into segments of the piece
        /// size, and a segment's own minimum is the threshold for it. Rising and falling crossings
        /// give run starts (list 1) and run ends (list 2). Neighbouring runs whose gap is under 30
        /// are merged into one piece. Every rectangle is then clipped to stay iExt away from the
        /// image border.
        /// </summary>
        public static void CAMROIDefine(ImgInfo infoCAM, int iPcsWd, int iPcsHt, int iExt, ref List<Rectangle> lstRecPcs)
        {
            UTVector _UTVectorCol = new UTVector();    // CAM 이미지 Column Projection
            UTVector _UTVectorRow = new UTVector();    // CAM 이미지 Row Projectrion
            try
            {
                // The output list is emptied first, so the single-rectangle fallbacks below see
                // Count == 0 unless pieces were added in this call.
                lstRecPcs.Clear();

                Projection.UTImgProjectOnAColumn(infoCAM, _UTVectorCol);
                int iNumProjectionDataH = _UTVectorCol.GetNumElements();
                // The column projection is cut into iLengthH whole segments of iPcsHt values plus
                // a remainder. An iPcsHt of 0 throws here, and the error is shown and rethrown.
                int iLengthH = iNumProjectionDataH / iPcsHt, iPrjIdx = 0;
                int i, iPcsMinVal, iPrjH_MinVal, iNumPCB_W = iPrjIdx, iNumPCB_H;
                int[] iPrjH = new int[iNumProjectionDataH];
                List<int> iListPointH1 = new List<int>();    // CAM 이미지 왼쪽 부터 감시하며 임계치보다 높은 값들의 인덱스 저장
                List<int> iListPointH2 = new List<int>();    // CAM 이미지 오른쪽 부터 감시하며 임계치보다 높은 값들의 인덱스 저장
                List<int> iListThreshH = new List<int>();    // PCS display의 Projection 별 Min 값을 저장

                // Each segment's threshold is its minimum value, so every segment contains at
                // least one value that is not above its own threshold.
                for (iNumPCB_H = 0; iNumPCB_H < iLengthH; iNumPCB_H++)
                {
                    iPcsMinVal = Byte.MaxValue;
                    for (i = 0; i < iPcsHt; i++)
                    {
                        iPrjH[iPrjIdx] = _UTVectorCol.GetElement(iPrjIdx);
                        if (iPrjH[iPrjIdx] < iPcsMinVal)
                            iPcsMinVal = iPrjH[iPrjIdx];
                        iPrjIdx++;
                    }
                    iListThreshH.Add(iPcsMinVal); //PCB row 방향으로 테스트 통과하여 시작 지점 반사된 threshold값
                }

                // A leftover tail shorter than iPcsHt gets its own minimum, so a threshold exists
                // for every index the crossing scan can reach.
                if (iPrjIdx < iNumProjectionDataH)
                {
                    iPcsMinVal = Byte.MaxValue;
                    while (iPrjIdx < iNumProjectionDataH)
                    {
                        iPrjH[iPrjIdx] = _UTVectorCol.GetElement(iPrjIdx);
                        if (iPrjH[iPrjIdx] < iPcsMinVal)
                            iPcsMinVal = iPrjH[iPrjIdx];
                        iPrjIdx++;
                    }
                    iListThreshH.Add(iPcsMinVal);
                }

                iPrjH_MinVal = iListThreshH[0];
                int iPrevProj = iPrjH[0];
                iPrjIdx = 1;
                iNumPCB_H = 0;
                // row 방향으로 테스트하며 시작지점을 기억시켜 둔다
                if (iPrjH[0] > iListThreshH[0]) iListPointH1.Add(0);

                // A start is recorded where the value rises above the current threshold from at or
                // below it, and an end where it falls back to or below it. Values are compared
                // with the threshold of the segment the index is in.
                while (iPrjIdx < iNumProjectionDataH)
                {
                    if (iPrjH[iPrjIdx] > iPrjH_MinVal && iPrevProj <= iPrjH_MinVal)
                        iListPointH1.Add(iPrjIdx);
                    else if (iPrjH[iPrjIdx] <= iPrjH_MinVal && iPrevProj > iPrjH_MinVal)
                        iListPointH2.Add(iPrjIdx);
                    iPrevProj = iPrjH[iPrjIdx];
                    iPrjIdx++;
                    // At each segment boundary the scan moves to the next segment's threshold. The
                    // bounds check stops it from reading past the last list entry.
                    if (iPrjIdx % iPcsHt == 0 && iPrjIdx < iNumProjectionDataH)
                    {
                        iPrjH_MinVal = iListThreshH[++iNumPCB_H];
                    }
                }
                // A run still bright at the last index is closed there, so starts and ends stay
                // paired.
                if (iPrjH[iNumProjectionDataH - 1] > iListThreshH[iListThreshH.Count - 1])
                    iListPointH2.Add(iNumProjectionDataH - 1);
                
                // The row projection is handled the same way, with segments of iPcsWd. Its runs
                // become the X and Width of the pieces, while the column runs gave Y and Height.
                Projection.UTImgProjectOnARow(infoCAM, _UTVectorRow);
                int iNumProjectionDataV = _UTVectorRow.GetNumElements();
                int iLengthV = iNumProjectionDataV / iPcsWd;
                iPrjIdx = 0;
                int iPrjV_MinVal;
                int[] iPrjV = new int[iNumProjectionDataV];
                List<int> iListPointV1 = new List<int>();
                List<int> iListPointV2 = new List<int>();
                List<int> iListThreshV = new List<int>();

                for (iNumPCB_W = 0; iNumPCB_W < iLengthV; iNumPCB_W++)
                {
                    iPcsMinVal = Byte.MaxValue;
                    for (i = 0; i < iPcsWd; i++)
                    {
                        iPrjV[iPrjIdx] = _UTVectorRow.GetElement(iPrjIdx);
                        if (iPrjV[iPrjIdx] < iPcsMinVal)
                            iPcsMinVal = iPrjV[iPrjIdx];
                        iPrjIdx++;
                    }
                    iListThreshV.Add(iPcsMinVal);
                }

                if (iPrjIdx < iNumProjectionDataV)
                {
                    iPcsMinVal = Byte.MaxValue;
                    while (iPrjIdx < iNumProjectionDataV)
                    {
                        iPrjV[iPrjIdx] = _UTVectorRow.GetElement(iPrjIdx);
                        if (iPrjV[iPrjIdx] < iPcsMinVal)
                            iPcsMinVal = iPrjV[iPrjIdx];
                        iPrjIdx++;
                    }
                    iListThreshV.Add(iPcsMinVal);
                }
                
                iPrjV_MinVal = iListThreshV[0];
                iPrevProj = iPrjV[0];
                iPrjIdx = 1;
                iNumPCB_W = 0;
                if (iPrjV[0] > iListThreshV[0])
                    iListPointV1.Add(0);
                while (iPrjIdx < iNumProjectionDataV)
                {
                    if (iPrjV[iPrjIdx] > iPrjV_MinVal && iPrevProj <= iPrjV_MinVal)
                        iListPointV1.Add(iPrjIdx);
                    else if (iPrjV[iPrjIdx] <= iPrjV_MinVal && iPrevProj > iPrjV_MinVal)
                        iListPointV2.Add(iPrjIdx);
                    iPrevProj = iPrjV[iPrjIdx];
                    iPrjIdx++;
                    if (iPrjIdx % iPcsWd == 0 && iPrjIdx < iNumProjectionDataV)
                    {
                        iPrjV_MinVal = iListThreshV[++iNumPCB_W];
                    }
                }
                if (iPrjV[iNumProjectionDataV - 1] > iListThreshV[iListThreshV.Count - 1])
                    iListPointV2.Add(iNumProjectionDataV - 1);

                // Unpaired or missing runs give no usable grid, so the result is one rectangle
                // inset by iExt on every side. For example, a 1000x800 image with iExt 20 gives
                // (20, 20, 960, 760).
                if (iListPointH2.Count != iListPointH1.Count || iListPointV2.Count != iListPointV1.Count
                    || iListPointH1.Count == 0 || iListPointV1.Count == 0)
                {
                    if (lstRecPcs.Count == 0 && infoCAM.width > iExt * 2 && infoCAM.height > iExt * 2)
                        lstRecPcs.Add(new Rectangle(iExt, iExt, infoCAM.width - iExt * 2, infoCAM.height - iExt * 2));
                    return;
                }
                
                i = iNumPCB_W = 0;
                int iClusterIndH, w, h, iClusterIndV;
                // Dif is the smallest dark gap, in profile positions, that separates two pieces.
                // Shorter gaps are treated as part of the same piece.
                int Dif = 30;
                Rectangle RectClus = new Rectangle();

                // Worked example for the vertical grouping: with starts [10, 50, 300], ends [40,
                // 250, 600] and iExt 20, the gap at index 1 is 50 - 40 = 10 and is merged. At
                // index 2 the gap is 300 - 250 = 50 and 250 > 20, so a row from Y 10 with height
                // 240 is emitted. The final block then covers Y 300 to 600.
                for (int Hclusidx = 1; Hclusidx < iListPointH1.Count; Hclusidx++)
                {
                    // An end before its own start makes the method return at once with whatever
                    // rectangles are already listed, and the fallback at the end is not reached.
                    if (iListPointH2[Hclusidx] - iListPointH1[Hclusidx] < 0)
                        return;
                    if (iListPointH1[Hclusidx] - iListPointH2[Hclusidx - 1] >= Dif && iListPointH2[Hclusidx - 1] > iExt)
                    {
                        // The row spans from the first run of the current cluster (index i) to the
                        // end of the run just before the gap.
                        h = iListPointH2[Hclusidx - 1] - iListPointH1[i];
                        iClusterIndH = i;
                    }
                    else
                        continue;

                    iNumPCB_W = 0;
                    RectClus.Y = iListPointH1[iClusterIndH];
                    RectClus.Height = h;
                    // The same gap rule splits the row into column pieces. iNumPCB_W plays the
                    // role that i plays for rows, holding the first run of the current column
                    // cluster.
                    for (int Vclusidx = 1; Vclusidx < iListPointV1.Count; Vclusidx++)
                    {
                        if (iListPointV2[Vclusidx] - iListPointV1[Vclusidx] < 0)
                            return;
                        if (iListPointV1[Vclusidx] - iListPointV2[Vclusidx - 1] >= Dif && iListPointV2[Vclusidx - 1] > iExt)
                        {
                            w = iListPointV2[Vclusidx - 1] - iListPointV1[iNumPCB_W];
                            iClusterIndV = iNumPCB_W;
                        }
                        else
                            continue;
                        RectClus.X = iListPointV1[iClusterIndV];
                        RectClus.Width = w;

                        // Clipping keeps iExt pixels clear of every edge. For example, X 5 and
                        // Width 100 with iExt 20 becomes X 20 and Width 85. With image width 1000,
                        // X 900 and Width 95 gives Right + iExt = 1015, so Width drops by 15 to
                        // 80.
                        if (RectClus.X < iExt)
                        {
                            RectClus.Width -= iExt - RectClus.X;
                            RectClus.X = iExt;
                        }
                        if (RectClus.Y < iExt)
                        {
                            RectClus.Height -= iExt - RectClus.Y;
                            RectClus.Y = iExt;
                        }
                        if (RectClus.Right + iExt >= infoCAM.width)
                            RectClus.Width -= RectClus.Right + iExt - infoCAM.width;
                        if (RectClus.Bottom + iExt >= infoCAM.height)
                            RectClus.Height -= RectClus.Bottom + iExt - infoCAM.height;

                        // The next column cluster starts after this gap even when this piece is
                        // dropped for a negative size.
                        iNumPCB_W = Vclusidx;
                        if (RectClus.Width < 0 || RectClus.Height < 0)
                            continue;

                        lstRecPcs.Add(RectClus);
                    }

                    // The columns after the last wide gap form the row's final piece, from that
                    // cluster's first start to the last run end.
                    if (iListPointV1[iNumPCB_W] + iExt < infoCAM.width)
                    {
                        RectClus.X = iListPointV1[iNumPCB_W];
                        RectClus.Width = iListPointV2[iListPointV1.Count - 1] - iListPointV1[iNumPCB_W];
                        RectClus.Y = iListPointH1[iClusterIndH];
                        RectClus.Height = h;

                        if (RectClus.X < iExt)
                        {
                            RectClus.Width -= iExt - RectClus.X;
                            RectClus.X = iExt;
                        }
                        if (RectClus.Y < iExt)
                        {
                            RectClus.Height -= iExt - RectClus.Y;
                            RectClus.Y = iExt;
                        }
                        if (RectClus.Right + iExt >= infoCAM.width)
                            RectClus.Width -= RectClus.Right + iExt - infoCAM.width;
                        if (RectClus.Bottom + iExt >= infoCAM.height)
                            RectClus.Height -= RectClus.Bottom + iExt - infoCAM.height;
                        // A piece clipped to a negative size is dropped, but the next piece row
                        // still starts after this gap.
                        if (RectClus.Width >= 0 && RectClus.Height >= 0)
                            lstRecPcs.Add(RectClus);
                    }
                    // Only a row emitted at a wide gap moves i, so merged runs stay in the current
                    // cluster.
                    i = Hclusidx;
                }

                iNumPCB_W = 0;
                // The runs after the last wide vertical gap form the bottom row, reaching to the
                // last run end, and are split into columns the same way.
                if (iListPointH1[i] + iExt < infoCAM.height)
                {
                    for (int Vclusidx = 1; Vclusidx < iListPointV1.Count; Vclusidx++)
                    {
                        if (iListPointV2[Vclusidx] - iListPointV1[Vclusidx] < 0)
                            return;
                        if (iListPointV1[Vclusidx] - iListPointV2[Vclusidx - 1] >= Dif && iListPointV2[Vclusidx - 1] > iExt)
                        {
                            w = iListPointV2[Vclusidx - 1] - iListPointV1[iNumPCB_W];
                            iClusterIndV = iNumPCB_W;
                        }
                        else
                            continue;
                        RectClus.X = iListPointV1[iClusterIndV];
                        RectClus.Width = w;
                        RectClus.Y = iListPointH1[i];
                        RectClus.Height = iListPointH2[iListPointH1.Count - 1] - iListPointH1[i];

                        if (RectClus.X < iExt)
                        {
                            RectClus.Width -= iExt - RectClus.X;
                            RectClus.X = iExt;
                        }
                        if (RectClus.Y < iExt)
                        {
                            RectClus.Height -= iExt - RectClus.Y;
                            RectClus.Y = iExt;
                        }
                        if (RectClus.Right + iExt >= infoCAM.width)
                            RectClus.Width -= RectClus.Right + iExt - infoCAM.width;
                        if (RectClus.Bottom + iExt >= infoCAM.height)
                            RectClus.Height -= RectClus.Bottom + iExt - infoCAM.height;

                        iNumPCB_W = Vclusidx;
                        if (RectClus.Width < 0 || RectClus.Height < 0)
                            continue;

                        lstRecPcs.Add(RectClus);
                    }

                    if (iListPointV1[iNumPCB_W] + iExt < infoCAM.width)
                    {
                        RectClus.X = iListPointV1[iNumPCB_W];
                        RectClus.Width = iListPointV2[iListPointV1.Count - 1] - iListPointV1[iNumPCB_W];
                        RectClus.Y = iListPointH1[i];
                        RectClus.Height = iListPointH2[iListPointH1.Count - 1] - iListPointH1[i];

                        if (RectClus.X < iExt)
                        {
                            RectClus.Width -= iExt - RectClus.X;
                            RectClus.X = iExt;
                        }
                        if (RectClus.Y < iExt)
                        {
                            RectClus.Height -= iExt - RectClus.Y;
                            RectClus.Y = iExt;
                        }
                        if (RectClus.Right + iExt >= infoCAM.width)
                            RectClus.Width -= RectClus.Right + iExt - infoCAM.width;
                        if (RectClus.Bottom + iExt >= infoCAM.height)
                            RectClus.Height -= RectClus.Bottom + iExt - infoCAM.height;
                        // Here a piece of zero width or height is dropped as well, while the
                        // earlier checks keep zero-size rectangles.
                        if (RectClus.Width > 0 && RectClus.Height > 0)
                            lstRecPcs.Add(RectClus);
                    }
                }
                // If no piece survived clipping, the inset whole-image rectangle is used instead.
                if (lstRecPcs.Count == 0 && infoCAM.width > iExt * 2 && infoCAM.height > iExt * 2)
                    lstRecPcs.Add(new Rectangle(iExt, iExt, infoCAM.width - iExt * 2, infoCAM.height - iExt * 2));

            }
            catch (Exception _Err)
            {
                // The error is displayed through ShowException and then rethrown, and the
                // projection vectors are still disposed in finally.
                ShowException(_Err);
                throw _Err;
            }
            finally
            {// 메모리 해제
                _UTVectorCol.Dispose();
                _UTVectorRow.Dispose();
            }
        }

    }
}
