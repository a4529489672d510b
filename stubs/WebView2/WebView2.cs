// Stand-in for the Microsoft.Web.WebView2 package where its engine cannot run (not Windows): no page runs;
// Navigate hands the request to WebResourceRequested, scripts are kept, and tests play the page's side.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// Completes at once with a core built from the given environment; the real control starts
        /// a browser process asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(environment);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebErrorStatus { Unknown, ConnectionAborted }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder)
            => Task.FromResult(new CoreWebView2Environment());

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new() { Content = content, StatusCode = statusCode, Headers = headers };
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled;
        public bool IsStatusBarEnabled;
        public bool AreDevToolsEnabled;
    }

    public class CoreWebView2File { public string Path = ""; }
    public class CoreWebView2WebResourceRequest { public string Uri = ""; }

    public class CoreWebView2WebResourceResponse
    {
        public Stream? Content;
        public int StatusCode;
        public string Headers = "";
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public readonly CoreWebView2WebResourceRequest Request = new();
        public CoreWebView2WebResourceResponse? Response;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson = "";
        public IReadOnlyList<object>? AdditionalObjects;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri = "";
        public bool Handled;
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess;
        public CoreWebView2WebErrorStatus WebErrorStatus;
    }

    public class CoreWebView2
    {
        private readonly List<Regex> _filters = new();

        public CoreWebView2(CoreWebView2Environment environment) { Environment = environment; }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new();
        public List<string> ExecutedScripts { get; } = new();

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context)
            => _filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));

        /// <summary>
        /// No page loads: NavigationCompleted fires synchronously and reports success only when a
        /// filtered WebResourceRequested handler answered 200.
        /// </summary>
        public void Navigate(string uri)
        {
            bool ok = Request(uri)?.StatusCode == 200;
            NavigationCompleted?.Invoke(this, new() { IsSuccess = ok, WebErrorStatus = ok ? default : CoreWebView2WebErrorStatus.ConnectionAborted });
        }

        /// <summary>
        /// Only records the script and returns the JSON text null; the real method runs the script
        /// in the page.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            ExecutedScripts.Add(javaScript);
            return Task.FromResult("null");
        }

        public CoreWebView2WebResourceResponse? Request(string uri)
        {
            if (!_filters.Any(f => f.IsMatch(uri))) return null;
            var args = new CoreWebView2WebResourceRequestedEventArgs { Request = { Uri = uri } };
            WebResourceRequested?.Invoke(this, args);
            return args.Response;
        }

        public void PostWebMessage(string json, params object[] additionalObjects)
            => WebMessageReceived?.Invoke(this, new() { WebMessageAsJson = json, AdditionalObjects = additionalObjects });

        public bool RequestNewWindow(string uri)
        {
            var args = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, args);
            return args.Handled;
        }
    }
}
