/*
 * Checks the launcher window against the WebView2 stub, which navigates synchronously, so every
 * event has fired before the call that caused it returns. xUnit builds a new instance for each
 * test, so each test gets a fresh form. The constructor records each NavigationStarting args in
 * starts, and the helpers read the navigations a step caused from that list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace PeldeZa.Tests
{
    public class LauncherTests : IDisposable
    {
        private const string Site = "https://test.playserver.example/";
        private const string Code = "abcdefghijklmnopqrstuvwxyz01-_AZ";
        private const string Link = "peldeza://signin?code=" + Code;
        /// <summary>
        /// These are the same objects the form's handlers saw, so Cancel reads back whatever the
        /// form set.
        /// </summary>
        private readonly List<CoreWebView2NavigationStartingEventArgs> starts = new List<CoreWebView2NavigationStartingEventArgs>();
        private readonly LauncherForm form = new LauncherForm(null);
        private readonly WebView2 web;
        private CoreWebView2 core;

        public LauncherTests()
        {
            // The browser control is taken to be the form's first control.
            web = (WebView2)form.Controls[0];
            // The core exists only after initialization, so the recorder is attached from the
            // initialization event. This makes starts[0] the first navigation.
            web.CoreWebView2InitializationCompleted += (sender, e) => web.CoreWebView2.NavigationStarting += (s, args) => starts.Add(args);
        }

        public void Dispose() { form.Dispose(); }

        private void Show()
        {
            form.Show();
            // Before Show, CoreWebView2 is still null.
            core = web.CoreWebView2;
        }

        private CoreWebView2NavigationStartingEventArgs Go(string uri)
        {
            core.Navigate(uri);
            // Navigation is synchronous, so the last entry belongs to this navigation.
            return starts[starts.Count - 1];
        }

        private string Receive(string message)
        {
            var count = starts.Count;
            form.Receive(message);
            // This gives the URI of the first navigation the message caused, or null if it caused
            // none. For example, with 3 entries before the call and one or more added, it gives
            // starts[3].Uri.
            return starts.Count > count ? starts[count].Uri : null;
        }

        private Rectangle Settled()
        {
            // Pumps window messages for about one second (20 × 50 ms) so that window changes
            // settle before Bounds is read.
            for (var i = 0; i < 20; i++) { Application.DoEvents(); Thread.Sleep(50); }
            return form.Bounds;
        }

        [Fact]
        public void StartPlacesTheLoaderSetsTheBrowserUpAndOpensTheSite()
        {
            // Under mono, LocalApplicationData follows XDG_DATA_HOME, so DataDir points at a fresh
            // temporary folder.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Show();
            Assert.True(File.Exists(Path.Combine(Program.DataDir, "bin", "1-5a595bc5c2", "WebView2Loader.dll")));
            Assert.True(Directory.Exists(Path.Combine(Program.DataDir, "WebView2")));
            Assert.EndsWith(" PeldeZaLauncher/1-5a595bc5c2", core.Settings.UserAgent);
            Assert.False(core.Settings.AreDevToolsEnabled || core.Settings.AreDefaultContextMenusEnabled);
            Assert.Equal(Site + "?app=windows", starts[0].Uri);
        }

        [Fact]
        public void DevToolsOnlyWhenAsked()
        {
            Environment.SetEnvironmentVariable("PELDEZA_DEVTOOLS", "1");
            Show();
            Environment.SetEnvironmentVariable("PELDEZA_DEVTOOLS", null);
            Assert.True(core.Settings.AreDevToolsEnabled);
        }

        [Fact]
        public void FailedNavigationShowsNoConnectionWhoseLinkOpensTheSite()
        {
            Show();
            // The .example host cannot be reached, so the first fetch fails. starts[1] is then the
            // no-connection page, and the click makes starts[2].
            Assert.StartsWith("No connection", web.Text);
            core.ClickLink("Try again");
            Assert.Equal(Site, starts[2].Uri);
            Assert.StartsWith("No connection", web.Text);
        }

        [Fact]
        public void OnlyTheSiteAndLocalPagesLoadInTheWindow()
        {
            Show();
            Assert.True(core.OpenWindow(Site).Handled);
            Assert.True(Go("https://example.org/").Cancel);
            Assert.True(Go(Site + "download/PeldeZa.zip").Cancel);
            Assert.False(Go("about:blank").Cancel);
            Assert.False(Go(Site + "news").Cancel);
        }

        [Fact]
        public void SignInStartLeavesTheWindowUnlessLinking()
        {
            Show();
            Assert.True(Go(Site + "api/google/start").Cancel);
            Assert.False(Go(Site + "api/discord/start?link=1").Cancel);
        }

        [Fact]
        public void SignInReturnHandsCodeAndVerifierToTheSiteOnce()
        {
            Show();
            Go(Site + "api/discord/start");
            // With '!' appended, the link yields only the plain site. The valid link then yields
            // the code and a 64-hex-digit verifier, and repeating that link gives the plain site
            // again.
            Assert.Equal(Site, Receive(Link + "!"));
            Assert.Matches("^" + Site + "#launcher-code=" + Code + "&launcher-verifier=[0-9a-f]{64}$", Receive(Link));
            Assert.Equal(Site, Receive(Link));
            Assert.Null(Receive("show"));
            // "peldeza" is 7 characters, so this is the same signin link under https. It must
            // cause no navigation.
            Assert.Null(Receive("https" + Link.Substring(7)));
        }

        [Fact]
        public void LinkBeforeTheBrowserIsReadyIsKept()
        {
            // This link arrives while the core is still null.
            form.Receive(Link);
            Show();
            Assert.Equal(Site, starts[0].Uri);
        }

        [Fact]
        public void SecondLaunchHandsItsLinkToTheFirstAndExits()
        {
            var exe = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PeldeZa.exe") + "\"";
            using (var first = Process.Start("mono", exe))
            {
                try
                {
                    // The first process gets 3 s to start its pipe server. The second must then
                    // exit with code 0 within 5 s, and the first must still be running afterwards.
                    Thread.Sleep(3000);
                    var second = Process.Start("mono", exe + " " + Link);
                    Assert.True(second.WaitForExit(5000) && second.ExitCode == 0);
                    Thread.Sleep(1000);
                    Assert.False(first.HasExited);
                }
                finally { first.Kill(); }
            }
        }

        [Fact]
        public void SiteMessageTogglesFullScreen()
        {
            Show();
            // A message from another origin and a non-string message must leave the border
            // unchanged.
            core.PostWebMessage("https://example.org/", "fullscreen");
            core.PostWebMessage(Site, 1);
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            core.PostWebMessage(Site, "fullscreen");
            Assert.Equal(Screen.PrimaryScreen.Bounds, Settled());
            core.PostWebMessage(Site, "fullscreen");
            Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
        }

        [Fact]
        public void PlayPageMaximizesTheWindow()
        {
            Show();
            var windowed = Settled();
            Go(Site + "play");
            Assert.True(Settled().Width > windowed.Width);
        }

        [Fact]
        public void RendererFailureReloadsAndBrowserExitCloses()
        {
            Show();
            core.Fail(CoreWebView2ProcessFailedKind.RenderProcessExited);
            // starts[1] is the page shown after the failed first load, and the reload repeats that
            // same URI.
            Assert.Equal(starts[1].Uri, starts[2].Uri);
            core.Fail(CoreWebView2ProcessFailedKind.BrowserProcessExited);
            Assert.True(form.IsDisposed);
        }
    }
}
