// Stand-in for Microsoft Edge WebView2, which runs only on Windows: it fetches each page over HTTP(S), paints its address and text, and runs no script.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception {}

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) {}
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// This does nothing here. The real method sets the folder the WebView2 loader DLL is
        /// loaded from.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) {}

        /// <summary>
        /// This ignores the browser folder and the options, and only creates the user data folder.
        /// It never throws WebView2RuntimeNotFoundException, which the real method throws when no
        /// runtime is installed.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 (WebView2 stand-in)";
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal object Message;
        public string Source { get; internal set; }

        public string TryGetWebMessageAsString()
        {
            if (!(Message is string)) { throw new ArgumentException("The message is not a string."); }
            return (string)Message;
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public class CoreWebView2
    {
        private readonly Control view;
        private string current = "about:blank";
        private string document = "";

        internal CoreWebView2(Control view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler SourceChanged;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri) { Go(uri, uri); }

        public void NavigateToString(string html)
        {
            Go("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(html)), "about:blank");
        }

        internal void Reload() { Go(this.current, this.Source); }

        /// <summary>
        /// Unlike the real control, this runs synchronously. NavigationStarting, the fetch and
        /// NavigationCompleted all happen before Navigate, NavigateToString or Reload returns.
        /// </summary>
        private void Go(string uri, string source)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            var done = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
            if (!starting.Cancel)
            {
                this.current = uri;
                if (source != this.Source) { this.Source = source; SourceChanged?.Invoke(this, EventArgs.Empty); }
                try { this.document = Fetch(uri); done.IsSuccess = true; }
                catch (WebException) { this.document = ""; done.WebErrorStatus = CoreWebView2WebErrorStatus.Unknown; }
                view.Text = Regex.Replace(Regex.Replace(this.document, "<[^>]*>", " "), @"\s+", " ").Trim();
                view.Invalidate();
            }
            NavigationCompleted?.Invoke(this, done);
        }

        private string Fetch(string uri)
        {
            if (uri.StartsWith("data:")) { return Encoding.UTF8.GetString(Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1))); }
            if (!uri.StartsWith("http")) { return ""; }
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.UserAgent] = Settings.UserAgent;
                return client.DownloadString(uri);
            }
        }

        // The page's and the engine's side, for tests and tries.
        public void PostWebMessage(string source, object message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { Source = source, Message = message });
        }

        public CoreWebView2NewWindowRequestedEventArgs OpenWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = uri };
            NewWindowRequested?.Invoke(this, e);
            return e;
        }

        public void ClickLink(string text)
        {
            Navigate(Regex.Match(this.document, "<a href=\"([^\"]*)\"[^>]*>" + Regex.Escape(text) + "</a>").Groups[1].Value);
        }

        public void Fail(CoreWebView2ProcessFailedKind kind)
        {
            ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs { ProcessFailedKind = kind });
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        // The engine's side: raised once the browser is ready, as the real control does.
        public event EventHandler CoreWebView2InitializationCompleted;

        /// <summary>
        /// This ignores the environment and raises CoreWebView2InitializationCompleted before
        /// returning. The real control raises that event asynchronously, once the browser has
        /// started.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(this);
            CoreWebView2InitializationCompleted?.Invoke(this, EventArgs.Empty);
            return Task.FromResult(0);
        }

        public void Reload() { CoreWebView2.Reload(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var address = CoreWebView2 == null ? "" : CoreWebView2.Source;
            TextRenderer.DrawText(e.Graphics, address + "\n\n" + Text, Font, ClientRectangle, Color.White, TextFormatFlags.WordBreak);
        }
    }
}
