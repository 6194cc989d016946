using System;
using System.Drawing;

using UTCommonDOTNET;
using UTImg;
using UTMatchDOTNET;

namespace CyroTec
{
    public partial class OpenShort
    {
        /// <summary>
        /// Folder and base name of the debug images; read only with bDebugMatch or bDebugSkeleton.
        /// </summary>
        public static string srcFileFolder = "";
        public static string srcFileName = "";

        /// <summary>
        /// Debug trace points: X = line and Y = sample index of a line or space line, or an image
        /// coordinate of a gauge point. (-1, -1) traces nothing.
        /// </summary>
        public static Point ptBreakLineIndex = new Point(-1, -1);
        public static Point ptBreakSpaceIndex = new Point(-1, -1);
        public static Point ptBreakCoordinate = new Point(-1, -1);

        /// <summary>
        /// Reports an exception on the error console; the caller rethrows it.
        /// </summary>
        public static void ShowException(Exception ex)
        {
            // StackTrace is null for an exception that was never thrown, and WriteLine then prints
            // an empty line.
            Console.Error.WriteLine(ex.GetType().FullName + ": " + ex.Message);
            Console.Error.WriteLine(ex.StackTrace);
        }

        /// <summary>
        /// Clips roi to [0, width) x [0, height); sizes never go below 0.
        /// </summary>
        public static void ROICheck(int width, int height, ref ROIInfo roi)
        {
            // Order matters: the left and top edges are fixed first, so the right and bottom tests
            // below use the origin already moved to 0. For a 100 wide image, orgx -10 with width
            // 30 becomes orgx 0 with width 20.
            if (roi.orgx < 0)
            {
                roi.width += roi.orgx;
                roi.orgx = 0;
            }
            if (roi.orgy < 0)
            {
                roi.height += roi.orgy;
                roi.orgy = 0;
            }
            // For a 100 wide image, orgx 90 with width 30 becomes width 10.
            if (roi.orgx + roi.width > width)
                roi.width = width - roi.orgx;
            if (roi.orgy + roi.height > height)
                roi.height = height - roi.orgy;
            // A roi wholly outside gets a negative size above. For example, orgx 120 in a 100 wide
            // image gives -20. The clamp makes it 0 but leaves orgx at 120, outside the image.
            roi.width = Math.Max(roi.width, 0);
            roi.height = Math.Max(roi.height, 0);
        }

        /// <summary>
        /// Replaces roi by its intersection with range; false, with zero sizes, when they do not
        /// overlap.
        /// </summary>
        public static bool ROICheck(ROIInfo range, ref ROIInfo roi)
        {
            // Edges are half-open: r and b are one past the last column and row. Rectangles that
            // only touch give r == l and count as not overlapping.
            int l = Math.Max(range.orgx, roi.orgx);
            int t = Math.Max(range.orgy, roi.orgy);
            int r = Math.Min(range.orgx + range.width, roi.orgx + roi.width);
            int b = Math.Min(range.orgy + range.height, roi.orgy + roi.height);

            // The origin is written even when the result is false, so a caller then gets the
            // larger of the two origins with zero size. For range 0,0,100,100 and roi 90,90,20,20
            // the result is 90,90,10,10.
            roi.orgx = l;
            roi.orgy = t;
            if (r <= l || b <= t)
            {
                roi.width = roi.height = 0;
                return false;
            }
            roi.width = r - l;
            roi.height = b - t;
            return true;
        }

        /// <summary>
        /// Per axis: INSIDE when roi lies within range, OUTSIDE when they are disjoint, else
        /// LEFT/TOP when roi starts before range and RIGHT/DOWN otherwise.
        /// </summary>
        public static ROIRELATION ROIRelation(ROIInfo range, ROIInfo roi)
        {
            ROIRELATION relation = new ROIRELATION();

            // INSIDE is tested first, so a roi equal to range is INSIDE. A roi wider than range on
            // both sides is neither inside nor disjoint and gets LEFT, because it starts first.
            // For example, range x 10..50 with roi x 0..60 gives LEFT.
            if (roi.orgx >= range.orgx && roi.orgx + roi.width <= range.orgx + range.width)
                relation.m_X = ROIRELATIONX.INSIDE;
            else if (roi.orgx + roi.width <= range.orgx || roi.orgx >= range.orgx + range.width)
                relation.m_X = ROIRELATIONX.OUTSIDE;
            else
                relation.m_X = (roi.orgx < range.orgx) ? ROIRELATIONX.LEFT : ROIRELATIONX.RIGHT;

            if (roi.orgy >= range.orgy && roi.orgy + roi.height <= range.orgy + range.height)
                relation.m_Y = ROIRELATIONY.INSIDE;
            else if (roi.orgy + roi.height <= range.orgy || roi.orgy >= range.orgy + range.height)
                relation.m_Y = ROIRELATIONY.OUTSIDE;
            else
                relation.m_Y = (roi.orgy < range.orgy) ? ROIRELATIONY.TOP : ROIRELATIONY.DOWN;

            return relation;
        }

        /// <summary>
        /// Writes the image, or its ROI when bROI is set, as a debug BMP file.
        /// </summary>
        public static void SaveImage(ImgInfo img, string path)
        {
            ROIInfo roi = new ROIInfo(0, 0, img.width, img.height);
            if (img.bROI)
            {
                roi = img.ROI;
                // Clipping keeps the size passed below within the image.
                ROICheck(img.width, img.height, ref roi);
            }

            using (UTImage image = new UTImage())
            {
                // The source rowpitch is passed, not roi.width, so each ROI row is read with the
                // full image stride starting at the ROI origin.
                image.SetImagePtr(roi.width, roi.height, img.GetImagePtr(roi.orgx, roi.orgy), img.rowpitch, img.bitPerPixel);
                image.Save(path);
            }
        }

        /// <summary>
        /// Compares golden[roi] with insp[roi + shift] by the matcher's normalised correlation
        /// (0..1). fScore2 is the score of shift 2 and fScore1 that of shift 1. False, with both
        /// scores 0, when roi or a shifted roi leaves an image; tmp is not needed.
        /// </summary>
        public static bool ImgCompareScore(ImgInfo golden, ImgInfo insp, ImgInfo tmp, ROIInfo roi, int sx1, int sy1, int sx2, int sy2, out float fScore2, out float fScore1)
        {
            fScore1 = fScore2 = 0;

            // All three rectangles are checked before a matcher is created, so a failure costs no
            // learning.
            if (!RectInImage(golden, roi.orgx, roi.orgy, roi.width, roi.height) ||
                !RectInImage(insp, roi.orgx + sx1, roi.orgy + sy1, roi.width, roi.height) ||
                !RectInImage(insp, roi.orgx + sx2, roi.orgy + sy2, roi.width, roi.height))
                return false;

            ImgInfo goldenRoi = new ImgInfo();
            ImgInfo inspRoi = new ImgInfo();
            using (UTMatch pat = new UTMatch())
            {
                goldenRoi.CopyImgInfo(golden);
                goldenRoi.bROI = true;
                goldenRoi.ROI = roi;
                // The pattern is learned once and used for both shifted windows.
                pat.LearnPattern(goldenRoi);

                // A window of the pattern's size has exactly one position.
                inspRoi.CopyImgInfo(insp);
                inspRoi.bROI = true;
                inspRoi.ROI = new ROIInfo(roi.orgx + sx1, roi.orgy + sy1, roi.width, roi.height);
                pat.Match(inspRoi);
                fScore1 = pat.GetPosition(0).fScore;

                // The same inspRoi is reused; only its ROI changes between the two matches.
                inspRoi.ROI = new ROIInfo(roi.orgx + sx2, roi.orgy + sy2, roi.width, roi.height);
                pat.Match(inspRoi);
                fScore2 = pat.GetPosition(0).fScore;
            }
            return true;
        }

        /// <summary>
        /// Needs a non-empty rectangle wholly inside the image; a zero width or height fails.
        /// </summary>
        private static bool RectInImage(ImgInfo img, int x, int y, int width, int height)
        {
            return width > 0 && height > 0 && x >= 0 && y >= 0 && x + width <= img.width && y + height <= img.height;
        }

        /// <summary>
        /// The two ends of the width gauge across pt, half the width away along the step of the
        /// direction code: 0 (1,0), 1 (-1,1), 2 (0,1), 3 (1,1). Other codes give pt itself.
        /// </summary>
        public static void EndPointWithEightDir(Point pt, int dir, int width, ref Point pt1, ref Point pt2)
        {
            int sx = 0, sy = 0;
            switch (dir)
            {
                case 0:
                    sx = 1;
                    break;
                case 1:
                    sx = -1;
                    sy = 1;
                    break;
                case 2:
                    sy = 1;
                    break;
                case 3:
                    sx = 1;
                    sy = 1;
                    break;
            }

            // For odd widths the two ends span exactly width points; for even widths they span one
            // more. Width 7 gives half 3, so dir 3 at (10,10) gives (7,7) and (13,13). Width 8
            // gives half 4 and 9 points.
            int half = width >> 1;
            pt1 = new Point(pt.X - sx * half, pt.Y - sy * half);
            pt2 = new Point(pt.X + sx * half, pt.Y + sy * half);
        }

        /// <summary>
        /// Half-open test, as in ROICheck: a point at orgx + width or orgy + height is outside.
        /// </summary>
        public static bool PointInROI(Point pt, ROIInfo roi)
        {
            return pt.X >= roi.orgx && pt.X < roi.orgx + roi.width && pt.Y >= roi.orgy && pt.Y < roi.orgy + roi.height;
        }

        /// <summary>
        /// The field part of the parameters; the constructor gives every default.
        /// </summary>
        public partial class PARAMINFO
        {
            // for preprocess
            public int ep;
            public int ep2;
            public byte openGrayMax;
            public int GradThreshold;
            // for open-short detect
            public int MinAmplitude;
            public bool bDefectStPos;
            public bool bDefectRealPos;
            public bool bCalibrate;
            public bool bCalibrateS;
            public int iCalibrateLimit;
            public bool bSkeletonAdjust;
            public bool bSkeletonAdjustS;
            public int iGaugeCalcuMethod;
            public bool bGaugeExtRange;
            public bool bGaugeExtRangeProtect;
            public int iGaugeExtRange;
            public bool bGaugeExtRangeS;
            public bool bGaugeExtRangeProtectS;
            public int iGaugeExtRangeS;
            // Match
            public int iMatchExt;
            public float fMatchMinScore;
            public bool bMatchOnly;
            public bool bMatchRstComp;
            public int iMatchShiftLimit;
            public bool bMatchShiftCheck;
            public bool bMatchShiftCandidateComp;
            // LINE
            public int lineMin;
            public int lineMax;
            public int iLineMaxDefectCount;
            public float fLineEtch;
            public bool bCreateLineMask;
            public float wtGoldenDentRatio;
            public bool bOpenCheck;
            public float wtO;
            public float wtOMinDiffLimit;
            public byte lineGrayMin;
            public int iOpenLengthThreshold;
            public int iOpenRefPitch;
            public int iOpenRefAvgLength;
            public int iOpenCheckPitch;
            public int iOpenLeftRightDiffTh;
            public int iOpenGrayRange;
            public bool bOpenSkeleCAMWidth;
            public bool bOpenFullCheck;
            public uint iOpenFullCheckTh;
            public bool bOpenAbsoluteWt;
            public bool bOpenDarkThenRef;
            public bool bDentCheck;
            public bool bExtraCheck;
            public float WidthPercent;
            public float WidthExtraPercent;
            public int Widthlength;
            public int WidthExtraLength;
            public int iDENeckCheckPitch;
            public float fDENeckWidthRate;
            public OpenShort.ParamWidthDent2[] paramLineDent2;
            public bool bExtra2Check;
            public float wtExtra2;
            public int iExtra2Length;
            public bool bExtra2RefDirCheck;
            public float fExtra2RefWidthMaxLimit;
            public float fExtra2LeftRightDiffTh;
            public float fExtra2Area;
            public float fExtra2Range;
            public int iExtra2NeckCheckPitch;
            public float fExtra2NeckWidthRate;
            public bool bExtra2CorrelationFilter;
            public float fExtra2CorrelationScore;
            public int iExtra2CorrelationSmallSize;
            public int iExtra2CorrelationBigSize;
            public bool bLineSkewDirectReport;
            public bool bLineSkewCheck;
            public int iLineSkewLength;
            public bool bLineSkewOrgSkeltonPos;
            public float lineSkewPercent;
            public int iLineSkewDRShiftTh;
            public bool bWidthMaxCheck;
            public float WidthMaxFloatHor;
            public float WidthMaxFloatVer;
            public int WidthMaxLength;
            public bool bWidthMinCheck;
            public float WidthMinFloatHor;
            public float WidthMinFloatVer;
            public int WidthMinLength;
            public bool bLineLightCheck;
            public float wtLineLight;
            public int iLineLightLength;
            public bool bLineLightAbsoluteWt;
            public bool bLineShade;
            public float wtLineShade;
            public int iLineShadeWidth;
            public int iLineShadeLength;
            public int iLineShadeExt;
            public int iLineShadeSearchGap;
            public bool bLineWidthInsufficient;
            public float wtLineWidthInsufficientPercent;
            public int iLineWidthInsufficientLength;
            public bool bLineWidthExcessive;
            public float wtLineWidthExcessivePercent;
            public int iLineWidthExcessiveLength;
            // Short
            public int spaceMin;
            public int spaceMax;
            public int iSpaceMaxDefectCount;
            public bool bCreateSpaceMask;
            public bool bShortCheck;
            public float wtS;
            public float wtSMinDiffLimit;
            public byte spaceGrayMax;
            public byte spaceGrayMin;
            public int iShortLengthThreshold;
            public int iShortRefPitch;
            public int iShortRefAvgLength;
            public int iShortCheckPitch;
            public int iShortLeftRightDiffTh;
            public int iShortGrayRange;
            public bool bShortSkeleCAMWidth;
            public bool bShortWidth3;
            public bool bShortFullCheck;
            public uint iShortFullCheckTh;
            public bool bShortAbsoluteWt;
            public bool bShortLightThenRef;
            public bool bSpaceDentCheck;
            public bool bSpaceExtraCheck;
            public float SpacePercent;
            public float SpaceExtraPercent;
            public int Spacelength;
            public OpenShort.ParamWidthDent2[] paramSpaceDent2;
            public bool bSpaceExtra2Check;
            public float wtSpaceExtra2;
            public int iSpaceExtra2Length;
            public bool bSpaceExtra2RefDirCheck;
            public float fSpaceExtra2RefWidthMaxLimit;
            public float fSpaceExtra2LeftRightDiffTh;
            public float fSpaceExtra2Area;
            public float fSpaceExtra2Range;
            public int iSpaceExtra2NeckCheckPitch;
            public float fSpaceExtra2NeckWidthRate;
            public bool bSpaceWidthMinCheck;
            public float SpaceWidthMinFloatHor;
            public float SpaceWidthMinFloatVer;
            public int SpaceWidthMinLength;
            public bool bSpaceDarkCheck;
            public float wtSpaceDark;
            public int iSpaceDarkLength;
            public bool bSpaceDarkAbsoluteWt;
            // etc
            public int numWidthLearn;
            public float[] WidthMin;
            public float[] WidthMax;
            public bool bSpeedup;
            public int iSpeedUpJump;
            public int PCB_iShortExt;
            public int PCB_iOpenLength;
            public int PCB_iShortLength;
            public bool bAOIProcess;
            public bool bDebugSkeleton;
            public bool bDebugCostTime;
            public bool bDebugMatch;
        }

        /// <summary>
        /// One DENT2 parameter set. bLine true gives the line defaults, false the space defaults;
        /// both mirror the Extra2 and SpaceExtra2 defaults of PARAMINFO.
        /// </summary>
        public class ParamWidthDent2
        {
            public bool bDent2Check;
            public float wtDent2;
            public int iDent2Length;
            public int iDent2RefPitch;
            public int iDent2RefAvgLength;
            public bool bDent2RefDirCheck;
            public float fDent2RefWidthMaxLimit;
            public float fDent2LeftRightDiffTh;
            public float fDent2Area;
            public float fDent2Range;
            public int iDent2NeckCheckPitch;
            public float fDent2NeckWidthRate;
            public bool bDent2NeckDefect;
            public bool bDent2CorrelationFilter;
            public float fDent2CorrelationScore;
            public int iDent2CorrelationSmallSize;
            public int iDent2CorrelationBigSize;

            // for XmlSerializer
            public ParamWidthDent2() : this(true)
            {
            }

            public ParamWidthDent2(bool bLine)
            {
                bDent2Check = false;
                // With wt 0.33 the dent threshold is 67% of the reference. The weight must stay
                // within 0..1, or the dent check returns -1.
                wtDent2 = 0.33f;
                iDent2Length = 5;
                iDent2RefPitch = 1;
                iDent2RefAvgLength = 20;
                bDent2RefDirCheck = false;
                // Only these two defaults depend on bLine.
                fDent2RefWidthMaxLimit = bLine ? 20.0f : 10.0f;
                fDent2LeftRightDiffTh = bLine ? 2.5f : 3.5f;
                // An area limit of 0 lets any qualifying run pass the area test, because the area
                // is never negative.
                fDent2Area = 0;
                fDent2Range = 0.3f;
                iDent2NeckCheckPitch = 20;
                fDent2NeckWidthRate = 1.3f;
                bDent2NeckDefect = false;
                bDent2CorrelationFilter = false;
                fDent2CorrelationScore = 0.98f;
                iDent2CorrelationSmallSize = 15;
                iDent2CorrelationBigSize = 50;
            }
        }
    }
}
