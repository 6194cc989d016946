// Small working replacement for the maker's UTBlob64 library, written from what src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UTCommonDOTNET;
using UTBlobCommonDOTNET;

namespace UTBlob64
{
    /// <summary>
    /// Connected-object analysis of an 8-bit image: object pixels lie above the threshold, objects
    /// are 8-connected and numbered in raster order of their first pixel. Coordinates are relative
    /// to the processed rectangle.
    /// </summary>
    public class UTBlob : IDisposable
    {
        private byte threshold = 128;
        private int areaLow = 0;
        private List<UTObjectData> lstObjects = new List<UTObjectData>();
        private List<List<UTRun>> lstObjectRuns = new List<List<UTRun>>();
        private List<int> lstSelection = new List<int>();

        public UTBlob()
        {
        }

        public void SetThreshold(byte threshold)
        {
            this.threshold = threshold;
        }

        public void SetAreaLowThreshold(int area)
        {
            areaLow = area;
        }

        /// <summary>
        /// 8-connectivity is the only kind and the default.
        /// </summary>
        public void SetConnexity(UT_OBJECT_CONNEXITY connexity)
        {
        }

        /// <summary>
        /// Labels the object runs of src's ROI when useRoi and src.bROI are set, else of the whole
        /// image, and computes every feature at once.
        /// </summary>
        public unsafe void BuildObjects(ImgInfo src, bool useRoi)
        {
            Dispose();
            ROIInfo r = useRoi ? src.Region() : new ROIInfo(0, 0, src.width, src.height);

            // Runs in raster order, each with a union-find parent; a run joins the runs of the row
            // above that overlap it or touch it diagonally.
            List<UTRun> runs = new List<UTRun>();
            List<int> parent = new List<int>();
            int prevStart = 0, prevEnd = 0;
            for (int y = 0; y < r.height; y++)
            {
                byte* row = src.Row(r.orgy + y) + r.orgx;
                int rowStart = runs.Count;
                for (int x = 0; x < r.width; x++)
                {
                    if (row[x] <= threshold)
                        continue;
                    int x0 = x;
                    while (x < r.width && row[x] > threshold)
                        x++;
                    int id = runs.Count;
                    runs.Add(new UTRun { n32OrgX = x0, n32OrgY = y, n32Len = x - x0 });
                    parent.Add(id);
                    for (int k = prevStart; k < prevEnd; k++)
                    {
                        UTRun up = runs[k];
                        if (up.n32OrgX <= x && x0 <= up.n32OrgX + up.n32Len)
                            Union(parent, k, id);
                    }
                }
                prevStart = rowStart;
                prevEnd = runs.Count;
            }

            Dictionary<int, int> objectOfRoot = new Dictionary<int, int>();
            for (int i = 0; i < runs.Count; i++)
            {
                int root = Find(parent, i);
                if (!objectOfRoot.TryGetValue(root, out int obj))
                {
                    obj = lstObjectRuns.Count;
                    objectOfRoot[root] = obj;
                    lstObjectRuns.Add(new List<UTRun>());
                }
                lstObjectRuns[obj].Add(runs[i]);
            }

            lstObjectRuns.RemoveAll(objRuns => objRuns.Sum(run => run.n32Len) < areaLow);
            foreach (List<UTRun> objRuns in lstObjectRuns)
            {
                int left = objRuns.Min(run => run.n32OrgX);
                int right = objRuns.Max(run => run.n32OrgX + run.n32Len - 1);
                int top = objRuns[0].n32OrgY;
                int bottom = objRuns[objRuns.Count - 1].n32OrgY;
                UTObjectData data = new UTObjectData();
                data.n_Area = objRuns.Sum(run => run.n32Len);
                data.f_Limit_Left = left;
                data.f_Limit_Top = top;
                data.f_Limit_Width = right - left + 1;
                data.f_Limit_Height = bottom - top + 1;
                data.f_Limit_Center_X = left + (right - left) / 2.0f;
                data.f_Limit_Center_Y = top + (bottom - top) / 2.0f;
                data.n_Contour_X = objRuns[0].n32OrgX;
                data.n_Contour_Y = objRuns[0].n32OrgY;
                lstObjects.Add(data);
            }
        }

        private static int Find(List<int> parent, int i)
        {
            while (parent[i] != i)
                i = parent[i] = parent[parent[i]];
            return i;
        }

        private static void Union(List<int> parent, int a, int b)
        {
            int ra = Find(parent, a), rb = Find(parent, b);
            if (ra != rb)
                parent[Math.Max(ra, rb)] = Math.Min(ra, rb);
        }

        /// <summary>
        /// Every feature is computed by BuildObjects, so nothing is left to choose here.
        /// </summary>
        public void AnalysisFeature(int features)
        {
        }

        public int GetNumObjects()
        {
            return lstObjects.Count;
        }

        public UTObjectData GetObjectData(int index)
        {
            return lstObjects[index];
        }

        public UTObjectData GetObjectDataEx(int index)
        {
            return lstObjects[index];
        }

        public void SelectAllObjects()
        {
            lstSelection = Enumerable.Range(0, lstObjects.Count).ToList();
        }

        /// <summary>
        /// Stable sort of the selection by area, descending: the only order in use.
        /// </summary>
        public void SortObjectsUsingFeature(UT_OBJECT_FEATURES feature, UT_SORT_OPTIONS order)
        {
            if (feature != UT_OBJECT_FEATURES.UT_OBJECT_AREA)
                throw new NotSupportedException();
            lstSelection = lstSelection.OrderByDescending(i => lstObjects[i].n_Area).ToList();
        }

        public UTObjectData GetSelObjectData(int index)
        {
            return lstObjects[lstSelection[index]];
        }

        public int GetObjectNumRuns(int index)
        {
            return lstObjectRuns[index].Count;
        }

        /// <summary>
        /// Runs of an object are in raster order.
        /// </summary>
        public UTRun GetObjectRun(int objIndex, int runIndex)
        {
            return lstObjectRuns[objIndex][runIndex];
        }

        /// <summary>
        /// Replaces runs with the object's runs sorted by X; equal X keeps the raster order.
        /// </summary>
        public void GetObjectRunSortX(int objIndex, UTVectorRun runs)
        {
            List<UTRun> sorted = lstObjectRuns[objIndex].OrderBy(run => run.n32OrgX).ToList();
            runs.lstRuns.Clear();
            runs.lstRuns.AddRange(sorted);
        }

        public void Dispose()
        {
            lstObjects.Clear();
            lstObjectRuns.Clear();
            lstSelection.Clear();
        }
    }
}
