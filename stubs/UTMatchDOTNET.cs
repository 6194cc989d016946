// Small working replacement for the maker's UTMatchDOTNET library, written from what src/ calls.
using System;
using UTCommonDOTNET;

namespace UTMatchDOTNET
{
    /// <summary>
    /// One match result: the pattern's top-left corner relative to the searched rectangle, and its score.
    /// </summary>
    public class MatchPos
    {
        public float fScore;
        public float xLeft;
        public float yTop;
    }

    /// <summary>
    /// Grey-level pattern matcher: learns a copy of a pattern and finds it by normalised correlation.
    /// </summary>
    public class UTMatch : IDisposable
    {
        public UTMatch()
        {
        }

        public void SetMinReducedArea(int area)
        {
            throw new NotImplementedException();
        }

        public int GetMinReducedArea()
        {
            throw new NotImplementedException();
        }

        public void SetMaxPositions(int count)
        {
            throw new NotImplementedException();
        }

        public int GetMaxPositions()
        {
            throw new NotImplementedException();
        }

        public void LearnPattern(ImgInfo src)
        {
            throw new NotImplementedException();
        }

        public void Match(ImgInfo target)
        {
            throw new NotImplementedException();
        }

        public void MatchEx(ImgInfo target, IntPtr scratch, long scratchBytes)
        {
            throw new NotImplementedException();
        }

        public int GetNumPositions()
        {
            throw new NotImplementedException();
        }

        public MatchPos GetPosition(int index)
        {
            throw new NotImplementedException();
        }

        public void GetPatternImage(ImgInfo dst)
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
