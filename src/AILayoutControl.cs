/*
 * Hosts a WebView2 page and relays messages both ways. Text the page posts goes unchanged to the
 * SendToAutoCAD callback, while LoadDwgAsyncEx and ExportDwgAsyncEx post JSON commands tagged with
 * an asyncEventName field. Setup runs asynchronously from the constructor, so CoreWebView2 is null
 * until it finishes, and during that time PostToWeb only reports that the page is not ready.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Windows.Forms;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 户型数据加载器面板：内嵌户型页面，与页面互传 DWG 数据
    /// </summary>
    public class AILayoutControl : UserControl
    {
        private WebView2 webView2;
        public Action<string> SendToAutoCAD { get; set; } // 发送到 AutoCAD 的回调

        public AILayoutControl()
        {
            // InitializeWebView2 is async void and returns at its first await, so the constructor
            // finishes before the browser core exists.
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
                await webView2.EnsureCoreWebView2Async(env);

                WebView2PermissionPolicy.Apply(webView2);

                webView2.CoreWebView2.Settings.IsWebMessageEnabled = true;
                webView2.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                // Source is assigned last, after the core was created with the custom environment
                // and the message handler attached, so the page loads under that environment and
                // its messages are caught from the start.
                webView2.Source = new Uri(PluginConfig.Instance.AILayoutUrl);
            }
            catch (Exception ex)
            {
                // Failures are only written to the console; the control then stays blank and every
                // PostToWeb call reports the page as not ready.
                Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] 户型页面初始化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 网页发送消息到插件
        /// </summary>
        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                SendToAutoCAD?.Invoke(e.TryGetWebMessageAsString());
            }
            catch (Exception ex)
            {
                CommonFuns.Instance.ShowMessage("\n错误: " + ex.Message);
            }
        }

        /// <summary>
        /// 把 DWG 数据（"base64," 开头）发给页面加载
        /// </summary>
        public void LoadDwgAsyncEx(string data)
        {
            PostToWeb(new JObject { ["asyncEventName"] = "loadCadDwg", ["data"] = data });
        }

        /// <summary>
        /// 请页面导出 DWG，结果以 exportCadDwg 消息返回
        /// </summary>
        public void ExportDwgAsyncEx()
        {
            PostToWeb(new JObject { ["asyncEventName"] = "exportCadDwg" });
        }

        private void PostToWeb(JObject message)
        {
            if (webView2?.CoreWebView2 == null)
            {
                CommonFuns.Instance.ShowMessage("\n户型页面尚未就绪，请稍后再试。");
                return;
            }
            webView2.CoreWebView2.PostWebMessageAsJson(message.ToString(Formatting.None));
        }
    }
}
