/*
 * Starts the desktop client, keeps its settings and relays a local plugin connection to the
 * network server over TLS. Config reads and writes an ini beside the executable; server endpoints
 * are fixed constants, and only account details and preferences come from the file. BridgeServer
 * accepts loopback connections, opens one TLS upstream per connection and runs two pumps: plugin
 * lines are inspected and rewritten, server bytes are forwarded raw while a copy is split into
 * lines. Callbacks report aircraft, login and server lines, and a built flight-plan line is sent
 * upstream, guarded by a shared flag, either after the first $TM or five seconds after the login
 * line.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Rentatra.Client.Shared;

namespace PilotClient;

internal static class Program
{
    /// <summary>
    /// Windows Forms requires the UI thread to run in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // Run blocks until the main form closes.
        Application.Run(new MainForm());
    }
}

/// <summary>飞行员客户端配置（server/pilot_client.ini）。</summary>
public class Config
{
    // 联飞入口与语音入口都是生产基础设施，固定内置：这是包版陪飞端，不让飞行员碰网络配置。
    public const string BuiltinFsdHost = "fsd.rentatra.com";
    public const int BuiltinFsdPort = 6810;
    public const string BuiltinVoiceHost = "voice.rentatra.com";
    public const int BuiltinVoicePort = 64738;
    // 签派/PIREP 业务入口走 HTTPS 443。
    public const string BuiltinHubHost = "hub.rentatra.com";
    public const int BuiltinHubPort = 443;
    public const string BuiltinVoiceApiHost = "map.rentatra.com";
    public const int BuiltinVoiceApiPort = 443;
    public const int BuiltinVoiceFreqPort = 6812;

    /// <summary>
    /// These fields are readonly and copied from the constants, and Load reads no key for them, so
    /// every instance uses the built-in servers.
    /// </summary>
    public readonly string FsdHost = BuiltinFsdHost;
    public readonly int FsdPort = BuiltinFsdPort;
    public readonly string VoiceHost = BuiltinVoiceHost;
    public readonly int VoicePort = BuiltinVoicePort;
    public readonly string HubHost = BuiltinHubHost;
    public readonly int HubPort = BuiltinHubPort;
    public readonly string VoiceApiHost = BuiltinVoiceApiHost;
    public readonly int VoiceApiPort = BuiltinVoiceApiPort;
    public readonly int VoiceFreqPort = BuiltinVoiceFreqPort;
    /// <summary>
    /// The fields below keep these defaults when the file lacks their key; Rating and Sim also keep
    /// them when the value is not an integer.
    /// </summary>
    public string Callsign = "";
    public string Cid = "";
    public string Password = "";
    public string RealName = "Rentatra Pilot";
    public int Rating = 3;
    public int Sim = 1;
    public bool AutoFillFp = true;
    public bool AutoPirep = true;
    public bool VoiceAuto = true;
    public bool VoiceTest;

    public static string IniPath()
    {
        // The ini sits beside the executable, so each installation keeps its own account and
        // preferences.
        return Path.Combine(AppContext.BaseDirectory, "pilot_client.ini");
    }

    public static Config Load()
    {
        var c = new Config();
        var ini = IniPath();
        // A missing file returns all defaults, including an empty callsign and password.
        if (!File.Exists(ini)) return c;
        string? enc = null;
        foreach (var raw in File.ReadAllLines(ini, Encoding.UTF8))
        {
            var line = raw.Trim();
            // Lines are trimmed first, so indented comments and headers are skipped too; section
            // names are ignored, so keys from any section apply.
            if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("[")) continue;
            var eq = line.IndexOf('=');
            // eq <= 0 skips lines with no '=' and lines starting with it; only the first '='
            // splits, so a value may contain more. Keys are case-insensitive, unknown keys are
            // ignored and a repeated key's last value wins.
            if (eq <= 0) continue;
            var k = line[..eq].Trim().ToLowerInvariant();
            var v = line[(eq + 1)..].Trim();
            switch (k)
            {
                case "callsign": c.Callsign = v; break;
                case "cid": c.Cid = v; break;
                case "password":
                    // The plain password is kept only if no password_dpapi line came before it; if
                    // one comes after, the decryption step below replaces it.
                    if (string.IsNullOrEmpty(enc)) c.Password = v; // 迁移只读，下一次保存写 DPAPI
                    break;
                case "password_dpapi": enc = v; break;
                case "realname": c.RealName = v; break;
                case "rating": c.Rating = int.TryParse(v, out var r) ? r : c.Rating; break;
                case "sim": c.Sim = int.TryParse(v, out var s) ? s : c.Sim; break;
                // Any value other than exactly "0" means true, so "false" or an empty value turns
                // the option on.
                case "auto_fill_fp": c.AutoFillFp = v != "0"; break;
                case "auto_pirep": c.AutoPirep = v != "0"; break;
                case "voice_auto": c.VoiceAuto = v != "0"; break;
                case "voice_test": c.VoiceTest = v != "0"; break;
            }
        }
        // DPAPI 优先于旧明文。
        if (!string.IsNullOrEmpty(enc))
        {
            // If decryption yields nothing, a plain password read from the file stays in effect.
            var plain = Dpapi.Unprotect(enc);
            if (!string.IsNullOrEmpty(plain)) c.Password = plain;
        }
        // An empty CID falls back to the callsign, and Save writes the same fallback.
        if (string.IsNullOrEmpty(c.Cid)) c.Cid = c.Callsign;
        return c;
    }

    public void Save()
    {
        // The whole file is rebuilt from the fields, so unknown keys and hand-written lines in it
        // are lost.
        var sb = new StringBuilder();
        sb.AppendLine("[pilot_client]");
        sb.AppendLine("; 服务器地址已内置在程序里，本文件只保存帐号与本机偏好");
        sb.AppendLine("callsign=" + Callsign);
        sb.AppendLine("cid=" + (string.IsNullOrEmpty(Cid) ? Callsign : Cid));
        // If Protect throws or returns an empty string, the password is written as plain text
        // under the key Load still reads.
        var enc = "";
        try
        {
            enc = Dpapi.Protect(Password);          // 密钥环：Windows DPAPI 加密落盘
        }
        catch
        {
            /* 非 Windows 或受限环境：回退明文 */
        }
        if (!string.IsNullOrEmpty(enc)) sb.AppendLine("password_dpapi=" + enc);
        else sb.AppendLine("password=" + Password);
        sb.AppendLine("realname=" + RealName);
        sb.AppendLine("rating=" + Rating);
        sb.AppendLine("sim=" + Sim);
        sb.AppendLine("auto_fill_fp=" + (AutoFillFp ? "1" : "0"));
        sb.AppendLine("auto_pirep=" + (AutoPirep ? "1" : "0"));
        sb.AppendLine("voice_auto=" + (VoiceAuto ? "1" : "0"));
        sb.AppendLine("voice_test=" + (VoiceTest ? "1" : "0"));
        // A write failure is not caught here and reaches the caller.
        File.WriteAllText(IniPath(), sb.ToString(), new UTF8Encoding(false));
    }

    public VoiceConfig ToVoiceConfig()
    {
        // Only the voice endpoint goes into the voice settings, together with the account callsign
        // and password.
        return new VoiceConfig { VoiceHost = VoiceHost, VoicePort = VoicePort, Callsign = Callsign, Password = Password };
    }

    public static string BuiltinSummary()
    {
        return $"联飞 {BuiltinFsdHost}:{BuiltinFsdPort} · 语音 {BuiltinVoiceHost}:{BuiltinVoicePort} · 业务 {BuiltinHubHost}";
    }

}

/// <summary>
/// 打包桥接：监听 127.0.0.1:6811，把插件的明文连接接到上游联飞（FSD）的 TLS，透传两边的报文。
/// 插件侧按行拆分（记录机型与登录呼号），上游侧原样转发并摘取关键报文。
/// </summary>
public class BridgeServer
{
    private readonly Config _cfg;
    private readonly X509Certificate2Collection _ca;
    private readonly Action<string> _log;
    private TcpListener? _listener;
    /// <summary>
    /// Read by the accept and pump threads, hence volatile; Stop clears it to end the accept loop.
    /// </summary>
    private volatile bool _running;
    private Thread? _accept;
    /// <summary>
    /// Only numbers channels for log tags; Interlocked keeps numbers unique across channel threads.
    /// </summary>
    private int _clients;
    /// <summary>
    /// The most recent channel's TLS stream; Connected reports whether it is set, and the $TM path
    /// writes the plan to it.
    /// </summary>
    private volatile SslStream? _activeSsl;
    private volatile bool _fpSent; // 本会话是否已自动填飞行计划（避免 $TM 与登录行兜底各发一次）
    /// <summary>
    /// Milliseconds spent inside the last channel's TlsUtil.Connect call.
    /// </summary>
    private volatile int _latencyMs;
    /// <summary>
    /// Set when a $TM arrives while no plan has been sent; cleared by Stop, at each channel start
    /// and at each channel close.
    /// </summary>
    private volatile bool _fsdAuthenticated;

    public bool Running => _running;
    public int LatencyMs => _latencyMs;
    public bool Connected => _activeSsl != null;
    public bool FsdAuthenticated => _fsdAuthenticated;

    /// <summary>插件侧接入回调（接入线程，建 TLS 上游之前调用）。</summary>
    public Action? OnClientConnected { get; set; }

    /// <summary>插件侧声明的呼号（#AP 的 from 字段，长度 3..16）。</summary>
    public string? PluginCallsign { get; private set; }

    /// <summary>插件侧呼号声明回调（后台线程）：(呼号, 口令)。</summary>
    public Action<string, string>? OnPluginAuth { get; set; }

    /// <summary>报文上送回调（后台线程，#AP 口令已遮掉）：判读服务端
    /// 接受/拒绝本机登录。</summary>
    public Action<string>? OnUpstreamLine { get; set; }

    /// <summary>插件侧机型回调（后台线程）：(机型, 附加字段)。</summary>
    public Action<string, string>? OnAircraftInfo { get; set; }

    /// <summary>生成待注入的 $FP 报文；返回 null 或空 = 本次无计划。</summary>
    public Func<string?>? BuildFpLine { get; set; }

    /// <summary>
    /// Holds the port passed to Start and is used only in log lines.
    /// </summary>
    public int ListenPort { get; private set; } = 6811;

    public BridgeServer(Config cfg, X509Certificate2Collection ca, Action<string> log)
    {
        _cfg = cfg;
        _ca = ca;
        _log = log;
    }

    public bool Start(int port = 6811)
    {
        // Stopping first means a second Start closes the old listener and clears the session flags
        // before binding again.
        Stop();
        ListenPort = port;
        try
        {
            // Bound to loopback only, so only processes on this machine can connect.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            // Set only after the listener starts; a bind failure such as a port in use leaves it
            // false and returns false.
            _running = true;
            _accept = new Thread(AcceptLoop) { IsBackground = true };
            _accept.Start();
            _log($"桥接已监听 127.0.0.1:{port} → {_cfg.FsdHost}:{_cfg.FsdPort}（TLS）");
            return true;
        }
        catch (Exception e)
        {
            _log("桥接启动失败: " + e.Message);
            return false;
        }
    }

    public void Stop()
    {
        // Clearing the flag before stopping the listener makes the blocked accept throw and
        // AcceptLoop exit instead of retrying.
        _running = false;
        try
        {
            _listener?.Stop();
        }
        catch
        {
            /* ignore */
        }

        _listener = null;
        // Only the newest channel's TLS stream is disposed here; its pumps' reads then fail and
        // Handle's cleanup closes the rest.
        var s = _activeSsl;
        _activeSsl = null;
        _fsdAuthenticated = false;
        _fpSent = false;
        if (s != null)
            try
            {
                s.Dispose();
            }
            catch
            {
                /* ignore */
            }
    }

    private void AcceptLoop()
    {
        while (_running)
        {
            TcpClient? client = null;
            try
            {
                // Accept errors while running are retried after 200 ms so a transient failure does
                // not end listening.
                client = _listener!.AcceptTcpClient();
            }
            catch
            {
                if (!_running) break;
                Thread.Sleep(200);
                continue;
            }

            // Each connection gets its own background thread and its own upstream, so several
            // plugin connections can run at once without keeping the process alive.
            new Thread(() => Handle(client)) { IsBackground = true }.Start();
        }
    }

    private void Handle(TcpClient client)
    {
        var tag = $"插件#{Interlocked.Increment(ref _clients)}";
        TcpClient? up = null;
        SslStream? ssl = null;
        try
        {
            try
            {
                OnClientConnected?.Invoke();
            }
            catch
            {
                /* 接入回调失败不得阻断桥接 */
            }

            _log($"{tag} 接入 127.0.0.1:{ListenPort}，正在建 TLS 上游 → {_cfg.FsdHost}:{_cfg.FsdPort}");
            // NoDelay sends short protocol lines at once instead of batching them.
            client.NoDelay = true;
            // TLS 失败只关本通道，监听继续，插件可重连重试。
            var swConnect = Stopwatch.StartNew();
            ssl = TlsUtil.Connect(
                _cfg.FsdHost, _cfg.FsdPort, null, _ca, false, _log, ref up);
            swConnect.Stop();
            // The measured time covers the whole Connect call and becomes LatencyMs.
            _latencyMs = (int)swConnect.ElapsedMilliseconds;
            _log($"{tag} 上游 TLS 建立: {ssl.SslProtocol} / {ssl.CipherAlgorithm} / 延时 {_latencyMs} ms");
            // The stream is published and the session flags reset before the pumps start, so a $TM
            // on this channel can trigger a plan.
            _activeSsl = ssl;
            _fpSent = false;
            _fsdAuthenticated = false;

            var cStream = client.GetStream();
            var tasks = new Task[2];
            // Plugin-to-server pump: line-split and written under _sslWriteLock, so forwarded
            // lines and injected plans never interleave on the TLS stream; this stream is also the
            // fallback injection target.
            tasks[0] = Task.Run(() => Pump(cStream, ssl, tag + " 上", true, false, _sslWriteLock, ssl));
            // Server-to-plugin pump: raw bytes with no lock, since only this pump writes to the
            // plugin socket.
            tasks[1] = Task.Run(() => Pump(ssl, cStream, tag + " 下", true, true, null));
            // When either direction ends, cleanup closes both sides, which makes the other pump's
            // read fail and its task end.
            Task.WaitAny(tasks);
        }
        catch (Exception e)
        {
            _log($"{tag} 异常: {e.Message}");
        }
        finally
        {
            try
            {
                ssl?.Dispose();
            }
            catch
            {
                /* ignore */
            }

            try
            {
                up?.Close();
            }
            catch
            {
                /* ignore */
            }

            try
            {
                client.Close();
            }
            catch
            {
                /* ignore */
            }

            // Compared by reference so a channel closing after a newer one opened leaves the newer
            // stream in place.
            if (ReferenceEquals(_activeSsl, ssl)) _activeSsl = null;
            _fsdAuthenticated = false;
            _log($"{tag} 通道关闭");
        }
    }

    private readonly object _sslWriteLock = new();

    private void Pump(Stream from, Stream to, string dir, bool tapLines, bool isDown, object? writeLock,
        SslStream? injectTarget = null)
    {
        var buf = new byte[4096];
        // Holds decoded text after the last newline between reads.
        var acc = new StringBuilder();
        // One decoder per stream keeps a UTF-8 character that is split across two reads whole.
        var utf8 = Encoding.UTF8.GetDecoder();
        // Sized for the worst case of one character per byte.
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
        while (_running || from != null)
        {
            int n;
            try
            {
                n = from.Read(buf, 0, buf.Length);
            }
            catch
            {
                break;
            }

            // Zero bytes means the peer closed its side, which ends the pump.
            if (n <= 0) break;

            if (tapLines && !isDown)
            {
                // 插件侧报文按行拆分：#ACF 机型行只在本地处理，#AP 登录行记下呼号后照常转发。
                acc.Append(chars, 0, utf8.GetChars(buf, 0, n, chars, 0));
                // Past 16384 characters without a newline only the last 8192 are kept, so the
                // buffer cannot grow without bound; the dropped head is never forwarded.
                if (acc.Length > 16384) acc.Remove(0, acc.Length - 8192);
                while (true)
                {
                    // Complete lines are taken one at a time; a trailing partial line waits in acc
                    // for a later read, so plugin bytes reach the server only line by line.
                    var idx = acc.ToString().IndexOf('\n');
                    if (idx < 0) break;
                    var line = acc.ToString(0, idx).TrimEnd('\r');
                    acc.Remove(0, idx + 1);
                    if (line.Length == 0) continue;
                    if (line.StartsWith("#ACF", StringComparison.Ordinal)) // 插件机型行：不转发上游
                    {
                        try
                        {
                            // Format #ACF:type:tail, both upper-cased. An empty type is not
                            // reported, but the line is still withheld from upstream.
                            var p = line.Split(':');
                            // Example: "#ACF:b738:abc" reports type "B738" and tail "ABC".
                            var t = p.Length > 1 ? p[1].Trim().ToUpperInvariant() : "";
                            var tail = p.Length > 2 ? p[2].Trim().ToUpperInvariant() : "";
                            if (!string.IsNullOrEmpty(t)) OnAircraftInfo?.Invoke(t, tail);
                            _log($"{dir} XP 机型 {t} / {tail}");
                        }
                        catch
                        {
                            /* ignore */
                        }

                        continue;
                    }
                    else
                    {
                        try
                        {
                            OnUpstreamLine?.Invoke(SafeLogLine(line)); // #AP 带密码：脱敏后才上送
                        }
                        catch
                        {
                            /* ignore */
                        }

                        if (line.StartsWith("#AP", StringComparison.Ordinal))
                        {
                            // 插件 #AP 的 from 字段即已声明呼号：记下来联动 UI。
                            try
                            {
                                // Example: "#APABC123:SRV:100:pw:1" gives declared callsign
                                // "ABC123" and password "pw".
                                var fields = line.Substring(3).Split(':');
                                if (fields.Length >= 4)
                                {
                                    var decl = fields[0].Trim().ToUpperInvariant();
                                    var decPass = fields[3].Trim(); // 插件明文口令，只进 UI，不落日志
                                    if (decl.Length >= 3 && decl.Length <= 16)
                                    {
                                        PluginCallsign = decl;
                                        try
                                        {
                                            OnPluginAuth?.Invoke(decl, decPass);
                                        }
                                        catch
                                        {
                                            /* ignore */
                                        }
                                    }
                                }
                            }
                            catch
                            {
                                /* ignore */
                            }

                            // 登录行到达后延时补填飞行计划（$TM 未触发时的兜底）。
                        }

                        // Each login line schedules the five-second fallback, which sends a plan
                        // only if none has been sent by then.
                        if (line.StartsWith("#AP", StringComparison.Ordinal) && injectTarget != null)
                            InjectPlanLater(injectTarget, writeLock!, line);
                    }

                    try
                    {
                        // Lines are re-terminated with CRLF whatever ending the plugin used; a
                        // failed write ends the pump.
                        var o = Encoding.UTF8.GetBytes(line + "\r\n");
                        if (writeLock != null)
                            lock (writeLock)
                            {
                                to.Write(o, 0, o.Length);
                                to.Flush();
                            }
                        else
                        {
                            to.Write(o, 0, o.Length);
                            to.Flush();
                        }
                    }
                    catch
                    {
                        return;
                    }
                }
            }
            else if (tapLines)
            {
                // 上游 FSD UTF-8 行：对 $ER/$TM/$FP 输出摘要到活动日志（拼行后再匹配）
                TapLines(acc, chars, utf8.GetChars(buf, 0, n, chars, 0), isDown, injectTarget, writeLock, dir);
                // The raw bytes, not the decoded text, are forwarded, so server data reaches the
                // plugin unchanged even when a read ends mid-line.
                try
                {
                    if (writeLock != null)
                        lock (writeLock)
                        {
                            to.Write(buf, 0, n);
                            to.Flush();
                        }
                    else
                    {
                        to.Write(buf, 0, n);
                        to.Flush();
                    }
                }
                catch
                {
                    break;
                }
            }
            else
            {
                // Plain byte copy with no inspection.
                try
                {
                    if (writeLock != null)
                        lock (writeLock)
                        {
                            to.Write(buf, 0, n);
                            to.Flush();
                        }
                    else
                    {
                        to.Write(buf, 0, n);
                        to.Flush();
                    }
                }
                catch
                {
                    break;
                }
            }
        }
    }

    /// <summary>日志用：#AP 的口令字段必须遮掉（日志文件/上送摘要不得有密码）。</summary>
    private static string SafeLogLine(string line)
    {
        if (!line.StartsWith("#AP", StringComparison.Ordinal)) return line;
        var p = line.Split(':');
        // Example: "#APABC:SRV:100:pw:1" becomes "#APABC:SRV:100:******:1"; lines with fewer than
        // four colon-separated fields come back unchanged.
        if (p.Length >= 4) p[3] = "******";
        return string.Join(":", p);
    }

    /// <summary>
    /// Splits server text, decoded by the caller's stream decoder, into lines for inspection only.
    /// The caller forwards the raw bytes unchanged whether or not a line is complete.
    /// </summary>
    private void TapLines(StringBuilder acc, char[] text, int n, bool isDown, SslStream? injectTarget, object? writeLock, string dir)
    {
        acc.Append(text, 0, n);
        // Past 8192 characters only the last 4096 are kept; forwarding is unaffected because the
        // caller sends raw bytes.
        if (acc.Length > 8192) acc.Remove(0, acc.Length - 4096);
        while (true)
        {
            var idx = acc.ToString().IndexOf('\n');
            if (idx < 0) break;
            var line = acc.ToString(0, idx).TrimEnd('\r');
            acc.Remove(0, idx + 1);
            if (line.Length == 0) continue;
            if (isDown)
            {
                // 上游关键报文原文上送判读
                if (line.StartsWith("$ER", StringComparison.Ordinal) ||
                    line.StartsWith("$FP", StringComparison.Ordinal) ||
                    line.StartsWith("$TM", StringComparison.Ordinal) ||
                    line.StartsWith("#TM", StringComparison.Ordinal)) // 文本消息 #TM
                    try
                    {
                        // Only these four prefixes are reported, with "<< " marking
                        // server-originated text.
                        OnUpstreamLine?.Invoke("<< " + line); // 判读用原文
                    }
                    catch
                    {
                        /* ignore */
                    }

                // Only the first $TM of a session triggers injection, because InjectPlanNow sets
                // _fpSent before anything else. The check holds the write lock, as the 5 s
                // fallback's does, so only one of the two sends a plan.
                if (line.StartsWith("$TM", StringComparison.Ordinal))
                    lock (_sslWriteLock)
                    if (!_fpSent) // $TM 即登录成功
                    {
                        // InjectPlanNow runs while the write lock is held, but its actual write
                        // happens later on another task, which takes the lock then.
                        _fsdAuthenticated = true;
                        var c = _activeSsl;
                        if (c != null) InjectPlanNow(c, _sslWriteLock, "登录成功($TM)");
                    }
            }
            else
            {
                // #AP 带登录口令，上送前必须遮掉
                try
                {
                    OnUpstreamLine?.Invoke(SafeLogLine(line));
                } catch { }
                if (line.StartsWith("#AP", StringComparison.Ordinal))
                    if (injectTarget != null)
                        InjectPlanLater(injectTarget, writeLock!, line);
            }
        }
    }

    /// <summary>
    /// 登录成功（$TM）后立即生成飞行计划，稍候 400ms 注入上游。
    /// </summary>
    private void InjectPlanNow(SslStream target, object writeLock, string why)
    {
        // The flag is set before any check, so a missing builder, a builder exception or an empty
        // plan also stop the fallback from sending one later.
        _fpSent = true;
        var builder = BuildFpLine;
        if (builder == null)
        {
            _log("未取到自动填充开关，跳过 $FP");
            return;
        }

        string? fp;
        try
        {
            fp = builder();
        }
        catch (Exception e)
        {
            _log("生成 $FP 失败: " + e.Message);
            return;
        }

        if (string.IsNullOrEmpty(fp))
        {
            _log("签派单为空，跳过自动 $FP");
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // The 400 ms wait runs outside the lock, so forwarded lines keep flowing while the
                // plan waits.
                await Task.Delay(400);
                var bytes = Encoding.UTF8.GetBytes(fp + "\r\n");
                lock (writeLock)
                {
                    target.Write(bytes, 0, bytes.Length);
                    target.Flush();
                }

                _log("已自动填飞行计划（" + why + "）: " + fp);
            }
            catch (Exception e)
            {
                _log("注入 $FP 失败: " + e.Message);
            }
        });
    }

    /// <summary>
    /// 登录行兜底：5 秒后仍未填飞行计划则补填一次。
    /// </summary>
    private void InjectPlanLater(SslStream target, object writeLock, string loginLine)
    {
        // Without a builder no fallback task is started.
        var builder = BuildFpLine;
        if (builder == null) return;
        // The log callsign is the text between "#AP" and the first ':', so "#APABC123:SRV" gives
        // "ABC123".
        var cs = loginLine.Length > 3 ? loginLine.Substring(3).Split(':')[0] : "";

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(5000);
                // This early check only skips building a plan that is no longer needed; the check
                // under the lock decides.
                if (_fpSent) return;
                var fp = builder();
                // An empty plan leaves _fpSent false, so a later $TM can still send one.
                if (string.IsNullOrEmpty(fp))
                {
                    _log("签派单为空，跳过自动 $FP");
                    return;
                }

                var bytes = Encoding.UTF8.GetBytes(fp + "\r\n");
                lock (writeLock)
                {
                    // Checked again under the lock the $TM path holds, since a $TM may have sent
                    // its plan while this one was built.
                    if (_fpSent) return;
                    _fpSent = true;
                    target.Write(bytes, 0, bytes.Length);
                    target.Flush();
                }

                _log("已为 " + cs + " 补填飞行计划: " + fp);
            }
            catch (Exception e)
            {
                // Builder exceptions and write failures land here and are only logged.
                _log("注入 $FP 失败: " + e.Message);
            }
        });
    }
}
