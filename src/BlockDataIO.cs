/*
 * Stores the block library as one indented JSON file per block in a data folder next to the plugin
 * assembly, and converts preview bitmaps to and from PNG base64 strings. SaveBlock always writes
 * into data/block, while LoadBlocks reads every data subfolder whose name ends with "block". Saved
 * blocks are therefore found again on the next load.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 图块库读写：每个图块保存为图块库文件夹中的 名称.json
    /// </summary>
    public static class BlockDataIO
    {
        /// <summary>
        /// 插件 DLL 旁的 data 文件夹
        /// </summary>
        private static string DataFolder => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "data");

        /// <summary>
        /// data 下名称以指定后缀结尾（不区分大小写）的文件夹
        /// </summary>
        internal static IEnumerable<string> DataFolders(string suffix)
        {
            if (!Directory.Exists(DataFolder)) return Enumerable.Empty<string>();
            // The test runs on the full path, which ends with the folder name; with suffix
            // "block", both a folder named block and one named myBlock match.
            return Directory.GetDirectories(DataFolder).Where(dir => dir.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// 位图转换为 PNG 的 base64 编码
        /// </summary>
        public static string ConvertBitmapToBase64(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// PNG 的 base64 编码转换为位图，为空时返回 null
        /// </summary>
        public static Bitmap ConvertBase64ToBitmap(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return null;
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(base64)))
            using (Image image = Image.FromStream(stream))
            {
                // Image.FromStream needs its stream for the image's whole lifetime, so the pixels
                // are copied into a new Bitmap that outlives both disposals.
                return new Bitmap(image);
            }
        }

        /// <summary>
        /// 将图块保存到图块库 data/block，返回文件路径
        /// </summary>
        public static string SaveBlock(BlockData block)
        {
            string folder = Path.Combine(DataFolder, "block");
            Directory.CreateDirectory(folder);
            // The file name is the block name, so saving a block under an existing name overwrites
            // that file.
            string path = Path.Combine(folder, block.Name + ".json");
            File.WriteAllText(path, JsonConvert.SerializeObject(block, Formatting.Indented));
            return path;
        }

        /// <summary>
        /// 读取 data 下名称以 block 结尾的文件夹中的全部图块
        /// </summary>
        public static List<BlockData> LoadBlocks()
        {
            List<BlockData> blocks = new List<BlockData>();
            foreach (string dir in DataFolders("block"))
            {
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                {
                    // A file holding the JSON literal null is skipped; malformed JSON throws to
                    // the caller.
                    BlockData block = JsonConvert.DeserializeObject<BlockData>(File.ReadAllText(file));
                    if (block != null) blocks.Add(block);
                }
            }
            return blocks;
        }
    }
}
