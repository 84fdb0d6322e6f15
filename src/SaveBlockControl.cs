/*
 * Edits the metadata of a BlockData inside a modal dialog. It shows the preview and current
 * values, and offers categories and subcategories from the loaded category tree. On save it writes
 * the values back into the same BlockData object and stores it in the library. On success it sets
 * the hosting form's DialogResult, which closes the dialog.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 保存图块对话框内容：预览、名称、分类、子分类、标签和保存按钮
    /// </summary>
    public class SaveBlockControl : UserControl
    {
        private readonly BlockData _block;
        /// <summary>
        /// Controls use fixed pixel bounds inside the 400 by 400 area set in the constructor, with
        /// their labels in a column to the left.
        /// </summary>
        private readonly PictureBox previewPictureBox = new PictureBox { Bounds = new Rectangle(100, 10, 200, 200), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle };
        private readonly TextBox nameTextBox = new TextBox { Name = "nameTextBox", Bounds = new Rectangle(90, 225, 290, 21) };
        private readonly ComboBox categoryComboBox = new ComboBox { Name = "categoryComboBox", Bounds = new Rectangle(90, 255, 290, 21), DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly ComboBox childComboBox = new ComboBox { Name = "childComboBox", Bounds = new Rectangle(90, 285, 290, 21), DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox tagsTextBox = new TextBox { Name = "tagsTextBox", Bounds = new Rectangle(90, 315, 290, 21) };
        private readonly Button saveButton = new Button { Name = "saveButton", Text = "保存", Bounds = new Rectangle(160, 355, 80, 28) };

        public SaveBlockControl(BlockData block)
        {
            _block = block;
            Size = new Size(400, 400);

            AddLabel("名称:", 228);
            AddLabel("分类:", 258);
            AddLabel("子分类:", 288);
            AddLabel("标签:", 318);
            Controls.AddRange(new Control[] { previewPictureBox, nameTextBox, categoryComboBox, childComboBox, tagsTextBox, saveButton });

            previewPictureBox.Image = BlockDataIO.ConvertBase64ToBitmap(block.ImageBase64);
            nameTextBox.Text = block.Name;
            tagsTextBox.Text = block.Tags;

            // The handler is attached before categories are added and selected, so selecting the
            // stored category fills the subcategory list before the stored subcategory is
            // selected; in the other order that list would still be empty.
            categoryComboBox.SelectedIndexChanged += (s, e) => FillChildren();
            categoryComboBox.Items.AddRange(Category.Categories.Select(c => c.Name).ToArray());
            SelectItem(categoryComboBox, block.Category);
            SelectItem(childComboBox, block.CategoryChild);

            saveButton.Click += SaveButton_Click;
        }

        private void AddLabel(string text, int top)
        {
            Controls.Add(new Label { Text = text, Bounds = new Rectangle(20, top, 70, 20) });
        }

        /// <summary>
        /// 选中与值相同的项，没有时选中第一项
        /// </summary>
        private static void SelectItem(ComboBox comboBox, string value)
        {
            // A null or unknown value falls back to the first item, and an empty list gets -1,
            // meaning no selection.
            int index = value == null ? -1 : comboBox.Items.IndexOf(value);
            comboBox.SelectedIndex = index >= 0 ? index : (comboBox.Items.Count > 0 ? 0 : -1);
        }

        private void FillChildren()
        {
            childComboBox.Items.Clear();
            childComboBox.Items.AddRange(Category.ChildNames((string)categoryComboBox.SelectedItem));
            // Passing null always picks the first subcategory of the newly chosen category.
            SelectItem(childComboBox, null);
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            try
            {
                string name = nameTextBox.Text.Trim();
                if (string.IsNullOrEmpty(name))
                {
                    CommonFuns.Instance.ShowMessage("\n错误: 图块名称不能为空。");
                    return;
                }

                _block.Name = name;
                _block.Category = categoryComboBox.SelectedItem as string;
                _block.CategoryChild = childComboBox.SelectedItem as string;
                _block.Tags = tagsTextBox.Text.Trim();
                if (string.IsNullOrEmpty(_block.Id))
                    _block.Id = Guid.NewGuid().ToString("N");

                // Saving under an existing name replaces that library file; errors such as invalid
                // file-name characters land in the catch and the dialog stays open.
                string path = BlockDataIO.SaveBlock(_block);
                CommonFuns.Instance.ShowMessage("\n✓ 图块已保存: " + path);

                // 模态对话框设置 DialogResult 后即关闭
                FindForm().DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                CommonFuns.Instance.ShowMessage("\n错误: " + ex.Message);
            }
        }
    }
}
