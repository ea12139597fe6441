/*
 * The main window of the pilot client. It lays out credential fields, status labels, buttons and a
 * log box. It then starts a loopback bridge on port 6811 for the simulator plugin, a loopback HTTP
 * account endpoint on 6813, a 1-second loop timer, a 10-second latency timer and a COM1 frequency
 * listener. Login either checks the callsign and password with an FsdClient probe or reuses a
 * session the plugin already opened over the bridge, then syncs credentials to the plugin ini,
 * connects voice and pulls the dispatch leg. Bridge callbacks and network threads reach the UI
 * through BeginInvoke. The loop tick expires stale legs and files an automatic PIREP from
 * TrackMonitor state after landing.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Rentatra.Client.Shared;
using Timer = System.Windows.Forms.Timer;

namespace PilotClient;

public class MainForm : Form
{
    // 呼号/密码输入 + 按钮 + 展示区（带解释性标签）
    private readonly Config _cfg;
    /// <summary>
    /// CA collection loaded from rentatra-ca.crt next to the executable; the same collection is
    /// handed to the bridge, route form, FSD probe, hub calls, voice client and TLS test.
    /// </summary>
    private X509Certificate2Collection _ca;
    private TextBox _txtCall = null!, _txtPass = null!, _txtLog = null!;
    private Label _lblFsd = null!, _lblVoice = null!, _lblDispatch = null!, _lblFreq = null!, _lblPing = null!, _lblAcf = null!;
    private Button _btnLogin = null!, _btnBox = null!, _btnRoute = null!, _btnTest = null!, _btnPull = null!, _btnPirep = null!;
    private CheckBox _chkFp = null!, _chkAutoPirep = null!, _chkVoiceAuto = null!;
    /// <summary>
    /// Null until ConnectVoice creates a client; replaced on each voice connect and set back to
    /// null on logout.
    /// </summary>
    private MumbleClient? _voice;
    private BridgeServer _bridge;
    private VoiceFreq? _voiceFreq;
    private System.Net.HttpListener? _acct;
    /// <summary>
    /// Current dispatch leg; BuildFpLine, the automatic PIREP and SubmitPirep all need it, and it
    /// is cleared when a pull finds nothing or the 30-minute expiry in LoopTick fires.
    /// </summary>
    private DispatchLeg? _leg;
    /// <summary>
    /// Fed every upstream bridge line that is not a server feedback line; supplies block-off/on
    /// times, landed state, position, distance and touchdown rate.
    /// </summary>
    private readonly TrackMonitor _track = new();
    private Timer _loop = null!, _pingTimer = null!;
    /// <summary>
    /// _pirepSent and _pirepInFlight stop a second submission for the same leg; _loggingIn is
    /// shared by DoLogin and BridgeVoiceLogin so only one runs at a time; _authFailed overrides
    /// every other source in IsLoggedIn and RefreshFsdLabel; _landingNoticeShown limits the landing
    /// notice to once per leg.
    /// </summary>
    private bool _pirepSent, _pirepInFlight, _loggingIn, _authFailed, _fsdAuthenticated, _landingNoticeShown;
    private PilotAuthorization? _auth;
    /// <summary>
    /// Aircraft type and tail reported by the plugin; empty until the first report, and passed to
    /// claim, authorization and PIREP calls.
    /// </summary>
    private string _acfType = "", _acfTail = "";
    /// <summary>
    /// _netLatency uses -1 for not measured yet, 0 for unreachable, and 1 or more for a measured
    /// connect time in ms; _pingBusy stops overlapping probes.
    /// </summary>
    private int _netLatency = -1; bool _pingBusy;
    /// <summary>
    /// MinValue means no leg has been loaded, which makes the expiry check in LoopTick skip.
    /// </summary>
    private DateTime _legLoadedAt = DateTime.MinValue;

    public MainForm()
    {
        // Config and CA are loaded first because the text boxes, check boxes and bridge all read
        // from them.
        _cfg = Config.Load();
        _ca = TlsUtil.LoadCa(Path.Combine(AppContext.BaseDirectory, "rentatra-ca.crt"));
        Text = "Rentatra Pilot Client";
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        ClientSize = new System.Drawing.Size(620, 678);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;

        // y is the running top of the current row; each row adds its height plus a gap.
        int y = 14;
        AddLabel("呼号", 14, y, 104);
        _txtCall = AddText(122, y, 186, _cfg.Callsign);
        AddLabel("密码", 322, y, 104);
        // The password box is masked with the system password character.
        _txtPass = AddText(432, y, 164, _cfg.Password, secret: true);
        y += 34;
        // 连接行：联飞状态略宽（目标中心可能很长），延时 140 宽只读显示一个数字 + "ms"
        _lblFsd = new Label { Text = "联飞: 未接入", Left = 14, Top = y, Width = 436, Height = 26, AutoSize = false, ForeColor = System.Drawing.Color.Gray, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }; Controls.Add(_lblFsd);
        _lblPing = new Label { Text = "延时: 检测中", Left = 466, Top = y, Width = 140, Height = 26, AutoSize = false, ForeColor = System.Drawing.Color.Gray, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleRight }; Controls.Add(_lblPing);
        _lblVoice = new Label { Text = "语音: 未连接", Left = 14, Top = y + 30, Width = 592, Height = 26, AutoSize = false, ForeColor = System.Drawing.Color.Gray, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }; Controls.Add(_lblVoice);
        y += 60;
        _lblAcf = new Label { Text = "XP 机型: 未读取（插件接入后自动识别）", Left = 14, Top = y, Width = 590, Height = 26, AutoSize = false, ForeColor = System.Drawing.Color.Gray, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }; Controls.Add(_lblAcf);
        y += 30;
        // 频率行：与自动切语音频道开关同排
        _lblFreq = new Label { Text = "频率: 未设置（在 XP 里拨 COM1 会自动跟随）", Left = 14, Top = y, Width = 402, Height = 26, AutoSize = false, ForeColor = System.Drawing.Color.Gray, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }; Controls.Add(_lblFreq);
        _chkVoiceAuto = new CheckBox { Text = "随 COM1 自动切", Left = 430, Top = y + 1, Width = 138, Height = 26, AutoSize = true, Checked = _cfg.VoiceAuto };
        // Each toggle saves the config immediately, so the setting survives a restart without any
        // login.
        _chkVoiceAuto.CheckedChanged += (s, e) => { _cfg.VoiceAuto = _chkVoiceAuto.Checked; _cfg.Save(); Append("自动切语音频道: " + (_cfg.VoiceAuto ? "开" : "关")); };
        Controls.Add(_chkVoiceAuto);
        y += 34;
        // 操作行：登录 + 两个辅助窗口 + 测试 TLS，等宽排列
        _btnLogin = AddButton("登  录", 14, y, 142, 36); _btnLogin.Click += async (s, e) => { if (IsLoggedIn) DoLogout(); else await DoLogin(); };
        _btnBox = AddButton("机长工具箱", 164, y, 142, 36); _btnBox.Click += (s, e) => OpenToolbox();
        _btnRoute = AddButton("航路查询", 314, y, 142, 36); _btnRoute.Click += (s, e) => OpenRoute();
        _btnTest = AddButton("测试 TLS", 464, y, 142, 36); _btnTest.Click += (s, e) => TestTls();
        y += 48;
        AddLabel("签派单", 14, y, 66);
        _lblDispatch = new Label { Text = "未拉取（登录后自动拉取）", Left = 80, Top = y, Width = 512, Height = 26, AutoSize = false, ForeColor = System.Drawing.Color.Gray, AutoEllipsis = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        Controls.Add(_lblDispatch);
        y += 30;
        // Guard catches and logs exceptions, so a failed pull shows in the log instead of escaping
        // the click handler.
        _btnPull = AddButton("拉取签派单", 14, y, 122, 28); _btnPull.Click += async (s, e) => await Guard("拉取签派单", PullDispatch);
        _btnPirep = AddButton("提交 PIREP", 142, y, 122, 28); _btnPirep.Click += (s, e) => SubmitPirep(manual: true);
        _chkFp = new CheckBox { Text = "自动填 $FP", Left = 300, Top = y + 1, Width = 130, Height = 26, AutoSize = true, Checked = _cfg.AutoFillFp };
        _chkFp.CheckedChanged += (s, e) => { _cfg.AutoFillFp = _chkFp.Checked; _cfg.Save(); };
        Controls.Add(_chkFp);
        _chkAutoPirep = new CheckBox { Text = "落地自动报", Left = 466, Top = y + 1, Width = 136, Height = 26, AutoSize = true, Checked = _cfg.AutoPirep };
        _chkAutoPirep.CheckedChanged += (s, e) => { _cfg.AutoPirep = _chkAutoPirep.Checked; _cfg.Save(); };
        Controls.Add(_chkAutoPirep);
        y += 36;
        // The log box fills what is left of the client area: y ends at 286 after the rows above,
        // so the height is 678 - 286 - 28 = 364 and the width is 620 - 28 = 592.
        _txtLog = new TextBox { Left = 14, Top = y, Width = ClientSize.Width - 28, Height = ClientSize.Height - y - 28, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Consolas", 9f) };
        Controls.Add(_txtLog);
        // Pressing Enter anywhere on the form triggers the login button.
        AcceptButton = _btnLogin;
        Append("配置文件: " + Config.IniPath() + "（只存呼号/密码与本机开关，服务器地址已内置）");
        Append("CA: " + (_ca.Count > 0 ? $"{_ca.Count} 张 / {_ca[0].Subject}" : "未加载"));
        // A null self-test result is logged as passed; any other string is logged as the failure
        // text.
        var voiceSelfTest = MumbleCrypt.SelfTest();
        Append("语音加密自检（Mumble 官方测试向量）: " + (voiceSelfTest ?? "通过"));

        _bridge = new BridgeServer(_cfg, _ca, Append);
        // May fire on a bridge thread, so UI work is posted with BeginInvoke only once the window
        // handle exists; exceptions from posting are swallowed.
        _bridge.OnClientConnected = () =>
        {
            Append("XP 插件已接入桥接（呼号 " + _cfg.Callsign + "），联飞随即生效");
            try
            {
                // On plugin connect the FSD label is refreshed and the dispatch leg is pulled
                // automatically.
                if (IsHandleCreated)
                    BeginInvoke(new Action(() => { RefreshFsdLabel(); _ = Guard("签派单自动拉取", PullDispatch); }));
            }
            catch { }
        };
        // Lines starting with "<< " are server feedback; the three-character prefix is stripped
        // before logging, and every other line goes to the track monitor.
        _bridge.OnUpstreamLine = line =>
        {
            // 服务端反馈行记日志，其余行交给航迹监视
            if (line.StartsWith("<< ", StringComparison.Ordinal))
                Append("服务端 " + line.Substring(3));
            else _track.Feed(line);
        };
        _bridge.OnPluginAuth = (cs, pw) =>
        {
            // A handshake with an empty callsign or password is ignored entirely.
            if (string.IsNullOrEmpty(cs) || string.IsNullOrEmpty(pw)) return;
            try
            {
                if (IsHandleCreated)
                    BeginInvoke(new Action(() =>
                    {
                        // 插件握手的呼号/口令是"已通过联飞服务器验证"的正式会话（XP 端用同一凭据
                        // 上线通过服务端验证才会发 ~RENTATRA:AUTH）。客户端凭据与插件不一致时用
                        // 插件的覆盖本地并刷新界面——否则会出现界面收不到通行证误报「登录失败」。
                        bool credChanged = _cfg.Callsign != cs || _cfg.Password != pw;
                        // Cid is kept equal to the callsign here, the same as in ApplyForm.
                        _cfg.Callsign = cs; _cfg.Cid = cs; _cfg.Password = pw;
                        // Saving and the text-box update happen only on a change, so repeated
                        // handshakes with the same credentials do not rewrite the config.
                        if (credChanged)
                        {
                            try { _cfg.Save(); } catch (Exception ex) { Append("凭据保存失败: " + ex.Message); }
                            _txtCall.Text = cs;
                            Append("XP 插件已上线 " + cs + "，客户端沿用插件凭据并补做语音上线。");
                        }
                        _authFailed = false;
                        _fsdAuthenticated = true;
                        RefreshFsdLabel();
                        UpdateLoginButton();
                        // BridgeVoiceLogin itself returns early if voice is already ready or a
                        // login is running.
                        _ = Guard("插件上线语音", BridgeVoiceLogin);
                    }));
            }
            catch { }
        };
        _bridge.OnAircraftInfo = (icao, tail) =>
        {
            // 插件上行的实际机型/注册号。机型切换时记日志并立即重拉授权
            icao = string.IsNullOrEmpty(icao) ? "UNKNOWN" : icao;
            // A missing type becomes "UNKNOWN" and a missing tail becomes empty, so the label and
            // the change test always work on non-null strings.
            tail = string.IsNullOrEmpty(tail) ? "" : tail;
            // The change test compares against the previous values before they are overwritten;
            // these fields are written on the calling thread, not the UI thread.
            bool changed = icao != _acfType || tail != _acfTail;
            _acfType = icao; _acfTail = tail;
            try
            {
                if (IsHandleCreated)
                    BeginInvoke(new Action(() =>
                    {
                        _lblAcf.Text = "XP 机型: " + icao + (tail.Length > 0 ? " / " + tail : "");
                        _lblAcf.ForeColor = System.Drawing.Color.SteelBlue;
                        if (changed)
                        {
                            Append("XP 实际机型: " + icao + (tail.Length > 0 ? " / " + tail : ""));
                            // Authorization is fetched again only when the type or tail actually
                            // changed, not on every repeat report.
                            _ = Guard("机型授权", SyncPluginAuthorization);
                        }
                    }));
            }
            catch { }
        };
        // The bridge calls this to get the $FP line to send; a null result means no line is sent.
        _bridge.BuildFpLine = BuildFpLine;
        // Port 6811 must match the host/port the plugin is configured with.
        _bridge.Start(6811);
        Append("XP 插件请保持 pilot_client.ini 的 host=127.0.0.1、port=6811");

        // 本机账号接口：仅供 Rentatra_Plugin（localhost, port 6813）只读查询当前客户端账号
        StartAccountServer();

        // The one-second loop drives label refresh, leg expiry and automatic PIREP detection.
        _loop = new Timer { Interval = 1000 };
        _loop.Tick += LoopTick;
        _loop.Start();
        _pingTimer = new Timer { Interval = 10000 };
        // Latency is probed every 10 seconds; MeasureFsdLatencyAsync skips a tick if the previous
        // probe is still running.
        _pingTimer.Tick += async (s, e) => await MeasureFsdLatencyAsync();
        _pingTimer.Start();
        // An immediate first probe lets the ping label leave its initial text without waiting 10
        // seconds.
        _ = MeasureFsdLatencyAsync();
        _voiceFreq = new VoiceFreq(Append);
        // If posting to the UI thread throws, the frequency is handled directly on the listener's
        // thread.
        _voiceFreq.OnFrequency += fq => { try { BeginInvoke(new Action(() => OnComFreq(fq))); } catch { OnComFreq(fq); } };
        _voiceFreq.Start(_cfg.VoiceFreqPort);

        RefreshFsdLabel();

        // Both setups use the window Handle, which WinForms creates on first access.
        InitPtt();
        InitSelfTestHotkey();
    }

    // ---------- 账号接口（供插件只读查询当前客户端呼号，本机回环直连，不经 Mumble/TLS）----------
    private void StartAccountServer()
    {
        try
        {
            _acct = new System.Net.HttpListener();
            _acct.Prefixes.Add("http://127.0.0.1:6813/");
            _acct.Start();
            _ = Task.Run(async () =>
            {
                while (_acct is not null && _acct.IsListening)
                {
                    System.Net.HttpListenerContext ctx;
                    // GetContextAsync throws once the listener is stopped in OnFormClosed, which
                    // ends the accept loop.
                    try { ctx = await _acct.GetContextAsync(); } catch { break; }
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            var cs = _cfg.Callsign ?? "";
                            if (ctx.Request.Url?.AbsolutePath == "/account")
                            {
                                // Backslashes and quotes are removed from the callsign so it
                                // cannot break the JSON string; for ABC123 the body is
                                // {"callsign":"ABC123","loggedIn":true}.
                                var json = "{\"callsign\":\"" + cs.Replace("\\", "").Replace("\"", "") + "\",\"loggedIn\":" + (string.IsNullOrEmpty(cs) ? "false" : "true") + "}";
                                var bytes = System.Text.Encoding.UTF8.GetBytes(json);
                                ctx.Response.StatusCode = 200;
                                ctx.Response.ContentType = "application/json; charset=utf-8";
                                ctx.Response.ContentLength64 = bytes.Length;
                                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                            }
                            else ctx.Response.StatusCode = 404;
                        }
                        catch { }
                        finally { try { ctx.Response.Close(); } catch { } }
                    });
                }
            });
            Append("插件账号接口已监听 127.0.0.1:6813");
        }
        catch (Exception ex) { Append("插件账号接口启动失败: " + ex.Message); }
    }

    // Ctrl+Shift+T 单人自测发射：注册全局热键后，按下就发 2 秒 440Hz 测试音
    private void InitSelfTestHotkey()
    {
        try
        {
            if (RegisterHotKey(Handle, 9001, 0x0006 /*Ctrl+Shift*/, 0x54 /*T*/))
                Append("语音自检：按 Ctrl+Shift+T 可发 2 秒测试音（对端能听到说明发送链路正常）");
        }
        catch { }
    }

    protected override void WndProc(ref Message m)
    {
        // 0x0312 is WM_HOTKEY, and the WParam carries the id given at registration.
        if (m.Msg == 0x0312 /*WM_HOTKEY*/ && m.WParam.ToInt32() == 9001)
        {
            // A local copy keeps one client instance for the whole block even if _voice is
            // replaced meanwhile.
            var vc = _voice;
            if (vc?.Voice is { } engine)
            {
                // LoopbackTest is set true before the tone and back to false after SendTestTone
                // returns.
                try { vc.LoopbackTest = true; } catch { }
                Append("语音自测：发送 2 秒 440Hz 测试音");
                engine.SendTestTone(2000);
                try { vc.LoopbackTest = false; } catch { }
            }
            else Append("语音还没就绪，测试音发不出去");
        }
        // Every message, including a handled hotkey, still goes to the base window procedure.
        base.WndProc(ref m);
    }

    private void InitPtt()
    {
        // 必须按住才能说话（PTT 通道里所有人都听得到，按住还会生成发话语音包，绝不能常开）。
        // F9 为主按键；WH_KEYBOARD_LL 低级钩子让 X-Plane 窗口在前台时也能按。
        try
        {
            // The delegate is kept in a field so the garbage collector cannot reclaim it while the
            // native hook still points to it.
            _pttProc = PttHook;
            // Hook type 13 with no module and thread 0 installs a global low-level keyboard hook.
            _pttHook = SetWindowsHookEx(13 /*WH_KEYBOARD_LL*/, _pttProc, IntPtr.Zero, 0);
            Append(_pttHook != IntPtr.Zero
                ? "语音 PTT：按住 F9 说话、松开停止（全局生效，XP 前台时也能用）"
                : "语音 PTT 钩子安装失败：只能在客户端窗口内按住 F9");
        }
        catch (Exception ex) { Append("语音 PTT 初始化失败: " + ex.Message); }
        // 钩子没装上时 F9 只在窗口内生效：KeyPreview 让任何控件有焦点时按键都先到窗体
        KeyPreview = true;
        // This fallback runs only when no hook was installed; _pttDown ignores key auto-repeat so
        // talking starts once per press.
        KeyDown += (s, e) => { if (_pttHook == IntPtr.Zero && e.KeyCode == Keys.F9 && !_pttDown) { _pttDown = true; SetTalking(true); } };
        KeyUp += (s, e) => { if (_pttHook == IntPtr.Zero && e.KeyCode == Keys.F9 && _pttDown) { _pttDown = false; SetTalking(false); } };
    }

    /// <summary>
    /// Called for every keystroke system-wide. vkCode is the first field of the KBDLLHOOKSTRUCT at
    /// lParam; 0x0100 and 0x0101 are key down and up. The key is always passed on with
    /// CallNextHookEx, so F9 still reaches the foreground application, and negative nCode values
    /// are passed on unprocessed.
    /// </summary>
    private IntPtr PttHook(int nCode, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            if (nCode >= 0 && Marshal.ReadInt32(lParam) == VkPtt) // KBDLLHOOKSTRUCT.vkCode
            {
                var msg = (int)wParam;
                if (msg == 0x0100 /*WM_KEYDOWN*/ && !_pttDown) { _pttDown = true; SetTalking(true); }
                else if (msg == 0x0101 /*WM_KEYUP*/ && _pttDown) { _pttDown = false; SetTalking(false); }
            }
        }
        catch { }
        return CallNextHookEx(_pttHook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Does nothing without a voice engine or a working mic, logging only on press so releasing F9
    /// adds no second line. An unchanged Talking state is skipped, and the label refresh is posted
    /// to the UI thread.
    /// </summary>
    private void SetTalking(bool on)
    {
        var v = _voice?.Voice;
        if (v is null || !v.MicOk) { if (on) Append("语音还没就绪或没有可用麦克风，F9 发不出话"); return; }
        if (v.Talking == on) return;
        v.Talking = on;
        try { BeginInvoke(new Action(RefreshVoiceTalking)); } catch { }
    }

    private void RefreshVoiceTalking()
    {
        // The label is left alone unless voice is ready, so it does not overwrite the disconnect
        // text written by LoopTick.
        if (_voice is null || !_voice.Ready) return;
        var v = _voice.Voice;
        var ch = _voice.CurrentChannel;
        // While talking the label shows the PTT text in green; otherwise it shows the callsign and
        // channel in gray.
        _lblVoice.Text = (v?.Talking == true ? "语音: 发言中（PTT） · " : "语音: " + _cfg.Callsign + " · ") + ch;
        _lblVoice.ForeColor = v?.Talking == true ? System.Drawing.Color.ForestGreen : System.Drawing.Color.Gray;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Unhooks the keyboard, frees hotkey 9001 and stops the account listener, which also ends
        // its accept loop.
        try { if (_pttHook != IntPtr.Zero) UnhookWindowsHookEx(_pttHook); } catch { }
        try { UnregisterHotKey(Handle, 9001); } catch { }
        try { _acct?.Stop(); _acct?.Close(); } catch { }
        _pttHook = IntPtr.Zero;
        base.OnFormClosed(e);
    }

    /// <summary>
    /// A failed credential check wins over everything, so a connected bridge with _authFailed set
    /// still counts as logged out; otherwise any one of the FSD flag, bridge connection or ready
    /// voice counts.
    /// </summary>
    private bool IsLoggedIn => !_authFailed && (_fsdAuthenticated || (_bridge?.Connected == true) || (_voice?.Ready == true));

    /// <summary>
    /// Callable from any thread, since it re-posts itself to the UI thread; the text is assigned
    /// only when it differs, so the once-a-second call does not reset an unchanged text.
    /// </summary>
    private void UpdateLoginButton()
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(UpdateLoginButton));
            return;
        }
        var t = _loggingIn ? "登录中…" : (IsLoggedIn ? "退出登录" : "登  录");
        if (_btnLogin.Text != t) _btnLogin.Text = t;
    }

    public void OpenRoute()
    {
        // A new route form is created on each call, owned by this window.
        try { new RouteForm(_cfg, _ca, Append).Show(this); Append("航路查询已打开"); }
        catch (Exception ex) { Append("航路查询打开失败: " + ex.Message); }
    }

    // 机长工具箱：单个窗口，已打开时直接前置
    public void OpenToolbox()
    {
        try
        {
            // A closed toolbox is disposed, so a new one is created; otherwise the existing window
            // is shown and brought forward.
            if (_toolbox is null || _toolbox.IsDisposed) _toolbox = new ToolboxForm();
            if (!_toolbox.Visible) _toolbox.Show();
            _toolbox.BringToFront();
            _toolbox.Activate();
            Append("机长工具箱已打开（油量计划 / 下降爬升 / 风分量 / 单位换算 / 密度高度 / 频率速查）");
        }
        catch (Exception ex) { Append("工具箱打开失败: " + ex.Message); }
    }

    // ---------- 登录验证：向服务端证实呼号和口令（凭据来自账号邮件）----------
    // 客户端、插件、飞控同一口令与插件同链路校验（12 位 A-Z0-9，含字母+数字）
    private bool ApplyForm()
    {
        // For example "  jal123 " becomes "JAL123" before validation.
        var cs = _txtCall.Text.Trim().ToUpperInvariant();
        if (cs.Length == 0)
        {
            MessageBox.Show("请先填呼号。", "缺少呼号", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtCall.Focus();
            return false;
        }
        // 沿用 hub 账号格式：呼号须为 3-16 位字母/数字（允许下划线），不接受邮箱等任意串
        if (!IsValidCallsign(cs))
        {
            MessageBox.Show("呼号格式不对：应为 3-16 位字母/数字（可带下划线），例如 JALDELIN1000。\r\n不要填邮箱、中文、空格或完整席位名。", "呼号格式错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtCall.Focus();
            return false;
        }
        var pw = _txtPass.Text.Trim();
        if (pw.Length == 0)
        {
            MessageBox.Show("请先填密码。", "缺少密码", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtPass.Focus();
            return false;
        }
        if (!IsValidPilotPassword(pw))
        {
            MessageBox.Show("口令格式不对：必须为 12 位，仅大写字母+数字，且至少含 1 个字母和 1 个数字。", "口令格式错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtPass.Focus();
            return false;
        }
        if (pw.Any(char.IsWhiteSpace))
        {
            MessageBox.Show("密码中不能包含空格。", "密码格式错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            _txtPass.Focus();
            return false;
        }
        _cfg.Callsign = cs; _cfg.Cid = cs; _cfg.Password = pw;
        return true;
    }

    // hub 账号格式：3-16 位字母/数字（允许下划线）
    private static bool IsValidCallsign(string id)
    {
        if (id.Length < 3 || id.Length > 16) return false;
        foreach (var ch in id)
            if (!(ch < 128 && char.IsLetterOrDigit(ch) || ch == '_')) return false;
        return true;
    }

    /// <summary>
    /// Exactly 12 characters, only A-Z and 0-9, with at least one of each: "ABCDEF123456" passes,
    /// "ABCDEFGHIJKL" fails for lacking a digit, and any lowercase letter or space fails at once.
    /// </summary>
    private static bool IsValidPilotPassword(string pw)
    {
        if (pw.Length != 12) return false;
        bool a = false, b = false;
        foreach (var ch in pw)
        {
            if (ch >= 'A' && ch <= 'Z') a = true;
            else if (ch >= '0' && ch <= '9') b = true;
            else return false;
        }
        return a && b;
    }

    private async Task DoLogin()
    {
        // A second click while a login runs is ignored.
        if (_loggingIn) return;
        // The previous failure is cleared first so a stale red state does not survive a new
        // attempt.
        _authFailed = false;
        if (!ApplyForm()) return;
        // 确保 6811 桥接监听着（XP 插件唯一接入点）
        if (_bridge is not null && !_bridge.Running) { Append("重新启动插件桥接 127.0.0.1:6811…"); _bridge.Start(6811); }
        // The button stays disabled until the finally block, however the login ends.
        _loggingIn = true; _btnLogin.Enabled = false;
        try
        {
            Append("=== 登录 " + _cfg.Callsign + " · " + Config.BuiltinSummary() + " ===");

            // 插件如果已经通过桥接上线，客户端不重复做 FSD AUTH（会触发服务端
            // duplicate auth，断掉插件已经建立好的会话）。此时直接沿用插件会话，仅补做语音上线。
            if (_bridge?.Connected == true)
            {
                _authFailed = false;
                _fsdAuthenticated = true;
                Append("XP 插件已通过桥接连上 FSD，沿用该会话，跳过重复的 FSD 登录探针。");
                _lblFsd.Text = "联飞: 已连接（XP 插件，" + _cfg.Callsign + "）";
                _lblFsd.ForeColor = System.Drawing.Color.Green;
            }
            else
            {
                // 先单独到服务端验证呼号和口令；识别出联飞服务器返回的拒绝码（语法错/锁定等）
                Append("正在向联飞服务器验证呼号与口令…");
                _lblFsd.Text = "联飞: 验证呼号/口令…";
                _lblFsd.ForeColor = System.Drawing.Color.DarkOrange;
                var probe = new FsdClient(_cfg, _ca, Append);
                // The probe gets 8000 ms; on failure its LastError is shown if present, otherwise
                // a generic wrong-credentials text.
                if (!await probe.AuthenticateAsync(8000))
                {
                    _authFailed = true;
                    _fsdAuthenticated = false;
                    var reason = string.IsNullOrEmpty(probe.LastError) ? "呼号或口令不正确" : probe.LastError;
                    _lblFsd.Text = "联飞: 呼号/口令未通过";
                    _lblFsd.ForeColor = System.Drawing.Color.Firebrick;
                    Append("登录失败：" + reason);
                    MessageBox.Show(reason + "\r\n\r\n请确认呼号与口令是中心页/邮件下发的那一组；连续输错 3 次会锁定，需要管理员在后台解锁。", "登录验证失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                _authFailed = false;
                _fsdAuthenticated = true;
                Append("呼号与口令验证通过（" + _cfg.Callsign + "）");
                // Credentials are saved only after the server accepted them.
                try { _cfg.Save(); } catch (Exception ex) { Append("凭据保存失败: " + ex.Message); }
                _lblFsd.Text = "联飞: 凭据已通过，等待 XP 插件";
                _lblFsd.ForeColor = System.Drawing.Color.Green;
            }

            // 把凭据同步给插件，再连语音、拉签派单
            var cs = _cfg.Callsign; var pw = _cfg.Password;
            // Plugin ini sync, voice connect and dispatch pull run in this order on both login
            // paths.
            await Task.Run(() => PluginIni.Sync(cs, pw, Append));
            await ConnectVoice();
            await PullDispatch();
            // 联飞会话由插件建立：插件未上线时明示
            if (!_bridge.Connected)
            {
                _lblFsd.Text = "联飞: 等待 XP 插件（6811）";
                _lblFsd.ForeColor = System.Drawing.Color.DarkOrange;
                Append("提示：打开 X-Plane 并加载本插件后，联飞会自动接上。");
            }
        }
        finally
        {
            _loggingIn = false;
            _btnLogin.Enabled = true;
        }
    }

    /// <summary>
    /// Started from the plugin handshake. It shares _loggingIn with DoLogin so the two cannot
    /// overlap, and it skips when voice is already ready or credentials are missing. Failures are
    /// logged, and the labels and button are refreshed afterwards.
    /// </summary>
    private async Task BridgeVoiceLogin()
    {
        if (_loggingIn) return;
        if (_voice is { Ready: true }) return;
        if (string.IsNullOrEmpty(_cfg.Callsign) || string.IsNullOrEmpty(_cfg.Password)) return;
        _loggingIn = true;
        _btnLogin.Enabled = false;
        try
        {
            Append("插件会话已认证，正在申请语音 token…");
            await Task.Run(() => PluginIni.Sync(_cfg.Callsign, _cfg.Password, Append));
            await ConnectVoice();
            await PullDispatch();
        }
        catch (Exception ex)
        {
            Append("自动语音上线失败: " + ex.Message);
        }
        finally
        {
            _loggingIn = false;
            _btnLogin.Enabled = true;
            RefreshFsdLabel();
            UpdateLoginButton();
        }
    }

    /// <summary>
    /// Disconnects voice and stops the bridge, which drops the plugin's connection. Clearing both
    /// auth flags makes IsLoggedIn false, and DoLogin restarts the bridge later.
    /// </summary>
    private void DoLogout()
    {
        // 给其他管制员可见的"下线"：断语音 + 断插件桥接（FS 服务端按 TCP
        // 连接断开认定下线）。插件随之显示已下线；客户端可直接重新登录恢复。
        try { _voice?.Disconnect(); } catch { }
        _voice = null;
        if (_bridge is not null && _bridge.Running) { _bridge.Stop(); Append("已断开插件桥接（127.0.0.1:6811）与 FSD 会话。"); }
        _fsdAuthenticated = false;
        _authFailed = false;
        _lblVoice.Text = "语音: 已退出";
        _lblVoice.ForeColor = System.Drawing.Color.Gray;
        _lblFsd.Text = "联飞: 已退出";
        _lblFsd.ForeColor = System.Drawing.Color.Gray;
        _lblFreq.Text = "频率: 未设置（在 XP 里拨 COM1 会自动跟随）";
        _lblFreq.ForeColor = System.Drawing.Color.Gray;
        Append("已退出语音与联飞。插件会显示已下线；重新登录会恢复桥接。");
        UpdateLoginButton();
    }

    // 独立客户端本身不开 FSD（报位走 XP 插件 6811 桥接），这里只量联飞服务器可达延时
    private async Task MeasureFsdLatencyAsync()
    {
        if (_pingBusy) return;
        _pingBusy = true;
        var sw = Stopwatch.StartNew();
        try
        {
            using var tcp = new TcpClient();
            var connect = tcp.ConnectAsync(_cfg.FsdHost, _cfg.FsdPort);
            var timeout = Task.Delay(3000);
            if (await Task.WhenAny(connect, timeout) != connect) { _netLatency = 0; return; }
            await connect;
            sw.Stop();
            // A reachable server counts at least 1 ms, since 0 is the unreachable code.
            _netLatency = Math.Max(1, (int)sw.ElapsedMilliseconds);
        }
        catch { _netLatency = 0; }
        finally { _pingBusy = false; UpdatePingLabel(); }
    }

    /// <summary>
    /// Uses the bridge's own latency when the bridge is connected and reports a positive value,
    /// otherwise the TCP probe. Up to 150 ms is green, up to 400 ms orange, and above that red, so
    /// 220 ms shows orange. With no positive value, -1 shows the detecting text and 0 shows
    /// unreachable.
    /// </summary>
    private void UpdatePingLabel()
    {
        var ms = (_bridge?.Connected == true && _bridge.LatencyMs > 0) ? _bridge.LatencyMs : _netLatency;
        if (ms > 0)
        {
            _lblPing.Text = "延时: " + ms + " ms";
            _lblPing.ForeColor = ms <= 150 ? System.Drawing.Color.Green : ms <= 400 ? System.Drawing.Color.DarkOrange : System.Drawing.Color.Firebrick;
            return;
        }
        if (_netLatency < 0) { _lblPing.Text = "延时: 检测中"; _lblPing.ForeColor = System.Drawing.Color.Gray; }
        else { _lblPing.Text = "延时: 不可达"; _lblPing.ForeColor = System.Drawing.Color.Firebrick; }
    }

    /// <summary>
    /// The first matching state wins: failed credentials, then connected bridge, then authenticated
    /// but waiting, then a stored callsign without a connection, then nothing. The ping label is
    /// refreshed every time too.
    /// </summary>
    private void RefreshFsdLabel()
    {
        if (_authFailed) { _lblFsd.Text = "联飞: 呼号/口令未通过"; _lblFsd.ForeColor = System.Drawing.Color.Firebrick; }
        else if (_bridge?.Connected == true) { _lblFsd.Text = "联飞: 已连接（XP 插件，" + _cfg.Callsign + "）"; _lblFsd.ForeColor = System.Drawing.Color.Green; }
        else if (_fsdAuthenticated) { _lblFsd.Text = "联飞: 凭据已通过，等待 XP 插件"; _lblFsd.ForeColor = System.Drawing.Color.Green; }
        else if (!string.IsNullOrEmpty(_cfg.Callsign)) { _lblFsd.Text = "联飞: 等待 XP 插件（6811）"; _lblFsd.ForeColor = System.Drawing.Color.DarkOrange; }
        else { _lblFsd.Text = "联飞: 未接入"; _lblFsd.ForeColor = System.Drawing.Color.Gray; }
        UpdatePingLabel();
    }

    /// <summary>
    /// Returns null, so no line is sent, when auto-fill is off or no leg is loaded; otherwise the
    /// leg builds the line from the callsign and the fixed second argument.
    /// </summary>
    private string? BuildFpLine()
    {
        if (!_cfg.AutoFillFp) return null;
        if (_leg is null) { Append("没有签派单，跳过自动 $FP"); return null; }
        return _leg.FpLine(_cfg.Callsign, "ZSFZ");
    }

    private void LoopTick(object? sender, EventArgs e)
    {
        // Labels and the login button are refreshed once a second from the current flags.
        RefreshFsdLabel();
        UpdateLoginButton();
        // This keys on the label text, so it fires only while the label still shows voice online:
        // "语音: 在线 (…)", or the channel after " · " once the label was rewritten.
        if (_voice is not null && !_voice.Ready && (_lblVoice.Text.StartsWith("语音: 在线", StringComparison.Ordinal)
            || _lblVoice.Text.Contains(" · ")))
        {
            _lblVoice.Text = "语音: 已断开（可点“退出登录”后重新登录）";
            _lblVoice.ForeColor = System.Drawing.Color.Firebrick;
        }
        // 签派单超时失效：拉取后超过 30 分钟且未起飞（无 block-off）
        if (_leg is not null && _legLoadedAt != DateTime.MinValue && _track.BlockOff is null
            && (DateTime.UtcNow - _legLoadedAt).TotalMinutes > 30)
        {
            _leg = null;
            _lblDispatch.Text = "签派单已超时失效（超过 30 分钟）";
            _lblDispatch.ForeColor = System.Drawing.Color.Gray;
            Append("签派单已超时失效，请重新拉取");
        }
        // Automatic filing needs a landing, no sent or running PIREP, and the auto-report option
        // on.
        if (!_track.Landed || _pirepSent || _pirepInFlight || !_cfg.AutoPirep) return;
        if (_landingNoticeShown) return;
        // The flag is set before the leg check, so a landing without a leg is reported once and
        // not retried until a new leg resets the flag.
        _landingNoticeShown = true;
        Append($"检测到落地（{_track.BlockOn:HH:mm:ss}Z，最大高度 {_track.MaxAltFt:0}ft，{_track.DistanceNm:0}NM）");
        if (_leg is null) { Append("没有签派单，跳过 PIREP；请先拉取签派单"); return; }
        SubmitPirep(manual: false);
    }

    // 插件写 COM1 频率 → 显示频率 + 找该频率当前 ATC 席位并切语音频道
    private void OnComFreq(string fq)
    {
        _lblFreq.Text = "频率: COM1 " + fq;
        _lblFreq.ForeColor = System.Drawing.Color.Gray;
        if (!_cfg.VoiceAuto)
        {
            Append("COM1 " + fq + "（自动切频道已关，未切）");
            return;
        }
        if (_voice is not { Ready: true })
        {
            Append("COM1 " + fq + "：语音未连接，先不切频道");
            return;
        }
        _ = Guard("调频切频道", () => SwitchByFreq(fq));
    }

    // 按本机位置向 hub 查该频率的管制席位并切语音频道；查不到席位则沿用现频道。
    private async Task SwitchByFreq(string fq)
    {
        double lat = _track.HasPosition ? _track.LastLat : double.NaN;
        double lon = _track.HasPosition ? _track.LastLon : double.NaN;
        var r = await Task.Run(() => HubApi.ResolveVoice(_cfg, _ca, fq, lat, lon, Append));
        if (r is null || !r.Ok)
        {
            var why = r is not null && !string.IsNullOrEmpty(r.Reason) ? r.Reason : "该频率上没有管制席位";
            Append("调频 " + fq + " 不切频道：" + why);
            UpdateFreqLabel("频率: COM1 " + fq + " · " + why, System.Drawing.Color.Firebrick);
            return;
        }
        if (_voice is null || !_voice.SwitchToFreq(fq))
        {
            Append("调频 " + fq + "：席位 " + r.SeatCallsign + "(" + r.SeatName + ") 在，但语音频道不存在（管制还没开语音席）");
            UpdateFreqLabel("频率: COM1 " + fq + " · " + r.Channel + " 未开席", System.Drawing.Color.DarkOrange);
            return;
        }
        // An "FIR" boundary is described as inside the region; otherwise the radius is shown, or a
        // generic range when RadiusKm is 0.
        var byWhat = r.Boundary == "FIR" ? "情报区边界内" : "覆盖 " + (r.RadiusKm > 0 ? r.RadiusKm + "km" : "范围") + "内";
        // A negative DistanceKm is shown as unknown distance.
        var distText = r.DistanceKm >= 0 ? r.DistanceKm + "km" : "距离未知";
        Append("语音切到「" + _voice.CurrentChannel + "」：" + r.SeatName + "（" + r.SeatCallsign + "），距 " + distText + "，" + byWhat);
        // The voice label is rewritten only if the client is still ready after the await.
        if (_voice.Ready) _lblVoice.Text = "语音: " + _cfg.Callsign + " · " + _voice.CurrentChannel;
        UpdateFreqLabel("频率: COM1 " + fq + " → " + _voice.CurrentChannel + "（" + r.SeatName + "，" + distText + "，" + byWhat + "）", System.Drawing.Color.Green);
    }

    // 网络线程安全：从 SwitchByFreq 异步回调可能在后台线程改 UI，跨线程 BeginInvoke 到 UI 线程
    private void UpdateFreqLabel(string text, System.Drawing.Color color)
    {
        // Re-posts itself to the UI thread when called off it, keeping the text and color.
        if (InvokeRequired) { BeginInvoke(new Action<string, System.Drawing.Color>(UpdateFreqLabel), text, color); return; }
        _lblFreq.Text = text;
        _lblFreq.ForeColor = color;
    }

    // ---------- 签派单 ----------
    private async Task PullDispatch()
    {
        var cs = _cfg.Callsign;
        if (string.IsNullOrEmpty(cs)) { Append("还没填呼号，先不拉签派单"); return; }
        Append("向 hub 拉签派单: " + cs);
        var leg = await Task.Run(() => HubApi.GetDispatch(_cfg, _ca, cs, Append));
        if (leg is null)
        {
            // No leg on the hub clears the local leg as well, which also stops $FP and PIREP.
            _leg = null;
            _lblDispatch.Text = "没有待执行签派单";
            _lblDispatch.ForeColor = System.Drawing.Color.Gray;
            Append("没有查到该呼号的未落地签派计划");
            return;
        }
        // 签派单换了（或首次拿到）：重置航迹与落地/PIREP 状态
        if (_leg is null || _leg.Id != leg.Id)
        {
            _track.Reset();
            _pirepSent = false; _pirepInFlight = false; _landingNoticeShown = false;
        }
        _leg = leg;
        _legLoadedAt = DateTime.UtcNow;
        if (!leg.Mine && leg.Id > 0 && await Task.Run(() => HubApi.Claim(_cfg, _ca, cs, leg.Id, _acfType, _acfTail, Append)))
            leg.Mine = true;
        ShowLeg();
        await SyncPluginAuthorization();
        Append("签派单: " + leg.Summary());
        Append("$FP 将按此计划自动发送（" + leg.FpLine(cs, "ZSFZ") + "）");
    }

    // 机型+航班预检（只读）：按呼号、XP 上报机型和签派单向 hub 查授权，
    // 并把放行机型与计划类型同步给插件。
    private async Task SyncPluginAuthorization()
    {
        var cs = _cfg.Callsign;
        if (string.IsNullOrEmpty(cs)) return;
        var auth = await Task.Run(() => HubApi.GetAuthorization(_cfg, _ca, cs, _acfType, _acfTail, _leg?.Id ?? 0, Append));
        if (auth is null)
        {
            Append("机型授权预检：hub 无响应，插件将用旧策略");
            return;
        }
        _auth = auth;
        PluginIni.SyncPolicy(string.Join(",", auth.AllowedTypes), auth.PlanType, Append);
        if (!string.IsNullOrEmpty(_acfType))
        {
            if (!auth.Ok)
            {
                var reason = string.IsNullOrEmpty(auth.Reason) ? "机型/计划不匹配" : auth.Reason;
                Append("机型预检未通过: " + reason + "（联飞可连，但认领/PIREP 会被服务端拒绝）");
                try { _lblAcf.ForeColor = System.Drawing.Color.Firebrick; } catch { }
            }
            else
            {
                Append("机型预检通过: " + _acfType + (auth.PlanType.Length > 0 ? " / 计划 " + auth.PlanType : "")
                    + (auth.AircraftReg.Length > 0 ? " · 平台机 " + auth.AircraftReg + (auth.AircraftName.Length > 0 ? "(" + auth.AircraftName + ")" : "") : ""));
                try { _lblAcf.ForeColor = System.Drawing.Color.Green; } catch { }
            }
        }
    }

    private void ShowLeg()
    {
        // Does nothing without a leg; marshals to the UI thread only when a handle exists.
        if (_leg is null) return;
        if (IsHandleCreated && InvokeRequired) { BeginInvoke(new Action(ShowLeg)); return; }
        _lblDispatch.Text = _leg.CompactSummary();
        // "released" shows green, "landed" steel blue, and any other status black.
        _lblDispatch.ForeColor = _leg.Status == "released" ? System.Drawing.Color.Green
            : _leg.Status == "landed" ? System.Drawing.Color.SteelBlue : System.Drawing.Color.Black;
    }

    /// <summary>
    /// Posts the PIREP synchronously on the calling thread, whether from the button or the loop
    /// tick. Fuel used is the leg's planned trip fuel, with 0 when that is not positive. A missing
    /// block-on time falls back to the current UTC time and a missing block-off becomes an empty
    /// string. On success the leg is marked landed so it cannot be filed again.
    /// </summary>
    private void SubmitPirep(bool manual)
    {
        if (_leg is null) { Append("没有签派单，无法提交 PIREP"); return; }
        if (_pirepSent) { Append("本航段 PIREP 已提交过"); return; }
        if (_pirepInFlight) return;
        _pirepInFlight = true;
        try
        {
            var flightMinutes = _track.FlightMinutes();
            var distance = _track.DistanceNm;
            var vs = _track.TouchdownFpm();
            var fuelUsed = _leg.TripFuelKg > 0d ? _leg.TripFuelKg : 0d;
            var blockFuel = _leg.BlockFuelKg;
            var offTime = _track.BlockOff?.ToString("yyyy-MM-dd HH:mm:ss") ?? "";
            var onTime = (_track.BlockOn ?? DateTime.UtcNow).ToString("yyyy-MM-dd HH:mm:ss");
            Append($"提交 PIREP: {_leg.FlightNo} {_leg.Dep}→{_leg.Arr} {flightMinutes}min / {fuelUsed:0}kg / {distance:0}NM / {vs}fpm");
            var ok = HubApi.PostPirep(_cfg, _ca, _leg, _cfg.Callsign, flightMinutes, fuelUsed, blockFuel, vs,
                distance, offTime, onTime, _acfType, _acfTail, Append);
            if (ok)
            {
                _pirepSent = true;
                _leg.Status = "landed";
                ShowLeg();
                Append("PIREP 已写回，机组小时数与排行榜已更新");
            }
            else Append("PIREP 提交失败（服务端拒绝或网络问题），可稍后手动重试");
        }
        finally
        {
            // Cleared in finally so a thrown post does not block later retries.
            _pirepInFlight = false;
        }
    }

    // ---------- 语音 ----------
    private async Task ConnectVoice()
    {
        // Any previous client is disconnected before a new one is created.
        _voice?.Disconnect();
        _lblVoice.Text = "语音: 检查该呼号是否已在线…";
        _lblVoice.ForeColor = System.Drawing.Color.DarkOrange;
        // 同一呼号只允许一个在线会话：先查语音服务器上该呼号已有的连接数，有则请用户确认。
        var online = await Task.Run(() => VoiceDirectory.CountOnline(_cfg, _ca, _cfg.Callsign, Append));
        if (online > 0)
        {
            var res = MessageBox.Show(
                $"呼号 {_cfg.Callsign} 已在语音服务器上有 {online} 条连接（可能在别的设备/别处登录）。\r\n\r\n" +
                "同一呼号只应有一条语音连接。\r\n如果那是你上一次没退干净，服务端大约 1-2 分钟后会自动清理，选“是”继续即可。\r\n\r\n是否继续连接语音？",
                "该呼号已在别处登录语音", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (res != DialogResult.Yes)
            {
                // 用户放弃：只标记语音状态，不动联飞/插件会话
                _lblVoice.Text = "语音: 该呼号已在别处登录语音";
                _lblVoice.ForeColor = System.Drawing.Color.Firebrick;
                return;
            }
            Append("用户选择继续连接语音（该呼号已有一处在线的记录）");
        }
        _lblVoice.Text = "语音: 申请 token…";
        _lblVoice.ForeColor = System.Drawing.Color.DarkOrange;
        var tokenError = "";
        // The token call reports its error through the out parameter; an empty or whitespace token
        // stops the connect.
        var audioToken = await Task.Run(() => HubApi.GetVoiceToken(_cfg, _ca, _cfg.Callsign, _cfg.Password, Append, out tokenError));
        if (string.IsNullOrWhiteSpace(audioToken))
        {
            _lblVoice.Text = "语音: 认证失败";
            _lblVoice.ForeColor = System.Drawing.Color.Firebrick;
            Append("语音 token 获取失败：" + (string.IsNullOrWhiteSpace(tokenError) ? "服务端未返回 token" : tokenError));
            return;
        }
        Append("语音 token 已签发（300 秒有效）");
        _lblVoice.Text = "语音: 连接中…";
        _lblVoice.ForeColor = System.Drawing.Color.DarkOrange;
        _voice = new MumbleClient(_cfg.ToVoiceConfig(), _ca, Append);
        if (!await _voice.ConnectAsync(audioToken))
        {
            _lblVoice.Text = "语音: 连接失败";
            _lblVoice.ForeColor = System.Drawing.Color.Firebrick;
            return;
        }
        // Polls readiness every 200 ms, at most 60 times, which is about 12 seconds.
        for (var i = 0; i < 60 && _voice is not null && !_voice.Ready; i++) await Task.Delay(200);
        // A rejected client means the server refused this name, and the user is told to sign out
        // elsewhere or wait.
        if (_voice is { Rejected: true })
        {
            _lblVoice.Text = "语音: 该呼号已在别处登录语音";
            _lblVoice.ForeColor = System.Drawing.Color.Firebrick;
            MessageBox.Show(_voice.LastError + "\r\n\r\n语音服务器同名只允许一个连接：先在别处退出，或等 1-2 分钟再试。",
                "语音昵称重复", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (_voice is { Ready: true })
        {
            _lblVoice.Text = $"语音: 在线 ({_cfg.Callsign}, session {_voice.Session})";
            _lblVoice.ForeColor = System.Drawing.Color.Green;
            // 等本机音频设备就绪，并把最终频道显示在语音栏里。
            await Task.Delay(1600);
            for (var i = 0; i < 20 && _voice is { Ready: true, AudioOk: false }; i++) await Task.Delay(100);
            if (_voice is { Ready: true } && _voice.CurrentChannel.Length > 0)
                _lblVoice.Text = "语音: " + _voice.CurrentChannel + (_voice.AudioOk ? " · F9 通话" : " · 音频未就绪");
            if (_voice is { Ready: true })
                Append(_voice.AudioOk
                    ? "语音已就绪：按住 F9 通话；单人自测按 Ctrl+Shift+T"
                    : "语音已连上但本机音频设备未打开：检查麦克风/扬声器是否被占用");
            // The optional test tone is sent only when the config enables it and audio opened.
            if (_cfg.VoiceTest && _voice is { AudioOk: true })
            {
                Append("语音自测：发送 1.5 秒 440Hz 测试音");
                _voice.Voice!.SendTestTone(1500);
            }
            // If a COM1 frequency arrived before voice was ready, the channel is matched to it
            // now.
            if (_voice is { Ready: true } && _voiceFreq is not null && _voiceFreq.LastFreq.Length > 0)
                await Guard("按当前频率落位", () => SwitchByFreq(_voiceFreq.LastFreq));
        }
        else
        {
            _lblVoice.Text = "语音: 握手超时";
            _lblVoice.ForeColor = System.Drawing.Color.Firebrick;
        }
    }

    // ---------- 测试 ----------
    private void TestTls()
    {
        foreach (var (h, p) in new[] { (_cfg.FsdHost, _cfg.FsdPort), (_cfg.VoiceHost, _cfg.VoicePort), (_cfg.HubHost, _cfg.HubPort), (_cfg.VoiceApiHost, _cfg.VoiceApiPort) })
        {
            try
            {
                TcpClient? tcp = null;
                var ssl = TlsUtil.Connect(h, p, saveCert: null, _ca, false, Append, ref tcp);
                Append($"TLS({h}:{p}) 通过: {ssl.SslProtocol} / {ssl.CipherAlgorithm}");
                // The SSL stream and the TCP client filled in through the ref parameter are both
                // released after logging the protocol and cipher.
                ssl.Dispose(); tcp.Close();
            }
            catch (Exception ex) { Append($"TLS({h}:{p}) 失败: {ex.Message}"); }
        }
    }

    // ---------- 小控件 ----------
    private Label AddLabel(string text, int left, int top, int width)
    {
        // Label helper with the fixed 26 px row height and left, middle alignment used across the
        // form.
        var lb = new Label { Text = text, Left = left, Top = top, Width = width, Height = 26, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        Controls.Add(lb);
        return lb;
    }

    private TextBox AddText(int left, int top, int width, string value, bool secret = false)
    {
        // Text box helper; secret boxes use the system password character.
        var t = new TextBox { Left = left, Top = top, Width = width, Text = value };
        if (secret) t.UseSystemPasswordChar = true;
        Controls.Add(t);
        return t;
    }

    private Button AddButton(string text, int left, int top, int width, int height)
    {
        var b = new Button { Text = text, Left = left, Top = top, Width = width, Height = height };
        Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Runs an async action and turns any exception into a crash.log entry (UTF-8 without BOM, UTC
    /// timestamp, tag, full exception, 60-dash separator) plus a log line. A failure to write the
    /// file is ignored.
    /// </summary>
    private async Task Guard(string tag, Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex)
        {
            try { File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "crash.log"), $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z] {tag}\r\n{ex}\r\n{new string('-', 60)}\r\n", new System.Text.UTF8Encoding(false)); } catch { }
            Append(tag + "异常: " + ex.Message);
        }
    }

    private void Append(string msg)
    {
        // appenders are called from network threads; marshal to UI thread
        if (InvokeRequired) { BeginInvoke(new Action<string>(Append), msg); return; }
        // Each line is shown with an HH:mm:ss UTC stamp and appended to pilot_client.log with the
        // full date.
        _txtLog.AppendText($"[{DateTime.UtcNow:HH:mm:ss}Z] {msg}\r\n");
        try { lock (_logLock) File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "pilot_client.log"), $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z] {msg}\r\n", System.Text.Encoding.UTF8); } catch { }
    }

    /// <summary>
    /// Static, so every writer to pilot_client.log in the process shares one lock.
    /// </summary>
    private static readonly object _logLock = new();

    /// <summary>
    /// Matches the low-level keyboard hook procedure signature that SetWindowsHookEx expects.
    /// </summary>
    private delegate IntPtr LowLevelKeyboardProc(int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Only the hook path uses this constant; the in-window fallback compares Keys.F9 separately,
    /// so a different PTT key needs changing in both places.
    /// </summary>
    private const int VkPtt = 0x78; // F9
    [DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern IntPtr SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, uint dwThreadId);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(IntPtr hhk);
    [DllImport("user32.dll")]
    private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Zero means no global hook is installed, which enables the form-level F9 fallback.
    /// </summary>
    private IntPtr _pttHook;
    private LowLevelKeyboardProc? _pttProc;
    /// <summary>
    /// Shared by the hook and the fallback so a held key starts and stops talking exactly once.
    /// </summary>
    private bool _pttDown;

    /// <summary>
    /// The only toolbox window; OpenToolbox reuses it while it is not disposed.
    /// </summary>
    private ToolboxForm? _toolbox;

    /// <summary>
    /// Stops both timers and the frequency listener first, then disconnects voice and stops the
    /// bridge, before the base closing logic runs.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        try { _loop?.Stop(); } catch { }
        try { _pingTimer?.Stop(); } catch { }
        try { _voiceFreq?.Stop(); } catch { }
        try { _voice?.Disconnect(); } catch { }
        try { _bridge?.Stop(); } catch { }
        base.OnFormClosing(e);
    }
}
