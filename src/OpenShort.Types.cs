/*
 * Declares shared data types of the partial OpenShort class: defect-type codes, ROI relation
 * codes, PARAMINFO defaults, a per-defect record and a per-line skeleton store. DEFECTINFO carries
 * image, CAM and inspection coordinates plus measurements, and sorts by its defect type code.
 * LINEINFO keeps, for horizontal and vertical lines separately, parallel lists indexed by line and
 * then by skeleton point. Its Clone walks those lists together to cut out the runs that lie inside
 * an ROI and returns them as new lines in ROI-local coordinates.
 */
namespace CyroTec
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Drawing;

    using UTCommonDOTNET;

    public partial class OpenShort
    {
        /// <summary>
        /// Codes are explicit and not in group order; codes 17 to 23 are spread across the line and
        /// space groups. DEFECTINFO.CompareTo sorts by these numbers, so SHORT (5) comes between
        /// LINE_WIDTH (4) and SPACE_DENT (6).
        /// </summary>
        public enum DEFECT_TYPE
        {
            /// <summary>
            /// The value a fresh DEFECTINFO starts with.
            /// </summary>
            UNDEFINED = 0,
            OPEN = 1,
            DENT = 2,
            EXTRA = 3,
            DENT2 = 20,
            EXTRA2 = 21,
            
            /// <summary>
            /// Line-side codes; their numbers interleave with the space-side codes below.
            /// </summary>
            LINE_WIDTH = 4,
            LINE_WIDTH_EX = 11,
            LINE_LIGHT = 9,
            LINE_SKEW = 12,
            LINE_SHADE = 13,
            LINE_WIDTH_INSUFFICIENT = 17,
            LINE_WIDTH_EXCESSIVE = 18,
            LINE_PINHOLE = 15,
            LINE_DISHDOWN = 16,
            LINE_DISCOLORATION = 19,

            /// <summary>
            /// Space-side codes, numbered 5 to 8, 10, 14 and 22 to 23.
            /// </summary>
            SHORT = 5,
            SPACE_DENT = 6,
            SPACE_EXTRA = 7,
            SPACE_DENT2 = 22,
            SPACE_EXTRA2 = 23,
            SPACE_WIDTH = 8,
            SPACE_DARK = 10,
            SPACE_ISLAND = 14,
        }

        /// <summary>
        /// Horizontal and vertical placement are separate enums that share OUTSIDE = 0 and INSIDE =
        /// 2, paired per axis in ROIRELATION.
        /// </summary>
        public enum ROIRELATIONX
        {
            OUTSIDE = 0,
            LEFT = 1,
            INSIDE = 2,
            RIGHT = 3
        }

        public enum ROIRELATIONY
        {
            OUTSIDE = 0,
            TOP = 1,
            INSIDE = 2,
            DOWN = 3
        }

        /// <summary>
        /// A default-initialized instance has both fields at 0, which is OUTSIDE on each axis.
        /// </summary>
        public struct ROIRELATION
        {
            public ROIRELATIONX m_X;
            public ROIRELATIONY m_Y;
        }

        public partial class PARAMINFO
        {
            /// <summary>
            /// Sets every default in one place. Of the defect checks, open, dent, extra and short
            /// start enabled. Extra2, skew, width max and min, light, shade, insufficient and
            /// excessive width, and the space dent, extra, Extra2, width-min and dark checks start
            /// disabled, as do both full checks.
            /// </summary>
            public PARAMINFO()
            {
                // for preprocess
                ep = 6;
                ep2 = 6;
                openGrayMax = 180;
                GradThreshold = 10;

                // for open-short detect
                MinAmplitude = 10;
                bDefectStPos = false;
                bDefectRealPos = false;
                bCalibrate = true;
                bCalibrateS = true;
                iCalibrateLimit = -1;
                bSkeletonAdjust = false;
                bSkeletonAdjustS = false;
                iGaugeCalcuMethod = 0;
                bGaugeExtRange = true;
                bGaugeExtRangeProtect = false;
                iGaugeExtRange = 8;
                bGaugeExtRangeS = true;
                bGaugeExtRangeProtectS = false;
                iGaugeExtRangeS = 8;

                // Match
                iMatchExt = 100;
                fMatchMinScore = 0.7f;
                bMatchOnly = false;
                bMatchRstComp = false;
                iMatchShiftLimit = 25;
                bMatchShiftCheck = true;
                bMatchShiftCandidateComp = false;

                // LINE
                lineMin = 3;
                lineMax = 20;
                // int.MaxValue is the largest value an int can hold, so no int count exceeds it.
                iLineMaxDefectCount = int.MaxValue;
                fLineEtch = 1;
                bCreateLineMask = false;
                wtGoldenDentRatio = 0.33f;
                bOpenCheck = true;
                wtO = 0.7f;
                wtOMinDiffLimit = 0.0f;
                lineGrayMin = 30;
                iOpenLengthThreshold = 3;
                iOpenRefPitch = 1;
                iOpenRefAvgLength = 20;
                iOpenCheckPitch = 10;
                iOpenLeftRightDiffTh = 255;
                iOpenGrayRange = 255;
                bOpenSkeleCAMWidth = false;
                bOpenFullCheck = false;
                // Takes whatever lineGrayMin holds at this point (30), so the lineGrayMin
                // assignment has to stay above it.
                iOpenFullCheckTh = lineGrayMin;
                bOpenAbsoluteWt = false;
                bOpenDarkThenRef = false;
                bDentCheck = true;
                bExtraCheck = true;
                WidthPercent = 0.33f;
                WidthExtraPercent = 0.45f;
                Widthlength = 5;
                WidthExtraLength = 5;
                iDENeckCheckPitch = 10;
                fDENeckWidthRate = 1.5f;
                // Two entries, each built with true; the space side below builds its pair with
                // false.
                paramLineDent2 =
                    new OpenShort.ParamWidthDent2[2]{
                    new OpenShort.ParamWidthDent2(true),
                    new OpenShort.ParamWidthDent2(true)
                    };
                bExtra2Check = false;
                wtExtra2 = 0.33f;
                iExtra2Length = 5;
                bExtra2RefDirCheck = false;
                fExtra2RefWidthMaxLimit = 20.0f;
                fExtra2LeftRightDiffTh = 2.5f;
                fExtra2Area = 0;
                fExtra2Range = 0.3f;
                iExtra2NeckCheckPitch = 20;
                fExtra2NeckWidthRate = 1.3f;
                bExtra2CorrelationFilter = false;
                fExtra2CorrelationScore = 0.98f;
                iExtra2CorrelationSmallSize = 15;
                iExtra2CorrelationBigSize = 50;
                bLineSkewDirectReport = false;
                bLineSkewCheck = false;
                iLineSkewLength = 5;
                bLineSkewOrgSkeltonPos = true;
                lineSkewPercent = 0.5f;
                iLineSkewDRShiftTh = 5;
                bWidthMaxCheck = false;
                WidthMaxFloatHor = 30;
                WidthMaxFloatVer = 30;
                WidthMaxLength = 5;
                bWidthMinCheck = false;
                WidthMinFloatHor = 3;
                WidthMinFloatVer = 3;
                WidthMinLength = 5;
                bLineLightCheck = false;
                wtLineLight = 1.5f;
                iLineLightLength = 3;
                bLineLightAbsoluteWt = false;
                bLineShade = false;
                wtLineShade = 0.7f;
                iLineShadeWidth = 3;
                iLineShadeLength = 10;
                iLineShadeExt = 3;
                iLineShadeSearchGap = 10;
                bLineWidthInsufficient = false;
                wtLineWidthInsufficientPercent = 0.33f;
                iLineWidthInsufficientLength = 20;
                bLineWidthExcessive = false;
                wtLineWidthExcessivePercent = 1.33f;
                iLineWidthExcessiveLength = 20;

                // Short
                spaceMin = 3;
                spaceMax = 20;
                iSpaceMaxDefectCount = int.MaxValue;
                bCreateSpaceMask = false;
                bShortCheck = true;
                wtS = 1.5f;
                wtSMinDiffLimit = 0.0f;
                spaceGrayMax = 100;
                spaceGrayMin = 40;
                iShortLengthThreshold = 3;
                iShortRefPitch = 1;
                iShortRefAvgLength = 10;
                iShortCheckPitch = 10;
                iShortLeftRightDiffTh = 20;
                iShortGrayRange = 255;
                bShortSkeleCAMWidth = false;
                bShortWidth3 = false;
                bShortFullCheck = false;
                // Takes spaceGrayMax as set just above (100), so that assignment has to stay
                // first.
                iShortFullCheckTh = spaceGrayMax;
                bShortAbsoluteWt = false;
                bShortLightThenRef = false;
                bSpaceDentCheck = false;
                bSpaceExtraCheck = false;
                SpacePercent = 0.33f;
                SpaceExtraPercent = 0.45f;
                Spacelength = 5;
                // Same two-entry shape as the line side, each built with false.
                paramSpaceDent2 =
                    new OpenShort.ParamWidthDent2[2]{
                    new OpenShort.ParamWidthDent2(false),
                    new OpenShort.ParamWidthDent2(false)
                    };
                bSpaceExtra2Check = false;
                wtSpaceExtra2 = 0.33f;
                iSpaceExtra2Length = 5;
                bSpaceExtra2RefDirCheck = false;
                fSpaceExtra2RefWidthMaxLimit = 10.0f;
                fSpaceExtra2LeftRightDiffTh = 3.5f;
                fSpaceExtra2Area = 0;
                fSpaceExtra2Range = 0.3f;
                iSpaceExtra2NeckCheckPitch = 20;
                fSpaceExtra2NeckWidthRate = 1.3f;
                bSpaceWidthMinCheck = false;
                SpaceWidthMinFloatHor = 3;
                SpaceWidthMinFloatVer = 3;
                SpaceWidthMinLength = 5;
                bSpaceDarkCheck = false;
                wtSpaceDark = 0.7f;
                iSpaceDarkLength = 3;
                bSpaceDarkAbsoluteWt = false;

                // etc
                numWidthLearn = 0;
                // Both start null, so readers have to check for null until something assigns them.
                WidthMin = null;
                WidthMax = null;
                bSpeedup = false;
                iSpeedUpJump = 2;
                PCB_iShortExt = 8;
                PCB_iOpenLength = 5;
                PCB_iShortLength = 5;
                bAOIProcess = false;
                bDebugSkeleton = false;
                bDebugCostTime = false;
                bDebugMatch = false;
            }
        }

        /// <summary>
        /// // for open-short defect information
        /// // Open Debug Info에 대한 클래스 
        /// // ( Debug line 은 검출 라인 start point 가 오목한 방향으로의 결함임)        
        /// -- DEFECT_INFO 변수를 참조한다. 
        /// </summary>
        [Serializable]
        public class DEFECTINFO : IComparable
        {
            /// <summary>
            /// detected img pos. x: = -1 ± pixel.
            /// </summary>
            public Point ptPos;
            public Point ptPosSt;

            /// <summary>
            /// detected CAM pixel pos. x: = -1 ± pixel.
            /// CAM 기준으로 보정된 결함 좌표
            /// </summary>
            public Point ptPosCAM;
            /// <summary>
            /// CAM start, centre and end points, all (0,0) until set.
            /// </summary>
            public Point ptPosCAMSt;
            public Point ptPosCAMCen;
            public Point ptPosCAMEd;

            /// <summary>
            /// Inspection start, centre and end points, also (0,0) by default.
            /// </summary>
            public Point ptPosInspSt;
            public Point ptPosInspCen;
            public Point ptPosInspEd;
            /// <summary>
            /// type of detected result.
            /// 결함 타입 DEFECT_TYPE 타입이다. 
            /// </summary>
            public DEFECT_TYPE eType;

            /// <summary>
            /// detected horizontal or vertical index line 
            /// 수직 검사 인지 , 수평 검사인지
            /// a: horizontal, v: vertical, 
            /// </summary>
            public int ihv;

            /// <summary>
            /// detected line index
            /// skeleton pt불량을 가지는 검출 라인의 인덱스
            /// </summary>
            public int iLineIndex;

            /// <summary>
            /// detected point index
            /// 불량 skeleton point 인덱스
            /// </summary>
            public int iPointIndex;

            /// <summary>
            /// Starts at -1 like the index fields.
            /// </summary>
            public int iUseParam;

            /// <summary>
            /// length of defect lines
            /// 결함 findTwoEndPoint 에서 찾은 라인의 길이
            /// </summary>
            public int iLength;

            public float fArea;

            public byte bAvg;

            public float fWidth;

            public float fRate;

            /// <summary>
            /// Index fields (ihv, iLineIndex, iPointIndex, iUseParam) start at -1, which no list
            /// index takes, while points start at (0,0), measurements at zero and the type at
            /// UNDEFINED.
            /// </summary>
            public DEFECTINFO()
            {
                ptPos = new Point(0, 0);
                ptPosSt = new Point(0, 0);

                ptPosCAM = new Point(0, 0);
                ptPosCAMSt = new Point(0, 0);
                ptPosCAMCen = new Point(0, 0);
                ptPosCAMEd = new Point(0, 0);

                ptPosInspSt = new Point(0, 0);
                ptPosInspCen = new Point(0, 0);
                ptPosInspEd = new Point(0, 0);

                eType = DEFECT_TYPE.UNDEFINED;
                ihv = -1;
                iLineIndex = -1;
                iPointIndex = -1;
                iUseParam = -1;

                iLength = 0;
                bAvg = 0;
                fArea = 0.0f;
                fWidth = 0.0f;
                fRate = 0.0f;
            }

            /// <summary>
            /// icomparable implementation
            /// </summary>
            public int CompareTo(object obj)
            {
                // A null argument or an object of another type makes other null, and reading
                // other.eType then throws NullReferenceException.
                OpenShort.DEFECTINFO other = obj as OpenShort.DEFECTINFO;
                // Enum CompareTo compares underlying values, so order follows the DEFECT_TYPE
                // codes (OPEN 1 before SHORT 5 before DENT2 20), and defects of the same type
                // compare equal whatever their positions.
                return this.eType.CompareTo(other.eType);
            }
        }

        /// <summary>
        /// close open defect info
        /// </summary>
        public class LINEINFO
        {
            /// <summary>
            /// at least the largest point count of a line; sizes the per-point buffers
            /// </summary>
            public int iBufferSize;

            /// <summary>
            /// 수평 라인에 대해서 라인의 첫부분부터 end 부분까지의 인덱스를 저장하고 있음. 
            /// [horizontal line index][2] 
            /// [.,0] := regh 리스트에 있는 라인의 처음인덱스. 
            /// [.,1] := regh 리스트에 있는 라인의 끝 인덱스.
            /// </summary>
            public int[,] eph;
            /// <summary>
            /// Vertical counterpart of eph, one [start, end] row per vertical line; null until
            /// built and again after Clear.
            /// </summary>
            public int[,] epv;

            /// <summary>
            /// 각각의 수평라인은 skeleton pt 집합이다. 라인중 어디에 포인트 결함이 있는지 찾기 위함.
            /// Widh 폭 비교 표준 정보가 되는 skeleton CAM  pt 의 집합이다. 
            /// </summary>
            public List<List<int>> regh = new List<List<int>>();
            /// <summary>
            /// Vertical counterpart of regh. Every list here is indexed [line][point], and for each
            /// line the per-point lists must hold at least as many entries as its point list,
            /// because Clone reads all of them with the point list's indices.
            /// </summary>
            public List<List<int>> regv = new List<List<int>>();

            /// <summary>
            /// 수직 라인의 폭정보이다. inspected or CAM width. skeleton pt 의 폭 DT값이라기 보다는 직진 방향 폭이다.
            /// </summary>
            public List<List<int>> wdh = new List<List<int>>();
            /// <summary>
            /// Integer widths per point; Clone passes each with its point and direction to
            /// EndPointWithEightDir.
            /// </summary>
            public List<List<int>> wdv = new List<List<int>>();

            /// <summary>
            /// 각각의 수평라인(index별) 시작 point 가 Skeleton poinst 
            /// </summary>
            public List<List<Point>> ph = new List<List<Point>>();
            public List<List<Point>> pv = new List<List<Point>>();

            /// <summary>
            /// 소수점 판단 검증된 수평 line에 대한 CAM 의 width 정보
            /// A line[point] 에 대해서 
            ///                 ㅣ
            ///             ----ㅣ----
            ///                 ㅣ<-fwdh
            ///            (ptpos)  
            /// </summary>
            public List<List<float>> fwdh = new List<List<float>>();
            /// <summary>
            /// Vertical counterpart of fwdh.
            /// </summary>
            public List<List<float>> fwdv = new List<List<float>>();

            /// <summary>
            /// 수평 각 skeleton pt 의 방향 디렉션 정보
            /// 상(0)-하(1)-좌(2)-우(3)의 수평 방향 정보
            /// </summary>
            public List<List<int>> dirh = new List<List<int>>();

            /// <summary>
            /// 수직 각 skeleton pt 의 방향 디렉션 정보
            /// 상(0)-하(1)-좌(2)-우(3)의 수평 방향 정보
            /// </summary>
            public List<List<int>> dirv = new List<List<int>>();


            /// <summary>
            /// 수평라인 각 skeleton pt 의 방향 디렉션의 양쪽 black 여부
            /// </summary>
            public List<List<bool>> blwh = new List<List<bool>>();

            /// <summary>
            /// 수평라인 각 skeleton pt 의 방향 디렉션의 양쪽 black 여부
            /// </summary>
            public List<List<bool>> blwv = new List<List<bool>>();

            /// <summary>
            /// 라인 width 방향의 광도를 위한 영역
            /// </summary>
            public List<List<PointF>> fexth = new List<List<PointF>>();

            /// <summary>
            /// 라인 width 방향의 광도를 위한 영역
            /// </summary>
            public List<List<PointF>> fextv = new List<List<PointF>>();

            /// <summary>
            /// Per-point group values; Clone copies them through unchanged.
            /// </summary>
            public List<List<int>> grouph = new List<List<int>>();
            public List<List<int>> groupv = new List<List<int>>();

            /// <summary>
            /// Reassigns the same kind of empty lists the field initializers already created; eph
            /// and epv stay null.
            /// </summary>
            public LINEINFO()
            {
                iBufferSize = 0;
                regh = new List<List<int>>();
                regv = new List<List<int>>();
                wdh = new List<List<int>>();
                wdv = new List<List<int>>();
                ph = new List<List<Point>>();
                pv = new List<List<Point>>();
                fwdh = new List<List<float>>();
                fwdv = new List<List<float>>();
                dirh = new List<List<int>>();
                dirv = new List<List<int>>();
                blwh = new List<List<bool>>();
                blwv = new List<List<bool>>();
                fexth = new List<List<PointF>>();
                fextv = new List<List<PointF>>();
                grouph = new List<List<int>>();
                groupv = new List<List<int>>();

            }

            /// <summary>
            /// Empties the existing list objects in place, so any code holding one of these lists
            /// sees it emptied, and drops both endpoint arrays.
            /// </summary>
            public void Clear()
            {
                iBufferSize = 0;
                eph = null;
                epv = null;
                regh.Clear();
                regv.Clear();
                wdh.Clear();
                wdv.Clear();
                ph.Clear();
                pv.Clear();
                fwdh.Clear();
                fwdv.Clear();
                dirh.Clear();
                dirv.Clear();
                blwh.Clear();
                blwv.Clear();
                fexth.Clear();
                fextv.Clear();
                grouph.Clear();
                groupv.Clear();
            }

            /// <summary>
            /// Roi 정보에 있는 skeleton 정보만 가지는 LINEINFO 를 리턴함.
            /// roi내에 필터링 된 정보만 복사.
            /// </summary>
            public LINEINFO Clone(ROIInfo roi)
            {
                // Builds a new LINEINFO and leaves this one unchanged. Each line is split into
                // runs of consecutive points whose two width end points both lie inside roi, and
                // each run of at least 10 points becomes its own line, so one source line may
                // yield none or several. Example: 30 points with points 5-19 and 25-29 inside give
                // runs [5,20) and [25,30); only the 15-point run is kept, with endpoints [0,14].
                LINEINFO rtlineinfo = new LINEINFO();

                // Reused for every point; EndPointWithEightDir overwrites both through ref.
                Point pt1 = new Point(0, 0);
                Point pt2 = new Point(0, 0);
                for (int ihv = 0; ihv < 2; ihv++)
                {
                    // The other lists are read with the same line number, so each must have at
                    // least lineCount lines.
                    int lineCount = (ihv == 0) ? this.ph.Count : this.pv.Count;

                    for (int iLn = 0; iLn < lineCount; iLn++)
                    {
                        #region Make Points Info -
                        List<Point> pts;
                        List<int> regs;
                        List<int> wds;
                        List<float> fwds;
                        List<int> dirs;
                        List<bool> blws;
                        List<PointF> fexts;
                        List<int> groups;
                        if (ihv == 0)
                        {
                            pts = this.ph[iLn];
                            regs = this.regh[iLn];
                            wds = this.wdh[iLn];
                            fwds = this.fwdh[iLn];
                            dirs = this.dirh[iLn];
                            blws = this.blwh[iLn];
                            fexts = this.fexth[iLn];
                            groups = this.grouph[iLn];
                        }
                        else
                        {
                            pts = this.pv[iLn];
                            regs = this.regv[iLn];
                            wds = this.wdv[iLn];
                            fwds = this.fwdv[iLn];
                            dirs = this.dirv[iLn];
                            blws = this.blwv[iLn];
                            fexts = this.fextv[iLn];
                            groups = this.groupv[iLn];
                        }
                        #endregion
                        // isStart tells whether a run is open; sts holds run starts and eds their
                        // exclusive ends, and the two pair up by position.
                        bool isStart = false;
                        List<int> sts = new List<int>();
                        List<int> eds = new List<int>();

                        for (int j = 0; j < pts.Count; j++)
                        {
                            // Fills pt1 and pt2 from the skeleton point, its direction and its
                            // width.
                            EndPointWithEightDir(pts[j], dirs[j], wds[j], ref pt1, ref pt2);

                            bool b1 = OpenShort.PointInROI(pt1, roi);
                            bool b2 = OpenShort.PointInROI(pt2, roi);

                            // Opens a run only when none is open and both end points are inside.
                            if ((!isStart && b1) && b2)
                            {
                                sts.Add(j);
                                isStart = true;
                            }
                            else if (isStart && (!b1 || !b2))
                            {
                                // A run closes at the first point with either end outside; that
                                // index is the exclusive end, so the point itself is not in the
                                // run.
                                eds.Add(j);
                                isStart = false;
                            }
                        }
                        // Closes a run that reaches the last point, using the point count as its
                        // exclusive end.
                        if (isStart) eds.Add(pts.Count);

                        for (int j = 0; j < sts.Count; j++)
                        {
                            int idx = sts[j];
                            int count = eds[j] - sts[j];

                            // Runs shorter than 10 points are dropped.
                            if (count < 10) continue;

                            List<Point> lpts = new List<Point>();
                            List<int> lregs = new List<int>();
                            List<int> lwds = new List<int>();
                            List<float> lfwds = new List<float>();
                            List<int> ldirs = new List<int>();
                            List<bool> lblws = new List<bool>();
                            List<PointF> lexts = new List<PointF>();
                            List<int> lgroups = new List<int>();

                            // Points move into ROI-local coordinates by subtracting roi.orgx and
                            // roi.orgy; the other lists, the PointF entries of fexts included, are
                            // copied with their values as they were.
                            lpts.AddRange(pts.GetRange(idx, count).Select(pt => new Point(pt.X - roi.orgx, pt.Y - roi.orgy)).ToList());
                            lregs.AddRange(regs.GetRange(idx, count));
                            lwds.AddRange(wds.GetRange(idx, count));
                            lfwds.AddRange(fwds.GetRange(idx, count));
                            ldirs.AddRange(dirs.GetRange(idx, count));
                            lblws.AddRange(blws.GetRange(idx, count));
                            lexts.AddRange(fexts.GetRange(idx, count));
                            lgroups.AddRange(groups.GetRange(idx, count));

                            // Appending to all eight lists of one direction together keeps their
                            // line indices aligned.
                            if (ihv == 0)
                            {
                                rtlineinfo.ph.Add(lpts);
                                rtlineinfo.regh.Add(lregs);
                                rtlineinfo.wdh.Add(lwds);
                                rtlineinfo.fwdh.Add(lfwds);
                                rtlineinfo.dirh.Add(ldirs);
                                rtlineinfo.blwh.Add(lblws);
                                rtlineinfo.fexth.Add(lexts);
                                rtlineinfo.grouph.Add(lgroups);
                            }
                            else
                            {
                                rtlineinfo.pv.Add(lpts);
                                rtlineinfo.regv.Add(lregs);
                                rtlineinfo.wdv.Add(lwds);
                                rtlineinfo.fwdv.Add(lfwds);
                                rtlineinfo.dirv.Add(ldirs);
                                rtlineinfo.blwv.Add(lblws);
                                rtlineinfo.fextv.Add(lexts);
                                rtlineinfo.groupv.Add(lgroups);
                            }
                        }
                    }

                    // Runs once per direction, after that direction's lines are copied. Each new
                    // line spans its whole list, so the end index is Count - 1, at least 9 because
                    // shorter runs were dropped.
                    if (ihv == 0)
                    {
                        rtlineinfo.eph = new int[rtlineinfo.ph.Count, 2];
                        for (int i = 0; i < rtlineinfo.ph.Count; i++)
                        {
                            rtlineinfo.eph[i, 0] = 0;
                            rtlineinfo.eph[i, 1] = rtlineinfo.ph[i].Count - 1;

                            // iBufferSize is not reset between the two passes, so it ends as the
                            // longest line across both directions.
                            if (rtlineinfo.iBufferSize < rtlineinfo.ph[i].Count)
                                rtlineinfo.iBufferSize = rtlineinfo.ph[i].Count;
                        }
                    }
                    else
                    {
                        rtlineinfo.epv = new int[rtlineinfo.pv.Count, 2];
                        for (int i = 0; i < rtlineinfo.pv.Count; i++)
                        {
                            rtlineinfo.epv[i, 0] = 0;
                            rtlineinfo.epv[i, 1] = rtlineinfo.pv[i].Count - 1;

                            if (rtlineinfo.iBufferSize < rtlineinfo.pv[i].Count)
                                rtlineinfo.iBufferSize = rtlineinfo.pv[i].Count;
                        }
                    }
                }

                return rtlineinfo;
            }
        }
    }
}
