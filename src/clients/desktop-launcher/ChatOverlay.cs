/*
 * Keeps a small borderless, always-on-top chat window in the bottom-right corner of the owner's
 * screen and shows it only while the session is marked playing and the supplied process list is
 * non-empty. Start builds the form and its web view, then starts a one-second timer that re-checks
 * visibility through Follow, so the window also hides by itself once the session's processes are
 * gone. Navigation is held to the configured origin, and a failed load is remembered so
 * ReloadIfNotReady can retry it. Descendants is a static helper that returns every descendant of a
 * process id by walking the parent links of all running processes, read from a Toolhelp snapshot
 * on Windows or from /proc elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Timer = System.Windows.Forms.Timer;

internal class ChatOverlay {
    private readonly CoreWebView2Environment environment;
    private readonly string origin, url;
    /// <summary>
    /// Called on every Follow; the window is shown only when it returns at least one id.
    /// </summary>
    private readonly Func<int[]> sessionProcesses;
    private readonly IntPtr owner;
    private Form form;
    private WebView2 web;
    private Timer timer;
    /// <summary>
    /// playing changes only through SetSession; failed holds whether the most recent finished
    /// navigation was unsuccessful.
    /// </summary>
    private bool playing, failed;

    public ChatOverlay(CoreWebView2Environment environment, string origin, string url, Func<int[]> sessionProcesses, IntPtr owner) {
        this.environment = environment; this.origin = origin; this.url = url; this.sessionProcesses = sessionProcesses; this.owner = owner;
    }

    /// <summary>
    /// Returns to the caller at its first await, so Reset and ReloadIfNotReady test CoreWebView2
    /// for null because they may run before the core exists.
    /// </summary>
    public async void Start() {
        form = new Form { Text = "PC 채팅", FormBorderStyle = FormBorderStyle.None, TopMost = true, ShowInTaskbar = false,
            StartPosition = FormStartPosition.Manual, Size = new Size(360, 520), Owner = Control.FromHandle(owner) as Form };
        // Bottom-right with a 12-pixel margin: for a working area ending at 1920 by 1040, the 360
        // by 520 form lands at (1548, 508).
        Rectangle area = Screen.FromHandle(owner).WorkingArea;
        form.Location = new Point(area.Right - form.Width - 12, area.Bottom - form.Height - 12);
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.FromArgb(29, 31, 40) };
        form.Controls.Add(web);
        // Runs after the web view is added, so it is recolored along with the form.
        PortalBrand.Dark(form);
        // Reading Handle creates the web view's native window now, even though the form is not yet
        // visible; GC.KeepAlive only gives that read a use.
        GC.KeepAlive(web.Handle);
        timer = new Timer { Interval = 1000 };
        timer.Tick += (s, e) => Follow();
        timer.Start();
        await web.EnsureCoreWebView2Async(environment);
        web.CoreWebView2.NavigationStarting += (s, e) => { Uri uri;
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out uri) || uri.GetLeftPart(UriPartial.Authority) != origin) e.Cancel = true; };
        // Only the latest completed navigation counts; a later success clears the flag.
        web.CoreWebView2.NavigationCompleted += (s, e) => { failed = !e.IsSuccess; };
        web.CoreWebView2.Navigate(url);
    }
    public void SetSession(bool playing) { this.playing = playing; Follow(); }
    /// <summary>
    /// Hides the overlay first, then reloads the start url once the core exists.
    /// </summary>
    public void Reset() { SetSession(false); if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(url); }
    public void ReloadIfNotReady() { if (failed && web.CoreWebView2 != null) web.CoreWebView2.Navigate(url); }
    /// <summary>
    /// The timer is stopped first so no Tick reaches Follow on a closed form; Follow also returns
    /// early once the form is disposed.
    /// </summary>
    public void Shutdown() { timer.Stop(); form.Close(); }
    private void Follow() {
        if (form.IsDisposed) return;
        bool show = playing && sessionProcesses().Length > 0;
        if (show != form.Visible) form.Visible = show;
    }

    /// <summary>
    /// Mirrors the Win32 PROCESSENTRY32W layout; Size must hold the marshalled struct size before
    /// Process32FirstW is called.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ProcessEntry {
        public int Size, Usage, Id; public IntPtr HeapId; public int ModuleId, Threads, ParentId, BasePriority, Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string Exe;
    }
    [DllImport("kernel32.dll")] static extern IntPtr CreateToolhelp32Snapshot(uint flags, int processId);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32FirstW(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern bool Process32NextW(IntPtr snapshot, ref ProcessEntry entry);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr handle);

    public static int[] Descendants(int pid) {
        var parents = new Dictionary<int, int>();
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            IntPtr snapshot = CreateToolhelp32Snapshot(0x2, 0);
            var entry = new ProcessEntry { Size = Marshal.SizeOf(typeof(ProcessEntry)) };
            for (bool more = Process32FirstW(snapshot, ref entry); more; more = Process32NextW(snapshot, ref entry))
                parents[entry.Id] = entry.ParentId;
            CloseHandle(snapshot);
        } else {
            foreach (string dir in Directory.GetDirectories("/proc")) {
                int id;
                if (!int.TryParse(Path.GetFileName(dir), out id)) continue;
                try {
                    string stat = File.ReadAllText(Path.Combine(dir, "stat"));
                    // A stat line reads "pid (name) state ppid ..." and the name may contain
                    // spaces or parentheses, so parsing starts two characters past the last ')'
                    // and takes the second field; for "42 (a b) S 7 ..." this gives 7. A process
                    // that ends between the listing and the read throws IOException and is
                    // skipped.
                    parents[id] = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                } catch (IOException) {}
            }
        }
        var found = new List<int>();
        // Breadth-first walk: index -1 stands for pid itself, and each later pass adds the
        // children of found[i], so the loop ends when a pass adds nothing. pid is never added, and
        // Contains stops an id from being added twice. With 10→11, 10→13 and 11→12,
        // Descendants(10) gives 11 and 13 in either order, then 12.
        for (int i = -1; i < found.Count; i++) {
            int parent = i < 0 ? pid : found[i];
            found.AddRange(parents.Where(p => p.Value == parent && p.Key != pid && !found.Contains(p.Key)).Select(p => p.Key));
        }
        return found.ToArray();
    }
}
