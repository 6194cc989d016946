/*
 * Wrappers that run the space/short width inspection. The shorter overloads fill in defaults (a
 * whole-image region, or no mask output) and pass the call on to a fuller overload. The golden
 * variant collects the defects into a local list, then marks each defect's point false in the line
 * info's horizontal or vertical flag table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;


using UTCommonDOTNET;
using UTROI = UTCommonDOTNET.ROIInfo;
namespace CyroTec
{
    /// <summary>
    ///  for display open/short/space width issues
    /// </summary>
    public partial class OpenShort
    {
        public static void GoldenSpaceShortWidthInspection(ImgInfo infoInsp, LINEINFO lineinfo, 
            Point[] ptmShifts, PARAMINFO paraminfo, object handle, ImgInfo infoNoInspect = null)
        {
            try
            {
                // A new list is made on each call, so only defects from this run are written back.
                List<DEFECTINFO> DefectList = new List<DEFECTINFO>();
               
                SpaceShortWidthInspection(infoInsp,  lineinfo, ptmShifts, paraminfo, ref DefectList,
                     handle, infoNoInspect);

                for (int i = 0; i < DefectList.Count; i++)
                {
                   
                    DEFECTINFO defect = DefectList[i];
                    // An ihv of 0 selects the horizontal table blwh, and any other value selects
                    // blwv. For example, a defect with ihv 0, iLineIndex 2 and iPointIndex 5 sets
                    // blwh[2][5] to false.
                    if (defect.ihv == 0)   //  horizontal detect
                    {
                        lineinfo.blwh[defect.iLineIndex][defect.iPointIndex] = false;
                        
                    }
                    else
                    {
                        lineinfo.blwv[defect.iLineIndex][defect.iPointIndex] = false;
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void SpaceShortWidthInspection(ImgInfo infoInsp, LINEINFO lineinfo,
            Point[] ptmShifts, PARAMINFO paraminfo, ref List<DEFECTINFO> DefectList,
            object handle,
            ImgInfo infoNoInspect = null)
        {
            // The region starts at the origin and spans the full image width and height.
            UTROI inspRange = new UTROI(0, 0, infoInsp.width, infoInsp.height);
            SpaceShortWidthInspection(infoInsp, inspRange, lineinfo, ptmShifts, paraminfo, ref DefectList, handle, infoNoInspect);
        }

        public static void SpaceShortWidthInspection(ImgInfo infoInsp, LINEINFO lineinfo,
           Point[] ptmShifts, PARAMINFO paraminfo, ref List<DEFECTINFO> DefectList, 
           ImgInfo outputSpaceMask,
           object handle,
           ImgInfo infoNoInspect = null)
        {
            UTROI inspRange = new UTROI(0, 0, infoInsp.width, infoInsp.height);
            SpaceShortWidthInspection(infoInsp, inspRange, lineinfo, ptmShifts, paraminfo, ref DefectList, 
                outputSpaceMask,
                 handle, infoNoInspect);
        }
        
        public static void SpaceShortWidthInspection(ImgInfo infoInsp, UTROI inspRange, LINEINFO lineinfo,
            Point[] ptmShifts, PARAMINFO paraminfo, ref List<DEFECTINFO> DefectList,
            object handle,
            ImgInfo infoNoInspect = null)
        {
            
            // The mask flag is cleared because null is passed as the output mask. The flag is set
            // on the caller's paraminfo before the call is passed on.
            paraminfo.bCreateSpaceMask = false;
            SpaceShortWidthInspection(infoInsp,inspRange, lineinfo, ptmShifts, paraminfo, ref DefectList, null,
                 handle, infoNoInspect);
        }
    }
}
