/*
 * End-to-end tests of the running main window against its local listeners and the servers it talks
 * to. Each test drives private members through reflection on the UI thread, then checks the log
 * text, labels, ini files and sockets. All tests share one window, so many start with Login, which
 * only logs in again when needed. They also record the log length first, so later asserts read
 * only the new lines. PluginLink plays the simulator plugin on the bridge's TCP port, sending
 * lines in and collecting replies on a background thread.
 */
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Rentatra.Client.Shared;
using static PilotClient.Tests.Private;

namespace PilotClient.Tests;

/// <summary>A plugin connection on the client's bridge, as the X-Plane plugin makes it.</summary>
public sealed class PluginLink : IDisposable
{
    /// <summary>
    /// Connects when the object is created, so the bridge must already be listening.
    /// </summary>
    private readonly TcpClient _tcp = new("127.0.0.1", 6811);
    public readonly List<string> Received = new();

    public PluginLink()
    {
        var reader = new StreamReader(_tcp.GetStream(), Encoding.UTF8);
        // Reads until the stream ends. The IOException raised when Dispose closes the socket ends
        // the thread quietly.
        new Thread(() =>
        {
            try
            {
                // Received is locked because this thread adds lines while test code reads them
                // through Got.
                for (string? l; (l = reader.ReadLine()) != null;) lock (Received) Received.Add(l);
            }
            catch (IOException) { }
        }) { IsBackground = true }.Start();
    }

    public void Send(params string[] lines)
    {
        // Each line gets CR LF and all of them go out in one write, so several lines can arrive
        // together.
        var b = Encoding.UTF8.GetBytes(string.Concat(lines.Select(l => l + "\r\n")));
        _tcp.GetStream().Write(b, 0, b.Length);
    }

    public bool Got(string prefix)
    {
        lock (Received) return Received.Any(l => l.StartsWith(prefix, StringComparison.Ordinal));
    }

    public void Dispose() => _tcp.Close();
}

/// <summary>
/// Shares the single UiHost window with the other classes in the ui collection.
/// </summary>
[Collection("ui")]
public class ClientJobTests
{
    private readonly UiHost _ui;

    public ClientJobTests(UiHost ui) => _ui = ui;

    private static string PluginIniText => File.ReadAllText(PluginIni.Find()!);

    [Fact]
    public void Start_LogsSelfChecksAndOpensTheLocalListeners()
    {
        var log = _ui.Log;
        Assert.Contains("CA: 1 张 / CN=Rentatra Stand-in CA", log);
        Assert.Contains("语音加密自检（Mumble 官方测试向量）: 通过", log);
        Assert.Contains("插件账号接口已监听 127.0.0.1:6813", log);
        Assert.Contains("频率推送已监听 127.0.0.1:6812", log);
        // The bridge is read straight from the form's private field; the plugin port only has to
        // accept a connection.
        Assert.True(_ui.Ui(() => Get<BridgeServer>(_ui.Form, "_bridge").Running));
        using var plugin = new TcpClient("127.0.0.1", 6811);
        using var http = new WebClient();
        // The account API answers from startup, before any login in this test, with a body that
        // begins with the callsign key.
        Assert.StartsWith("{\"callsign\":", http.DownloadString("http://127.0.0.1:6813/account"));
    }

    [Fact]
    public void Login_ChecksTheFormThenTheServer_SavesSyncsVoiceAndDispatch()
    {
        // The static validators are called through the type. These two inputs must be rejected and
        // the fixture password accepted.
        Assert.False((bool)Call(typeof(MainForm), "IsValidCallsign", "a@b.cn")!);
        Assert.False((bool)Call(typeof(MainForm), "IsValidPilotPassword", "ABCDEFGHIJKL")!);
        Assert.True((bool)Call(typeof(MainForm), "IsValidPilotPassword", UiHost.Password)!);
        // Logs out first so the full login path runs instead of the early return in Login.
        if (_ui.LoggedIn) _ui.Ui(() => Call(_ui.Form, "DoLogout"));
        var from = _ui.Log.Length;
        _ui.Login();

        var log = _ui.Log.Substring(from);
        Assert.Contains("呼号与口令验证通过（CES1234）", log);
        var ini = File.ReadAllText(Config.IniPath());
        // The client ini holds the password only in its protected form. The plugin ini gets it in
        // plain text.
        Assert.Contains("password_dpapi=", ini);
        Assert.DoesNotContain(UiHost.Password, ini);
        Assert.Contains("callsign=CES1234", PluginIniText);
        Assert.Contains("password=" + UiHost.Password, PluginIniText);
        Assert.Contains("MU5561", _ui.Text("_lblDispatch"));
        Assert.DoesNotContain(UiHost.Password, _ui.Log);
    }

    [Fact]
    public void Logout_DropsVoiceAndBridge_AndLoginStartsTheBridgeAgain()
    {
        _ui.Login();
        // Shutting the voice socket from under the client simulates a lost voice connection.
        _ui.Ui(() => Get<TcpClient>(Get<MumbleClient>(_ui.Form, "_voice"), "_tcp").Client.Shutdown(SocketShutdown.Both));
        WaitFor(() => _ui.Text("_lblVoice").StartsWith("语音: 已断开"), "the dropped voice session on the label");
        _ui.Ui(() => Call(_ui.Form, "DoLogout"));
        Assert.Equal("语音: 已退出", _ui.Text("_lblVoice"));
        Assert.Equal("联飞: 已退出", _ui.Text("_lblFsd"));
        Assert.False(_ui.Ui(() => Get<BridgeServer>(_ui.Form, "_bridge").Running));
        // Logout stops the bridge and discards the voice client; the next login must start the
        // bridge again.
        Assert.Null(_ui.Ui(() => Get<MumbleClient?>(_ui.Form, "_voice")));
        var from = _ui.Log.Length;
        _ui.Login();
        _ui.WaitLog("重新启动插件桥接 127.0.0.1:6811", from);
        Assert.True(_ui.Ui(() => Get<BridgeServer>(_ui.Form, "_bridge").Running));
    }

    [Fact]
    public void Bridge_CarriesThePluginSession_KeepsAcfLocal_AndInjectsThePlan()
    {
        _ui.Login();
        var from = _ui.Log.Length;
        using (var plugin = new PluginLink())
        {
            // #ACF reports the local aircraft, and #AP logs the plugin in with the pilot's own
            // callsign and password.
            plugin.Send("#ACF:B738:B-1234", $"#AP{UiHost.Callsign}:SERVER:{UiHost.Callsign}:{UiHost.Password}:1:9:1:Test");
            WaitFor(() => plugin.Got("$TM"), "$TM from the FSD server");
            Assert.True(plugin.Got("#TMSERVER:CES1234"));
            var log = _ui.WaitLog("已自动填飞行计划（登录成功($TM)）: $FPCES1234:*A:V:B738:291:ZSAM", from);
            Assert.Contains("XP 机型 B738 / B-1234", log);
            Assert.Contains("服务端 $TMSERVER:CES1234", log);
            // Gives any error reply time to arrive. An $ER would mean a line the server does not
            // know, such as #ACF, was passed on.
            Thread.Sleep(500);
            Assert.False(plugin.Got("$ER"), "a line the server did not know was forwarded: " + string.Join(" | ", plugin.Received));
            // #DP ends the session. Leaving the using block closes the socket, after which the log
            // must report the channel closed.
            plugin.Send("#DP" + UiHost.Callsign);
        }
        _ui.WaitLog("通道关闭", from);
        // Checked over the whole log, because the password passed through the bridge in the #AP
        // line.
        Assert.DoesNotContain(UiHost.Password, _ui.Log);
    }

    [Fact]
    public void AccountApi_AnswersTheStoredCallsign_AndNothingElse()
    {
        _ui.Login();
        using var http = new WebClient();
        // The exact body after login: only the callsign and the login flag are exposed.
        Assert.Equal("{\"callsign\":\"CES1234\",\"loggedIn\":true}", http.DownloadString("http://127.0.0.1:6813/account"));
        // Any other path must get a 404, which WebClient raises as a WebException carrying the
        // response.
        var e = Assert.Throws<WebException>(() => http.DownloadString("http://127.0.0.1:6813/other"));
        Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response!).StatusCode);
    }

    [Fact]
    public void Com1_FollowsTheSeatsVoiceChannel_OrSaysWhyNot()
    {
        _ui.Login();
        using var udp = new UdpClient();
        // Frequencies go over UDP, both as six digits and with a decimal point.
        void Tune(string fq) => udp.Send(Encoding.ASCII.GetBytes(fq), fq.Length, "127.0.0.1", 6812);
        var from = _ui.Log.Length;
        // Three outcomes are checked. A staffed frequency with a voice channel switches the
        // channel. A staffed one without a channel is only reported. An unstaffed one updates only
        // the COM1 label.
        Tune("118600");
        _ui.WaitLog("语音切到「ZSAM_TWR 118.600」", from);
        Assert.Equal("ZSAM_TWR 118.600", _ui.Ui(() => Get<MumbleClient>(_ui.Form, "_voice").CurrentChannel));
        Tune("120.300");
        _ui.WaitLog("调频 120.300：席位 ZSPD_APP(周子豪) 在，但语音频道不存在", from);
        Tune("123.450");
        _ui.WaitLog("调频 123.450 不切频道：该频率上没有管制席位", from);
        Assert.Contains("频率: COM1 123.450", _ui.Text("_lblFreq"));
    }

    [Fact]
    public void Dispatch_IsPulledClaimedAndChecked_AndExpiresAfter30Minutes()
    {
        _ui.Login();
        var from = _ui.Log.Length;
        _ui.Await("PullDispatch");
        Assert.StartsWith("MU5561 ZSAM→ZSPD FL291", _ui.Text("_lblDispatch"));
        Assert.Contains("allowed_types=B738,B38M", PluginIniText);
        Assert.Contains("plan_type=B738", PluginIniText);
        Assert.Contains("签派单: MU5561", _ui.Log.Substring(from));
        // Asks the hub directly, with the form's config and CA, whether this pilot holds the
        // claim.
        var mine = HubApi.GetDispatch(Get<Config>(_ui.Form, "_cfg"), Get<X509Certificate2Collection>(_ui.Form, "_ca"), UiHost.Callsign, _ => { });
        Assert.True(mine!.Mine, "the hub does not hold the claim");

        _ui.Ui(() =>
        {
            // Backdates the load time past 30 minutes and runs one loop tick, so the expiry check
            // fires without waiting.
            Set(_ui.Form, "_legLoadedAt", DateTime.UtcNow.AddMinutes(-31));
            Call(_ui.Form, "LoopTick", null, EventArgs.Empty);
        });
        Assert.Equal("签派单已超时失效（超过 30 分钟）", _ui.Text("_lblDispatch"));
        // Pulls again so that later tests find a live dispatch.
        _ui.Await("PullDispatch");
    }

    [Fact]
    public void AircraftType_FromThePlugin_RerunsTheAuthorizationCheck()
    {
        _ui.Login();
        var from = _ui.Log.Length;
        using var plugin = new PluginLink();
        plugin.Send("#ACF:A320:B-5678");
        // A320 against a plan for B738 fails the check and turns the label red. Sending B738 then
        // passes and turns it green.
        _ui.WaitLog("机型预检未通过", from);
        WaitFor(() => _ui.Ui(() => Get<Label>(_ui.Form, "_lblAcf").ForeColor) == Color.Firebrick, "red type label");
        plugin.Send("#ACF:B738:B-1234");
        _ui.WaitLog("机型预检通过: B738 / 计划 B738 · 平台机 B-1234(B737-800)", from);
        WaitFor(() => _ui.Ui(() => Get<Label>(_ui.Form, "_lblAcf").ForeColor) == Color.Green, "green type label");
    }

    [Fact]
    public void Pirep_IsSentOnceAfterLanding_AndNotWithoutDispatch()
    {
        // Uses a second account with its own dispatch, so the PIREP is for that leg.
        _ui.Login("CCA3456", "K4J7H2G5F8D1");
        var from = _ui.Log.Length;
        using (var plugin = new PluginLink())
        {
            plugin.Send("#ACF:B38M:B-1735", "#APCCA3456:SERVER:CCA3456:K4J7H2G5F8D1:1:9:1:Test");
            _ui.WaitLog("已自动填飞行计划", from);
            // Each tuple holds altitude, ground speed and the pbh value; 2 sets the on-ground bit
            // that TrackMonitor reads. Taxiing at 15 kt sets block-off, the climb sets the 8000 ft
            // maximum, the ground reports after flight mark touchdown, and 0 kt on the ground sets
            // block-on, which triggers the automatic PIREP.
            foreach (var (alt, gs, ground) in new[] { (59, 15, 2), (59, 140, 2), (1500, 180, 0), (8000, 300, 0), (400, 150, 0), (40, 140, 0), (13, 120, 2), (13, 0, 2) })
            {
                // Latitude grows with altitude only so that each report moves the aircraft and
                // adds distance.
                plugin.Send($"@N:CCA3456:2000:1:{24.5 + alt / 10000.0:0.0000}:118.1:{alt}:{gs}:{ground}:0");
                // Spacing the reports gives the air reports distinct real-clock times.
                Thread.Sleep(300);
            }
            var log = _ui.WaitLog("PIREP 已写回", from);
            Assert.Contains("提交 PIREP: CA1813 ZSAM→ZSPD", log);
            Assert.Contains("最大高度 8000ft", log);
            from = _ui.Log.Length;
            // A second submit for the same leg is refused.
            _ui.Ui(() => Call(_ui.Form, "SubmitPirep", true));
            Assert.Contains("本航段 PIREP 已提交过", _ui.Log.Substring(from));
        }
        from = _ui.Log.Length;
        // With no leg loaded, the submit is refused before anything is sent.
        _ui.Ui(() => Set(_ui.Form, "_leg", null));
        _ui.Ui(() => Call(_ui.Form, "SubmitPirep", true));
        Assert.Contains("没有签派单，无法提交 PIREP", _ui.Log.Substring(from));
        // Logs out so the next test's Login signs in with the default account.
        _ui.Ui(() => Call(_ui.Form, "DoLogout"));
    }

    [Fact]
    public void Settings_CheckBoxesAreSavedAtOnce()
    {
        foreach (var (box, key) in new[] { ("_chkFp", "auto_fill_fp"), ("_chkAutoPirep", "auto_pirep"), ("_chkVoiceAuto", "voice_auto") })
        {
            // Only the checkbox changes and the ini is read right after, so the value must be
            // written during the change itself.
            _ui.Ui(() => Get<CheckBox>(_ui.Form, box).Checked = false);
            Assert.Contains(key + "=0", File.ReadAllText(Config.IniPath()));
            _ui.Ui(() => Get<CheckBox>(_ui.Form, box).Checked = true);
            Assert.Contains(key + "=1", File.ReadAllText(Config.IniPath()));
        }
    }

    [Fact]
    public void TestTls_ReportsEachBuiltInEndpoint()
    {
        var from = _ui.Log.Length;
        _ui.Ui(() => Call(_ui.Form, "TestTls"));
        var log = _ui.Log.Substring(from);
        // Each built-in endpoint must report a pass at TLS 1.2.
        foreach (var endpoint in new[] { "fsd.rentatra.com:6810", "voice.rentatra.com:64738", "hub.rentatra.com:443", "map.rentatra.com:443" })
            Assert.Contains($"TLS({endpoint}) 通过: Tls12", log);
    }

    [Fact]
    public void Latency_ProbeOfTheFsdServerDrivesTheLabel()
    {
        // Runs the probe once and expects the label to show whole milliseconds.
        _ui.Await("MeasureFsdLatencyAsync");
        Assert.Matches(@"^延时: \d+ ms$", _ui.Text("_lblPing"));
    }

    [Fact]
    public void F9_InsideTheWindow_TalksWhileHeld()
    {
        _ui.Login();
        // No global keyboard hook is installed; F9 works through the window's own key handlers.
        Assert.Equal(IntPtr.Zero, _ui.Ui(() => Get<IntPtr>(_ui.Form, "_pttHook")));
        var engine = _ui.Ui(() => Get<MumbleClient>(_ui.Form, "_voice")).Voice!;
        // Calls the key handlers directly. Talking must start on key down and stop on key up.
        _ui.Ui(() => Call(_ui.Form, "OnKeyDown", new KeyEventArgs(Keys.F9)));
        Assert.True(engine.Talking);
        WaitFor(() => _ui.Text("_lblVoice").StartsWith("语音: 发言中（PTT）"), "talking label");
        _ui.Ui(() => Call(_ui.Form, "OnKeyUp", new KeyEventArgs(Keys.F9)));
        Assert.False(engine.Talking);
    }

    [Fact]
    public void RouteWindow_QueriesPicksJoiningProceduresAndWritesFms()
    {
        // Builds the route window on the UI thread, with the main form's config and CA and a log
        // callback that discards its text.
        var route = _ui.Ui(() => new RouteForm(Get<Config>(_ui.Form, "_cfg"), Get<X509Certificate2Collection>(_ui.Form, "_ca"), _ => { }));
        _ui.Ui(() => route.Show());
        // DoQuery starts on the UI thread and is waited on from the test thread, for up to 30
        // seconds.
        var task = _ui.Ui(() => (Task)Call(route, "DoQuery")!);
        Assert.True(task.Wait(30000));
        Assert.Contains("航线串     AMXAA A470 TOVAN G204 NIXOR B221 PDXAA", _ui.Ui(() => Get<TextBox>(route, "_txtResult").Text));
        Assert.StartsWith("RW23 AMX1D", _ui.Ui(() => Get<ComboBox>(route, "_cbSid").Text));
        Assert.StartsWith("RW35L PDX1A", _ui.Ui(() => Get<ComboBox>(route, "_cbStar").Text));

        // Writes an FMS plan from the queried route and the procedures selected in the two boxes,
        // with null as the last argument.
        var path = _ui.Ui(() => CifpReader.WriteFms(Get<RouteResult>(route, "_route"),
            (CifpReader.Proc?)Call(route, "Selected", Get<ComboBox>(route, "_cbSid"), Get<List<CifpReader.Proc>>(route, "_sids")),
            (CifpReader.Proc?)Call(route, "Selected", Get<ComboBox>(route, "_cbStar"), Get<List<CifpReader.Proc>>(route, "_stars")), null));
        // The file name is the departure code followed by the arrival code, under Output/FMS
        // plans.
        Assert.EndsWith(Path.Combine("Output", "FMS plans", "ZSAMZSPD.fms"), path);
        var fms = File.ReadAllText(path!);
        Assert.Contains("ADEP ZSAM", fms);
        Assert.Contains("11 AM231 ENRT", fms);
        Assert.Contains("11 PD354 ENRT", fms);

        _ui.Ui(() => Get<Button>(route, "_btnCopy").PerformClick());
        // The clipboard is read on the UI thread, which is STA.
        Assert.Equal("AMXAA A470 TOVAN G204 NIXOR B221 PDXAA", _ui.Ui(() => Clipboard.GetText()));
        _ui.Ui(() => Get<TextBox>(route, "_txtDep").Text = "ZSA");
        // A three-letter departure is rejected with a message in the route window's log.
        _ui.Ui(() => Call(route, "DoQuery"));
        Assert.Contains("机场必须是 4 位 ICAO 码", _ui.Ui(() => Get<TextBox>(route, "_txtLog").Text));
        _ui.Ui(() => route.Close());
    }
}
