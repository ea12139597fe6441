/*
 * Runs a Mumble control session over one TLS stream. ConnectAsync opens the stream, sends Version
 * and Authenticate, starts a background read thread and a ping timer, and returns before the
 * server answers. The read thread splits the stream into length-prefixed protobuf messages for
 * Handle, which tracks channels, each user's channel, this client's session and the Ready/Rejected
 * flags. Ready becomes true only on ServerSync, which also creates the VoiceEngine. From then on,
 * encoded frames leave through SendVoice and incoming tunnel packets go to the engine. Every
 * writer goes through Send, which serialises whole frames.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf;

namespace Rentatra.Client.Shared;

/// <summary>
/// Mumble 语音客户端：TLS 控制连接（Version/Authenticate/Ping），频道与本人状态跟踪，
/// 语音走 TCP 隧道（UDPTunnel），不开 UDP。
/// </summary>
public class MumbleClient
{
    // Mumble 控制报文类型
    private const ushort MsgVersion = 0, MsgUdpTunnel = 1, MsgAuthenticate = 2, MsgPing = 3, MsgReject = 4,
        MsgServerSync = 5, MsgChannelRemove = 6, MsgChannelState = 7, MsgUserRemove = 8, MsgUserState = 9;
    /// <summary>
    /// The voice header byte holds the codec type in its top 3 bits and the target in its low 5
    /// bits. So 4 with target 31 gives 0x9F for loopback, and 0x80 otherwise.
    /// </summary>
    private const int OpusType = 4, LoopbackTarget = 31;

    private readonly VoiceConfig _cfg;
    private readonly X509Certificate2Collection _ca;
    private readonly Action<string> _log;
    private readonly object _sendLock = new();
    /// <summary>
    /// _channels maps channel id to name, and _userChannel maps user session to channel id. Both
    /// are guarded by locking _channels, because the read thread writes them while other threads
    /// read them.
    /// </summary>
    private readonly Dictionary<uint, string> _channels = new();
    private readonly Dictionary<uint, uint> _userChannel = new();
    private TcpClient? _tcp;
    private SslStream? _ssl;
    private System.Threading.Timer? _ping;
    private volatile bool _running;
    /// <summary>
    /// Counts 10 ms units for outgoing voice and is only advanced with Interlocked.
    /// </summary>
    private long _sequence;

    public uint Session { get; private set; }
    public bool Ready { get; private set; }
    public bool Rejected { get; private set; }
    public string LastError { get; private set; } = "";
    public string CurrentChannel { get; private set; } = "";
    /// <summary>开着时发出的语音走服务器回环（目标 31），只回到自己。</summary>
    public bool LoopbackTest { get; set; }
    /// <summary>语音引擎，服务器同步（ServerSync）之后才有。</summary>
    public VoiceEngine? Voice { get; private set; }
    public bool AudioOk => Voice?.AudioOk == true;

    public MumbleClient(VoiceConfig cfg, X509Certificate2Collection ca, Action<string> log)
    {
        _cfg = cfg;
        _ca = ca;
        _log = log;
    }

    /// <summary>连上并发出认证（用户名 = 呼号，口令 = 语音 token）；结果由读循环里的 ServerSync / Reject 给出。</summary>
    public Task<bool> ConnectAsync(string token)
    {
        return Task.Run(() =>
        {
            try
            {
                // _tcp is passed by ref so it is set as soon as the socket exists. That lets
                // Disconnect in the catch close it even when the TLS handshake fails.
                _ssl = TlsUtil.Connect(_cfg.VoiceHost, _cfg.VoicePort, null, _ca, false, _log, ref _tcp);
                Send(MsgVersion, Proto(o =>
                {
                    // Field 1 packs major 1, minor 3 and patch 0 as (1<<16)|(3<<8) = 0x010300.
                    Field(o, 1, (1u << 16) | (3u << 8));
                    Field(o, 2, "Rentatra Pilot Client");
                    Field(o, 3, Environment.OSVersion.Platform.ToString());
                    Field(o, 4, Environment.OSVersion.VersionString);
                }));
                Send(MsgAuthenticate, Proto(o =>
                {
                    Field(o, 1, _cfg.Callsign);
                    Field(o, 2, token);
                    o.WriteTag(5, WireFormat.WireType.Varint);
                    o.WriteBool(true);
                }));
                // _running must be true before the thread starts, because ReadLoop exits at once
                // if it reads false.
                _running = true;
                new Thread(ReadLoop) { IsBackground = true, Name = "mumble-read" }.Start();
                // 服务器 30 秒收不到任何报文就断开
                _ping = new System.Threading.Timer(_ => Send(MsgPing, Proto(o => { o.WriteTag(1, WireFormat.WireType.Varint); o.WriteUInt64((ulong)DateTime.UtcNow.Ticks); })),
                    null, 10000, 10000);
                _log($"语音已连接 {_cfg.VoiceHost}:{_cfg.VoicePort}（{_ssl.SslProtocol}），等待服务器同步…");
                return true;
            }
            catch (Exception e)
            {
                LastError = e.Message;
                _log("语音连接失败: " + e.Message);
                Disconnect();
                return false;
            }
        });
    }

    /// <summary>切到名字里含该频率（如 "125.950"）的频道；没有这样的频道返回 false。</summary>
    public bool SwitchToFreq(string fq)
    {
        uint id;
        string name;
        lock (_channels)
        {
            // This is a substring match on the channel name. If several names contain fq, the one
            // taken follows the dictionary's enumeration order. A miss yields the default pair,
            // whose Value is null.
            var hit = _channels.FirstOrDefault(c => c.Value.Contains(fq));
            if (hit.Value == null) return false;
            id = hit.Key;
            name = hit.Value;
        }
        // Sends our session (field 1) and the target channel id (field 5), outside the lock so the
        // network write never holds _channels. The server's later UserState sets CurrentChannel
        // again through Handle.
        Send(MsgUserState, Proto(o => { Field(o, 1, Session); Field(o, 5, id); }));
        CurrentChannel = name;
        return true;
    }

    public void Disconnect()
    {
        // Clearing _running before disposing the stream keeps the read thread's resulting
        // exception silent: ReadLoop neither stores it in LastError nor logs the drop. wasRunning
        // limits the disconnect message to one per session.
        var wasRunning = _running;
        _running = false;
        Ready = false;
        try { _ping?.Dispose(); } catch { }
        // Stopping Talking lets the mic thread leave its loop. Its closing frame is then dropped
        // by SendVoice, because Ready is already false.
        if (Voice != null) Voice.Talking = false;
        try { _ssl?.Dispose(); } catch { }
        try { _tcp?.Close(); } catch { }
        if (wasRunning) _log("语音已断开");
    }

    /// <summary>一帧 Opus 语音装进隧道报文：头字节（类型/目标）、序号（首个 10 ms 帧的编号，一包 20 ms 占 2 个）、长度（末帧带结束位）、数据。</summary>
    internal void SendVoice(byte[] opus, int len, bool last)
    {
        if (!Ready) return;
        var ms = new MemoryStream();
        ms.WriteByte((byte)((OpusType << 5) | (LoopbackTest ? LoopbackTarget : 0)));
        // Interlocked.Add returns the new value, so subtracting 2 gives this packet's number: 0,
        // 2, 4, and so on. The numbers stay distinct even when the mic thread and a test tone both
        // send.
        WriteVarint(ms, Interlocked.Add(ref _sequence, 2) - 2);
        // Bit 0x2000 marks the final frame. For example, a 60-byte last frame encodes 0x203C as
        // the two bytes 0xA0 0x3C.
        WriteVarint(ms, len | (last ? 0x2000 : 0));
        ms.Write(opus, 0, len);
        Send(MsgUdpTunnel, ms.ToArray());
    }

    private void ReadLoop()
    {
        var head = new byte[6];
        try
        {
            while (_running)
            {
                ReadExactly(head);
                var type = (ushort)((head[0] << 8) | head[1]);
                // The header is a 2-byte big-endian type followed by a 4-byte big-endian body
                // length, the same layout that Send writes.
                var body = new byte[(head[2] << 24) | (head[3] << 16) | (head[4] << 8) | head[5]];
                ReadExactly(body);
                Handle(type, body);
            }
        }
        catch (Exception e)
        {
            // Any read or parse failure ends the loop. The message is kept only for an unexpected
            // drop, so a Reject reason or a deliberate Disconnect is not overwritten.
            if (_running && !Rejected) LastError = e.Message;
        }
        Ready = false;
        // _running is still true here only when the session ended from the server side, so a local
        // Disconnect is not logged twice.
        if (_running) _log("语音服务器连接中断" + (Rejected ? "" : ": " + LastError));
        _running = false;
    }

    private void Handle(ushort type, byte[] body)
    {
        switch (type)
        {
            case MsgUdpTunnel:
                Voice?.Receive(body);
                break;
            case MsgReject:
                var reason = "";
                // Field 2 of Reject carries the server's reason text.
                Read(body, (f, i) => { if (f == 2) reason = i.ReadString(); else i.SkipLastField(); });
                Rejected = true;
                LastError = reason.Length > 0 ? reason : "语音服务器拒绝登录";
                _log("语音服务器拒绝: " + LastError);
                break;
            case MsgServerSync:
                uint session = 0;
                Read(body, (f, i) => { if (f == 1) session = i.ReadUInt32(); else i.SkipLastField(); });
                Session = session;
                // ChannelOf uses whatever UserState has already recorded for this session.
                CurrentChannel = ChannelOf(session);
                // A new VoiceEngine is created on every ServerSync, so the microphone and speaker
                // are opened only after the server has accepted the login.
                Voice = new VoiceEngine(this, _cfg.Callsign, _log);
                Ready = true;
                _log($"语音服务器已同步：session {session}，频道「{CurrentChannel}」");
                break;
            case MsgChannelState:
            case MsgChannelRemove:
                uint channel = 0;
                string? name = null;
                // A ChannelState without a name (field 3) leaves the stored name unchanged.
                // ChannelRemove deletes by id (field 1) regardless of name.
                Read(body, (f, i) => { if (f == 1) channel = i.ReadUInt32(); else if (f == 3) name = i.ReadString(); else i.SkipLastField(); });
                lock (_channels)
                    if (type == MsgChannelRemove) _channels.Remove(channel);
                    else if (name != null) _channels[channel] = name;
                break;
            case MsgUserState:
                uint user = 0;
                uint? moved = null;
                Read(body, (f, i) => { if (f == 1) user = i.ReadUInt32(); else if (f == 5) moved = i.ReadUInt32(); else i.SkipLastField(); });
                // Only messages that carry a channel id (field 5) matter; all other user state
                // changes are ignored.
                if (moved == null) break;
                lock (_channels) _userChannel[user] = moved.Value;
                // Before Ready, Session is not yet known, so our own channel is read from the map
                // at ServerSync instead.
                if (Ready && user == Session) CurrentChannel = ChannelOf(user);
                break;
            case MsgUserRemove:
                uint removed = 0;
                var why = "";
                Read(body, (f, i) => { if (f == 1) removed = i.ReadUInt32(); else if (f == 3) why = i.ReadString(); else i.SkipLastField(); });
                // Removals of other users are ignored. When we are removed, Ready drops so
                // SendVoice stops, but the read loop keeps reading until the stream ends.
                if (!Ready || removed != Session) break;
                Ready = false;
                LastError = why.Length > 0 ? why : "被服务器移出";
                _log("语音服务器已将本机移出: " + LastError);
                break;
        }
    }

    private string ChannelOf(uint session)
    {
        lock (_channels)
        {
            _userChannel.TryGetValue(session, out var ch);
            // An unknown session leaves ch at 0. The name of channel id 0 is then returned if
            // known, and an empty string otherwise.
            return _channels.TryGetValue(ch, out var name) ? name : "";
        }
    }

    private void Send(ushort type, byte[] body)
    {
        var ssl = _ssl;
        if (ssl == null) return;
        var frame = new byte[6 + body.Length];
        frame[0] = (byte)(type >> 8);
        frame[1] = (byte)type;
        frame[2] = (byte)(body.Length >> 24);
        frame[3] = (byte)(body.Length >> 16);
        frame[4] = (byte)(body.Length >> 8);
        frame[5] = (byte)body.Length;
        Array.Copy(body, 0, frame, 6, body.Length);
        try
        {
            // The lock keeps frames whole when the ping timer, the mic thread and UI calls write
            // at the same time. Write errors are not thrown and are logged only while the session
            // is running.
            lock (_sendLock) ssl.Write(frame, 0, frame.Length);
        }
        catch (Exception e)
        {
            if (_running) _log("语音发送失败: " + e.Message);
        }
    }

    private void ReadExactly(byte[] buf)
    {
        for (var got = 0; got < buf.Length;)
        {
            var n = _ssl!.Read(buf, got, buf.Length - got);
            // A return of 0 means the peer closed the stream, and the thrown IOException ends
            // ReadLoop.
            if (n <= 0) throw new IOException("语音服务器关闭了连接");
            got += n;
        }
    }

    private static byte[] Proto(Action<CodedOutputStream> write)
    {
        var ms = new MemoryStream();
        var o = new CodedOutputStream(ms);
        write(o);
        o.Flush();
        return ms.ToArray();
    }

    private static void Field(CodedOutputStream o, int field, uint value)
    {
        o.WriteTag(field, WireFormat.WireType.Varint);
        o.WriteUInt32(value);
    }

    private static void Field(CodedOutputStream o, int field, string value)
    {
        o.WriteTag(field, WireFormat.WireType.LengthDelimited);
        o.WriteString(value);
    }

    private static void Read(byte[] body, Action<int, CodedInputStream> field)
    {
        // ReadTag returns 0 at the end of the body. The callback must consume the current field or
        // call SkipLastField; otherwise the next tag is read from inside a value.
        var i = new CodedInputStream(body);
        uint tag;
        while ((tag = i.ReadTag()) != 0) field(WireFormat.GetTagFieldNumber(tag), i);
    }

    /// <summary>Mumble 语音报文的变长整数（与 protobuf 的 varint 不同）。</summary>
    internal static void WriteVarint(Stream s, long v)
    {
        // The prefix bits select the width: 0xxxxxxx holds 7 bits, 10 holds 14 more, 110 holds 21,
        // 1110 holds 28, and 0xF0 is followed by 4 full bytes. For example, 300 (0x12C) becomes
        // 0x81 0x2C.
        if (v < 0x80) s.WriteByte((byte)v);
        else if (v < 0x4000) { s.WriteByte((byte)(0x80 | (v >> 8))); s.WriteByte((byte)v); }
        else if (v < 0x200000) { s.WriteByte((byte)(0xC0 | (v >> 16))); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        else if (v < 0x10000000) { s.WriteByte((byte)(0xE0 | (v >> 24))); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        else { s.WriteByte(0xF0); for (var k = 24; k >= 0; k -= 8) s.WriteByte((byte)(v >> k)); }
    }

    internal static long ReadVarint(byte[] b, ref int p)
    {
        // Mirrors WriteVarint and also accepts 0xF4 followed by 8 bytes. Any other prefix throws,
        // which ends ReadLoop, because Receive runs on that thread.
        int v = b[p++];
        if ((v & 0x80) == 0) return v;
        if ((v & 0xC0) == 0x80) return ((v & 0x3F) << 8) | b[p++];
        if ((v & 0xE0) == 0xC0) { var r = ((v & 0x1F) << 16) | (b[p] << 8) | b[p + 1]; p += 2; return r; }
        if ((v & 0xF0) == 0xE0) { var r = ((v & 0x0F) << 24) | (b[p] << 16) | (b[p + 1] << 8) | b[p + 2]; p += 3; return r; }
        if ((v & 0xFC) == 0xF0) { long r = ((long)b[p] << 24) | ((long)b[p + 1] << 16) | ((long)b[p + 2] << 8) | b[p + 3]; p += 4; return r; }
        if ((v & 0xFC) == 0xF4) { long r = 0; for (var k = 0; k < 8; k++) r = (r << 8) | b[p++]; return r; }
        throw new InvalidDataException("不支持的语音变长整数");
    }
}
