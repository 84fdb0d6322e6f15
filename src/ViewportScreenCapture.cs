/*
 * Clears the active drawing's implied selection by replacing it with an empty set; with no open
 * drawing nothing happens.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 视口截图辅助
    /// </summary>
    public static class ViewportScreenCapture
    {
        /// <summary>
        /// 清除选择提示留下的选择集，导出图块时不再高亮显示
        /// </summary>
        public static void HideSelectionWindowSmart()
        {
            Application.DocumentManager.MdiActiveDocument?.Editor.SetImpliedSelection(new ObjectId[0]);
        }
    }
}
