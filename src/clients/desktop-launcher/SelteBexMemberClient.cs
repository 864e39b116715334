/*
 * Hosts a WebView2 window on one web origin, in either gp mode or workshop mode, and bridges the
 * page's JSON messages to native worker processes. Native handles messages one at a time under
 * nativeGate. It starts one runtime process per key with the login cookie and sends it
 * line-delimited JSON commands on standard input. Each stdout line is marshalled back to the UI
 * thread by Forward and reposted to the page. The workers, lastStates and cancelled collections
 * are changed on the UI thread. In gp mode the form also stores an engine choice on disk,
 * negotiates closing with the page, drives a chat overlay, and keeps the window topmost while an
 * exit choice is pending. Open must run first, because it creates CoreWebView2 and attaches every
 * handler.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

internal class SelteBexMemberClient : Form {
    /// <summary>
    /// Compared with Uri.GetLeftPart(UriPartial.Authority), so it must stay scheme plus host (and
    /// port) with no trailing slash.
    /// </summary>
    private const string Origin = "https://seltebex.example";
    /// <summary>
    /// Yields true only when element 'video' has a srcObject and element 'viewer' is shown with a
    /// nonzero width. ExecuteScriptAsync returns the result as JSON text, so callers compare
    /// against the string "true".
    /// </summary>
    private const string GpWebLiveScript = "(function(){var v=document.getElementById('video'),w=document.getElementById('viewer');return !!(v&&v.srcObject&&w&&!w.hidden&&w.getBoundingClientRect().width>0);})()";
    /// <summary>
    /// Win32 SetWindowPos, used only to set and clear the topmost flag on this form.
    /// </summary>
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int cx, int cy, uint flags);
    /// <summary>
    /// A gate of one keeps Native calls from interleaving across their awaits, so two starts for
    /// the same key cannot both pass the workers lookup.
    /// </summary>
    private readonly SemaphoreSlim nativeGate = new SemaphoreSlim(1, 1);
    private readonly WebView2 web = new WebView2();
    private readonly Label status = new Label();
    private readonly Button retry = new Button();
    /// <summary>
    /// One process per key: "gp" in gp mode, or a nine-digit device id in workshop mode.
    /// </summary>
    private readonly Dictionary<string, Process> workers = new Dictionary<string, Process>();
    /// <summary>
    /// Last "state" each worker reported; the Exited handler uses it to decide which closing
    /// message to post.
    /// </summary>
    private readonly Dictionary<string, string> lastStates = new Dictionary<string,string>();
    /// <summary>
    /// Keys stopped by StopAll; Native checks this after its cookie await so a stop during that
    /// await aborts the start.
    /// </summary>
    private readonly HashSet<string> cancelled = new HashSet<string>();
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private bool loading;
    /// <summary>
    /// Empty in workshop mode, because ChatMainScript returns without touching f; in gp mode it
    /// also creates the chat overlay as a side effect.
    /// </summary>
    private string ChatFlag() { string f = ""; ChatMainScript(ref f); return f; }
    /// <summary>
    /// Set while a close request awaits the page, so repeated close clicks are cancelled without
    /// starting a second request.
    /// </summary>
    private bool clientClosePending;
    /// <summary>
    /// Once true, the next Close passes straight through OnClientClosing.
    /// </summary>
    private bool clientCloseApproved;
    /// <summary>
    /// Reads the "version" number from an embedded JSON resource for injection into pages.
    /// </summary>
    private long ClientVersion() {
        try {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelteBex.ClientRelease"))
            if (s != null) using (StreamReader r = new StreamReader(s)) {
                var o = json.Deserialize<Dictionary<string, object>>(r.ReadToEnd());
                long v = Convert.ToInt64(o["version"]);
                // The upper bound is 2^53-1, the largest integer JavaScript holds exactly, since
                // the value is written into page script.
                if (v > 0 && v <= 9007199254740991) return v;
            }
        } catch {}
        // Fallback when the resource is absent, unparsable, or out of range.
        return 2026093002;
    }
    private string Login { get { return Origin + "/client?mode=" + (workshop ? "workshop" : "gp"); } }
    private readonly bool workshop;
    private Timer engineTimer;
    private Timer exitFront;
    private DateTime exitFrontUntil;
    private int exitFrontSeconds = 120;
    private ChatOverlay chatOverlay;

    [STAThread]
    private static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Workshop mode is chosen by the --workshop argument or an executable name containing
        // "Workshop".
        Application.Run(new SelteBexMemberClient(args.Contains("--workshop") ||
            Path.GetFileName(Application.ExecutablePath).Contains("Workshop")));
    }

    public SelteBexMemberClient(bool work) {
        workshop = work;
        Text = (work ? "포탈랩 · 작업장" : "포탈랩 · 피시방") + " · v19";
        Size = work ? new Size(1440, 960) : new Size(1000, 850);
        MinimumSize = new Size(600, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("맑은 고딕", 10f);
        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = Color.FromArgb(29, 31, 40);
        status.Dock = DockStyle.Fill;
        status.TextAlign = ContentAlignment.MiddleCenter;
        retry.Dock = DockStyle.Bottom;
        retry.Height = 44;
        retry.Text = "다시 연결";
        retry.Visible = false;
        // Retry reruns Open; the loading flag in Open ignores clicks while a load is in progress.
        retry.Click += async (s, e) => { await Open(); };
        Controls.Add(status); Controls.Add(web); Controls.Add(retry);
        PortalBrand.Dark(this);
        // Opening waits for Shown so the form handle exists before WebView2 is created.
        Shown += async (s, e) => { await Open(); };
        FormClosing += OnClientClosing;
        FormClosed += (s, e) => StopAll();
    }

    /// <summary>
    /// async void handler: WinForms reads e.Cancel when the handler returns at its first await, so
    /// every branch sets Cancel before awaiting.
    /// </summary>
    private async void OnClientClosing(object sender, FormClosingEventArgs e) {
        // Branch for /gp/mobile. If the web viewer is live, the user is told to use the page
        // buttons. Otherwise closing is approved and Close runs again, which passes because
        // clientCloseApproved is now true.
        if (!workshop && !clientCloseApproved && e.CloseReason == CloseReason.UserClosing && OnGpWeb()) {
            e.Cancel = true;
            if (clientClosePending) return;
            clientClosePending = true;
            try {
                string live = await web.CoreWebView2.ExecuteScriptAsync(GpWebLiveScript);
                if (live == "true") {
                    clientClosePending = false;
                    PortalLocale.Show(this, "웹 화면이 연결되어 있습니다. 화면 오른쪽 위 'PC 유지' 또는 '종료' 버튼을 먼저 눌러 주세요.", "피시방 종료");
                    return;
                }
            } catch {}
            clientClosePending = false;
            clientCloseApproved = true;
            Close();
            return;
        }
        // Branch for /member: the page is asked to show its own exit choice, and it answers later
        // with client-close-approved or client-close-cancelled, handled in Native.
        if (!workshop && !clientCloseApproved && e.CloseReason == CloseReason.UserClosing && web.CoreWebView2 != null) {
            Uri current;
            if (!Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out current) ||
                current.GetLeftPart(UriPartial.Authority) != Origin || current.AbsolutePath != "/member")
                return;
            e.Cancel = true;
            if (clientClosePending) return;
            clientClosePending = true;
            try {
                string live = await web.CoreWebView2.ExecuteScriptAsync("(function(){if(typeof window.portalRequestClientClose!=='function')return false;window.portalRequestClientClose();return true;})()");
                // The script returns false when the page has not defined portalRequestClientClose
                // yet.
                if (live != "true") {
                    clientClosePending = false;
                    PortalLocale.Show(this, "종료 선택 화면을 준비 중입니다. 잠시 후 다시 시도해 주세요.", "피시방 종료");
                }
            } catch {
                clientClosePending = false;
                PortalLocale.Show(this, "종료 선택 화면을 열지 못했습니다. 연결 상태를 확인하고 다시 시도해 주세요.", "피시방 종료");
            }
        }
    }

    /// <summary>
    /// Writes one line such as {"command":"stop"} to the worker's stdin; a missing key, an exited
    /// process or a write error makes it do nothing.
    /// </summary>
    private void SendCommand(string key, string command) {
        Process process;
        if (workers.TryGetValue(key, out process)) {
            try { if (!process.HasExited) process.StandardInput.WriteLine(json.Serialize(new { command = command })); }
            catch {}
        }
    }

    /// <summary>
    /// Entries are dropped from workers immediately. Later output and Exited callbacks from those
    /// processes then fail their identity checks and post nothing.
    /// </summary>
    private void StopAll() {
        ChatStop();
        string[] keys = workers.Keys.ToArray();
        foreach (var key in keys) { cancelled.Add(key); SendCommand(key, "stop"); }
        workers.Clear();
    }

    /// <summary>
    /// Relays one stdout line from a worker to the page, ignoring lines from a process no longer
    /// registered under its key, such as one replaced by a newer start.
    /// </summary>
    private void Forward(string key, Process process, string value) {
        if (IsDisposed) return;
        Process current;
        if (!workers.TryGetValue(key, out current) || !ReferenceEquals(current, process)) return;
        // Each line must be a JSON object; a parse failure throws into the catch in the
        // BeginInvoke lambda and the line is dropped.
        var data = json.Deserialize<Dictionary<string, object>>(value);
        // A missing or non-string state is stored as empty, so it never matches the exit-choice
        // check below.
        lastStates[key] = data.ContainsKey("state") ? data["state"] as string : "";
        // The original line is posted unchanged; the page receives the worker's JSON as is.
        web.CoreWebView2.PostWebMessageAsJson(value);
        ChatWorkerState(key, data);
        if (!workshop && lastStates[key] == "exit-choice") RaiseForExitChoice();
    }

    /// <summary>
    /// Handles start, open, hide and stop requests and close replies from the member and workshop
    /// pages; runs under nativeGate.
    /// </summary>
    private async Task Native(CoreWebView2WebMessageReceivedEventArgs e) {
        Uri uri;
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out uri) || uri.GetLeftPart(UriPartial.Authority) != Origin || !new [] {"/member", "/workshop"}.Contains(uri.AbsolutePath)) return;
        // Declared outside the try so the catch can report an error for the key being started.
        string key = null, active = null;
        try {
            var data = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
            string type = data.ContainsKey("type") ? data["type"] as string : null;
            // Only the /member page may approve closing the client.
            if (!workshop && uri.AbsolutePath == "/member" && type == "client-close-approved") {
                ReleaseExitChoiceFront();
                clientCloseApproved = true;
                Close();
                return;
            }
            if (!workshop && type == "client-close-cancelled") {
                ReleaseExitChoiceFront();
                clientClosePending = false;
                return;
            }
            if (!workshop && type == "remote-cancel-close") {
                ReleaseExitChoiceFront();
                SendCommand("gp", "cancel-close");
                return;
            }
            if (!workshop && type == "remote-stop") ReleaseExitChoiceFront();
            if (type == "stop-all") { StopAll(); return; }
            // Only these four types control workers; anything else ends here.
            if (!new [] {"remote-start", "remote-open", "remote-stop", "remote-hide"}.Contains(type)) return;
            // A non-string deviceId becomes null through "as"; an absent one defaults to "gp".
            string deviceId = data.ContainsKey("deviceId") ? data["deviceId"] as string : "gp";
            active = deviceId;
            // Workshop keys must be exactly nine digits; null is tested as an empty string and
            // rejected.
            if (workshop && !Regex.IsMatch(deviceId ?? "", @"^\d{9}$")) return;
            key = workshop ? deviceId : "gp";
            // Standby is always false in gp mode; in workshop mode it is true unless the message
            // sends standby:false. Example: {"type":"remote-start","deviceId":"123456789"} gives
            // standby true.
            bool standby = workshop && (!data.ContainsKey("standby") || !Equals(data["standby"], false));
            // With standby false, as in every gp start, openNow is true; the example above stays
            // false unless openNow:true is sent.
            bool openNow = type == "remote-open" || !standby || (data.ContainsKey("openNow") && Equals(data["openNow"], true));
            Process existing;
            // A live worker gets hide, stop, or open (for both start and open). An exited entry is
            // removed and the request continues as a fresh start.
            if (workers.TryGetValue(key, out existing)) {
                try {
                    if (!existing.HasExited) {
                        SendCommand(key, type == "remote-hide" ? "hide" : type == "remote-stop" ? "stop" : "open");
                        return;
                    }
                } catch {}
                workers.Remove(key);
            }
            // Stop and hide with no live worker do nothing.
            if (type != "remote-start" && type != "remote-open") return;
            // Cleared before the cookie await, so only a StopAll during that await re-marks the
            // key and aborts the start.
            cancelled.Remove(key);
            var cookies = await web.CoreWebView2.CookieManager.GetCookiesAsync(Origin);
            if (IsDisposed || cancelled.Contains(key)) return;
            CoreWebView2Cookie cookie = cookies.FirstOrDefault(c => c.Name == "portal_account");
            // Thrown into the catch below, which posts a retryable error for this key.
            if (cookie == null) throw new Exception("Login required");
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Runs native.cjs under the bundled runtime; the script path is quoted so spaces in
            // the install folder survive.
            var process = new Process {
                StartInfo = new ProcessStartInfo(Path.Combine(baseDir, "runtime", "SelteBex-Runtime.exe"), "\"" + Path.Combine(baseDir, "apps", "member-client", "native.cjs") + "\"") {
                    WorkingDirectory = baseDir, UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
                }, EnableRaisingEvents = true
            };
            // Per-start copies so the callbacks below use this start's key and device id.
            var workerKey = key; var workerId = deviceId;
            process.OutputDataReceived += (sender, output) => {
                if (output.Data == null || IsDisposed) return;
                // BeginInvoke throws once the form handle is gone; that is swallowed and the line
                // is lost.
                try { BeginInvoke(new Action(() => { try { Forward(workerKey, process, output.Data); } catch {} })); } catch {}
            };
            // Stderr is redirected and read asynchronously, which keeps its pipe draining; its
            // lines are discarded.
            process.ErrorDataReceived += (sender, error) => {};
            // Acts only if this process is still registered under the key, so stopped or replaced
            // workers report nothing.
            process.Exited += (sender, exited) => {
                try { BeginInvoke(new Action(() => {
                    Process current;
                    if (workers.TryGetValue(workerKey, out current) && ReferenceEquals(current, process)) {
                        workers.Remove(workerKey);
                        ChatWorkerGone(workerKey);
                        string last; lastStates.TryGetValue(workerKey, out last);
                        // A nonzero exit code with no prior error state is reported as an ended,
                        // non-retryable error.
                        if (process.ExitCode != 0 && last != "error") {
                            last = "error";
                            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = workshop ? "workshop" : "gp", deviceId = workerId, state = "error", message = "연결 창은 닫혔지만 이용 종료를 확인하지 못했습니다. 내 이용 정보에서 상태를 확인해 주세요.", retryable = false, ended = true, reasonCode = "WORKER_EXIT_UNCONFIRMED" }));
                        }
                        // Posts "closed" unless the worker already ended in closed or error; after
                        // the synthetic error above, it is skipped.
                        if (last != "closed" && last != "error") web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = workshop ? "workshop" : "gp", deviceId = workerId, state = "closed", message = "연결 프로그램이 종료되었습니다.", retryable = false }));
                        // Example: last "playing" with exit code 0 posts closed and stores
                        // "closed"; last "deferred" posts closed but keeps "deferred".
                        lastStates[workerKey] = last == "deferred" || last == "error" ? last : "closed";
                    }
                })); } catch {}
            };
            // Registered and marked preparing before output reading starts; Forward and the Exited
            // handler both require this entry.
            process.Start(); workers[key] = process; lastStates[key] = "preparing";
            process.BeginOutputReadLine(); process.BeginErrorReadLine();
            // The first stdin command is connect, carrying the session cookie and the mode, device
            // and quality settings.
            process.StandardInput.WriteLine(json.Serialize(new { command = "connect", cookie = "portal_account=" + cookie.Value, type = workshop ? "workshop" : "gp", deviceId = deviceId, standby = standby, openNow = openNow, qualityProfile = data.ContainsKey("qualityProfile") ? data["qualityProfile"] as string : null }));
        } catch {
            // Failures before key is set, such as an unparsable message, are ignored without
            // notifying the page.
            if (key != null) {
                lastStates[key] = "error";
                if (web.CoreWebView2 != null) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(new { type = workshop ? "workshop" : "gp", deviceId = active, state = "error", retryable = true, message = "접속 프로그램을 실행하지 못했습니다. 다시 시도하세요.", ended = false }));
            }
        }
    }

    /// <summary>
    /// Creates the WebView2 core on the first successful call; every call then navigates to the
    /// login page.
    /// </summary>
    private async Task Open() {
        // Guards against overlapping runs from Shown and the retry button.
        if (loading) return;
        loading = true; retry.Visible = false; status.Visible = true; status.Text = "로그인 화면을 열고 있습니다…";
        try {
            // Handlers are attached only once; if creation fails, a later call retries it.
            if (web.CoreWebView2 == null) {
                // A separate user-data folder per mode keeps gp and workshop cookies apart.
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelteBex", workshop ? "WorkshopWebView" : "MemberWebView");
                var environment = await CoreWebView2Environment.CreateAsync(null, root);
                await web.EnsureCoreWebView2Async(environment);
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(PortalLocale.WebScript());
                // Language messages are accepted from any page on the origin, engine choices only
                // from /gp/mobile in gp mode.
                web.CoreWebView2.WebMessageReceived += (sender, eventArgs) => {
                    try {
                        Uri sourceUri;
                        if (Uri.TryCreate(eventArgs.Source, UriKind.Absolute, out sourceUri) && sourceUri.GetLeftPart(UriPartial.Authority) == Origin) {
                            var data = json.Deserialize<Dictionary<string, object>>(eventArgs.WebMessageAsJson);
                            if (data.ContainsKey("type") && Equals(data["type"], "portal-language") && data.ContainsKey("language"))
                                PortalLocale.Set(data["language"] as string);
                            if (!workshop && data.ContainsKey("type") && Equals(data["type"], "portal-engine") &&
                                sourceUri.AbsolutePath == "/gp/mobile" && data.ContainsKey("engine"))
                                SetEngine(data["engine"] as string);
                        }
                    } catch {}
                };
                web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                // Invariant culture keeps the number free of locale formatting. ChatFlag runs
                // after CoreWebView2 exists, so in gp mode it also creates the chat overlay.
                await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.portalNativeVersion=" + ClientVersion().ToString(System.Globalization.CultureInfo.InvariantCulture) + ";window.portalNativeExitChoice=true;window.portalNativeMember=true;window.portalNativeGpQuality=true;window.portalNativeWorkshop=" + (workshop ? "true" : "false") + ";" + ChatFlag());
                if (!workshop) { await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(GpDesktopScript()); }
                // Every message also goes through Native, one at a time behind nativeGate.
                web.CoreWebView2.WebMessageReceived += async (s, e) => {
                    await nativeGate.WaitAsync();
                    try { await Native(e); } finally { nativeGate.Release(); }
                };
                web.CoreWebView2.NavigationStarting += (s, e) => { Uri uri;
                    // Any navigation off the origin is cancelled.
                    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.GetLeftPart(UriPartial.Authority) != Origin) { e.Cancel = true; return; }
                    // Browser shortcut keys are turned off only on /gp/mobile in gp mode.
                    try { web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = workshop || uri.AbsolutePath != "/gp/mobile"; } catch {}
                    if (uri.AbsolutePath == "/client") StopAll();
                    // The root and login paths are replaced by the mode's client page, stopping
                    // all workers first.
                    if (uri.AbsolutePath == "/" || uri.AbsolutePath == "/login") { e.Cancel = true; StopAll(); web.CoreWebView2.Navigate(Login); }
                };
                // Pop-ups never open inside the WebView; same-origin links go to the default
                // browser and others are dropped.
                web.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; Uri uri; if (Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) && uri.GetLeftPart(UriPartial.Authority) == Origin) Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); };
                // A failed navigation shows the status text and retry button; a success hides
                // both.
                web.CoreWebView2.NavigationCompleted += (s, e) => { status.Visible = !e.IsSuccess; retry.Visible = !e.IsSuccess; if (!e.IsSuccess) status.Text = "화면을 불러오지 못했습니다. 다시 연결해 주세요."; };
            }
            web.CoreWebView2.Navigate(Login);
            StartEngineTimer();
        } catch {
            // Reached when environment creation or setup fails, for example when the WebView2
            // Runtime is missing.
            status.Text = "인터넷 연결과 Microsoft Edge WebView2 Runtime을 확인해 주세요.";
            retry.Visible = true;
        } finally { loading = false; }
    }

    private static string EngineFile {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelteBex", "gp-engine.txt"); }
    }
    /// <summary>
    /// Returns "web" only when the file's trimmed text is exactly "web"; a missing or unreadable
    /// file gives the default engine.
    /// </summary>
    private static string Engine() {
        try { return File.Exists(EngineFile) && File.ReadAllText(EngineFile).Trim() == "web" ? "web" : "moonlight"; }
        catch { return "moonlight"; }
    }
    private bool OnGpWeb() {
        Uri uri;
        return web.CoreWebView2 != null && Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out uri) &&
            uri.GetLeftPart(UriPartial.Authority) == Origin && uri.AbsolutePath == "/gp/mobile";
    }
    /// <summary>
    /// Unknown values are ignored. A failed write returns before navigating. Switching away from
    /// web while on /gp/mobile goes back to /member.
    /// </summary>
    private void SetEngine(string value) {
        if (value != "web" && value != "moonlight") return;
        try { Directory.CreateDirectory(Path.GetDirectoryName(EngineFile)); File.WriteAllText(EngineFile, value); }
        catch { return; }
        if (value == "moonlight" && OnGpWeb()) web.CoreWebView2.Navigate(Origin + "/member");
    }
    /// <summary>
    /// Reads a percentage from a text file, stripping a BOM. Values outside 25..200, unparsable
    /// text or a read error give 75.
    /// </summary>
    private static int CursorSizePercent() {
        try {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SelteBex", "cursor-size.txt");
            int size;
            if (File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim().TrimStart('\uFEFF'), out size) &&
                size >= 25 && size <= 200) return size;
        } catch {}
        return 75;
    }
    /// <summary>
    /// The cursor size is declared before the embedded script so that script can read it when the
    /// document is created.
    /// </summary>
    private string GpDesktopScript() {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelteBex.GpDesktopWeb"))
        using (StreamReader r = new StreamReader(s, Encoding.UTF8))
            return "window.portalNativeCursorSize=" + CursorSizePercent().ToString(System.Globalization.CultureInfo.InvariantCulture) + ";" + r.ReadToEnd();
    }
    /// <summary>
    /// gp mode only, created once; every 1.5 seconds it refocuses the web view and may switch
    /// /member to /gp/mobile.
    /// </summary>
    private void StartEngineTimer() {
        if (workshop || engineTimer != null) return;
        engineTimer = new Timer { Interval = 1500 };
        engineTimer.Tick += (s, e) => { try {
            if (IsDisposed || web.CoreWebView2 == null) return;
            // Refocuses the web view on /gp/mobile only while this form is the active window.
            if (OnGpWeb() && Form.ActiveForm == this && !web.ContainsFocus) web.Focus();
            // No redirect while any worker is registered or when the stored engine is not web.
            if (workers.Count > 0 || Engine() != "web") return;
            Uri uri;
            if (Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out uri) &&
                uri.GetLeftPart(UriPartial.Authority) == Origin && uri.AbsolutePath == "/member")
                web.CoreWebView2.Navigate(Origin + "/gp/mobile");
        } catch {} };
        engineTimer.Start();
    }
    /// <summary>
    /// Restores and shows the form and keeps it topmost for exitFrontSeconds. A 300 ms timer renews
    /// topmost until the deadline, then clears it. A repeat call pushes the deadline out again.
    /// </summary>
    private void RaiseForExitChoice() {
        if (IsDisposed) return;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        exitFrontUntil = DateTime.UtcNow.AddSeconds(exitFrontSeconds);
        KeepExitChoiceFront();
        Activate();
        if (exitFront == null) {
            exitFront = new Timer { Interval = 300 };
            exitFront.Tick += (s, e) => { if (DateTime.UtcNow >= exitFrontUntil) ReleaseExitChoiceFront(); else KeepExitChoiceFront(); };
        }
        exitFront.Start();
    }
    private void KeepExitChoiceFront() {
        // -1 is HWND_TOPMOST; the flags are SWP_NOSIZE, SWP_NOMOVE and SWP_NOACTIVATE, so only
        // z-order changes.
        try { if (!IsDisposed && IsHandleCreated) SetWindowPos(Handle, new IntPtr(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); }
        catch {}
    }
    private void ReleaseExitChoiceFront() {
        // Clears topmost only while the timer runs, so calls with no pending exit choice leave
        // z-order alone.
        if (exitFront == null || !exitFront.Enabled) return;
        exitFront.Stop();
        // -2 is HWND_NOTOPMOST, dropping the form back to normal z-order.
        try { if (!IsDisposed && IsHandleCreated) SetWindowPos(Handle, new IntPtr(-2), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010); }
        catch {}
    }

    // ----- PC 채팅 (GP) -------------------------------
    private void ChatWorkerState(string key, Dictionary<string, object> data) {
        // Tracks only the gp worker in gp mode; turns the overlay session on or off from the
        // reported state.
        if (workshop || key != "gp") return;
        try {
            string state = data.ContainsKey("state") ? data["state"] as string : "";
            bool windowOpen = data.ContainsKey("windowOpen") && Equals(data["windowOpen"], true);
            // Terminal states end the overlay session.
            if (state == "closed" || state == "error" || state == "deferred") {
                if (chatOverlay != null) chatOverlay.SetSession(false);
                return;
            }
            // The overlay is created lazily; only "playing" with windowOpen true starts a session,
            // and other states leave it unchanged.
            EnsureChatOverlay();
            if (chatOverlay != null && windowOpen && state == "playing")
                chatOverlay.SetSession(true);
        } catch {}
    }
    private void ChatWorkerGone(string key) {
        if (workshop || key != "gp" || chatOverlay == null) return;
        try { chatOverlay.SetSession(false); } catch {}
    }
    private void ChatStop() {
        if (chatOverlay == null) return;
        try { chatOverlay.SetSession(false); chatOverlay.Reset(); } catch {}
    }
    /// <summary>
    /// Leaves script unchanged in workshop mode; otherwise sets the page flag and tries to create
    /// the overlay.
    /// </summary>
    private void ChatMainScript(ref string script) {
        if (workshop) return;
        script = "window.portalNativeChatOverlay=true;";
        try { EnsureChatOverlay(); } catch {}
    }
    /// <summary>
    /// Creates the overlay once, only in gp mode and only after CoreWebView2 exists, sharing its
    /// environment and passing the gp process-list callback and the form handle.
    /// </summary>
    private void EnsureChatOverlay() {
        if (chatOverlay != null || workshop || web.CoreWebView2 == null) return;
        chatOverlay = new ChatOverlay(web.CoreWebView2.Environment, Origin,
            Origin + "/chat/mini", ChatSessionProcesses, Handle);
        chatOverlay.Start();
        // After each successful navigation to /member, the overlay reloads if it is not ready.
        web.CoreWebView2.NavigationCompleted += (s, e) => {
            try {
                Uri current;
                if (chatOverlay != null && e.IsSuccess && Uri.TryCreate(web.CoreWebView2.Source, UriKind.Absolute, out current)
                    && current.AbsolutePath == "/member")
                    chatOverlay.ReloadIfNotReady();
            } catch {}
        };
        FormClosed += (s, e) => {
            // The field is cleared before shutdown so the other chat methods return early from
            // then on.
            ChatOverlay overlay = chatOverlay; chatOverlay = null;
            if (overlay != null) { try { overlay.Shutdown(); } catch {} }
        };
    }
    /// <summary>
    /// Process ids under the gp worker; empty when there is no worker, it has exited, or the lookup
    /// throws.
    /// </summary>
    private int[] ChatSessionProcesses() {
        Process p;
        if (!workers.TryGetValue("gp", out p)) return new int[0];
        try { return p.HasExited ? new int[0] : ChatOverlay.Descendants(p.Id); } catch { return new int[0]; }
    }
}
