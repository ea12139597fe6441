/*
 * Integration tests that drive the voice client against a live voice server, using the config and
 * CA certificates held in private fields of the shared UI host's form. Each client is connected by
 * callsign, and what it played is judged from the speaker-<name>.wav file in the base directory.
 * One test holds a name from a second loopback address and checks that the server counts it online
 * and rejects a duplicate. The other checks that a test tone reaches a listener, that the sender
 * does not hear it, and that it comes back to the sender when loopback is on.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Rentatra.Client.Shared;
using static PilotClient.Tests.Private;

namespace PilotClient.Tests;

[Collection("ui")]
public class VoiceTests
{
    private readonly UiHost _ui;

    public VoiceTests(UiHost ui) => _ui = ui;

    private MumbleClient Connect(string name)
    {
        // Removes any earlier speaker file so leftover audio from a previous run cannot pass the
        // tone checks.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "speaker-" + name + ".wav"));
        var cfg = new Config { Callsign = name }.ToVoiceConfig();
        var c = new MumbleClient(cfg, Get<X509Certificate2Collection>(_ui.Form, "_ca"), _ => { });
        var connect = c.ConnectAsync("token");
        // Fails unless the connect finishes within 10 seconds and returns true.
        Assert.True(connect.Wait(10000) && connect.Result);
        // Rejected also ends the wait, so the name-collision test can inspect the rejection.
        WaitFor(() => c.Ready || c.Rejected, name + " voice sync");
        return c;
    }

    /// <summary>Seconds of a 440 Hz tone in the speaker file (loud samples, zero crossings near 880 a second).</summary>
    private static double ToneSeconds(string name)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "speaker-" + name + ".wav");
        // Without a file this is a bare 44-byte header, which gives no samples and so zero
        // seconds.
        var bytes = File.Exists(path) ? File.ReadAllBytes(path) : new byte[44];
        var pcm = new short[(bytes.Length - 44) / 2];
        Buffer.BlockCopy(bytes, 44, pcm, 0, pcm.Length * 2);
        var loud = pcm.Where(s => Math.Abs((int)s) > 2000).ToArray();
        var crossings = loud.Zip(loud.Skip(1), (a, b) => a < 0 != b < 0).Count(x => x);
        var seconds = loud.Length / 48000.0 / 0.84;
        // Accepts 730 to 1030 crossings a second. For example, 24000 loud samples give about 0.595
        // s, so 434 to 613 crossings pass and anything else returns 0.
        return seconds > 0.1 && Math.Abs(crossings / seconds - 880) < 150 ? seconds : 0;
    }

    /// <summary>Holds a name on the voice server from another device (another loopback address).</summary>
    private static SslStream HoldName(string name)
    {
        var tcp = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        tcp.Connect("voice.rentatra.com", 64738);
        var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        ssl.AuthenticateAsClient("voice.rentatra.com");
        // Frame header is a 2-byte type and a 4-byte length. Only the low byte is filled, so
        // bodies must stay under 256 bytes.
        void Send(byte type, byte[] body) => ssl.Write(new byte[] { 0, type, 0, 0, 0, (byte)body.Length }.Concat(body).ToArray());
        Send(0, new byte[] { 0x08, 0x80, 0x86, 0x04 }); // Version 1.3.0
        Send(2, new byte[] { 0x0A, (byte)name.Length }.Concat(Encoding.ASCII.GetBytes(name)).ToArray()); // Authenticate
        // Gives the server time to register the name before the test uses it.
        Thread.Sleep(500);
        return ssl;
    }

    [Fact]
    public void Voice_NameHeldElsewhere_IsCountedOnline_AndRejectedWithTheServersReason()
    {
        using var holder = HoldName("VTEST_H");
        Assert.Equal(1, VoiceDirectory.CountOnline(Get<Config>(_ui.Form, "_cfg"), Get<X509Certificate2Collection>(_ui.Form, "_ca"), "VTEST_H", _ => { }));
        var c = Connect("VTEST_H");
        Assert.True(c.Rejected);
        Assert.False(c.Ready);
        Assert.Contains("already in use", c.LastError);
        c.Disconnect();
    }

    [Fact]
    public void Voice_OthersInTheChannelHearTheTone_AndLoopbackComesBackToTheSender()
    {
        var sender = Connect("VTEST_S");
        var listener = Connect("VTEST_L");
        try
        {
            Assert.True(sender.AudioOk && sender.Voice!.MicOk);
            sender.Voice.SendTestTone(600);
            WaitFor(() => ToneSeconds("VTEST_L") > 0.3, "the listener hearing the tone", 5000);
            // Without loopback the sender must not receive its own tone.
            Assert.Equal(0, ToneSeconds("VTEST_S"));
            sender.LoopbackTest = true;
            sender.Voice.SendTestTone(600);
            sender.LoopbackTest = false;
            WaitFor(() => ToneSeconds("VTEST_S") > 0.3, "the tone coming back over loopback", 5000);
        }
        finally
        {
            sender.Disconnect();
            listener.Disconnect();
        }
    }
}
