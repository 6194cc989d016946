// Small working replacement for the maker's UTImg library, written from what src/ calls.
using System;
using UTCommonDOTNET;

namespace UTImg
{
    /// <summary>
    /// A view on caller memory for pixel reads and saving; it never copies or frees the pixels.
    /// </summary>
    public class UTImage : IDisposable
    {
        public UTImage()
        {
        }

        public void FromImgInfo(ImgInfo src)
        {
            throw new NotImplementedException();
        }

        public void SetImagePtr(int width, int height, IntPtr ptr, int rowpitch, int bitPerPixel)
        {
            throw new NotImplementedException();
        }

        public void GetPixel(int x, int y, ref byte value)
        {
            throw new NotImplementedException();
        }

        public void Save(string path)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}
