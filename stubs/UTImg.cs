// Small working replacement for the maker's UTImg library, written from what src/ calls.
using System;
using System.IO;
using UTCommonDOTNET;

namespace UTImg
{
    /// <summary>
    /// A view on caller memory for pixel reads and saving; it never copies or frees the pixels.
    /// </summary>
    public class UTImage : IDisposable
    {
        private ImgInfo view = new ImgInfo();

        public UTImage()
        {
        }

        public void FromImgInfo(ImgInfo src)
        {
            SetImagePtr(src.width, src.height, src.pImgMem, src.rowpitch, src.bitPerPixel);
        }

        public void SetImagePtr(int width, int height, IntPtr ptr, int rowpitch, int bitPerPixel)
        {
            view.width = width;
            view.height = height;
            view.pImgMem = ptr;
            view.rowpitch = rowpitch;
            view.bitPerPixel = bitPerPixel;
        }

        /// <summary>
        /// Reads an 8-bit pixel; outside the image the value is 0.
        /// </summary>
        public unsafe void GetPixel(int x, int y, ref byte value)
        {
            if (x < 0 || y < 0 || x >= view.width || y >= view.height)
                value = 0;
            else
                value = view.Row(y)[x];
        }

        /// <summary>
        /// Writes a BMP file: 24-bit BGR for 24 bpp, otherwise 8-bit with a grey palette.
        /// </summary>
        public unsafe void Save(string path)
        {
            int bytes = view.bitPerPixel == 24 ? 3 : 1;
            int step = Math.Max(view.bitPerPixel / 8, 1);
            int stride = (view.width * bytes + 3) & ~3;
            int palette = bytes == 1 ? 1024 : 0;
            int offset = 14 + 40 + palette;

            using (BinaryWriter bw = new BinaryWriter(File.Create(path)))
            {
                bw.Write((byte)'B');
                bw.Write((byte)'M');
                bw.Write(offset + stride * view.height);
                bw.Write(0);
                bw.Write(offset);

                bw.Write(40);
                bw.Write(view.width);
                bw.Write(view.height);
                bw.Write((short)1);
                bw.Write((short)(bytes * 8));
                bw.Write(0);
                bw.Write(stride * view.height);
                bw.Write(2835);
                bw.Write(2835);
                bw.Write(bytes == 1 ? 256 : 0);
                bw.Write(0);

                for (int i = 0; i < palette / 4; i++)
                    bw.Write(i * 0x010101);

                byte[] line = new byte[stride];
                for (int y = view.height - 1; y >= 0; y--)
                {
                    byte* row = view.Row(y);
                    for (int x = 0; x < view.width; x++)
                    {
                        if (bytes == 3)
                        {
                            line[3 * x] = row[3 * x];
                            line[3 * x + 1] = row[3 * x + 1];
                            line[3 * x + 2] = row[3 * x + 2];
                        }
                        else
                            line[x] = row[x * step];
                    }
                    bw.Write(line);
                }
            }
        }

        public void Dispose()
        {
            view = new ImgInfo();
        }
    }
}
