/*
 * Xunit tests for OpenShort's data helpers: XML save and load of PARAMINFO and of DEFECTINFO
 * lists, the sort order of DEFECTINFO, AreaMapTable writing tile numbers into a 16-bit image or an
 * int array, and the buffers Init builds. Each test that writes a file uses a fresh temp path and
 * deletes it in a finally block, so a failed assert still cleans up. The tests share no state, and
 * no test depends on another having run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using UTCommonDOTNET;
using Xunit;

namespace CyroTec.Tests
{
    public class DataJobTests
    {
        [Fact]
        public void ParamXmlRoundTripKeepsChangedValues()
        {
            // A GUID name keeps concurrent runs from writing over each other's file.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                OpenShort.PARAMINFO param = new OpenShort.PARAMINFO();
                // Values are moved off their defaults so that a match after loading shows they
                // were written, not defaulted.
                param.lineMax = 25;
                param.wtO = 0.6f;
                param.openGrayMax = 200;
                param.bShortFullCheck = true;
                param.paramLineDent2[1].bDent2Check = true;
                param.paramLineDent2[1].iDent2RefPitch = 3;
                param.paramSpaceDent2[0].fDent2Range = 0.5f;

                OpenShort.ParamSerializeXML(param, path);
                OpenShort.PARAMINFO back = OpenShort.ParamDeSerializeXML(path);

                Assert.Equal(25, back.lineMax);
                Assert.Equal(0.6f, back.wtO);
                Assert.Equal(200, back.openGrayMax);
                Assert.True(back.bShortFullCheck);
                // iShortFullCheckTh is never set here, so the 100 checks that an untouched default
                // survives the round trip.
                Assert.Equal(100u, back.iShortFullCheckTh);
                Assert.Null(back.WidthMin);
                Assert.Equal(2, back.paramLineDent2.Length);
                Assert.True(back.paramLineDent2[1].bDent2Check);
                Assert.Equal(3, back.paramLineDent2[1].iDent2RefPitch);
                Assert.False(back.paramLineDent2[0].bDent2Check);
                // The untouched dent2 defaults differ between line and space entries: 20.0 here,
                // 10.0 for space.
                Assert.Equal(20.0f, back.paramLineDent2[0].fDent2RefWidthMaxLimit);
                Assert.Equal(2, back.paramSpaceDent2.Length);
                Assert.Equal(10.0f, back.paramSpaceDent2[0].fDent2RefWidthMaxLimit);
                Assert.Equal(0.5f, back.paramSpaceDent2[0].fDent2Range);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ParamDeSerializeOfMissingFileThrows()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            // A missing file throws rather than returning a default PARAMINFO.
            Assert.Throws<FileNotFoundException>(() => OpenShort.ParamDeSerializeXML(path));
        }

        [Fact]
        public void DefectXmlRoundTripAndSortByType()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            try
            {
                OpenShort.DEFECTINFO shortDefect = new OpenShort.DEFECTINFO();
                shortDefect.eType = OpenShort.DEFECT_TYPE.SHORT;
                shortDefect.ptPos = new Point(3, 4);
                shortDefect.fWidth = 2.5f;
                OpenShort.DEFECTINFO openDefect = new OpenShort.DEFECTINFO();
                openDefect.eType = OpenShort.DEFECT_TYPE.OPEN;
                openDefect.iLength = 6;

                OpenShort.DefectSerializeXML(new List<OpenShort.DEFECTINFO> { shortDefect, openDefect }, path);
                List<OpenShort.DEFECTINFO> back = OpenShort.DefectDeSerializeXML(path);

                Assert.Equal(2, back.Count);
                Assert.Equal(OpenShort.DEFECT_TYPE.SHORT, back[0].eType);
                Assert.Equal(new Point(3, 4), back[0].ptPos);
                Assert.Equal(2.5f, back[0].fWidth);
                // iLineIndex is never set, so -1 is the value an unset field comes back with.
                Assert.Equal(-1, back[0].iLineIndex);
                Assert.Equal(OpenShort.DEFECT_TYPE.OPEN, back[1].eType);
                Assert.Equal(6, back[1].iLength);

                OpenShort.DEFECTINFO dent2 = new OpenShort.DEFECTINFO();
                dent2.eType = OpenShort.DEFECT_TYPE.DENT2;
                back.Insert(0, dent2);
                // Sort goes through DEFECTINFO.CompareTo: DENT2 was inserted first but ends last,
                // so the order follows eType, not list position.
                back.Sort();
                Assert.Equal(new[] { OpenShort.DEFECT_TYPE.OPEN, OpenShort.DEFECT_TYPE.SHORT, OpenShort.DEFECT_TYPE.DENT2 },
                    back.ConvertAll(d => d.eType));
                // CompareTo(null) throws a NullReferenceException.
                Assert.Throws<NullReferenceException>(() => dent2.CompareTo(null));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AreaMapTablePaintsTilesAndStretchesBorderEdges()
        {
            // The first tile covers x and y 15..64 and is 15 px from the border, more than the 10
            // passed next. The second tile covers 100..194, which is only 5 px from the 199 edge.
            List<Rectangle> lstRecs = new List<Rectangle> { new Rectangle(15, 15, 50, 50), new Rectangle(100, 100, 95, 95) };
            using (TestImage map = new TestImage(200, 200, 7, 0, 16))
            {
                ImgInfo info = map.Info;
                Assert.True(OpenShort.AreaMapTable(lstRecs, 10, 200, 200, ref info));
                // Tiles are numbered from 1 and cells outside every tile become 0, so the fill of
                // 7 is overwritten. Tile 1 keeps its own bounds, while tile 2 is stretched out to
                // the right and bottom edges.
                Assert.Equal(1, map.Map16(15, 15));
                Assert.Equal(1, map.Map16(64, 64));
                Assert.Equal(0, map.Map16(14, 15));
                Assert.Equal(0, map.Map16(65, 64));
                Assert.Equal(0, map.Map16(99, 150));
                Assert.Equal(2, map.Map16(100, 100));
                Assert.Equal(2, map.Map16(199, 199));
            }

            int[] imMap = new int[200 * 200];
            imMap[0] = 9;
            // The int-array overload is row-major, with index y * 200 + x. It numbers tiles from
            // 0, and it also overwrites the 9 placed at index 0.
            OpenShort.AreaMapTable(lstRecs, 10, 200, 200, ref imMap);
            Assert.Equal(0, imMap[15 * 200 + 15]);
            Assert.Equal(0, imMap[0]);
            Assert.Equal(1, imMap[199 * 200 + 199]);
            Assert.Equal(1, imMap[100 * 200 + 100]);
        }

        [Fact]
        public void AreaMapTableRefusesWrongDepthOrSize()
        {
            List<Rectangle> lstRecs = new List<Rectangle> { new Rectangle(0, 0, 10, 10) };
            using (TestImage map8 = new TestImage(20, 20, 7))
            using (TestImage small = new TestImage(20, 10, 7, 0, 16))
            {
                ImgInfo info8 = map8.Info;
                ImgInfo infoSmall = small.Info;
                // An 8-bit image, or a 16-bit one shorter than the height asked for, gives false.
                Assert.False(OpenShort.AreaMapTable(lstRecs, 0, 20, 20, ref info8));
                Assert.False(OpenShort.AreaMapTable(lstRecs, 0, 20, 20, ref infoSmall));
                // On refusal neither image is touched: 0x0707 is the fill of 7 in both bytes of a
                // 16-bit pixel.
                Assert.Equal(7, map8[0, 0]);
                Assert.Equal(0x0707, small.Map16(0, 0));
            }
        }

        [Fact]
        public void InitBuildsOnlyTheGivenBuffers()
        {
            OpenShort.LINEINFO lineinfo = new OpenShort.LINEINFO();
            lineinfo.iBufferSize = 160;
            OpenShort.PARAMINFO param = new OpenShort.PARAMINFO();
            param.spaceMax = 30;
            List<Rectangle> lstRecs = new List<Rectangle> { new Rectangle(0, 0, 10, 10), new Rectangle(10, 0, 10, 10) };

            InspBuffer full = (InspBuffer)OpenShort.Init(lstRecs, lineinfo, lineinfo, param);
            // matchBuffer holds one flag per tile, and its failure list starts empty.
            Assert.Equal(2, full.matchBuffer.bMatch.Length);
            Assert.Empty(full.matchBuffer.failreg);
            // The lengths of avgs and calibrationPoint follow lineinfo.iBufferSize.
            Assert.Equal(160, full.openBuffer.avgs.Length);
            Assert.Equal(160, full.openBuffer.calibrationPoint.Length);
            Assert.Equal(70, full.openBuffer.vGrays.Length);
            Assert.Equal(40, full.openBuffer.usSide.Length);
            Assert.Equal(80, full.shortBuffer.firder.Length);
            Assert.Equal(60, full.shortBuffer.usSide.Length);
            // Init leaves dSkeletionInfo unallocated.
            Assert.Null(full.openBuffer.dSkeletionInfo);

            // A null tile list and a null space LINEINFO skip the match and short buffers; only
            // the open buffer is built.
            InspBuffer part = (InspBuffer)OpenShort.Init(null, null, lineinfo, param);
            Assert.Null(part.matchBuffer);
            Assert.Null(part.shortBuffer);
            Assert.NotNull(part.openBuffer);
        }
    }
}
