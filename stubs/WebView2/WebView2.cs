// Stands in for the WebView2 runtime (Windows and Edge only): it fetches pages over HTTP and shows
// their title and links, raising the events that the app handles. It runs no page script.
using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : FlowLayoutPanel
    {
        public WebView2()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
            BackColor = System.Drawing.Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        /// <summary>
        /// The environment argument is ignored here, so its options and user data folder have no
        /// effect, whereas the real control starts its browser with them.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public string? AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(CoreWebView2EnvironmentOptions? options) => Options = options;

        public CoreWebView2EnvironmentOptions? Options { get; }

        /// <summary>
        /// This stub never throws WebView2RuntimeNotFoundException, which the real CreateAsync
        /// throws when no WebView2 runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
            string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
        {
            if (userDataFolder != null)
                Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(options));
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        /// <summary>
        /// This is a fixed default, while the real setting starts as the runtime's own Edge
        /// user-agent string.
        /// </summary>
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2";
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, ConnectionAborted, CannotConnect, HostNameNotResolved }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = string.Empty;
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = string.Empty;
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; } = string.Empty;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }

    public class CoreWebView2
    {
        private const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private readonly Control _view;

        internal CoreWebView2(Control view) => _view = view;

        public CoreWebView2Settings Settings { get; } = new();
        public string DocumentTitle { get; private set; } = string.Empty;

        public event EventHandler<object>? DocumentTitleChanged;
#pragma warning disable CS0067 // no page script here asks for a permission
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel)
                return;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.UserAgent = Settings.UserAgent;
            Task.Run(() =>
            {
                using var response = request.GetResponse();
                using var reader = new StreamReader(response.GetResponseStream());
                return reader.ReadToEnd();
            }).ContinueWith(page => _view.BeginInvoke(new Action(() => Complete(new Uri(uri), page))));
        }

        private void Complete(Uri uri, Task<string> page)
        {
            var done = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = page.Status == TaskStatus.RanToCompletion };
            if (done.IsSuccess)
                Show(uri, page.Result);
            else if (page.Exception?.InnerException is WebException failure)
                done.WebErrorStatus = failure.Status switch
                {
                    WebExceptionStatus.ConnectFailure => CoreWebView2WebErrorStatus.CannotConnect,
                    WebExceptionStatus.NameResolutionFailure => CoreWebView2WebErrorStatus.HostNameNotResolved,
                    WebExceptionStatus.Timeout => CoreWebView2WebErrorStatus.Timeout,
                    WebExceptionStatus.ConnectionClosed or WebExceptionStatus.ReceiveFailure
                        or WebExceptionStatus.KeepAliveFailure => CoreWebView2WebErrorStatus.ConnectionAborted,
                    _ => CoreWebView2WebErrorStatus.Unknown,
                };
            NavigationCompleted?.Invoke(this, done);
        }

        private void Show(Uri uri, string html)
        {
            while (_view.Controls.Count > 0)
                _view.Controls[0].Dispose();
            var title = Text(Regex.Match(html, "<title[^>]*>(.*?)</title>", Html).Groups[1].Value);
            _view.Controls.Add(new Label { Text = title, AutoSize = true, Font = new System.Drawing.Font(_view.Font, System.Drawing.FontStyle.Bold) });
            foreach (Match a in Regex.Matches(html, "<a\\s([^>]*)>(.*?)</a>", Html))
            {
                var href = Regex.Match(a.Groups[1].Value, "href\\s*=\\s*[\"']([^\"']*)", Html);
                if (!href.Success)
                    continue;
                var target = new Uri(uri, WebUtility.HtmlDecode(href.Groups[1].Value)).ToString();
                var newWindow = Regex.IsMatch(a.Groups[1].Value, "target\\s*=\\s*[\"']?_blank", Html);
                var link = new LinkLabel { Text = Text(a.Groups[2].Value), AutoSize = true };
                link.LinkClicked += (_, _) =>
                {
                    // Handled is never read, so a request that no handler takes opens nothing
                    // here, whereas the real runtime then opens a popup window of its own.
                    if (newWindow)
                        NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = target });
                    else
                        Navigate(target);
                };
                _view.Controls.Add(link);
            }
            if (title != DocumentTitle)
            {
                DocumentTitle = title;
                DocumentTitleChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private static string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", string.Empty)).Trim();
    }
}
