/*
 * Loads PNG icons embedded in the assembly under the TestWebPlugin.Properties name prefix.
 */
using System.Drawing;

namespace TestWebPlugin.Properties
{
    /// <summary>
    /// 嵌入程序集的图标资源
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Each access decodes a new Bitmap from the resource stream, so callers get a separate
        /// instance every time.
        /// </summary>
        internal static Bitmap icon_tukuaiku => Load("icon_tukuaiku");
        internal static Bitmap icon_huxinghzhi => Load("icon_huxinghzhi");
        internal static Bitmap icon_pmbuju => Load("icon_pmbuju");
        internal static Bitmap icon_ailhouse => Load("icon_ailhouse");
        internal static Bitmap icon_album => Load("icon_album");

        private static Bitmap Load(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("TestWebPlugin.Properties." + name + ".png"));
        }
    }
}
