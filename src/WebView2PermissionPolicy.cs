/*
 * Builds WebView2 environments whose browser arguments turn off geolocation and permission
 * prompts. Apply hooks each control so every permission request a page makes is denied.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Threading.Tasks;

namespace WebView2AutoCADPlugin
{
    internal static class WebView2PermissionPolicy
    {
        private const string DefaultPermissionArgs = "--disable-geolocation --deny-permission-prompts";

        public static async Task<CoreWebView2Environment> CreateEnvironmentAsync(string userDataFolder = null, string extraArguments = null)
        {
            var options = CreateEnvironmentOptions(extraArguments);
            // A null browser folder selects the installed WebView2 runtime.
            return await CoreWebView2Environment.CreateAsync(null, userDataFolder, options);
        }

        public static CoreWebView2EnvironmentOptions CreateEnvironmentOptions(string extraArguments = null)
        {
            var arguments = DefaultPermissionArgs;
            // Extra arguments are trimmed and appended after one space; " --mute-audio " gives
            // "--disable-geolocation --deny-permission-prompts --mute-audio".
            if (!string.IsNullOrWhiteSpace(extraArguments))
                arguments += " " + extraArguments.Trim();

            return new CoreWebView2EnvironmentOptions(
                additionalBrowserArguments: arguments
            );
        }

        public static void Apply(WebView2 webView)
        {
            // Does nothing until CoreWebView2 exists, so call it after the control has finished
            // initializing.
            if (webView?.CoreWebView2 == null)
                return;

            // Removing first keeps repeated calls from attaching the handler twice.
            webView.CoreWebView2.PermissionRequested -= OnPermissionRequested;
            webView.CoreWebView2.PermissionRequested += OnPermissionRequested;
        }

        private static void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            e.State = CoreWebView2PermissionState.Deny;
        }
    }
}
