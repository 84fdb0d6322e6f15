using Newtonsoft.Json;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 图块数据
    /// </summary>
    public class BlockData
    {
        /// <summary>
        /// 图块id
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 图块名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 分类
        /// </summary>
        public string Category { get; set; }

        /// <summary>
        /// 子分类
        /// </summary>
        public string CategoryChild { get; set; }

        /// <summary>
        /// 标签
        /// </summary>
        public string Tags { get; set; }

        /// <summary>
        /// DWG 文件的 base64 编码
        /// </summary>
        public string DwgBase64 { get; set; }

        /// <summary>
        /// 预览图 PNG 的 base64 编码
        /// </summary>
        public string ImageBase64 { get; set; }

        /// <summary>
        /// 从块定义注释中的 JSON 读取图块数据；注释为空或不是 JSON 时返回空的图块数据
        /// </summary>
        public static BlockData FromComments(string comments)
        {
            try
            {
                return JsonConvert.DeserializeObject<BlockData>(comments ?? string.Empty) ?? new BlockData();
            }
            catch (JsonException)
            {
                return new BlockData();
            }
        }
    }
}
