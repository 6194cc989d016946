/*
 * Estimates the x and y offset between a reference image and an inspected image by comparing
 * one-dimensional projections of each. Learn stores the reference row and column projections in hv
 * and vv. Each Align call projects the inspected image into hvd and vvd, picks a scratch buffer
 * large enough for the work, and hands off to CorrAlign. CorrAlign lays the four profiles out as
 * 8-bit single-row images in that buffer and correlates reference against inspected profile in
 * each direction with Misc.UTCorrelation. The position of the highest correlation becomes the
 * shift, and Align always compares against what the most recent Learn call stored.
 */
using System;
using System.Runtime.InteropServices;

using UTCommonDOTNET;
using UTImgProc;

namespace CyroTec
{
    public class CorrelationAlign : IDisposable
    {
        /// <summary>
        /// Byte count currently allocated at imgptr; 0 while nothing is allocated, and Align only
        /// ever raises it.
        /// </summary>
        private int bufferSize = 0; //inspected mem size.
        /// <summary>
        /// Scratch buffer from Marshal.AllocHGlobal owned by this instance; it is replaced when too
        /// small and released by Dispose or the finalizer.
        /// </summary>
        private IntPtr imgptr = IntPtr.Zero; // image manager memory.

        /// <summary>
        /// Reference row (hv) and column (vv) projections, written by Learn and read by every later
        /// Align.
        /// </summary>
        private UTVector hv = new UTVector();
        private UTVector vv = new UTVector();

        /// <summary>
        /// Inspected-image projections, overwritten on each Align call.
        /// </summary>
        private UTVector hvd = new UTVector();
        private UTVector vvd = new UTVector();

        /// <summary>
        /// Image descriptors rebuilt on every CorrAlign call; they point into the scratch buffer
        /// rather than owning memory.
        /// </summary>
        private ImgInfo hvinfo = new ImgInfo();
        private ImgInfo hvdinfo = new ImgInfo();
        private ImgInfoF hvdstinfo = new ImgInfoF();

        private ImgInfo vvinfo = new ImgInfo();
        private ImgInfo vvdinfo = new ImgInfo();
        private ImgInfoF vvdstinfo = new ImgInfoF();


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        /// <summary>
        /// Managed vectors are released only on the explicit Dispose path, while the unmanaged
        /// buffer is freed on both paths; the disposed flag turns later calls into no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    hv.Dispose();
                    vv.Dispose();
                    hvd.Dispose();
                    vvd.Dispose();
                }

                if (imgptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(imgptr);
                imgptr = IntPtr.Zero;


                bufferSize = 0;
                this.disposed = true;
            }
        }

        ~CorrelationAlign()
        {
            Dispose(false);
        }


        /// <summary>
        /// Both projections should come from the same reference image, since Align pairs hv with
        /// hvd and vv with vvd.
        /// </summary>
        public void Learn(ImgInfo srcInfo)
        {
            try
            {
                Projection.UTImgProjectOnARow(srcInfo, hv);
                Projection.UTImgProjectOnAColumn(srcInfo, vv);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public float Align(ImgInfo inspInfo,ref int shiftx, ref int shifty)
        {
            // Passes no external buffer, so the internal scratch buffer is always used.
            return Align(inspInfo, ref shiftx, ref shifty, IntPtr.Zero, 0);
        }

        public float Align(ImgInfo inspInfo, ref int shiftx, ref int shifty, IntPtr outMem, long OutMemSize)
        {
            try
            {
                Projection.UTImgProjectOnARow(inspInfo, hvd);
                Projection.UTImgProjectOnAColumn(inspInfo, vvd);

                // calculate buffer size
                int mod32W1 = ((hv.GetNumElements() >> 5) + 2) << 5;
                // Each length is rounded down to a multiple of 32 and padded by two more blocks:
                // 100 elements give ((100>>5)+2)<<5 = 160, always more than the element count
                // itself.
                int mod32H1 = ((vv.GetNumElements() >> 5) + 2) << 5;

                // Twelve bytes per element slot matches the layout CorrAlign writes, which ends at
                // 12 times the longest profile length.
                int size1 = Math.Max(mod32H1, mod32W1) * 12;

                int mod32W2 = ((hvd.GetNumElements() >> 5) + 2) << 5;
                int mod32H2 = ((vvd.GetNumElements() >> 5) + 2) << 5;

                int size2 = Math.Max(mod32H2, mod32W2) * 12;

                int rtSize = Math.Max(size1, size2);


                // A caller buffer is used only when it is non-null and strictly larger than
                // rtSize; otherwise the internal one is used.
                if (outMem != IntPtr.Zero && rtSize < OutMemSize)
                {
                    return CorrAlign(ref shiftx, ref shifty, outMem);
                }

                // The internal buffer only grows, and its old contents are not kept when it is
                // replaced.
                if (rtSize > bufferSize)
                {
                    if (imgptr != IntPtr.Zero)
                        Marshal.FreeHGlobal(imgptr);

                    bufferSize = rtSize;
                    imgptr = Marshal.AllocHGlobal(bufferSize);
                }
                return CorrAlign(ref shiftx, ref shifty, imgptr);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Lays out six regions in memPtr, all measured in extsize, the longest of the four
        /// profiles: reference row at byte 0, inspected row at extsize, row result at 2*extsize
        /// (4*extsize bytes of 32-bit values), reference column at 6*extsize, inspected column at
        /// 7*extsize, and column result from 8*extsize up to 12*extsize. Writes both shifts and
        /// returns the weaker of the two peaks.
        /// </summary>
        unsafe private float CorrAlign(ref int xshift, ref int yshift, IntPtr memPtr)
        {
            try
            {
                // horizontal direction calculation
                hvinfo.width = hv.GetNumElements();
                hvinfo.height = 1;
                hvinfo.rowpitch = hvinfo.width;
                hvinfo.pImgMem = memPtr;
                hvinfo.bitPerPixel = 8;

                // Copies height, bit depth and buffer pointer from hvinfo; only width and pitch
                // change here, and the pointer is moved further down.
                hvdinfo.CopyImgInfo(hvinfo);

                // width of inspinfo
                hvdinfo.width = hvd.GetNumElements();
                hvdinfo.rowpitch = hvdinfo.width;


                // width of reference hv
                int w1 = Math.Max(hvd.GetNumElements(), hv.GetNumElements());

                // width of reference vv
                int h1 = Math.Max(vvd.GetNumElements(), vv.GetNumElements());

                int extsize = Math.Max(h1, w1);

                hvdstinfo.height = 1;
                hvdstinfo.bitPerPixel = 32;
                hvdstinfo.width = extsize;
                // Four bytes per 32-bit element in the result row.
                hvdstinfo.rowpitch = extsize * 4;

                // vertical direction calculation
                vvinfo.CopyImgInfo(hvinfo);
                vvinfo.width = vv.GetNumElements();
                vvinfo.rowpitch = vvinfo.width;

                vvdinfo.CopyImgInfo(hvinfo);
                vvdinfo.width = vvd.GetNumElements();
                vvdinfo.rowpitch = vvdinfo.width;

                // Same shape as the row result; only its pointer differs.
                vvdstinfo.CopyImgInfo(hvdstinfo);


                // Offsets scale with the pointer type: short* plus extsize is 2*extsize bytes and
                // long* plus extsize is 8*extsize bytes. With extsize = 100 the regions start at
                // bytes 100, 200, 600, 700 and 800.
                hvdinfo.pImgMem = new IntPtr((byte*)memPtr + extsize);
                hvdstinfo.pImgMem = new IntPtr((short*)memPtr + extsize);

                vvinfo.pImgMem = new IntPtr((byte*)memPtr + extsize * 6);
                vvdinfo.pImgMem = new IntPtr((byte*)memPtr + extsize * 7);
                vvdstinfo.pImgMem = new IntPtr((long*)memPtr + extsize);

                // Each projection element is converted with a (byte) cast and written as one
                // pixel.
                byte* b1 = (byte*)hvinfo.pImgMem;
                for (int i = 0; i < hv.GetNumElements(); i++, b1++)
                    *b1 = (byte)hv.GetElement(i);

                b1 = (byte*)hvdinfo.pImgMem;
                for (int i = 0; i < hvd.GetNumElements(); i++, b1++)
                    *b1 = (byte)hvd.GetElement(i);

                b1 = (byte*)vvinfo.pImgMem;
                for (int i = 0; i < vv.GetNumElements(); i++, b1++)
                    *b1 = (byte)vv.GetElement(i);

                b1 = (byte*)vvdinfo.pImgMem;
                for (int i = 0; i < vvd.GetNumElements(); i++, b1++)
                    *b1 = (byte)vvd.GetElement(i);


                Misc.UTCorrelation(hvinfo, hvdinfo, hvdstinfo);

                // Candidate shifts run from 0 to length inclusive: a 120-element inspected row
                // against a 100-element reference gives 21 positions. A negative length skips the
                // loop, leaving shift 0 and score 0.
                int length = hvdinfo.width - hvinfo.width;
                float maxData = 0.0f;
                int maxIndex = 0;
                float* pt1 = (float*)hvdstinfo.pImgMem;
                for (int i = 0; i <= length; i++)
                {
                    // Only values strictly above zero win, and a tie keeps the earlier index; with
                    // no positive value the shift stays 0.
                    if (*pt1 > maxData)
                    {
                        maxData = *pt1;
                        maxIndex = i;
                    }
                    pt1++;
                }
                // Keeps the row peak before maxData is reused for the column pass.
                float temp = maxData;



                Misc.UTCorrelation(vvinfo, vvdinfo, vvdstinfo);

                length = vvdinfo.width - vvinfo.width;
                maxData = 0.0f;
                int maxIndex2 = 0;
                pt1 = (float*)vvdstinfo.pImgMem;
                for (int i = 0; i <= length; i++)
                {
                    if (*pt1 > maxData)
                    {
                        maxData = *pt1;
                        maxIndex2 = i;
                    }
                    pt1++;
                }

                xshift = maxIndex;
                yshift = maxIndex2;

                // Returns the lower of the two peaks, so a 0.9 row match with a 0.7 column match
                // scores 0.7.
                temp = temp > maxData ? maxData : temp;
                return temp;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

    }
}
