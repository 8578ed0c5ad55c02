/*
 * Hosts the game website in an embedded WebView2 browser inside a resizable window, creating the
 * browser environment under the program's data folder from a loader DLL shipped as a resource.
 * Navigation stays on the game server's origin: other pages, new windows and download paths go to
 * the system browser, and sign-in start pages are sent there with a hash of a one-time secret. A
 * sign-in link that arrives later through Receive carries a code, which is handed back to the page
 * together with the stored secret. Links that arrive before the browser is ready wait in
 * pendingLink until Start finishes.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PeldeZa
{
    internal class LauncherForm : Form
    {
        /// <summary>
        /// Extra browser switches passed to the environment so rendering is not slowed while the
        /// window is in the background or hidden.
        /// </summary>
        private const string EngineArguments =
            "--force_high_performance_gpu --disable-background-timer-throttling " +
            "--disable-renderer-backgrounding --disable-backgrounding-occluded-windows";
        /// <summary>
        /// Matches exactly 32 letters, digits, underscores or hyphens.
        /// </summary>
        private static readonly Regex CodePattern = new Regex("^[A-Za-z0-9_-]{32}$");
        private readonly WebView2 web;
        /// <summary>
        /// Holds a link that arrived before the browser existed; Start uses it once and clears it.
        /// </summary>
        private string pendingLink;
        /// <summary>
        /// Random secret created by StartSignIn; at most one later Receive uses it, and that call
        /// clears it.
        /// </summary>
        private string verifier;
        private bool fullScreen;
        /// <summary>
        /// Window state saved on entering full screen and restored on leaving it.
        /// </summary>
        private FormWindowState windowedState;

        public LauncherForm(string link)
        {
            this.pendingLink = link;
            this.Text = "PeldeZa";
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) {}
            this.BackColor = Color.FromArgb(10, 18, 32);
            this.ClientSize = new Size(1280, 780);
            this.MinimumSize = new Size(820, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            web = new WebView2();
            web.Dock = DockStyle.Fill;
            web.DefaultBackgroundColor = this.BackColor;
            this.Controls.Add(web);
            // Browser setup runs after the form has loaded, so any error box can use the form as
            // its owner.
            this.Load += async (sender, e) => await Start();
        }

        private async Task Start()
        {
            var data = Program.DataDir;
            try
            {
                // The loader folder must be set before the environment is created, because
                // creation loads the DLL from that folder.
                CoreWebView2Environment.SetLoaderDllFolderPath(PlaceLoader(data));
                var options = new CoreWebView2EnvironmentOptions(EngineArguments);
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "WebView2"), options);
                await web.EnsureCoreWebView2Async(environment);
            }
            catch (WebView2RuntimeNotFoundException)
            {
                var answer = MessageBox.Show(this, "PeldeZa needs Microsoft Edge WebView2, which comes with Windows 11 and most of Windows 10. It is missing on this PC.\n\nOpen Microsoft's download page?", "PeldeZa", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (answer == DialogResult.Yes) { OpenOutside("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); }
                // Without the runtime the window closes, whether or not the download page was
                // opened.
                Close(); return;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "PeldeZa could not start: " + ex.Message, "PeldeZa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close(); return;
            }
            var core = web.CoreWebView2;
            var settings = core.Settings;
            settings.UserAgent = settings.UserAgent + " PeldeZaLauncher/1-5a595bc5c2";
            settings.AreDefaultContextMenusEnabled = false;
            // Developer tools are available only when the environment variable equals exactly "1".
            settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("PELDEZA_DEVTOOLS") == "1";
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = false;
            settings.AreBrowserAcceleratorKeysEnabled = false;
            // A browser's links open a browser.
            core.NewWindowRequested += (sender, e) => { e.Handled = true; OpenOutside(e.Uri); };
            core.NavigationStarting += OnNavigating;
            core.WebMessageReceived += OnMessage;
            core.SourceChanged += (sender, e) => OnPageChanged();
            core.NavigationCompleted += OnNavigated;
            // If the browser process itself exits, the form closes; any other process failure only
            // reloads the page.
            core.ProcessFailed += (sender, e) => { if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) { Close(); } else { web.Reload(); } };
            var link = this.pendingLink;
            this.pendingLink = null;
            // A link that came in during setup is handled now; otherwise the server home page
            // loads.
            if (link != null) { Receive(link); }
            else { core.Navigate("https://test.playserver.example/?app=windows"); }
        }

        private static string PlaceLoader(string data)
        {
            var bytes = Program.Resource("WebView2Loader.dll");
            var dir = Path.Combine(data, "bin", "1-5a595bc5c2");
            var path = Path.Combine(dir, "WebView2Loader.dll");
            Directory.CreateDirectory(dir);
            // The file is rewritten only when it is missing or its size differs from the embedded
            // bytes; a file of the same size with different content is kept.
            if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length) { File.WriteAllBytes(path, bytes); }
            return dir;
        }

        private static bool IsOurs(Uri uri)
        {
            // Compares scheme, host and port, ignoring case, so a plain-http address on the same
            // host does not count as ours.
            return string.Equals(uri.GetLeftPart(UriPartial.Authority), "https://test.playserver.example", StringComparison.OrdinalIgnoreCase);
        }

        private void OnNavigating(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Uri uri;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri)) { e.Cancel = true; return; }
            // Data and about pages may load in the window without the origin check.
            if (uri.Scheme == "data" || uri.Scheme == "about") { return; }
            if (!IsOurs(uri)) { e.Cancel = true; OpenOutside(e.Uri); return; }
            var path = uri.AbsolutePath;
            var guarded = path == "/api/google/start" || path == "/api/discord/start";
            // A sign-in start page without link=1 in its query is cancelled here and reopened
            // outside the window by StartSignIn.
            if (guarded && uri.Query.IndexOf("link=1", StringComparison.Ordinal) < 0) { e.Cancel = true; StartSignIn(uri); return; }
            if (path.StartsWith("/download/", StringComparison.Ordinal)) { e.Cancel = true; OpenOutside(e.Uri); }
        }

        /// <summary>
        /// Each call makes a fresh secret and replaces the earlier one, so only the newest sign-in
        /// can be completed.
        /// </summary>
        private void StartSignIn(Uri start)
        {
            var bytes = new byte[32];
            using (var random = RandomNumberGenerator.Create()) { random.GetBytes(bytes); }
            this.verifier = Hex(bytes);
            string challenge;
            // The 32 random bytes become a 64-character hex verifier, and its SHA-256 hash a
            // 64-character hex challenge; only the challenge leaves the process.
            using (var sha = SHA256.Create()) { challenge = Hex(sha.ComputeHash(Encoding.ASCII.GetBytes(this.verifier))); }
            // For example, a start URL that already has a query gets "&launcher=" appended, and
            // one with no query gets "?launcher=".
            var separator = start.Query.Length > 0 ? "&" : "?";
            OpenOutside(start.AbsoluteUri + separator + "launcher=" + challenge);
        }

        private static string Hex(byte[] bytes)
        {
            var text = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes) { text.Append(b.ToString("x2")); }
            return text.ToString();
        }

        internal void Receive(string message)
        {
            // The window comes forward for every message, including "show".
            if (this.WindowState == FormWindowState.Minimized) { this.WindowState = FormWindowState.Normal; }
            this.Activate();
            // Before setup completes, only the latest link is kept, and "show" discards one that
            // is waiting.
            if (web.CoreWebView2 == null) { this.pendingLink = message == "show" ? null : message; return; }
            Uri uri;
            if (message == "show" || !Uri.TryCreate(message, UriKind.Absolute, out uri) || uri.Scheme != "peldeza") { return; }
            string code = null;
            foreach (var pair in uri.Query.TrimStart('?').Split('&'))
            {
                // If code= appears more than once, the last one wins.
                if (pair.StartsWith("code=", StringComparison.Ordinal)) { code = pair.Substring(5); }
            }
            // A missing or malformed code, or no sign-in started in this window, only returns the
            // page to the home page.
            if (code == null || !CodePattern.IsMatch(code) || this.verifier == null) { web.CoreWebView2.Navigate("https://test.playserver.example/"); return; }
            var v = this.verifier;
            this.verifier = null;
            // The code and verifier go in the URL fragment, so the page's scripts can read them
            // but they are not sent in the HTTP request.
            web.CoreWebView2.Navigate("https://test.playserver.example/#launcher-code=" + code + "&launcher-verifier=" + v);
        }

        private void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            Uri source;
            // Messages are ignored unless they come from a page on the server's origin.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out source) || !IsOurs(source)) { return; }
            string message;
            // A message that is not a string throws here and is dropped.
            try { message = e.TryGetWebMessageAsString(); } catch (ArgumentException) { return; }
            if (message == "fullscreen") { ToggleFullScreen(); }
        }

        private void OnPageChanged()
        {
            Uri uri;
            // Reaching the /play page maximizes a normal window; a full-screen, maximized or
            // minimized window is left as it is.
            if (!fullScreen && this.WindowState == FormWindowState.Normal &&
                Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out uri) && uri.AbsolutePath == "/play")
            {
                this.WindowState = FormWindowState.Maximized;
            }
        }

        private void OnNavigated(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Cancelled navigations, including those stopped by OnNavigating, are not treated as
            // connection failures.
            if (e.IsSuccess || e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) { return; }
            // The replacement page is inline HTML whose button leads back to the server home page.
            web.CoreWebView2.NavigateToString(
                "<!doctype html><meta charset=utf-8><body style=\"margin:0;display:grid;place-items:center;height:100vh;" +
                "background:#0a1220;color:#f4e9cf;font:16px 'Segoe UI',sans-serif;text-align:center\"><div>" +
                "<h1 style=\"font-family:Georgia,serif;color:#f1d795\">No connection</h1>" +
                "<p>PeldeZa is played together on our server, so it needs the internet.</p>" +
                "<p><a href=\"https://test.playserver.example/\" style=\"display:inline-block;padding:13px 28px;" +
                "background:#c9a456;color:#23190c;font-weight:700;text-decoration:none\">Try again</a></p></div></body>");
        }

        private void ToggleFullScreen()
        {
            if (!fullScreen)
            {
                windowedState = this.WindowState;
                fullScreen = true;
                this.FormBorderStyle = FormBorderStyle.None;
                // Passing through Normal makes an already-maximized window maximize again under
                // the borderless style, so it fills the screen.
                this.WindowState = FormWindowState.Normal;
                this.WindowState = FormWindowState.Maximized;
            }
            else
            {
                fullScreen = false;
                this.FormBorderStyle = FormBorderStyle.Sizable;
                this.WindowState = windowedState;
            }
        }

        private static void OpenOutside(string url)
        {
            Uri uri;
            // Only absolute http or https addresses are opened; any other address, and any failure
            // to launch, is silently dropped.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != "https" && uri.Scheme != "http")) { return; }
            try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); }
            catch (Exception) { }
        }
    }
}
