/*
 * Builds one button per DWG file found in data subfolders whose names end with "Door"; clicking a
 * button inserts that drawing at a picked point. The file list is read once in the constructor, so
 * files added later appear only in a new panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 户型绘制面板：data 下名称以 Door 结尾的文件夹中每个图纸一个按钮，点击后在指定点插入
    /// </summary>
    public class DrawControl : UserControl
    {
        private readonly FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true };

        public DrawControl()
        {
            Controls.Add(buttonPanel);

            List<string> drawings = BlockDataIO.DataFolders("Door").SelectMany(dir => Directory.GetFiles(dir, "*.dwg")).ToList();

            if (drawings.Count == 0)
            {
                buttonPanel.Controls.Add(new Label { Text = "没有找到户型图纸（data\\*Door\\*.dwg）", AutoSize = true });
                return;
            }

            foreach (string file in drawings)
            {
                Button button = new Button { Text = Path.GetFileNameWithoutExtension(file), Width = 120, Height = 40 };
                // Each click rereads the file and base64-encodes it in order to reuse
                // InsertBase64Dwg, which writes it back to a temp file.
                button.Click += (s, e) => CommonFuns.Instance.InsertBase64Dwg(Convert.ToBase64String(File.ReadAllBytes(file)), true);
                buttonPanel.Controls.Add(button);
            }
        }
    }
}
