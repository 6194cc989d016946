namespace CyroTec.Extension
{
    /// <summary>
    /// Codes shared with learning: TYPE_DIRHV are the direction codes stored in LINEINFO.dirh/dirv
    /// (0 row scan, 1 the 45 scan, 2 column scan, 3 the 135 scan), TYPE_VH the ihv of DEFECTINFO.
    /// </summary>
    public static class UTDEFINE
    {
        public enum TYPE_DIRHV
        {
            DIR_HORIZONTAL = 0,
            DIR_45 = 1,
            DIR_VERTICAL = 2,
            DIR_135 = 3
        }

        public enum TYPE_VH
        {
            HORIZON = 0,
            VERTICAL = 1
        }
    }
}
