// Small working replacement for the maker's UTBlobCommonDOTNET library, written from what src/ calls.
using System;
using System.Collections.Generic;

namespace UTBlobCommonDOTNET
{
    /// <summary>
    /// One horizontal run of a blob: n32Len pixels from (n32OrgX, n32OrgY).
    /// </summary>
    public struct UTRun
    {
        public int n32OrgX;
        public int n32OrgY;
        public int n32Len;
    }

    public class UTVectorRun : IDisposable
    {
        internal List<UTRun> lstRuns = new List<UTRun>();

        public UTVectorRun()
        {
        }

        public UTRun GetElement(int index)
        {
            return lstRuns[index];
        }

        public void Dispose()
        {
            lstRuns.Clear();
        }
    }
}
