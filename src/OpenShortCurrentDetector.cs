// for binarize object
using UTCommonDOTNET;
using UTImgProc;

// reference Open Case
using CyroTec;

namespace CyroTec
{
    public partial class OpenShort
    { 
    }
}
