/*
 * xUnit tests that drive the plugin inside a shared AutoCAD host, running commands through Acad
 * and reading palettes back through the PaletteManager registry. Tests in the named collection
 * share PluginFixture and never run in parallel with each other. They check the palettes built at
 * load, the toggling and widths of the show commands, ribbon handlers sending commands, the INI
 * written on quit, INI defaults, messages for unknown names, and paste numbers written the same
 * way in any locale.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Input;
using Autodesk.AutoCAD;
using Autodesk.Windows;
using WebView2AutoCADPlugin;
using Xunit;

namespace TestWebPlugin.Tests
{
    [Collection("AutoCAD")]
    public class StartTests
    {
        private readonly PluginFixture fixture;
        /// <summary>
        /// xUnit builds a new instance for every test, so Acad.Fresh runs before each test body
        /// while the fixture stays shared.
        /// </summary>
        public StartTests(PluginFixture fixture)
        {
            this.fixture = fixture;
            Acad.Fresh();
        }

        /// <summary>
        /// Goes from the registered control to the form hosting it, so visibility and width are
        /// read from the palette window; an unregistered name makes GetUserControl return null and
        /// this call throw a NullReferenceException.
        /// </summary>
        private static Form Palette(string name) => PaletteManager.Instance.GetUserControl(name).FindForm();

        [Fact]
        public void LoadingBuildsPalettesFromTheIniAndQueuesSupportPathsAndRibbon()
        {
            Assert.IsType<AILayoutControl>(PaletteManager.Instance.GetUserControl("LayoutPalette"));
            Assert.IsType<BlockLibControl>(PaletteManager.Instance.GetUserControl("BlockPalette"));
            Assert.IsType<DrawControl>(PaletteManager.Instance.GetUserControl("DrawPalette"));
            // The INI's URL reaches the measuring palette; the album's missing key keeps the built-in address.
            Assert.Equal(PluginFixture.SpaceUrl, ((MatSquareControl)PaletteManager.Instance.GetUserControl("LiangFangPalette")).TargetUrl);
            Assert.Equal(new PluginConfig().PictureUrl, ((MatSquareControl)PaletteManager.Instance.GetUserControl("PicturePalette")).TargetUrl);
            Assert.Contains("门", Category.Categories.Single(c => c.Name == "门窗").Children.Select(c => c.Name));
            // Expects the startup output to hold a setenv expression that appends a path ending in
            // /data/Door to the ACAD variable; [^"]* accepts any folder before that ending.
            Assert.Matches("Command: \\(setenv \"ACAD\" \\(strcat \\(getenv \"ACAD\"\\) \";[^\"]*/data/Door\"\\)\\)", fixture.Startup);
            // Idle built the ribbon's tab; its WPF buttons cannot be made under Mono.
            Assert.Contains(ComponentManager.Ribbon.Tabs, t => t.Title == "默认");
        }

        [Fact]
        public void LoadingWithNoDrawingOpenFinishes()
        {
            Host.Close();
            // Initialize is run again after the drawing is closed and must raise nothing.
            Assert.Null(Record.Exception(() => Acad.Capture(new ShowControlsCommands().Initialize)));
        }

        [Theory]
        [InlineData("SHOWLAYOUT", "LayoutPalette", 0)]
        [InlineData("SHOWBLOCK", "BlockPalette", 550)]
        [InlineData("SHOWLIANGFANG", "LiangFangPalette", 0)]
        [InlineData("SHOWDRAW", "DrawPalette", 275)]
        [InlineData("SHOWPICTURE", "PicturePalette", 0)]
        public void ShowCommandShowsItsPaletteThenHidesIt(string command, string palette, int width)
        {
            Acad.Run(command);
            Assert.True(Palette(palette).Visible);
            // A width of 0 in the data skips the width check; 550 and 275 are the widths the show
            // commands apply on opening.
            if (width > 0) Assert.Equal(width, Palette(palette).Width);
            // Running the same command a second time toggles the palette back to hidden.
            Acad.Run(command);
            Assert.False(Palette(palette).Visible);
        }

        [Theory]
        [InlineData(typeof(ShowLayoutHandler), "SHOWLAYOUT", "LayoutPalette")]
        [InlineData(typeof(ShowBlockHandler), "SHOWBLOCK", "BlockPalette")]
        [InlineData(typeof(ShowLiangFangHandler), "SHOWLIANGFANG", "LiangFangPalette")]
        [InlineData(typeof(ShowDrawHandler), "SHOWDRAW", "DrawPalette")]
        [InlineData(typeof(ShowPictureHandler), "SHOWPICTURE", "PicturePalette")]
        public void RibbonHandlerSendsItsCommand(Type handler, string command, string palette)
        {
            ((ICommand)Activator.CreateInstance(handler)).Execute(command + " ");
            // The command echo is looked for in the output of a later Acad.Run call, so the
            // command only has to run after Execute returns.
            Assert.Contains("Command: " + command, Acad.Run());
            Assert.True(Palette(palette).Visible);
        }

        [Fact]
        public void QuitHidesPalettesAndSavesTheFiveUrls()
        {
            string ini = Path.Combine(PluginFixture.Bin, "TELNERIX_Plugin.ini");
            // Deleting the INI first means the file read back must have been written during QUIT.
            File.Delete(ini);
            Acad.Run("SHOWBLOCK", "QUIT");
            Assert.False(Palette("BlockPalette").Visible);
            string[] lines = File.ReadAllLines(ini);
            // Skip(1) drops the first line, the section header, and the keys must appear in
            // exactly this order.
            Assert.Equal(new[] { "AILayoutUrl", "MatSquareControlUrl", "AISpaceUrl", "PictureUrl", "GetMaterialBlockData" }, lines.Skip(1).Select(l => l.Split('=')[0]));
            Assert.Contains("AISpaceUrl=" + PluginFixture.SpaceUrl, lines);
        }

        [Fact]
        public void IniGivesTheDefaultForWhatIsMissingAndKeepsOtherKeys()
        {
            // A new file named by a GUID in the temp folder keeps this test from reading values
            // left by another run.
            INIHelper ini = new INIHelper(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini"), true);
            Assert.Equal("default", ini.ReadString("URLs", "A", "default"));
            ini.WriteString("URLs", "A", "1");
            ini.WriteString("Other", "A", "2");
            ini.WriteString("URLs", "B", "3");
            // Rewriting A after other keys and another section checks that an update replaces the
            // value without disturbing B or the Other section.
            ini.WriteString("URLs", "A", "4");
            Assert.Equal("4", ini.ReadString("URLs", "A", "default"));
            Assert.Equal("3", ini.ReadString("URLs", "B", "default"));
            Assert.Equal("2", ini.ReadString("Other", "A", "default"));
            Assert.Equal("default", ini.ReadString("URLs", "C", "default"));
            Assert.Equal("default", ini.ReadString("None", "A", "default"));
        }

        [Fact]
        public void UnknownPaletteOrMissingCategoryFileSaysSo()
        {
            string output = Acad.Capture(() =>
            {
                PaletteManager.Instance.TogglePaletteSet("NoSuchPalette");
                PaletteManager.Instance.TogglePaletteSet("NoSuchPalette", 300);
                Category.LoadFromXml("/no/such/BlockType.xml");
            });
            // Counted after the failed load and before the real file is loaded again, so 0 shows
            // that a missing file leaves the category list empty; the reload then restores the
            // list for later tests.
            int categories = Category.Categories.Count;
            Category.LoadFromXml(Path.Combine(PluginFixture.Bin, "data", "config", "BlockType.xml"));
            // Splitting on the message and subtracting one counts its occurrences: one per toggle
            // overload, so two.
            Assert.Equal(2, output.Split(new[] { "未找到面板: NoSuchPalette" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("未找到分类文件: /no/such/BlockType.xml", output);
            Assert.Equal(0, categories);
            Assert.Null(PaletteManager.Instance.GetUserControl("NoSuchPalette"));
        }

        [Fact]
        public void TestPasteQueuesPasteClipWithThePointScalesAndAngleInAnyLocale()
        {
            // A machine whose locale writes a decimal comma.
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Both the current culture and the default thread culture are set, so code running on
            // other threads also formats numbers with a decimal comma.
            CultureInfo.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            string output;
            try
            {
                output = Acad.Run("TestPaste", "5.5,7");
                // Waits a second so output produced after the first Run returns is collected by
                // the second Run.
                Thread.Sleep(1000);
                output += Acad.Run();
            }
            finally { CultureInfo.CurrentCulture = culture; CultureInfo.DefaultThreadCurrentCulture = null; }
            // Carriage returns are removed so the \n in the pattern matches any line ending, and
            // the escaped dots require 5.5 and 0.001 to be written with a point rather than the
            // comma that de-DE would give.
            Assert.Matches("(?s)Command: _.PASTECLIP.*Command: 5\\.5,7\n.*Command: 0\\.001\n.*Command: 0\\.001\n.*Command: 0\n", output.Replace("\r", ""));
        }
    }
}
