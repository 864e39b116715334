/*
 * Drives one test run of the client: it picks a free loopback port, starts the node portal stub on
 * it, and waits until that port accepts connections before the client is launched with its output
 * captured line by line. Tests act as the page through Send and read results through Next, which
 * keeps a cursor so each search starts after the previous match. Static helpers poll a condition
 * for up to 20 seconds, check whether a process is alive through /proc and query windows through
 * an x11 helper script. Dispose kills both processes and deletes the per-client data folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Runs the client as the README starts it: the built exe under Mono, with the portal stand-in on a port of its own
// and a LocalApplicationData folder of its own (XDG_DATA_HOME). Lines for the page go to its standard input.
internal sealed class Client : IDisposable {
    public static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Five levels up from the test output folder is taken as the repository root that holds
    /// stubs/portal and tests/desktop-launcher.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(Here, "../../../../.."));
    /// <summary>
    /// A fresh folder for each Client, so files written by one test never reach another.
    /// </summary>
    public readonly string Data = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "seltebex-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly List<string> lines = new List<string>();
    private readonly int port;
    private int read;
    private Process portal, app;

    public Client() {
        // Port 0 lets the OS choose a free port; the listener is stopped at once so the portal can
        // bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start(); port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
    }
    public Client Portal() {
        portal = Process.Start(new ProcessStartInfo("node", "\"" + Path.Combine(Root, "stubs/portal/server.js") + "\" " + port) { UseShellExecute = false });
        // Polls until a TCP connect succeeds, so the client is not started before the stub
        // listens.
        Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });
        return this;
    }
    public Client Start(string arguments = "", string exe = "SelteBexMemberClient.exe") {
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, exe) + "\" " + arguments) {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        info.EnvironmentVariables["SELTEBEX_PORTAL"] = "http://127.0.0.1:" + port;
        info.EnvironmentVariables["XDG_DATA_HOME"] = Data;
        info.EnvironmentVariables["LANG"] = "C.UTF-8";
        app = Process.Start(info);
        // The handler is attached before BeginOutputReadLine; lines arrive on another thread,
        // hence the lock.
        app.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        app.BeginOutputReadLine();
        return this;
    }
    public string[] Lines { get { lock (lines) return lines.ToArray(); } }
    public bool Exited { get { return app.HasExited; } }
    public void Send(string line) { app.StandardInput.WriteLine(line); app.StandardInput.Flush(); }
    // The next printed line, after the last one found, that starts with start; the lines before it are passed over.
    public string Next(string start) {
        string found = null;
        Until(() => { lock (lines) {
            // read moves past each match, so two calls to Next with the same prefix need two such
            // lines.
            int i = lines.FindIndex(read, l => l.StartsWith(start));
            if (i >= 0) { found = lines[i]; read = i + 1; }
            return found != null;
        } });
        return found;
    }
    public string Posted(string state, string deviceId = "gp", string type = "gp") {
        return Next("post {\"type\":\"" + type + "\",\"deviceId\":\"" + deviceId + "\",\"state\":\"" + state + "\"");
    }
    /// <summary>
    /// Only the path and query are fetched from the portal by the web view stub, so the host name
    /// here is never contacted.
    /// </summary>
    public void Open(string path) { Send("go https://seltebex.example" + path); Next("loaded https://seltebex.example" + path); }
    public int Worker() {
        int pid = 0;
        // pgrep -P lists children of the client whose command line matches native.cjs; Until
        // repeats until the first output line parses as a pid.
        Until(() => int.TryParse(Run("pgrep", "-P " + app.Id + " -f native.cjs").StandardOutput.ReadLine(), out pid));
        return pid;
    }
    public static bool Alive(int pid) {
        // The state follows the ')' that closes the name; a zombie ('Z') counts as dead, and an
        // unreadable stat file means the process is gone.
        try { return File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Trim()[0] != 'Z'; } catch (IOException) { return false; }
    }
    // x11.py: shown, close or click, on the window with that title.
    public static bool X(string command, string title, string more = "") {
        return Run("/usr/bin/python3", "\"" + Path.Combine(Root, "tests/desktop-launcher/x11.py") + "\" " + command + " \"" + title + "\" " + more).ExitCode == 0;
    }
    public static Process Run(string file, string arguments) {
        var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
        process.WaitForExit();
        return process;
    }
    public static void Until(Func<bool> condition) {
        DateTime end = DateTime.UtcNow.AddSeconds(20);
        // Asserts instead of returning on timeout, so a stuck wait fails the test with "timed
        // out".
        while (!condition()) { Assert.True(DateTime.UtcNow < end, "timed out"); Thread.Sleep(100); }
    }
    public void Dispose() {
        // Either process may be null when Portal or Start was never called.
        foreach (var process in new[] { app, portal }) if (process != null && !process.HasExited) process.Kill();
        try { Directory.Delete(Data, true); } catch (IOException) {}
    }
}
