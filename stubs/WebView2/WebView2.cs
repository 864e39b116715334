// Stand-in for Microsoft Edge WebView2 (Microsoft.Web.WebView2), compiled off Windows in its place: the real
// control dies under Mono. It runs no script and draws no page. It loads each page over HTTP from the portal that
// SELTEBEX_PORTAL names and keeps its cookies; the main web view takes the page's own actions from standard input
// and prints what happens on standard output, a line each (README.md).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2Environment {
        internal readonly Dictionary<string, Dictionary<string, string>> Cookies = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// browserExecutableFolder is ignored and only the data folder is created; the real method
        /// locates and starts a WebView2 browser runtime.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        internal Dictionary<string, string> Jar(Uri uri) {
            Dictionary<string, string> jar;
            string origin = uri.GetLeftPart(UriPartial.Authority);
            if (!Cookies.TryGetValue(origin, out jar)) Cookies[origin] = jar = new Dictionary<string, string>();
            return jar;
        }
    }
    public class CoreWebView2Cookie { public string Name { get; internal set; } public string Value { get; internal set; } }
    public class CoreWebView2CookieManager {
        private readonly CoreWebView2Environment environment;
        internal CoreWebView2CookieManager(CoreWebView2Environment environment) { this.environment = environment; }
        /// <summary>
        /// Returns every cookie stored for the URI's origin, with no path, domain or expiry
        /// matching, unlike the real cookie manager.
        /// </summary>
        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri) {
            return Task.FromResult(environment.Jar(new Uri(uri)).Select(c => new CoreWebView2Cookie { Name = c.Key, Value = c.Value }).ToList());
        }
    }
    /// <summary>
    /// These settings change nothing here and all start false; in the real control, default context
    /// menus and browser accelerator keys start enabled.
    /// </summary>
    public class CoreWebView2Settings {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }

    public class CoreWebView2 {
        private readonly Action<string> print;
        private int navigation;
        internal string Answer;
        internal CoreWebView2(CoreWebView2Environment environment, Action<string> print) {
            Environment = environment; CookieManager = new CoreWebView2CookieManager(environment); this.print = print;
        }
        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>
        /// The script never runs; only its first line is printed, where the real call injects the
        /// script into every new document.
        /// </summary>
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) {
            print("script " + script.Split('\n')[0].TrimEnd('\r'));
            return Task.FromResult(Guid.NewGuid().ToString());
        }
        /// <summary>
        /// Runs nothing: it hands back the last "answer" line read from standard input once, or
        /// "null", where the real call evaluates the script in the page and returns its JSON
        /// result.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) {
            string answer = Answer ?? "null"; Answer = null;
            return Task.FromResult(answer);
        }
        public void PostWebMessageAsJson(string json) { print("post " + json); }
        public async void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            int current = ++navigation;
            Source = uri;
            bool loaded = await Load(new Uri(uri));
            if (current != navigation) return;
            print((loaded ? "loaded " : "failed ") + uri);
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = loaded });
        }
        private async Task<bool> Load(Uri uri) {
            string portal = System.Environment.GetEnvironmentVariable("SELTEBEX_PORTAL");
            if (string.IsNullOrEmpty(portal)) return false;
            var jar = Environment.Jar(uri);
            try {
                var request = WebRequest.CreateHttp(portal.TrimEnd('/') + uri.PathAndQuery);
                request.Headers["Cookie"] = string.Join("; ", jar.Select(c => c.Key + "=" + c.Value));
                using (var response = (HttpWebResponse)await request.GetResponseAsync()) {
                    foreach (string cookie in response.Headers.GetValues("Set-Cookie") ?? new string[0]) {
                        string pair = cookie.Split(';')[0];
                        int equals = pair.IndexOf('=');
                        if (equals > 0) jar[pair.Substring(0, equals).Trim()] = pair.Substring(equals + 1).Trim();
                    }
                    return (int)response.StatusCode / 100 == 2;
                }
            } catch (WebException) { return false; }
        }
        internal void Page(string line) {
            if (line.StartsWith("{") && WebMessageReceived != null)
                WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = line });
            else if (line.StartsWith("go ")) Navigate(line.Substring(3).Trim());
            else if (line.StartsWith("open ") && NewWindowRequested != null)
                NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring(5).Trim() });
            else if (line.StartsWith("answer ")) Answer = line.Substring(7).Trim();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        private static int made;
        private bool readsInput;
        private readonly List<string> lines = new List<string>();
        public WebView2() { readsInput = made++ == 0; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, Print);
            return Task.FromResult(0);
        }
        private void Print(string line) { Console.WriteLine(line); lines.Add(line); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) {
            TextRenderer.DrawText(e.Graphics, string.Join(Environment.NewLine, lines.Skip(Math.Max(0, lines.Count - 40))),
                Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak);
        }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if (!readsInput) return;
            readsInput = false;
            new Thread(() => {
                string line;
                while ((line = Console.ReadLine()) != null) {
                    string page = line;
                    try { BeginInvoke(new Action(() => { if (CoreWebView2 != null) CoreWebView2.Page(page); })); } catch (InvalidOperationException) {}
                }
            }) { IsBackground = true }.Start();
        }
    }
}
