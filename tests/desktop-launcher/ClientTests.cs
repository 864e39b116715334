/*
 * End-to-end tests start the client through Client, usually with the portal stub, then act as the
 * page by sending navigations and JSON messages, and check the lines the web view prints and the
 * window titles shown. Member is the shared setup: wait for the gp login page, then navigate to
 * /member. Posted waits for a session state line for one device, and Worker finds the process the
 * client starts for a session, so tests can kill it or wait for its end. PartTests calls
 * PortalLocale and ChatOverlay.Descendants directly, without launching the client.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class ClientTests {
    /// <summary>
    /// Gp is the main window title in PC-bang mode; Login is the first page that mode loads.
    /// </summary>
    private const string Gp = "포탈랩 · 피시방 · v19", Login = "loaded https://seltebex.example/client?mode=gp";
    /// <summary>
    /// For "start" this builds {"type":"remote-start","qualityProfile":"high"}.
    /// </summary>
    private static string Remote(string type) { return "{\"type\":\"remote-" + type + "\",\"qualityProfile\":\"high\"}"; }
    private static Client Member() {
        var client = new Client().Portal().Start();
        client.Next(Login);
        client.Open("/member");
        return client;
    }

    [Fact]
    public void PcBangStartLoadsTheLoginPage() {
        using (var client = new Client().Portal().Start()) {
            client.Next(Login);
            // The main window must be shown and the loading window with that text gone.
            Client.Until(() => Client.X("shown", Gp) && !Client.X("shown", "로그인 화면을 열고 있습니다…"));
        }
    }

    [Fact]
    public void WorkshopModeComesFromTheFlagOrTheExeName() {
        // Runs twice: once with --workshop on the usual exe, once with no flag and the exe copied
        // under the name SelteBexWorkshop.exe.
        foreach (bool flag in new[] { true, false })
        using (var client = new Client().Portal()) {
            string exe = Path.Combine(client.Data, "SelteBexWorkshop.exe");
            if (!flag) File.Copy(Path.Combine(Client.Here, "SelteBexMemberClient.exe"), exe);
            client.Start(flag ? "--workshop" : "", flag ? "SelteBexMemberClient.exe" : exe);
            // The flags script must set portalNativeWorkshop to true in both cases.
            Assert.Contains("window.portalNativeWorkshop=true;", client.Next("script window.portalNativeVersion="));
            client.Next("loaded https://seltebex.example/client?mode=workshop");
            Client.Until(() => Client.X("shown", "포탈랩 · 작업장 · v19"));
            // Workshop mode keeps its web data in its own folder and prints neither the
            // cursor-size script nor the chat overlay flag.
            Assert.True(Directory.Exists(Path.Combine(client.Data, "SelteBex", "WorkshopWebView")));
            Assert.DoesNotContain(client.Lines, l => l.Contains("portalNativeCursorSize") || l.Contains("ChatOverlay"));
        }
    }

    [Fact]
    public void ALoadFailureOffersToConnectAgain() {
        // No portal is started, so the first load fails.
        using (var client = new Client().Start()) {
            client.Next("failed https://seltebex.example/client?mode=gp");
            Client.Until(() => Client.X("shown", "화면을 불러오지 못했습니다. 다시 연결해 주세요."));
            // The portal comes up only now; the click lands at offset 400, -22 in the main window,
            // and the login page must then load.
            client.Portal();
            Assert.True(Client.X("click", Gp, "400 -22"));
            client.Next(Login);
            Client.Until(() => !Client.X("shown", "로그인 화면을 열고 있습니다…"));
        }
    }

    [Fact]
    public void EveryPageGetsTheLocaleScriptTheFlagsAndTheGpDesktopScript() {
        // Runs with cursor-size.txt holding 150 and then 201; the third script carries 150 as
        // written, while 201 gives 75. No portal is needed, since scripts are printed as they are
        // added.
        foreach (string size in new[] { "150", "201" })
        using (var client = new Client()) {
            Directory.CreateDirectory(Path.Combine(client.Data, "SelteBex"));
            File.WriteAllText(Path.Combine(client.Data, "SelteBex", "cursor-size.txt"), size);
            client.Start();
            // The three scripts come in a fixed order: the language script, the flags, then the GP
            // desktop script.
            Assert.Contains("'portal-language'", client.Next("script "));
            Assert.Equal("script window.portalNativeVersion=2026121001;window.portalNativeExitChoice=true;window.portalNativeMember=true;" +
                "window.portalNativeGpQuality=true;window.portalNativeWorkshop=false;window.portalNativeChatOverlay=true;", client.Next("script "));
            Assert.StartsWith("script window.portalNativeCursorSize=" + (size == "150" ? "150" : "75") + ";// GP desktop script", client.Next("script "));
        }
    }

    [Fact]
    public void OnlyThePortalLoadsAndItsLoginPathsStopTheSessions() {
        using (var client = Member()) {
            // A foreign navigation and a new-window request; the last assertion checks that
            // neither printed a line naming example.com.
            client.Send("go https://example.com/");
            client.Send("open https://example.com/");
            client.Send(Remote("start"));
            client.Posted("playing");
            int worker = client.Worker();
            // Going back to the login path must load the gp login page and end the running worker.
            client.Send("go https://seltebex.example/login");
            client.Next(Login);
            Client.Until(() => !Client.Alive(worker));
            client.Open("/member");
            client.Send(Remote("start"));
            client.Posted("playing");
            worker = client.Worker();
            // Navigating to /client must also end the session.
            client.Open("/client");
            Client.Until(() => !Client.Alive(worker));
            Assert.DoesNotContain(client.Lines, l => l.Contains("https://example.com"));
        }
    }

    [Fact]
    public void ThePortalLanguageSetsTheClientsMessageBoxes() {
        using (var client = Member()) {
            // After the page reports English, closing the main window must show the exit box with
            // its English caption.
            client.Send("{\"type\":\"portal-language\",\"language\":\"en\"}");
            client.Open("/member");
            Assert.True(Client.X("close", Gp));
            Client.Until(() => Client.X("shown", "Close PC Bang"));
        }
    }

    [Fact]
    public void TheGpEngineIsSavedAndFollowed() {
        using (var client = Member()) {
            string file = Path.Combine(client.Data, "SelteBex", "gp-engine.txt");
            client.Send("{\"type\":\"portal-engine\",\"engine\":\"web\"}");
            client.Open("/gp/mobile");
            // web was reported from /member, and after the move to /gp/mobile no engine file
            // exists yet.
            Assert.False(File.Exists(file));
            client.Send("{\"type\":\"portal-engine\",\"engine\":\"web\"}");
            client.Open("/member");
            // Reported again from /gp/mobile, web is now saved, and loading /member is followed by
            // a load of /gp/mobile.
            client.Next("loaded https://seltebex.example/gp/mobile");
            Assert.Equal("web", File.ReadAllText(file));
            client.Send("{\"type\":\"portal-engine\",\"engine\":\"moonlight\"}");
            // Reporting moonlight must bring the page back to /member and overwrite the file.
            client.Next("loaded https://seltebex.example/member");
            Assert.Equal("moonlight", File.ReadAllText(file));
        }
    }

    [Fact]
    public void RemoteStartRunsTheWorkerWithTheSignIn() {
        using (var client = Member()) {
            client.Send(Remote("start"));
            // The connecting post must carry the high quality profile in its text.
            Assert.Contains("(화질: high)", client.Posted("connecting"));
            client.Posted("playing");
        }
        // With no portal, /member fails to load; a remote start must then post a retryable error.
        using (var client = new Client().Start()) {
            client.Next("failed https://seltebex.example/client?mode=gp");
            client.Send("go https://seltebex.example/member");
            client.Next("failed https://seltebex.example/member");
            client.Send(Remote("start"));
            Assert.Contains("\"retryable\":true,\"message\":\"접속 프로그램을 실행하지 못했습니다. 다시 시도하세요.\"", client.Posted("error"));
        }
    }

    [Fact]
    public void SessionCommandsReachTheWorkerAndItsEndReachesThePage() {
        using (var client = Member()) {
            client.Send(Remote("start"));
            client.Posted("playing");
            // hide moves playing to standby, open back to playing, stop to closed.
            client.Send(Remote("hide"));
            client.Posted("standby");
            client.Send(Remote("open"));
            client.Posted("playing");
            client.Send(Remote("stop"));
            client.Posted("closed");
            client.Send(Remote("start"));
            client.Posted("playing");
            // Killing the worker from outside must post an error with WORKER_EXIT_UNCONFIRMED;
            // open then starts playing again with a new worker.
            Process.GetProcessById(client.Worker()).Kill();
            Assert.Contains("\"reasonCode\":\"WORKER_EXIT_UNCONFIRMED\"", client.Posted("error"));
            client.Send(Remote("open"));
            client.Posted("playing");
            int worker = client.Worker();
            // stop-all must end the worker.
            client.Send("{\"type\":\"stop-all\"}");
            Client.Until(() => !Client.Alive(worker));
        }
    }

    [Fact]
    public void AWorkshopRunsOneWorkerPerNineDigitDevice() {
        using (var client = new Client().Portal().Start("--workshop")) {
            client.Next("loaded https://seltebex.example/client?mode=workshop");
            client.Open("/workshop");
            // An eight-digit id is ignored, so no line names it; nine-digit ids start in standby
            // by default, or playing when standby is false or openNow is true.
            client.Send("{\"type\":\"remote-start\",\"deviceId\":\"12345678\"}");
            client.Send("{\"type\":\"remote-start\",\"deviceId\":\"123456789\"}");
            client.Posted("standby", "123456789", "workshop");
            client.Send("{\"type\":\"remote-start\",\"deviceId\":\"987654321\",\"standby\":false}");
            client.Posted("playing", "987654321", "workshop");
            client.Send("{\"type\":\"remote-start\",\"deviceId\":\"555555555\",\"openNow\":true}");
            client.Posted("playing", "555555555", "workshop");
            Assert.DoesNotContain(client.Lines, l => l.Contains("12345678\""));
        }
    }

    [Fact]
    public void AStreamClosedByTheUserBringsTheExitChoice() {
        using (var client = Member()) {
            client.Send(Remote("start"));
            client.Posted("playing");
            // Killing the worker's children, not the worker itself, must lead to exit-choice;
            // cancelling it returns to playing with the window open.
            Client.Run("pkill", "-P " + client.Worker());
            client.Posted("exit-choice");
            client.Send("{\"type\":\"remote-cancel-close\"}");
            Assert.Contains("\"windowOpen\":true", client.Posted("playing"));
        }
    }

    [Fact]
    public void ClosingOnMemberAsksThePageWhoseApprovalClosesTheClient() {
        using (var client = Member()) {
            client.Send(Remote("start"));
            client.Posted("playing");
            int worker = client.Worker();
            // Queues the result of the client's next ExecuteScriptAsync call.
            client.Send("answer true");
            client.Open("/member");
            Assert.True(Client.X("close", Gp));
            // A fixed one-second wait, since the check is that nothing happens: no exit and no
            // exit box until client-close-approved arrives, which then must close the client and
            // end its worker.
            System.Threading.Thread.Sleep(1000);
            Assert.False(client.Exited || Client.X("shown", "피시방 종료"));
            client.Send("{\"type\":\"client-close-approved\"}");
            Client.Until(() => client.Exited && !Client.Alive(worker));
        }
    }

    [Fact]
    public void TheChatOverlayShowsWhileTheStreamPlays() {
        using (var client = Member()) {
            // The overlay follows the session: hidden before start, shown while playing, hidden on
            // hide and stop; Until allows for the overlay's one-second timer.
            Assert.False(Client.X("shown", "PC 채팅"));
            client.Send(Remote("start"));
            client.Posted("playing");
            Client.Until(() => Client.X("shown", "PC 채팅"));
            client.Send(Remote("hide"));
            Client.Until(() => !Client.X("shown", "PC 채팅"));
            client.Send(Remote("open"));
            Client.Until(() => Client.X("shown", "PC 채팅"));
            client.Send(Remote("stop"));
            Client.Until(() => !Client.X("shown", "PC 채팅"));
        }
    }
}

public class PartTests {
    [Fact]
    public void MessagesAreInEnglishOnlyForAnEnglishPortal() {
        const string text = "종료 선택 화면을 준비 중입니다. 잠시 후 다시 시도해 주세요.";
        // PortalLocale is static, so Korean is set back at the end; "en-US" matches by its "en"
        // prefix.
        PortalLocale.Set("en-US");
        Assert.Equal("The exit options are still being prepared. Please try again in a moment.", PortalLocale.Text(text));
        PortalLocale.Set("ko");
        Assert.Equal(text, PortalLocale.Text(text));
    }

    [Fact]
    public void DescendantsHoldsChildrenAndGrandchildren() {
        // The outer shell starts a sleep and an inner shell, which starts its own sleep, giving
        // three descendants: a child sleep, the inner shell and a grandchild sleep.
        var shell = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 30 & sh -c 'sleep 30 & wait'; wait\"") { UseShellExecute = false });
        int[] found = null;
        // Polled because the processes may not all exist yet at the first walk.
        Client.Until(() => (found = ChatOverlay.Descendants(shell.Id)).Length == 3);
        // Kills the shell and every found process so none outlive the test.
        foreach (int id in new[] { shell.Id }.Concat(found)) Process.GetProcessById(id).Kill();
    }
}
