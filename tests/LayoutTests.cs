using System;
using System.IO;
using Autodesk.AutoCAD;
using Newtonsoft.Json.Linq;
using WebView2AutoCADPlugin;
using Xunit;

namespace TestWebPlugin.Tests
{
    [Collection("AutoCAD")]
    public class LayoutTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every one.
        /// </summary>
        public LayoutTests() { Acad.Fresh(); }

        private static AILayoutControl Layout => (AILayoutControl)PaletteManager.Instance.GetUserControl("LayoutPalette");

        /// <summary>A line from 0,0 to 10,0 and, at the origin, a reference to block 窗C1.</summary>
        private const string Window = "0|SECTION|2|BLOCKS|0|BLOCK|2|窗C1|4||0|LINE|10|0|20|0|11|0|21|1500|0|ENDBLK|0|ENDSEC"
            + "|0|SECTION|2|ENTITIES|0|LINE|10|0|20|0|11|10|21|0|0|INSERT|2|窗C1|10|0|20|0|0|ENDSEC|0|EOF";

        /// <summary>
        /// Builds the message a page sends after exporting: the Window drawing is written to a temp
        /// file and base64-encoded. It is nested as data.data.base64 beside the success flag.
        /// </summary>
        private static string ExportMessage(bool success, string eventName = "exportCadDwg")
        {
            string base64 = Convert.ToBase64String(File.ReadAllBytes(Acad.Write(Path.GetTempFileName(), Window)));
            return new JObject { ["asyncEventName"] = eventName, ["data"] = new JObject { ["success"] = success, ["data"] = new JObject { ["base64"] = base64 } } }.ToString();
        }

        [Fact]
        public void QdExportsTheSelectionAndHandsItToTheLayoutPage()
        {
            // ALL picks all four example entities. With no page loaded in the test host, the
            // hand-off reports that the page is not ready, yet the command still prints its
            // completion mark; (?s) lets .* span lines.
            Assert.Matches("(?s)找到 4/4 个有效图元.*户型页面尚未就绪.*✓ 提取数据完成", Acad.Run("QD", "ALL"));
        }

        [Fact]
        public void QdCancelledExportsNothing()
        {
            // An empty answer at the selection prompt cancels it, so neither the entity count nor
            // the success mark is printed.
            string output = Acad.Run("QD", "");
            Assert.DoesNotContain("有效图元", output);
            Assert.DoesNotContain("✓", output);
        }

        [Fact]
        public void GetDwgAsksTheLayoutPageForItsDrawing()
        {
            Assert.Contains("户型页面尚未就绪", Acad.Run("GETDWG"));
        }

        [Fact]
        public void ExportAnswerInsertsTheDrawingAtThePickedPoint()
        {
            // The point is queued before the message, because inserting asks for it at a prompt.
            Host.Input("100,200");
            Acad.Capture(() => Layout.SendToAutoCAD(ExportMessage(true)));
            string list = Acad.Run("LIST", "5 6");
            // Everything is shifted by the picked point: the line from 0,0 to 10,0 becomes 100,200
            // to 110,200, and the reference moves from the origin to 100,200.
            Assert.Contains("5: LINE  Layer: 0  from (100,200,0) to (110,200,0)", list);
            Assert.Contains("6: INSERT  Layer: 0  block 窗C1  at (100,200,0)", list);
        }

        [Fact]
        public void FailedExportOrOtherEventInsertsNothing()
        {
            // Two points are queued so that either message would find an answer if it prompted;
            // the listing then shows whether anything was added.
            Host.Input("100,200", "100,200");
            Acad.Capture(() =>
            {
                Layout.SendToAutoCAD(ExportMessage(false));
                Layout.SendToAutoCAD(ExportMessage(true, "loadCadDwg"));
            });
            // No entity 5 means nothing joined the four of the example drawing.
            Assert.DoesNotContain("5:", Acad.Run("LIST", "ALL"));
        }

        [Fact]
        public void MeasuringPaletteInsertsTheDxfFileOrSaysItIsMissing()
        {
            MatSquareControl measuring = (MatSquareControl)PaletteManager.Instance.GetUserControl("LiangFangPalette");
            string output = Acad.Capture(() =>
            {
                // This palette takes a DXF file path rather than JSON; with no point queued, the
                // circle keeps its layer and its center at 7,8.
                measuring.SendToAutoCAD(Acad.Write(Path.GetTempFileName(), "0|SECTION|2|ENTITIES|0|CIRCLE|8|量房|10|7|20|8|40|2|0|ENDSEC|0|EOF"));
                measuring.SendToAutoCAD("/no/such/room.dxf");
            });
            // A missing path is reported on the console instead of escaping as an exception.
            Assert.Contains("文件不存在 - /no/such/room.dxf", output);
            Assert.Contains("5: CIRCLE  Layer: 量房  center (7,8,0)  radius 2", Acad.Run("LIST", "ALL"));
        }

        [Fact]
        public void SafeExportToDwgWritesTheSelectedEntitiesOnly()
        {
            string path = Path.GetTempFileName();
            // Entities 1 and 4 are the first wall line and the door reference. Reopening the
            // export lists only those two, renumbered 1 and 2, with their coordinates and layers
            // kept.
            Acad.Capture(() => SaveBlockToDwg.SafeExportToDwg(Acad.Document.Database, Acad.Select("1 4"), path));
            string listing = Acad.Capture(() => Host.Open(path));
            Assert.Equal(new[] { "1: LINE  Layer: 墙  from (0,0,0) to (5000,0,0)", "2: INSERT  Layer: 门窗  block 门M1  at (1000,0,0)" },
                listing.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
