/*
 * Covers the block library and draw palettes: a block saved with SAVEBLOCK is listed under its
 * category and inserted by double-click, and each door drawing the fixture wrote to data/Door gets
 * a button that inserts it. Clicks go through the real WinForms controls, with the insertion point
 * queued first.
 */
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD;
using WebView2AutoCADPlugin;
using Xunit;

namespace TestWebPlugin.Tests
{
    [Collection("AutoCAD")]
    public class LibraryTests
    {
        public LibraryTests() { Acad.Fresh(); }

        [Fact]
        public void SavedBlockShowsUnderItsCategoryAndDoubleClickInsertsIt()
        {
            // Entity 4 is the 门M1 reference, and the dialog's defaults file it under 门窗.
            Acad.SaveBlock("4");
            Acad.Run("SHOWBLOCK");
            Control library = PaletteManager.Instance.GetUserControl("BlockPalette");
            ListBoxEx blocks = Acad.Find<ListBoxEx>(library, "blockListBox");
            ListItem item = blocks.Items.Cast<ListItem>().Single(i => i.Text == "门M1");
            Assert.NotNull(item.Image);

            Host.Input("3000,3000");
            Rectangle bounds = blocks.GetItemRectangle(blocks.Items.IndexOf(item));
            // OnMouseDoubleClick is protected, so it is called through reflection; a point 5,5
            // inside the item's rectangle makes the list hit that item.
            Acad.Capture(() => typeof(Control).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(blocks, new object[] { new MouseEventArgs(MouseButtons.Left, 2, bounds.X + 5, bounds.Y + 5, 0) }));
            Assert.Contains("5: INSERT  Layer: 门窗  block 门M1  at (3000,3000,0)", Acad.Run("LIST", "5"));

            Acad.Find<ComboBox>(library, "categoryComboBox").SelectedItem = "家具";
            // Switching to a category with no saved blocks empties the list.
            Assert.Empty(blocks.Items);
        }

        [Fact]
        public void DrawPaletteHasADoorButtonEachAndAPressInsertsThatDoor()
        {
            Acad.Run("SHOWDRAW");
            // The buttons sit in the palette's first child control, one for each drawing in
            // data/Door.
            Button[] doors = PaletteManager.Instance.GetUserControl("DrawPalette").Controls[0].Controls.OfType<Button>().ToArray();
            Assert.Equal(new[] { "单开门", "双开门" }, doors.Select(b => b.Text).OrderBy(t => t));

            Host.Input("10,20");
            Acad.Capture(() => doors.Single(b => b.Text == "双开门").PerformClick());
            // 双开门 holds a circle of radius 600 around its origin, so it lands centred on the
            // picked 10,20.
            Assert.Contains("5: CIRCLE  Layer: 0  center (10,20,0)  radius 600", Acad.Run("LIST", "5"));
        }
    }
}
