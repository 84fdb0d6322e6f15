/*
 * Sets up the plugin when AutoCAD loads it and tears it down when AutoCAD ends it, through the
 * IExtensionApplication hooks. Initialize refreshes the configuration and starts a shared WebView2
 * without waiting for it. It then builds five palette sets, each with one control, registers each
 * with PaletteManager under the command name its ribbon handler sends, and has RibbonManager add
 * the ribbon panel on a later Idle. Finally it loads category data from XML and appends selected
 * data folders to AutoCAD's ACAD support path. Script loading and the support path both work by
 * queuing AutoLISP expressions on the active document, with forward slashes in the paths.
 * Terminate closes the palettes, saves the configuration and clears the static WebView2 reference.
 */
using System;
using System.IO;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Size = System.Drawing.Size;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Exception = System.Exception;
using Newtonsoft.Json.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Linq;


namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 显示控件命令类
    /// </summary>
    public class ShowControlsCommands : IExtensionApplication
    {
        /// <summary>
        /// These fields keep each PaletteSet referenced for the lifetime of this object, after it
        /// has been registered with PaletteManager.
        /// </summary>
        private PaletteSet _layoutPalette;
        private PaletteSet _blockPalette;
        private PaletteSet _liangFangPalette;
        private PaletteSet _drawPalette;
        private PaletteSet _picturePalette;
        /// <summary>
        /// Static, so it is shared across instances. It is assigned at the start of
        /// InitializeWebView2Async, before initialization completes, and set to null in Terminate.
        /// </summary>
        private static WebView2 _globalWebView;
        public void Initialize()
        {
            // Runs first because the palette setup below reads AISpaceUrl and PictureUrl from the
            // configuration.
            PluginConfig.Instance.Refresh();
            InitializeWeb();
            InitializeWithManager();

            // This call only subscribes to Idle, so the ribbon panel appears after Initialize
            // returns and AutoCAD goes idle.
            RibbonManager ribbonManager = new RibbonManager();
            ribbonManager.InitAutoCADRibbonButtons();

            //加载户型分类数据
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            // The path is built by concatenation with backslashes, giving <plugin
            // folder>\data\config\BlockType.xml.
            Category.LoadFromXml(Path.GetDirectoryName(assemblyPath) + "\\data\\config\\BlockType.xml");

            //初始化图块路径
            string blockBaseDir = Path.Combine(Path.GetDirectoryName(assemblyPath), "data");
            if (Directory.Exists(blockBaseDir))
            {
                string[] blockDirs = Directory.GetDirectories(blockBaseDir);
                // Keeps folders whose full path ends with "Door" or "block", ignoring case. For
                // example, data\block and data\MainDoor are kept, but data\image and data\config
                // are not. On an empty list the filter is skipped and the loop does nothing.
                if(blockDirs.Length > 0)
                    blockDirs = Array.FindAll(blockDirs, d => d.EndsWith("Door", StringComparison.OrdinalIgnoreCase) || d.EndsWith("block", StringComparison.OrdinalIgnoreCase));
                foreach (var dir in blockDirs)
                {
                    // Each SetACADPath call queues a LISP expression on the active document, and
                    // the short sleep spaces the queued strings apart. With no open document
                    // nothing is queued.
                    this.SetACADPath(dir);
                    Thread.Sleep(200);
                }
            }
        }

        public void Terminate()
        {
            // 清理资源
            PaletteManager.Instance.CloseAll();
            // Palettes are closed before the configuration is saved.
            PluginConfig.Instance.SaveConfig();
            _globalWebView = null;
        }

        /// <summary>
        /// Fire-and-forget: the task is not awaited. It starts here on the AutoCAD UI thread, and
        /// any error inside InitializeWebView2Async is reported by that method itself.
        /// </summary>
        private void InitializeWeb()
        {
            // 使用异步初始化
            try
            {
                // The discard takes the returned Task without awaiting it. The catch only covers
                // exceptions thrown before the method's first await.
                _ = InitializeWebView2Async();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Every palette set is built, given one control and then registered. Sizes are in pixels,
        /// and every set can dock left or right, but only the drawing palette is docked left when
        /// created.
        /// </summary>
        private void InitializeWithManager()
        {
            // 创建好友户型区域
            _layoutPalette = new PaletteSet("户型数据加载器")
            {
                Size = new Size(700, 550),
                DockEnabled = DockSides.Right | DockSides.Left,
                Style = PaletteSetStyles.ShowCloseButton |
                        PaletteSetStyles.ShowPropertiesMenu |
                        PaletteSetStyles.ShowAutoHideButton,
            };

            var layoutControl = new AILayoutControl()
            {
                SendToAutoCAD = message =>
                {
                    // Only a message shaped like
                    // {"asyncEventName":"exportCadDwg","data":{"success":true,"data":{"base64":...}}}
                    // with non-empty base64 leads to an insert. Other event names, a false or
                    // missing success value, and empty base64 are all ignored. JObject.Parse
                    // throws on text that is not JSON, and nothing in this lambda catches it.
                    JObject jsonObj = JObject.Parse(message);
                    string eventName = jsonObj["asyncEventName"]?.ToString();
                    if (eventName == "exportCadDwg")
                    {
                        JToken eventData = jsonObj["data"];
                        bool isSuccess = eventData["success"]?.ToObject<bool>() ?? false;
                        if (isSuccess)
                        {
                            var base64 = (eventData["data"] as JObject)?["base64"]?.ToString();
                            if (!string.IsNullOrEmpty(base64))
                                CommonFuns.Instance.InsertBase64Dwg(base64, true);
                        }
                    }
                }
            };
            _layoutPalette.Add("户型加载", layoutControl);


            // 创建图块库区域
            var blockLibControl = new BlockLibControl();

            _blockPalette = new PaletteSet("图块管理器")
            {
                Size = new Size(600, 550),
                DockEnabled = DockSides.Right | DockSides.Left,
                Style = PaletteSetStyles.ShowCloseButton |
                        PaletteSetStyles.ShowPropertiesMenu |
                        PaletteSetStyles.ShowAutoHideButton,
            };

            _blockPalette.Add("图块库", blockLibControl);



            // 创建量房功能面板
            var liangFangControl = new MatSquareControl(PluginConfig.Instance.AISpaceUrl);
            // The message text is passed unchanged to InsertFileDxf.
            liangFangControl.SendToAutoCAD = message =>
            {
                CommonFuns.Instance.InsertFileDxf(message);
            };

            _liangFangPalette = new PaletteSet("量房工具")
            {
                Size = new Size(400, 300),
                DockEnabled = DockSides.Right | DockSides.Left,
                Style = PaletteSetStyles.ShowCloseButton |
                        PaletteSetStyles.ShowPropertiesMenu |
                        PaletteSetStyles.ShowAutoHideButton,
            };

            _liangFangPalette.Add("量房工具", liangFangControl);

            // 创建绘制功能面板
            var drawControl = new DrawControl();

            _drawPalette = new PaletteSet("户型绘制")
            {
                Size = new Size(400, 300),
                DockEnabled = DockSides.Right | DockSides.Left,
                Dock = DockSides.Left,
                Style = PaletteSetStyles.ShowCloseButton |
                        PaletteSetStyles.ShowPropertiesMenu |
                        PaletteSetStyles.ShowAutoHideButton,
            };

            _drawPalette.Add("户型绘制", drawControl);

            // No SendToAutoCAD callback is set on this control here.
            var pictureControl = new MatSquareControl(PluginConfig.Instance.PictureUrl);

            _picturePalette = new PaletteSet("图册")
            {
                Size = new Size(400, 300),
                DockEnabled = DockSides.Right | DockSides.Left,
                Style = PaletteSetStyles.ShowCloseButton |
                        PaletteSetStyles.ShowPropertiesMenu |
                        PaletteSetStyles.ShowAutoHideButton,
            };
            _picturePalette.Add("图册", pictureControl);

            // 注册到管理器
            PaletteManager.Instance.RegisterPaletteSet("LayoutPalette", _layoutPalette, "SHOWLAYOUT", layoutControl);
            PaletteManager.Instance.RegisterPaletteSet("BlockPalette", _blockPalette, "SHOWBLOCK", blockLibControl);
            PaletteManager.Instance.RegisterPaletteSet("LiangFangPalette", _liangFangPalette, "SHOWLIANGFANG", liangFangControl);
            PaletteManager.Instance.RegisterPaletteSet("DrawPalette", _drawPalette, "SHOWDRAW", drawControl);
            PaletteManager.Instance.RegisterPaletteSet("PicturePalette", _picturePalette, "SHOWPICTURE", pictureControl);
        }

        /// <summary>
        /// This runs on the AutoCAD UI thread, which the WinForms WebView2 control needs; its awaits
        /// come back to that thread.
        /// </summary>
        private async Task InitializeWebView2Async()
        {
            try
            {
                // The control is created before any environment exists, and its CoreWebView2 is
                // usable only after EnsureCoreWebView2Async completes.
                _globalWebView = new WebView2();

                // 用户数据文件夹指定，避免权限问题
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "AutoCAD_YourPlugin",
                    "WebView2"
                );

                // 确保目录存在
                if (!Directory.Exists(userDataFolder))
                {
                    // The folder sits under the per-user LocalApplicationData folder and is
                    // created before the environment that uses it.
                    Directory.CreateDirectory(userDataFolder);
                }

                // 创建WebView2环境
                var env = await WebView2PermissionPolicy.CreateEnvironmentAsync(userDataFolder, null);

                // 初始化WebView2
                await _globalWebView.EnsureCoreWebView2Async(env);

                // 应用WebView2权限策略
                WebView2PermissionPolicy.Apply(_globalWebView);
            }
            catch (Exception ex)
            {
                // With no drawing open, the ?. operator skips the message, so the failure is not
                // reported anywhere.
                Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage($"\nWebView2 初始化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 加载脚本文件（支持 LSP 和 VLX）
        /// </summary>
        /// <param name="scriptPath">脚本文件路径</param>
        private void LoadScriptFile(string scriptPath)
        {
            // Returns silently when no drawing is open.
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;

            Editor ed = doc.Editor;

            try
            {
                // 检查文件是否存在
                if (!File.Exists(scriptPath))
                {
                    ed.WriteMessage($"\n错误: 脚本文件不存在 - {scriptPath}");
                    return;
                }

                // 获取文件扩展名
                string ext = Path.GetExtension(scriptPath).ToLower();

                // 根据文件类型选择加载方式
                if (ext == ".lsp")
                {
                    LoadLispScript(scriptPath, doc, ed);
                }
                else if (ext == ".vlx")
                {
                    LoadVlxScript(scriptPath, doc, ed);
                }
                else
                {
                    ed.WriteMessage($"\n错误: 不支持的脚本文件类型 - {ext}");
                }
            }
            catch (Exception ex)
            {
                Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage($"\n加载脚本文件失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 加载 LSP 脚本文件
        /// </summary>
        private void LoadLispScript(string lspPath, Document doc, Editor ed)
        {
            // Backslash is an escape character inside AutoLISP strings, so C:\tools\a.lsp is sent
            // as (load "C:/tools/a.lsp") followed by a space.
            string processedPath = FixLispPath(lspPath);

            // 构建 AutoLISP 命令
            string loadCmd = $"(load \"{processedPath}\") ";
            // The command is queued rather than run at once, so the message below is written
            // before the load happens, and a failed load is not detected here.
            doc.SendStringToExecute(loadCmd, true, false, true);

            ed.WriteMessage($"\n已加载LSP文件: {Path.GetFileName(lspPath)}");
            // Blocks the calling thread for 300 ms; the VLX path waits 500 ms instead.
            Thread.Sleep(300);
        }

        /// <summary>
        /// 加载 VLX 脚本文件
        /// </summary>
        private void LoadVlxScript(string vlxPath, Document doc, Editor ed)
        {
            // Builds the same (load ...) form as the LSP path; only the wait that follows differs.
            string processedPath = FixLispPath(vlxPath);

            // 构建 AutoLISP 命令
            string loadCmd = $"(load \"{processedPath}\") ";
            doc.SendStringToExecute(loadCmd, true, false, true);
            
            ed.WriteMessage($"\n已加载VLX文件: {Path.GetFileName(vlxPath)}");
            Thread.Sleep(500); // 给VLX加载更多时间

        }

        /// <summary>
        /// 处理 LISP 加载路径
        /// </summary>
        /// <param name="path">原始路径</param>
        /// <returns>处理后的路径</returns>
        private string FixLispPath(string path)
        {
            // 1. 统一为正斜杠（解决反斜杠重复/转义问题）
            string fixedPath = path.Replace("\\", "/");

            // 2. 含中文时，再次统一为正斜杠
            if (ContainsChinese(fixedPath))
            {
                fixedPath = fixedPath.Replace("\\", "/");
            }

            // 3. 含空格时无需再加引号：调用方已把路径放在 LISP 字符串的双引号内，空格不会截断路径

            return fixedPath;
        }


        /// <summary>
        /// 检查字符串是否包含中文字符
        /// </summary>
        /// <param name="text">要检查的字符串</param>
        /// <returns>包含中文返回 true，否则返回 false</returns>
        private bool ContainsChinese(string text)
        {
            // An empty string returns false. "D:/图块/a.lsp" returns true because 图 falls in the
            // basic CJK Unified Ideographs block checked here; characters in the extension blocks
            // are not counted.
            foreach (char c in text)
            {
                // 中文 Unicode 范围（基本汉字）
                if (c >= 0x4E00 && c <= 0x9FFF)
                    return true;
            }
            return false;
        }

        private void SetACADPath(string dir)
        {
            // 将目录追加到ACAD支持路径
            // 替换反斜杠为正斜杠（AutoCAD对正斜杠兼容性更好）
            Document doc = Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return;
            var safeDir = dir.Replace("\\", "/");
            // For C:\Plugin\data\block this queues (setenv "ACAD" (strcat (getenv "ACAD")
            // ";C:/Plugin/data/block")). The directory is appended after a semicolon, and nothing
            // checks whether it is already present.
            string cmd = $"(setenv \"ACAD\" (strcat (getenv \"ACAD\") \";{safeDir}\")) ";
            doc.SendStringToExecute(cmd, true, false, true);
        }

        // 定义 Windows API 用于获取环境变量
        [DllImport("kernel32.dll", EntryPoint = "SetEnvironmentVariable", SetLastError = true)]
        static extern bool SetEnvironmentVariable(string lpName, string lpValue);
        /// <summary>
        /// Reads the named variable from the process environment through the Win32 call.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetEnvironmentVariable", SetLastError = true)]
        static extern uint GetEnvironmentVariable(string lpName, StringBuilder lpBuffer, uint nSize);
        private string GetCurrentACADPath()
        {
            // 32767 characters is the largest value Windows allows for an environment variable, so
            // the buffer can hold any value.
            StringBuilder acadPathBuilder = new StringBuilder(32767);
            uint result = GetEnvironmentVariable("ACAD", acadPathBuilder, (uint)acadPathBuilder.Capacity);

            // The Win32 call returns 0 when the variable is absent or the call fails, which gives
            // an empty string here; otherwise the buffer holds the value.
            if (result > 0)
            {
                return acadPathBuilder.ToString();
            }

            return string.Empty;
        }
    }
}
