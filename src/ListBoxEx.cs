using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 列表框项目类
    /// </summary>
    public class ListItem
    {
        /// <summary>
        /// 项目文本
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// 项目图像
        /// </summary>
        public Image Image { get; set; }

        /// <summary>
        /// 试图图像索引
        /// </summary>
        public int ImageIndex { get; set; } = -1;

        /// <summary>
        /// 项目描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 项目数据
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// 项目id
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// 项目块数据
        /// </summary>
        public BlockData BlockData { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        public ListItem() { }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="text">项目文本</param>
        public ListItem(string text)
        {
            // Only the caption is set; Image, Description, ID, Tag and BlockData stay null and
            // ImageIndex stays -1 until assigned.
            Text = text;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="text">项目文本</param>
        /// <param name="image">项目图像</param>
        public ListItem(string text, Image image)
        {
            // The image is stored by reference, not copied, so the caller keeps ownership of it.
            Text = text;
            // Image and ImageIndex are set independently here; this constructor leaves ImageIndex
            // at -1, so both can hold an image source only if a caller also sets the index.
            Image = image;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="text">项目文本</param>
        /// <param name="imageIndex">项目图像索引</param>
        public ListItem(string text, int imageIndex)
        {
            Text = text;
            // ImageIndex defaults to -1 in the other constructors, so -1 marks an item with no
            // indexed image; this constructor stores the given index without checking it.
            ImageIndex = imageIndex;
        }

        /// <summary>
        /// 重写ToString方法
        /// </summary>
        /// <returns>项目文本</returns>
        public override string ToString()
        {
            // Returns null when Text was never set, so a list control calling ToString for display
            // must cope with a null caption.
            return Text;
        }
    }

    /// <summary>
    /// 列表项事件参数
    /// </summary>
    public class ListItemEventArgs : EventArgs
    {
        /// <summary>
        /// 列表项
        /// </summary>
        public ListItem Item { get; set; }

        /// <summary>
        /// 列表项索引
        /// </summary>
        public int Index { get; set; }
    }

    /// <summary>
    /// 列表项重命名事件参数
    /// </summary>
    public class ListItemRenameEventArgs : ListItemEventArgs
    {
        /// <summary>
        /// 旧文本
        /// </summary>
        public string OldText { get; set; }

        /// <summary>
        /// 新文本
        /// </summary>
        public string NewText { get; set; }
    }

    /// <summary>
    /// 列表项拖拽事件参数
    /// </summary>
    public class ListItemDragEventArgs : ListItemEventArgs
    {
        /// <summary>
        /// 拖拽数据
        /// </summary>
        public DataObject DataObject { get; set; }

        /// <summary>
        /// 拖拽效果
        /// </summary>
        public DragDropEffects Effect { get; set; }
    }

    /// <summary>
    /// 带图像的列表框：每项绘制为图像及其右侧的文本，双击项时触发 ItemDoubleClick
    /// </summary>
    public class ListBoxEx : ListBox
    {
        /// <summary>
        /// 双击列表项
        /// </summary>
        public event EventHandler<ListItemEventArgs> ItemDoubleClick;

        /// <summary>
        /// 构造函数
        /// </summary>
        public ListBoxEx()
        {
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 64;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            if (e.Index >= 0 && e.Index < Items.Count && Items[e.Index] is ListItem item)
            {
                Rectangle imageBounds = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 4, e.Bounds.Height - 8, e.Bounds.Height - 8);
                if (item.Image != null)
                {
                    e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    e.Graphics.DrawImage(item.Image, imageBounds);
                }
                Rectangle textBounds = new Rectangle(imageBounds.Right + 8, e.Bounds.Y, e.Bounds.Width - imageBounds.Right - 8, e.Bounds.Height);
                TextRenderer.DrawText(e.Graphics, item.Text, e.Font, textBounds, e.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            e.DrawFocusRectangle();
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            int index = IndexFromPoint(e.Location);
            if (index >= 0 && Items[index] is ListItem item)
            {
                ItemDoubleClick?.Invoke(this, new ListItemEventArgs { Item = item, Index = index });
            }
        }
    }
}
