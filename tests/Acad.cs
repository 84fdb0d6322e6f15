using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using WebView2AutoCADPlugin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

namespace TestWebPlugin.Tests
{
    /// <summary>The plug-in loaded once into the stand-in host, as AutoCAD loads it.</summary>
    public class PluginFixture
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(PluginFixture).Assembly.Location);
        public const string SpaceUrl = "http://127.0.0.1:9/aiSpace";

        /// <summary>The README's example: two lines, a circle, and at 1000,0 a reference to block 门M1
        /// (a line and a circle around the base point, JSON comments).</summary>
        public static readonly string House = Path.Combine(Bin, "house.dwg");

        public PluginFixture()
        {
            string library = Path.Combine(Bin, "data", "block");
            if (Directory.Exists(library)) Directory.Delete(library, true);
            Directory.CreateDirectory(Path.Combine(Bin, "data", "Door"));
            Acad.Write(Path.Combine(Bin, "data", "Door", "单开门.dwg"), "0|SECTION|2|ENTITIES|0|LINE|10|0|20|0|11|900|21|0|0|ENDSEC|0|EOF");
            Acad.Write(Path.Combine(Bin, "data", "Door", "双开门.dwg"), "0|SECTION|2|ENTITIES|0|CIRCLE|10|0|20|0|40|600|0|ENDSEC|0|EOF");
            File.WriteAllText(Path.Combine(Bin, "TELNERIX_Plugin.ini"), "[URLs]\nAISpaceUrl=" + SpaceUrl + "\n");
            Acad.Open(House);
            Startup = Acad.Capture(() =>
            {
                Host.Load(typeof(ShowControlsCommands).Assembly.Location);
                Host.Run();
            });
        }

        /// <summary>What the host printed while it loaded the plug-in and first sat idle.</summary>
        public string Startup { get; }
    }

    [CollectionDefinition("AutoCAD")]
    public class AutoCADCollection : ICollectionFixture<PluginFixture> { }

    public static class Acad
    {
        /// <summary>Writes a drawing in the stand-in's DXF format, "|" standing for line breaks.</summary>
        public static string Write(string path, string dxf)
        {
            File.WriteAllText(path, dxf.Replace('|', '\n'));
            return path;
        }

        /// <summary>Opens the drawing as the active document.</summary>
        public static void Open(string path) => Capture(() => Host.Open(path));

        /// <summary>The example drawing opened afresh, with every palette hidden.</summary>
        public static void Fresh()
        {
            Open(PluginFixture.House);
            PaletteManager.Instance.CloseAll();
        }

        public static string Capture(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try { action(); }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        /// <summary>Types the lines at the Command: prompt and gives what the host printed.</summary>
        public static string Run(params string[] lines) => Capture(() => Host.Run(lines));

        public static Document Document => Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        /// <summary>The ids of the entities with these numbers, chosen at a selection prompt.</summary>
        public static ObjectId[] Select(string numbers)
        {
            Host.Input(numbers);
            ObjectId[] ids = null;
            Capture(() => ids = Document.Editor.GetSelection().Value.GetObjectIds());
            return ids;
        }

        public static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true).Single();

        /// <summary>Answers the next 保存图块 dialog with the action, as its user would.</summary>
        public static void AnswerDialog(Action<Form> answer)
        {
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form form = System.Windows.Forms.Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "保存图块" && f.Visible);
                if (form == null) return;
                timer.Dispose();
                answer(form);
            };
            timer.Start();
        }

        /// <summary>Runs SAVEBLOCK on the chosen block and presses 保存 in its dialog.</summary>
        public static string SaveBlock(params string[] lines)
        {
            AnswerDialog(form => Find<Button>(form, "saveButton").PerformClick());
            return Run(new[] { "SAVEBLOCK" }.Concat(lines).ToArray());
        }
    }
}
