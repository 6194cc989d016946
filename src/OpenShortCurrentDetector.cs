// for binarize object
using UTCommonDOTNET;
using UTBlobDOTNET;
using UTImgProc;

// reference Open Case
using CyroTec;

namespace CyroTec
{
    public partial class OpenShort
    { 
    }
}
