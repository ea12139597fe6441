/*
 * Logs a pilot into an FSD server over TLS and reports whether the server accepted the login.
 * ConnectAsync opens the stream, sends the #AP line and starts ReadLoop in the background.
 * ReadLoop splits incoming bytes into lines and hands each one to ClassifyServerLine.
 * ClassifyServerLine completes the shared _authResult with true on #TM or false on $ER.
 * AuthenticateAsync waits for that result against a timeout and then disconnects, while the
 * volatile _running flag tells the read loop when to stop.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Rentatra.Client.Shared;

namespace PilotClient;

/// <summary>飞控 FSD 客户端 — 复用 TLS，独立于通信 fsd.cs。</summary>
public class FsdClient
{
    private readonly Config _cfg;
    private readonly X509Certificate2Collection _ca;
    private readonly Action<string> _log;
    private TcpClient? _tcp;
    private SslStream? _ssl;
    private volatile bool _running;
    private Task? _loop;

    public bool Connected => _running;
    public string LastError { get; private set; } = "";
    public string? LastServer { get; private set; }
    /// <summary>呼号已被占用（$ER …Callsign in use…）。</summary>
    public bool AlreadyOnline { get; private set; }
    /// <summary>联飞允许登录（FSD 服务器认可呼号/CID/口令）。</summary>
    public bool LoginAccepted { get; private set; }

    /// <summary>
    /// Continuations run asynchronously, so completing this from the read-loop thread does not run
    /// the waiting AuthenticateAsync code inline on that thread. Only the first TrySetResult takes
    /// effect.
    /// </summary>
    private TaskCompletionSource<bool> _authResult =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public FsdClient(Config cfg, X509Certificate2Collection ca, Action<string> log)
    {
        _cfg = cfg; _ca = ca; _log = log;
    }

    /// <summary>
    /// No await occurs here, so this returns true as soon as the login line is written. Whether the
    /// server accepts the login is learned later, through _authResult.
    /// </summary>
    public async Task<bool> ConnectAsync()
    {
        try
        {
            LoginAccepted = false;
            LastError = "";
            AlreadyOnline = false;
            // A fresh completion source for each attempt stops a result set during an earlier
            // connection from deciding this one.
            _authResult = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _log($"FSD 连接 {_cfg.FsdHost}:{_cfg.FsdPort} (TLS)");

            _ssl = TlsUtil.Connect(_cfg.FsdHost, _cfg.FsdPort, null, _ca, false, _log, ref _tcp);
            _log($"TLS 握手完成: {_ssl.SslProtocol} / {_ssl.CipherAlgorithm}");

            var callsign = _cfg.Callsign;
            var cid      = string.IsNullOrEmpty(_cfg.Cid) ? callsign : _cfg.Cid;
            var login    = $"#AP{callsign}::{cid}:{_cfg.Password}:{_cfg.Rating}:9:{_cfg.Sim}:{_cfg.RealName}";
            Send(login);
            _log($"登录已发送: 呼号 {callsign} / CID {cid} / 口令 ******");

            // The flag must be true before the loop starts, because ReadLoop stops as soon as it
            // sees it false.
            _running = true;
            _loop = Task.Run(ReadLoop);
            return true;
        }
        catch (Exception ex)
        {
            _log($"FSD 连接失败: {ex.Message}");
            Disconnect();
            return false;
        }
    }

    public void Send(string line)
    {
        if (_ssl == null) return;
        try
        {
            var bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            _ssl.Write(bytes, 0, bytes.Length);
        }
        catch (Exception ex) { _log("发送失败: " + ex.Message); }
    }

    /// <summary>
    /// 连接并等待服务器认可呼号/口令。
    /// 成功：收到 #TM（第二段为服务端确认呼号）。
    /// 失败：$ER 呼号占用 / 口令错误 / 连接关闭；超时视为失败。
    /// </summary>
    public async Task<bool> AuthenticateAsync(int timeoutMs = 8000)
    {
        if (!await ConnectAsync())
        {
            if (string.IsNullOrEmpty(LastError))
                LastError = "无法连接联飞服务器";
            return false;
        }

        var authTask = _authResult.Task;
        // The wait is never shorter than 2000 ms, so a timeoutMs of 500 still waits 2000 ms.
        var delay = Task.Delay(Math.Max(2000, timeoutMs));
        var winner = await Task.WhenAny(authTask, delay);
        // Success needs the auth task to finish first and to carry true. A dropped connection or
        // any $ER line finishes it with false before the timeout.
        bool ok = winner == authTask && await authTask;

        if (winner != authTask)
        {
            LastError = "联飞服务器认证超时（未收到 #TM 或 $ER）";
            _log("!! " + LastError);
        }

        try { Disconnect(); } catch { }
        return ok;
    }

    private void ReadLoop()
    {
        var buf = new byte[4096];
        string acc = "";
        // One decoder for the stream keeps a UTF-8 character that is split across two reads whole.
        var utf8 = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];
        try
        {
            while (_running)
            {
                int n = _ssl!.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                acc += new string(chars, 0, utf8.GetChars(buf, 0, n, chars, 0));
                while (true)
                {
                    // Each complete line is cut from acc with any trailing carriage return
                    // removed. Text after the last newline waits in acc for the next read.
                    int i = acc.IndexOf('\n');
                    if (i < 0) break;
                    var line = acc.Substring(0, i).TrimEnd('\r');
                    acc = acc.Substring(i + 1);
                    if (line.Length > 0) _log("<< " + line);
                    ClassifyServerLine(line);
                }
            }
        }
        catch (Exception ex) { _log("读取中断: " + ex.Message); }
        // After end of stream or a read error, the auth result is set to false. This has no effect
        // if #TM already set it to true.
        _running = false;
        _authResult?.TrySetResult(false);
        _log("FSD 连接已断开");
    }

    /// <summary>解析服务器行，判定登录是否被接受 / 是否呼号被占 / 是否被拒绝。</summary>
    private void ClassifyServerLine(string line)
    {
        // 联飞认证成功：第二段 = 服务端确认的规范化呼号
        if (line.StartsWith("#TM", StringComparison.OrdinalIgnoreCase))
        {
            var tmParts = line.Split(':');
            if (tmParts.Length >= 2 && !string.IsNullOrWhiteSpace(tmParts[1]))
            {
                // The server's callsign is upper-cased, so "#TMx:abc123:..." gives ABC123. If it
                // differs from the configured callsign, it replaces both Callsign and Cid in the
                // config, and a failed save is ignored.
                var confirmed = tmParts[1].Trim().ToUpperInvariant();
                if (!string.Equals(_cfg.Callsign, confirmed, StringComparison.OrdinalIgnoreCase))
                {
                    _cfg.Callsign = confirmed;
                    _cfg.Cid = confirmed;
                    try { _cfg.Save(); } catch { }
                    _log($"FSD 认证呼号已更新: {confirmed}");
                }
            }
            LoginAccepted = true; LastError = "";
            _authResult?.TrySetResult(true);
            _log($"!! FSD 认证通过: {line}");
            return;
        }

        if (!line.StartsWith("$ER", StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            // $ER 格式: $ER<dest>:<src>:<err_code>:<description>
            var parts = line.Split(':');
            // Split always returns at least one element, so desc is the text after the last colon.
            var desc  = parts.Length > 0 ? parts[parts.Length - 1] : line;

            // The branches are tested in order, so a description that mentions both an in-use
            // callsign and a password counts as in use. Only this branch sets AlreadyOnline.
            if (desc.IndexOf("Callsign in use", StringComparison.OrdinalIgnoreCase) >= 0
                || (desc.IndexOf("callsign", StringComparison.OrdinalIgnoreCase) >= 0
                    && desc.IndexOf("in use", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                AlreadyOnline = true;
                LastError = $"呼号 {_cfg.Callsign} 已在其他地方登录，请先在那边断开（同一呼号只允许一条连接）";
                _log("!! " + LastError);
                return; // _authResult 由 finally 置 false
            }
            else if (desc.IndexOf("Invalid CID", StringComparison.OrdinalIgnoreCase) >= 0
                     || desc.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                LastError = "呼号或联飞口令不正确";
                _log("!! " + LastError);
                return;
            }
            else if (desc.IndexOf("suspended", StringComparison.OrdinalIgnoreCase) >= 0
                     || desc.IndexOf("banned", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                LastError = "账号被暂停或封禁，请联系 VA 管理员";
                _log("!! " + LastError);
                return;
            }
            else
            {
                LastError = "服务端拒绝: " + desc;
                _log("!! " + LastError);
                return;
            }
        }
        finally
        {
            _authResult?.TrySetResult(false);
        }
    }

    public void Disconnect()
    {
        _running = false;
        // #DP is sent before the stream is disposed, because Send does nothing once _ssl is null.
        // Each step has its own try, so one failure does not skip the rest.
        try { if (_cfg != null) Send("#DP" + _cfg.Callsign); } catch { }
        try { _ssl?.Dispose(); } catch { }
        try { _tcp?.Close(); } catch { }
        _ssl = null; _tcp = null;
    }
}
