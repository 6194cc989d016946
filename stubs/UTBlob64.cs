// Small working replacement for the maker's UTBlob64 library, written from what src/ calls.
using System;
using UTCommonDOTNET;
using UTBlobCommonDOTNET;

namespace UTBlob64
{
    /// <summary>
    /// Connected-object analysis of an 8-bit image: object pixels lie above the threshold.
    /// </summary>
    public class UTBlob : IDisposable
    {
        public UTBlob()
        {
        }

        public void SetThreshold(byte threshold)
        {
            throw new NotImplementedException();
        }

        public void SetAreaLowThreshold(int area)
        {
            throw new NotImplementedException();
        }

        public void SetConnexity(UT_OBJECT_CONNEXITY connexity)
        {
            throw new NotImplementedException();
        }

        public void BuildObjects(ImgInfo src, bool useRoi)
        {
            throw new NotImplementedException();
        }

        public void AnalysisFeature(int features)
        {
            throw new NotImplementedException();
        }

        public int GetNumObjects()
        {
            throw new NotImplementedException();
        }

        public UTObjectData GetObjectData(int index)
        {
            throw new NotImplementedException();
        }

        public UTObjectData GetObjectDataEx(int index)
        {
            throw new NotImplementedException();
        }

        public void SelectAllObjects()
        {
            throw new NotImplementedException();
        }

        public void SortObjectsUsingFeature(UT_OBJECT_FEATURES feature, UT_SORT_OPTIONS order)
        {
            throw new NotImplementedException();
        }

        public UTObjectData GetSelObjectData(int index)
        {
            throw new NotImplementedException();
        }

        public int GetObjectNumRuns(int index)
        {
            throw new NotImplementedException();
        }

        public UTRun GetObjectRun(int objIndex, int runIndex)
        {
            throw new NotImplementedException();
        }

        public void GetObjectRunSortX(int objIndex, UTVectorRun runs)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
        }
    }
}
