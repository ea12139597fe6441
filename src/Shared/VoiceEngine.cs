/*
 * Connects the audio devices to MumbleClient. Outgoing PCM from the microphone thread or the test
 * tone is cut into 20 ms frames, Opus-encoded and passed to SendVoice. Tunnel packets from the
 * read thread are decoded per sender and played. Encode serialises the two outgoing sources, and
 * Pace holds them to real-time speed.
 */
using System.Diagnostics;
using Concentus;
using Concentus.Enums;

namespace Rentatra.Client.Shared;

/// <summary>
/// 语音引擎：按住发言时麦克风每 20 ms 一帧编成 Opus 发出；测试音同样节奏；
/// 收到的他人语音按 session 各自解码后送扬声器。
/// </summary>
public class VoiceEngine
{
    /// <summary>
    /// At 48 kHz, Rate/50 is 960 samples (20 ms), and MaxFrame is 5760 samples, the 120 ms largest
    /// Opus frame.
    /// </summary>
    private const int Rate = 48000, Frame = Rate / 50, MaxFrame = Rate * 120 / 1000;

    private readonly MumbleClient _client;
    private readonly Action<string> _log;
    private readonly Microphone _mic = new();
    private readonly Speaker _speaker;
    private readonly IOpusEncoder _encoder = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
    /// <summary>
    /// Holds one decoder per sending session, because Opus decoding carries state from packet to
    /// packet. Only the read thread touches this dictionary.
    /// </summary>
    private readonly Dictionary<uint, IOpusDecoder> _decoders = new();
    private readonly object _encodeLock = new();
    private volatile bool _talking;

    public bool MicOk { get; }
    public bool AudioOk => MicOk && _speaker.IsOpen;

    public VoiceEngine(MumbleClient client, string name, Action<string> log)
    {
        _client = client;
        _log = log;
        _speaker = new Speaker(name);
        MicOk = _mic.Open();
        if (!MicOk || !_speaker.IsOpen) _log("本机音频设备未打开（麦克风 " + (MicOk ? "正常" : "失败") + "，扬声器 " + (_speaker.IsOpen ? "正常" : "失败") + "）");
    }

    /// <summary>true 期间麦克风持续发话；置 false 时补发一帧结束帧。</summary>
    public bool Talking
    {
        get => _talking;
        set
        {
            if (_talking == value) return;
            _talking = value;
            // Only a false-to-true change starts a thread. Setting false just lets MicLoop leave
            // its loop and send its closing frame.
            if (value) new Thread(MicLoop) { IsBackground = true, Name = "voice-mic" }.Start();
        }
    }

    /// <summary>发 ms 毫秒 440 Hz 测试音，按实时节奏发送，发完才返回。</summary>
    public void SendTestTone(int ms)
    {
        var pcm = new short[Frame];
        var frames = Math.Max(1, ms / 20);
        var clock = Stopwatch.StartNew();
        for (var f = 0; f < frames; f++)
        {
            // The sample index runs on across frames, so the sine has no phase jump at frame
            // edges. 8000 is the peak amplitude in 16-bit samples.
            for (var i = 0; i < Frame; i++)
                pcm[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * (f * Frame + i) / Rate));
            Encode(pcm, f == frames - 1);
            Pace(clock, f + 1);
        }
    }

    /// <summary>隧道里收到的语音报文：头字节、session、序号、Opus 长度与数据。</summary>
    internal void Receive(byte[] packet)
    {
        // Only Opus packets (type 4 in the top 3 bits) are decoded; all others are dropped.
        if (packet.Length < 2 || packet[0] >> 5 != 4) return;
        var p = 1;
        var session = (uint)MumbleClient.ReadVarint(packet, ref p);
        MumbleClient.ReadVarint(packet, ref p);
        // The mask drops the 0x2000 end bit and leaves the byte count.
        var len = (int)MumbleClient.ReadVarint(packet, ref p) & 0x1FFF;
        if (len == 0 || p + len > packet.Length) return;
        if (!_decoders.TryGetValue(session, out var decoder))
            _decoders[session] = decoder = OpusCodecFactory.CreateDecoder(Rate, 1);
        var pcm = new short[MaxFrame];
        var n = decoder.Decode(new ReadOnlySpan<byte>(packet, p, len), pcm, MaxFrame, false);
        if (n > 0) _speaker.Play(pcm, n);
    }

    private void MicLoop()
    {
        var pcm = new short[Frame];
        var clock = Stopwatch.StartNew();
        for (long n = 1; _talking; n++)
        {
            _mic.Read(pcm);
            Encode(pcm, false);
            Pace(clock, n);
        }
        _mic.Read(pcm);
        Encode(pcm, true);
    }

    private void Encode(short[] pcm, bool last)
    {
        // 1275 bytes is the largest Opus packet for one frame.
        var opus = new byte[1275];
        // The lock keeps encoder state and the order of sent packets consistent when the mic
        // thread and a test tone run at the same time.
        lock (_encodeLock)
        {
            var len = _encoder.Encode(pcm, Frame, opus, opus.Length);
            _client.SendVoice(opus, len, last);
        }
    }

    private static void Pace(Stopwatch clock, long frames)
    {
        // Waits until frames × 20 ms have passed since the start. For example, frame 5 at 93 ms
        // sleeps 7 ms. When behind, it returns at once, so late frames are caught up rather than
        // skipped.
        var wait = frames * 20 - clock.ElapsedMilliseconds;
        if (wait > 0) Thread.Sleep((int)wait);
    }
}
