/*
 * Keeps one registry, shared by the whole process, that maps a palette name to its palette set,
 * its opening command and its hosted control, so commands can show, hide or reach a palette by
 * name. A name must be registered before it is toggled or looked up. For an unknown name the
 * toggles print a message and do nothing, while the control lookup quietly returns null.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using Size = System.Drawing.Size;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 面板管理器：按名称保存面板集、打开它的命令和其中的控件
    /// </summary>
    public class PaletteManager
    {
        /// <summary>
        /// Created lazily on the first read of Instance and kept afterwards, so every caller shares
        /// the same registry.
        /// </summary>
        private static PaletteManager _instance;

        /// <summary>
        /// 单例实例
        /// </summary>
        public static PaletteManager Instance => _instance ?? (_instance = new PaletteManager());

        /// <summary>
        /// Keys use the dictionary's default comparer, so palette names are matched
        /// case-sensitively.
        /// </summary>
        private readonly Dictionary<string, (PaletteSet PaletteSet, string Command, Control Control)> _palettes =
            new Dictionary<string, (PaletteSet, string, Control)>();

        /// <summary>
        /// 注册面板集
        /// </summary>
        public void RegisterPaletteSet(string name, PaletteSet paletteSet, string command, Control control)
        {
            // Indexer assignment replaces an earlier entry of the same name instead of throwing.
            _palettes[name] = (paletteSet, command, control);
        }

        /// <summary>
        /// 显示或隐藏面板集
        /// </summary>
        public void TogglePaletteSet(string name)
        {
            PaletteSet paletteSet = Find(name);
            if (paletteSet != null)
                paletteSet.Visible = !paletteSet.Visible;
        }

        /// <summary>
        /// 显示或隐藏面板集，显示时设为指定宽度
        /// </summary>
        public void TogglePaletteSet(string name, int width)
        {
            PaletteSet paletteSet = Find(name);
            if (paletteSet == null) return;
            // Width is applied only when the set is about to be shown, and the height is kept;
            // e.g. a hidden 300x600 set toggled with 550 becomes a visible 550x600 set, while a
            // visible one just hides with its size unchanged.
            if (!paletteSet.Visible)
                paletteSet.Size = new Size(width, paletteSet.Size.Height);
            paletteSet.Visible = !paletteSet.Visible;
        }

        /// <summary>
        /// 获取面板中的控件，未注册时返回 null
        /// </summary>
        public Control GetUserControl(string name)
        {
            return _palettes.TryGetValue(name, out var entry) ? entry.Control : null;
        }

        /// <summary>
        /// 隐藏所有面板集
        /// </summary>
        public void CloseAll()
        {
            foreach (var entry in _palettes.Values)
                entry.PaletteSet.Visible = false;
        }

        private PaletteSet Find(string name)
        {
            if (_palettes.TryGetValue(name, out var entry))
                return entry.PaletteSet;
            // Both toggle overloads come through here, so each miss prints this line once.
            CommonFuns.Instance.ShowMessage($"\n未找到面板: {name}");
            return null;
        }
    }
}
