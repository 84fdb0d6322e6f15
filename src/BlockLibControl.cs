/*
 * Lists library blocks filtered by a category and subcategory chosen in two drop-down lists, and
 * inserts a block's drawing at a user-picked point on double-click. Selecting a category refills
 * the subcategory list, and that list's selection in turn reloads the blocks. Every reload reads
 * all library files from disk again, and so does each time the panel becomes visible.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 图块库面板：按分类和子分类列出图块库中的图块，双击插入
    /// </summary>
    public class BlockLibControl : UserControl
    {
        private readonly ComboBox categoryComboBox = new ComboBox { Name = "categoryComboBox", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox childComboBox = new ComboBox { Name = "childComboBox", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ListBoxEx blockListBox = new ListBoxEx { Name = "blockListBox", Dock = DockStyle.Fill };

        public BlockLibControl()
        {
            // 后添加的 Top 控件排在上方，Fill 控件最先添加
            Controls.Add(blockListBox);
            Controls.Add(childComboBox);
            Controls.Add(categoryComboBox);

            categoryComboBox.SelectedIndexChanged += (s, e) => FillChildren();
            childComboBox.SelectedIndexChanged += (s, e) => RefreshBlocks();
            blockListBox.ItemDoubleClick += BlockListBox_ItemDoubleClick;
            // 分类在插件初始化时才加载，因此在面板显示时填充；每次显示都重新读取图块
            VisibleChanged += (s, e) =>
            {
                if (!Visible) return;
                if (categoryComboBox.Items.Count == 0 && Category.Categories.Count > 0)
                {
                    categoryComboBox.Items.AddRange(Category.Categories.Select(c => c.Name).ToArray());
                    categoryComboBox.SelectedIndex = 0;
                }
                RefreshBlocks();
            };
        }

        private void FillChildren()
        {
            childComboBox.Items.Clear();
            // Only first-level subcategories of the chosen category are listed. If there are none,
            // the list stays empty and blocks are filtered with a null subcategory, which matches
            // only blocks saved without one.
            childComboBox.Items.AddRange(Category.ChildNames((string)categoryComboBox.SelectedItem));
            if (childComboBox.Items.Count > 0)
                childComboBox.SelectedIndex = 0;
            else
                RefreshBlocks();
        }

        /// <summary>
        /// 从图块库读取所选分类和子分类的图块
        /// </summary>
        private void RefreshBlocks()
        {
            blockListBox.Items.Clear();
            string category = categoryComboBox.SelectedItem as string;
            string child = childComboBox.SelectedItem as string;
            // Matching is exact and case-sensitive on both names, so a block whose category is
            // missing from the loaded category file is never listed.
            foreach (BlockData block in BlockDataIO.LoadBlocks().Where(b => b.Category == category && b.CategoryChild == child))
            {
                blockListBox.Items.Add(new ListItem(block.Name, BlockDataIO.ConvertBase64ToBitmap(block.ImageBase64)) { ID = block.Id, BlockData = block });
            }
        }

        private void BlockListBox_ItemDoubleClick(object sender, ListItemEventArgs e)
        {
            // Blocks without stored DWG data are ignored.
            if (string.IsNullOrEmpty(e.Item.BlockData?.DwgBase64)) return;
            CommonFuns.Instance.InsertBase64Dwg(e.Item.BlockData.DwgBase64, true);
        }
    }
}
