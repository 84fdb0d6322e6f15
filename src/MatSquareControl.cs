/*
 * Hosts a WebView2 browser inside a WinForms UserControl that loads TargetUrl and connects the
 * page to AutoCAD-side code through the SendToAutoCAD callback. After each successful navigation,
 * a bridge script is injected into the page. It forwards window message events to
 * OnWebMessageReceived, which passes dragModelFromView payloads on as JSON text. Downloads are
 * intercepted: image files go to a path the user picks, and everything else goes to a temp .dxf
 * file that is handed to SendToAutoCAD once it finishes. DownloadAndProcessAsync navigates to a
 * URL and awaits that download through the shared downloadTcs field, which the download handler
 * completes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace WebView2AutoCADPlugin
{
    public class MatSquareControl : UserControl
    {
        private WebView2 webView2;
        /// <summary>
        /// Receives either the JSON text of a dragModelFromView message or the temp path of a
        /// finished non-image download; while it is null, both are dropped without notice.
        /// </summary>
        public Action<string> SendToAutoCAD { get; set; } // 发送到 AutoCAD 的回调
        public string TargetUrl { get; set; }
        /// <summary>
        /// Created by DownloadAndProcessAsync and completed by the download StateChanged handler;
        /// it stays null until the first call, and each call replaces it.
        /// </summary>
        private TaskCompletionSource<string> downloadTcs;
        private IContainer components = null;
        public MatSquareControl(string URL)
        {
            // Assigned before InitializeWebView2 runs, because that method reads it when setting
            // Source.
            TargetUrl = URL;
            InitializeComponent();
            // InitializeWebView2 is async void, so the constructor returns before the browser core
            // exists, and CoreWebView2 stays null until that method's await finishes.
            InitializeWebView2();
        }

        private async void InitializeWebView2()
        {
            try
            {
                webView2 = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(webView2);

                // 使用 WebView2PermissionPolicy 创建环境并应用权限策略
                var env = await WebView2PermissionPolicy.CreateEnvironmentAsync(
                    CommonFuns.Instance.CreateUserDataFolder(), null);
                // Settings and event hooks below need CoreWebView2, which is only non-null after
                // this await completes.
                await webView2.EnsureCoreWebView2Async(env);

                // 配置 WebView2 权限和安全设置
                WebView2PermissionPolicy.Apply(webView2);



                webView2.CoreWebView2.Settings.IsWebMessageEnabled = true;

                webView2.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                webView2.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                webView2.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
                // Source is set only after the handlers are attached, so the first
                // NavigationCompleted event and any download it triggers are observed.
                webView2.Source = new Uri(TargetUrl);


            }
            catch (Exception ex)
            {
                // Failures are only logged; the control is left with an unloaded browser, and no
                // exception escapes the async void method.
                Log("初始化失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 网页加载完毕
        /// </summary>
        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // This fires for every navigation, Reload included, so the bridge is re-injected each
            // time after a one-second pause; failed loads get no bridge.
            if (e.IsSuccess)
            {
                Log("页面加载完成");
                await Task.Delay(1000);
                // 等待页面加载完成后注入脚本
                await InjectMessageBridge();
            }
        }

        public void Reload()
        {
            if (Visible)
            {
                // The null-conditionals make this a no-op while the core is still initializing; a
                // hidden control is never reloaded.
                webView2?.CoreWebView2?.Reload();
            }
        }
        /// <summary>
        /// 网页发送消息到插件
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // 获取网页发送的消息
                string message = e.TryGetWebMessageAsString();
                // 作为 JSON 解析
                var jsonMessage = JObject.Parse(message);

                // 解析消息结构
                if (jsonMessage["type"]?.ToString() == "from_web")
                {
                    // Traced from the bridge: the page posts
                    // {data:{action:'dragModelFromView',...}}, the bridge wraps it as
                    // {type:'from_web', data: event.data}, so action sits at data.data.action.
                    var dataMessage = jsonMessage["data"]["data"];
                    if (dataMessage == null)
                    {
                        Log("消息格式错误，缺少data字段: " + message);
                        return;
                    }
                    if (dataMessage["action"]?.ToString() == "dragModelFromView")
                    {
                        // The whole inner object is re-serialized to JSON text and passed on, not
                        // a single field of it.
                        string url = dataMessage.ToString();
                        SendToAutoCAD?.Invoke(url);
                        Log("收到消息: " + url);
                    }

                }

            }
            catch (Exception ex)
            {
                Log("消息处理错误: " + ex.Message);
            }
        }

        private void CoreWebView2_DownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs args)
        {
            // 取消默认下载处理，改为自定义
            args.Handled = true; // 标记为已处理，避免默认下载提示

            // 获取原始文件名和扩展名
            string suggestedFileName = args.ResultFilePath;

            // 检查是否为图片文件
            if (IsImageFile(suggestedFileName))
            {
                // 弹出保存对话框让用户选择路径
                string savePath = ShowSaveFileDialog(suggestedFileName);
                if (!string.IsNullOrEmpty(savePath))
                {
                    args.ResultFilePath = savePath;
                    CommonFuns.Instance.ShowMessage($"图片将保存到: {savePath}");
                    Console.WriteLine($"图片将保存到: {savePath}");
                }
                else
                {
                    // Image downloads never touch downloadTcs, so an awaiting
                    // DownloadAndProcessAsync for an image ends only through its token.
                    args.Cancel = true; // 用户取消下载
                    Console.WriteLine("用户取消了图片下载");
                }
                return;
            }

            // 其他文件类型（如DXF）保存到临时目录
            string filePath = CommonFuns.Instance.GenerateTempFilePath(".dxf");
            args.ResultFilePath = filePath; // 设置下载文件的保存路径
            var download = args.DownloadOperation;

            // 监听下载完成事件（通过 StateChanged）
            download.StateChanged += (s, e) =>
            {
                // Only the Completed and Interrupted states are acted on; other state changes fall
                // through without effect.
                if (download.State == CoreWebView2DownloadState.Completed)
                {
                    // SendToAutoCAD runs even when downloadTcs is null, as for a download started
                    // from a link in the page.
                    if (!File.Exists(filePath))
                    {
                        // TrySet calls are ignored rather than throwing when the task was already
                        // cancelled or completed.
                        downloadTcs?.TrySetException(new Exception($"下载完成但文件不存在"));
                        return;
                    }
                    // 发送到 AutoCAD（需确保 AutoCAD 已初始化）
                    SendToAutoCAD?.Invoke(filePath);
                    downloadTcs?.TrySetResult(filePath); // 通知任务完成
                }
                else if (download.State == CoreWebView2DownloadState.Interrupted)
                {
                    downloadTcs?.TrySetException(new Exception($"下载中断: {download.InterruptReason}"));
                }
            };
        }

        /// <summary>
        /// 下载文件（支持异步等待）
        /// </summary>
        public async Task<string> DownloadAndProcessAsync(string url, CancellationToken cancellationToken = default)
        {
            // 初始化 TaskCompletionSource
            downloadTcs = new TaskCompletionSource<string>();

            // 发起下载请求
            webView2.CoreWebView2.Navigate(url);

            // 取消令牌注册
            using (cancellationToken.Register(() => downloadTcs.TrySetCanceled()))
            {
                // 等待下载完成
                string filePath = await downloadTcs.Task;
                // Reaching this point means the handler saw a completed download whose file
                // exists; interruptions and cancellation surface as exceptions from the await
                // instead.
                Console.WriteLine($"下载完成，已发送到 AutoCAD: {filePath}");
                // Leaving the using block disposes the token registration, so a later cancel
                // cannot reach a newer downloadTcs through it.
                return filePath;
            }
        }

        /// <summary>
        /// 处理收到的消息
        /// </summary>
        private void ProcessMessage(string message)
        {
            try
            {
                // Text that is not JSON throws here and is logged unchanged by the catch as a
                // plain text message.
                var json = JObject.Parse(message);
                var type = json["type"]?.ToString();

                // Each type is only logged; the command and data cases trigger no other action.
                switch (type)
                {
                    case "command":
                        var command = json["command"]?.ToString();
                        Log($"执行命令: {command}");
                        break;

                    case "data":
                        Log($"收到数据: {json["data"]}");
                        break;

                    default:
                        Log($"未知消息类型: {message}");
                        break;
                }
            }
            catch
            {
                Log($"文本消息: {message}");
            }
        }

        /// <summary>
        /// 页面加载完成后注入消息桥接脚本
        /// </summary>
        private async Task InjectMessageBridge()
        {
            // Defines window.sendToPlugin, which posts strings unchanged and other values as JSON,
            // and forwards every window message event wrapped as {type:'from_web', data}.
            string script = @"
                // 网页发送消息到插件
                window.sendToPlugin = function(data) {
                    if (window.chrome && window.chrome.webview) {
                        const message = typeof data === 'string' ? data : JSON.stringify(data);
                        window.chrome.webview.postMessage(message);
                    }
                };

                // 监听网页内部的消息
                window.addEventListener('message', function(event) {
                    if (window.chrome && window.chrome.webview) {
                        window.chrome.webview.postMessage(JSON.stringify({
                            type: 'from_web',
                            data: event.data
                        }));
                    }
                });

                console.log('消息桥接已注入');
            ";

            // The script lives only in the current document, so it is lost on navigation and
            // restored by OnNavigationCompleted.
            await webView2.ExecuteScriptAsync(script);
            Log("脚本注入完成");
        }

        /// <summary>
        /// 插件发送消息到网页
        /// </summary>
        public async Task SendToWeb(string message)
        {
            // Before initialization completes, the message is dropped without notice.
            if (webView2?.CoreWebView2 != null)
            {
                // SerializeObject turns the message into a quoted JSON string literal, so quotes
                // and line breaks stay inside the argument; the call is skipped when the page
                // defines no receiveFromPlugin.
                string script = $@"
                if (window.receiveFromPlugin) {{
                    window.receiveFromPlugin({Newtonsoft.Json.JsonConvert.SerializeObject(message)});
                }}
            ";

                await webView2.ExecuteScriptAsync(script);
            }
        }

        private void Log(string message)
        {
            // Writes to the console with a time stamp, for example "[09:05:03] 脚本注入完成".
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");
        }

        /// <summary>
        /// 辅助方法：判断是否为图片文件
        /// </summary>
        private bool IsImageFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;

            // Lower-casing makes the match case-insensitive: "D:\pics\A.PNG" gives ".png" and
            // returns true, while a name without an extension gives "" and returns false.
            string extension = Path.GetExtension(filePath).ToLowerInvariant();
            string[] imageExtensions = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".tiff", ".ico", ".svg" };

            return imageExtensions.Contains(extension);
        }

        /// <summary>
        /// 显示文件保存对话框
        /// </summary>
        private string ShowSaveFileDialog(string defaultPath)
        {
            using (var saveDialog = new SaveFileDialog())
            {
                saveDialog.Title = "保存图片";
                saveDialog.FileName = Path.GetFileName(defaultPath);
                string directory = Path.GetDirectoryName(defaultPath);
                // Falls back to the user's Pictures folder when the suggested folder is empty or
                // does not exist.
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    saveDialog.InitialDirectory = directory;
                }
                else
                {
                    saveDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                }
                saveDialog.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp;*.tiff;*.ico|所有文件|*.*";
                saveDialog.FilterIndex = 1;
                saveDialog.OverwritePrompt = true;

                if (saveDialog.ShowDialog() == DialogResult.OK)
                {
                    return saveDialog.FileName;
                }

                // A null result means the dialog was dismissed; the caller then cancels the
                // download.
                return null;
            }
        }
        protected override void Dispose(bool disposing)
        {
            // Only designer components are released here; base.Dispose also disposes child
            // controls, including webView2, which was added to Controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            // 
            // MatSquareControl
            // 
            AutoScaleDimensions = new SizeF(6F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            Name = "MatSquareControl";
            Size = new Size(271, 321);
            ResumeLayout(false);
        }

        #endregion

    }
}
