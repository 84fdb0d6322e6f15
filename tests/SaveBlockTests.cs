/*
 * Tests SAVEBLOCK end to end, along with the export helpers it relies on. A test answers the
 * dialog from a timer, then reads the JSON file written under data/block. The drawing in its
 * DwgBase64 field is decoded to a temp file and listed by reopening it. The constructor deletes
 * that file, so each test sees only what it saved itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using Newtonsoft.Json;
using WebView2AutoCADPlugin;
using Xunit;

namespace TestWebPlugin.Tests
{
    [Collection("AutoCAD")]
    public class SaveBlockTests
    {
        /// <summary>
        /// The file is named after the block, so saving 门M1 writes here.
        /// </summary>
        private static readonly string Saved = Path.Combine(PluginFixture.Bin, "data", "block", "门M1.json");

        public SaveBlockTests()
        {
            Acad.Fresh();
            File.Delete(Saved);
        }

        /// <summary>The listing of the drawing that the saved block carries.</summary>
        private static string SavedDrawing(BlockData block)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Convert.FromBase64String(block.DwgBase64));
            return Acad.Capture(() => Host.Open(path));
        }

        [Fact]
        public void SaveBlockShowsTheDialogFromTheCommentsAndSavesTheBlockAtTheOrigin()
        {
            string name = null, category = null, child = null, tags = null;
            bool preview = false;
            // The answer runs from the timer while the command waits on its dialog, so every field
            // is read before Save is pressed.
            Acad.AnswerDialog(form =>
            {
                name = Acad.Find<TextBox>(form, "nameTextBox").Text;
                category = (string)Acad.Find<ComboBox>(form, "categoryComboBox").SelectedItem;
                child = (string)Acad.Find<ComboBox>(form, "childComboBox").SelectedItem;
                tags = Acad.Find<TextBox>(form, "tagsTextBox").Text;
                // The preview is the single PictureBox directly inside the form's first control.
                preview = form.Controls[0].Controls.OfType<PictureBox>().Single().Image != null;
                Acad.Find<Button>(form, "saveButton").PerformClick();
            });
            // Of entities 1 to 4, only 4 is a block reference, so the dialog fills in 门M1's
            // values.
            string output = Acad.Run("SAVEBLOCK", "1 2 3 4");

            // The name comes from the block; the category, child and tags come from its JSON
            // comments.
            Assert.Equal(new[] { "门M1", "门窗", "门", "单开门" }, new[] { name, category, child, tags });
            Assert.True(preview);
            Assert.Contains("✓ 图块已保存", output);
            BlockData block = JsonConvert.DeserializeObject<BlockData>(File.ReadAllText(Saved));
            Assert.Equal("b-001", block.Id);
            // The saved drawing holds one reference at 0,0, meaning the block was moved from
            // 1000,0 to the origin.
            Assert.Contains("1: INSERT  Layer: 门窗  block 门M1  at (0,0,0)", SavedDrawing(block));
        }

        [Fact]
        public void SaveBlockTakesThePickFirstSet()
        {
            // When the block is already in the implied selection, SAVEBLOCK finds it without
            // asking, so its selection prompt text never appears.
            Acad.Document.Editor.SetImpliedSelection(Acad.Select("1 4"));
            string output = Acad.SaveBlock();
            Assert.Contains("找到块: 门M1", output);
            Assert.DoesNotContain("请选择块", output);
            Assert.True(File.Exists(Saved));
        }

        [Theory]
        [InlineData("")]
        [InlineData("单开门")]
        [InlineData("[1]")]
        public void CommentsThatAreEmptyOrNoJsonObjectGiveAnEmptyBlock(string comments)
        {
            BlockData block = BlockData.FromComments(comments);
            // new string[4] is four nulls: each field stays null when the comments are empty,
            // plain text or a JSON array.
            Assert.Equal(new string[4], new[] { block.Id, block.Category, block.CategoryChild, block.Tags });
        }

        [Fact]
        public void SaveBlockCancelledSaysSo()
        {
            // An empty answer at the selection prompt cancels the command.
            Assert.Contains("选择已取消。", Acad.Run("SAVEBLOCK", ""));
        }

        [Fact]
        public void SaveWithAnEmptyNameSaysSoAndKeepsTheDialogOpen()
        {
            bool stillOpen = false;
            Acad.AnswerDialog(form =>
            {
                // A name that is only a space counts as empty.
                Acad.Find<TextBox>(form, "nameTextBox").Text = " ";
                Acad.Find<Button>(form, "saveButton").PerformClick();
                // Visibility is read right after the click, then the test closes the dialog so the
                // command can return.
                stillOpen = form.Visible;
                form.Close();
            });
            Assert.Contains("图块名称不能为空", Acad.Run("SAVEBLOCK", "4"));
            Assert.True(stillOpen);
            // Nothing is written when the name is rejected.
            Assert.False(File.Exists(Saved));
        }

        [Fact]
        public void ExportMovesOneBlockReferenceToItsInsertionPointAndMoreEntitiesToTheirExtents()
        {
            string one = Path.GetTempFileName(), two = Path.GetTempFileName();
            Acad.Capture(() =>
            {
                // A lone reference is shifted by its insertion point, 1000,0, so it lands on the
                // origin.
                SaveBlockToDwg.ExportWithCoordinateFix(Acad.Document.Database, Acad.Select("4"), one);
                // With entity 3 added, the shift uses the lower-left corner of the joint extents:
                // the reference at 1000,0 ends at 450,450, so that corner was at 550,-450.
                SaveBlockToDwg.ExportWithCoordinateFix(Acad.Document.Database, Acad.Select("3 4"), two);
            });
            Assert.Contains("1: INSERT  Layer: 门窗  block 门M1  at (0,0,0)", Acad.Capture(() => Host.Open(one)));
            // The block's circle reaches 450 left of and below its insertion point at 1000,0.
            Assert.Contains("2: INSERT  Layer: 门窗  block 门M1  at (450,450,0)", Acad.Capture(() => Host.Open(two)));
        }
    }
}
