/*
 * Holds the web page and service addresses the plugin opens. Each starts from a built-in default
 * and is overridden from the URLs section of an INI store through INIHelper. The shared instance
 * is created and loaded on first access, and Refresh rereads the store into the same object.
 * SaveConfig writes the current values back under the same keys LoadConfig reads, so a save
 * followed by a refresh returns the same values.
 */
namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 插件配置类
    /// </summary>
    public class PluginConfig
    {
        /// <summary>
        /// AI排版URL
        /// </summary>
        public string AILayoutUrl { get; set; } = "https://layout.vendor.example/editor/design?cadApp=1&webVersionId=10000857";

        /// <summary>
        /// 材质块URL
        /// </summary>
        public string MatSquareControlUrl { get; set; } = "https://www.vendor.example/x/assets/plaza/tool";

        /// <summary>
        /// AI空间URL
        /// </summary>
        public string AISpaceUrl { get; set; } = "https://work.vendor.example/scheme-manager-pc/aiSpace?workAppCode=scheme-manager-pc";

        /// <summary>
        /// 图片URL
        /// </summary>
        public string PictureUrl { get; set; } = "https://layout.vendor.example/editor/photoAlbum?webVersionId=10000857";

        /// <summary>
        /// 获取材质块数据 URL
        /// </summary>
        public string GetMaterialBlockData { get; set; } = "https://gateway.vendor.example/cad-web/web/materialBlock/getMaterialBlockData";

        /// <summary>
        /// 单例实例
        /// </summary>
        private static PluginConfig _instance;
        /// <summary>
        /// Used only to guard creation of the shared instance.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// INI 配置文件助手
        /// </summary>
        private INIHelper _ini;

        /// <summary>
        /// 获取配置实例（单例）
        /// 自动从 INI 文件加载配置
        /// </summary>
        public static PluginConfig Instance
        {
            get
            {
                // Double-checked: the outer test skips locking once the instance exists, and the
                // inner test stops two threads that both saw null from each building one.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new PluginConfig();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// 构造函数
        /// 自动加载 INI 配置文件中的配置
        /// </summary>
        public PluginConfig()
        {
            // The constructor is public, so an object built directly loads on its own and is
            // separate from the shared Instance.
            _ini = new INIHelper("TELNERIX_Plugin", false);
            LoadConfig();
        }

        /// <summary>
        /// 从 INI 文件加载配置
        /// </summary>
        private void LoadConfig()
        {
            // Each read passes the property's current value as the third argument: on first load
            // that is the initializer default, and on a refresh it is the last loaded value.
            AILayoutUrl = _ini.ReadString("URLs", "AILayoutUrl", AILayoutUrl);
            MatSquareControlUrl = _ini.ReadString("URLs", "MatSquareControlUrl", MatSquareControlUrl);
            AISpaceUrl = _ini.ReadString("URLs", "AISpaceUrl", AISpaceUrl);
            PictureUrl = _ini.ReadString("URLs", "PictureUrl", PictureUrl);
            GetMaterialBlockData = _ini.ReadString("URLs", "GetMaterialBlockData", GetMaterialBlockData);
        }

        /// <summary>
        /// 保存配置到 INI 文件
        /// </summary>
        public void SaveConfig()
        {
            // Writes all five properties, whether or not they changed.
            _ini.WriteString("URLs", "AILayoutUrl", AILayoutUrl);
            _ini.WriteString("URLs", "MatSquareControlUrl", MatSquareControlUrl);
            _ini.WriteString("URLs", "AISpaceUrl", AISpaceUrl);
            _ini.WriteString("URLs", "PictureUrl", PictureUrl);
            _ini.WriteString("URLs", "GetMaterialBlockData", GetMaterialBlockData);
        }

        /// <summary>
        /// 刷新配置（重新从 INI 文件加载）
        /// </summary>
        public void Refresh()
        {
            LoadConfig();
        }
    }
}
