/*
 * Shared AutoCAD helpers reached through a single instance created on first access. They cover
 * command-line messages, temp paths, a modal dialog wrapper, the WebView2 data folder and
 * insertion of external drawings. Both insert methods load the drawing into a separate in-memory
 * database and hand it to InsertDatabase, which clones that database's model-space entities into
 * the active drawing and moves them by an offset. With no drawing open, messages are dropped and
 * inserts do nothing.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = System.Exception;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 公共功能类
    /// </summary>
    public class CommonFuns
    {
        private static CommonFuns _instance;

        /// <summary>
        /// 单例实例
        /// </summary>
        public static CommonFuns Instance => _instance ?? (_instance = new CommonFuns());

        /// <summary>
        /// 在当前文档的命令行显示消息；没有打开的文档时不显示
        /// </summary>
        public void ShowMessage(string message)
        {
            Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(message);
        }

        /// <summary>
        /// 生成临时文件夹中唯一的临时文件路径
        /// </summary>
        /// <param name="extension">扩展名，如 ".dwg"</param>
        public string GenerateTempFilePath(string extension)
        {
            // The N format yields 32 hexadecimal digits without hyphens, giving a name that in
            // practice never clashes with other temp files.
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// 获取块定义的注释（Comments），没有时返回空字符串
        /// </summary>
        public string GetBlockCommentsProperty(BlockTableRecord btr)
        {
            return btr?.Comments ?? string.Empty;
        }

        /// <summary>
        /// 以 AutoCAD 模态对话框显示窗体
        /// </summary>
        public DialogResult ShowAutoCADDialog(Form form)
        {
            return Application.ShowModalDialog(form);
        }

        /// <summary>
        /// WebView2 用户数据文件夹，不存在时创建
        /// </summary>
        public string CreateUserDataFolder()
        {
            string userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "AutoCAD_YourPlugin",
                "WebView2"
            );
            // CreateDirectory does nothing when the folder already exists, so repeated calls just
            // return the same path.
            Directory.CreateDirectory(userDataFolder);
            return userDataFolder;
        }

        /// <summary>
        /// 将 base64 编码的 DWG 插入当前图形的模型空间
        /// </summary>
        /// <param name="base64">DWG 文件内容的 base64 编码</param>
        /// <param name="pickPoint">为 true 时由用户指定插入点，图元从原点移到该点</param>
        public void InsertBase64Dwg(string base64, bool pickPoint)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            string tempFile = GenerateTempFilePath(".dwg");
            try
            {
                // The bytes go to a temp file because ReadDwgFile reads from a path; invalid
                // base64 throws here and is reported by the catch.
                File.WriteAllBytes(tempFile, Convert.FromBase64String(base64));
                Vector3d offset = new Vector3d(0, 0, 0);
                if (pickPoint)
                {
                    PromptPointResult pointResult = doc.Editor.GetPoint(new PromptPointOptions("\n指定插入点: "));
                    // Cancelling the point prompt leaves without inserting; the finally block
                    // still removes the temp file.
                    if (pointResult.Status != PromptStatus.OK) return;
                    // The picked point, taken as a vector from the origin, becomes the
                    // displacement; picking (100, 50, 0) moves every inserted entity by 100 in X
                    // and 50 in Y.
                    offset = pointResult.Value.GetAsVector();
                }

                // No default drawing is built and no document is attached, because the database
                // only serves as a source and is disposed after cloning.
                using (Database sourceDb = new Database(false, true))
                {
                    sourceDb.ReadDwgFile(tempFile, FileShare.Read, true, "");
                    InsertDatabase(doc, sourceDb, offset);
                }
            }
            catch (Exception ex)
            {
                ShowMessage("\n错误: " + ex.Message);
            }
            finally
            {
                // Deletion errors are swallowed so that cleanup never replaces the insert result
                // or the earlier error message.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); } catch { }
            }
        }

        /// <summary>
        /// 将 DXF 文件按原坐标插入当前图形的模型空间
        /// </summary>
        public void InsertFileDxf(string path)
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            if (!File.Exists(path))
            {
                ShowMessage("\n错误: 文件不存在 - " + path);
                return;
            }

            try
            {
                using (Database sourceDb = new Database(false, true))
                {
                    sourceDb.DxfIn(path, null);
                    // A zero offset keeps the DXF entities at their original coordinates.
                    InsertDatabase(doc, sourceDb, new Vector3d(0, 0, 0));
                }
            }
            catch (Exception ex)
            {
                ShowMessage("\n错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 复制源数据库模型空间的图元（连同所用块定义）到当前图形，并按偏移量平移
        /// </summary>
        private void InsertDatabase(Document doc, Database sourceDb, Vector3d offset)
        {
            ObjectIdCollection ids = new ObjectIdCollection();
            using (Transaction sourceTr = sourceDb.TransactionManager.StartTransaction())
            {
                BlockTable sourceBt = sourceTr.GetObject(sourceDb.BlockTableId, OpenMode.ForRead) as BlockTable;
                BlockTableRecord sourceMs = sourceTr.GetObject(sourceBt[BlockTableRecord.ModelSpace], OpenMode.ForRead) as BlockTableRecord;
                // Only entities directly in model space are collected; the clone brings along the
                // block definitions, layers and other records they reference.
                foreach (ObjectId id in sourceMs)
                {
                    ids.Add(id);
                }
                sourceTr.Commit();
            }

            // 在命令之外（如面板中）修改图形需要锁定文档
            using (doc.LockDocument())
            using (Transaction tr = doc.TransactionManager.StartTransaction())
            {
                BlockTable bt = tr.GetObject(doc.Database.BlockTableId, OpenMode.ForRead) as BlockTable;
                IdMapping mapping = new IdMapping();
                // Ignore keeps any same-named block definition or layer already in the current
                // drawing instead of replacing it with the incoming one.
                sourceDb.WblockCloneObjects(ids, bt[BlockTableRecord.ModelSpace], mapping, DuplicateRecordCloning.Ignore, false);

                Matrix3d translation = Matrix3d.Displacement(offset);
                foreach (IdPair pair in mapping)
                {
                    // Primary pairs are the entities listed in ids, so each top-level entity is
                    // moved once and secondary clones such as block definitions stay untouched.
                    if (pair.IsCloned && pair.IsPrimary)
                    {
                        Entity clonedEnt = tr.GetObject(pair.Value, OpenMode.ForWrite) as Entity;
                        clonedEnt?.TransformBy(translation);
                    }
                }
                tr.Commit();
            }
            ShowMessage($"\n已插入 {ids.Count} 个图元");
        }
    }
}
