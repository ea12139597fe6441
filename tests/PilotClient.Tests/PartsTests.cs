/*
 * Tests single parts without going through the main window. They cover the track monitor fed a
 * scripted flight at fixed times, the plugin ini writer, the saved config's password handling, TLS
 * checks against the wrong CA or host name, and FSD login errors. Tests that rewrite a real file
 * save its text first and restore it in a finally block. They still sit in the ui collection, so
 * they never run alongside the window tests.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Rentatra.Client.Shared;

namespace PilotClient.Tests;

[Collection("ui")]
public class PartsTests
{
    /// <summary>
    /// The CA file next to the test assembly, loaded again on each use.
    /// </summary>
    private static X509Certificate2Collection Ca => TlsUtil.LoadCa(Path.Combine(AppContext.BaseDirectory, "rentatra-ca.crt"));

    [Fact]
    public void Track_FollowsAFlightFromBlockOffToBlockOn_AndResets()
    {
        var t = new TrackMonitor();
        var at = new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc);
        void Report(int s, double lat, int alt, int gs, bool ground) =>
            t.Feed($"@N:CES1234:2000:1:{lat}:118.0:{alt}:{gs}:{(123 << 2) | (ground ? 2 : 0)}:0", at.AddSeconds(s));
        Report(0, 24.0, 59, 0, true);
        Report(60, 24.0, 59, 12, true);
        // A non-position line and a line with a bad latitude must change nothing.
        t.Feed("#TMCES1234:ZSAM_TWR:hello", at.AddSeconds(61));
        t.Feed("@N:CES1234:2000:1:bad:118.0:59:12:2:0", at.AddSeconds(62));
        Report(120, 24.5, 5000, 250, false);
        Report(600, 25.0, 30000, 450, false);
        Report(1200, 25.5, 1000, 150, false);
        // The last two air reports are 1000 ft at 1200 s and 400 ft at 1260 s. One minute apart,
        // they give -600 fpm.
        Report(1260, 25.5, 400, 140, false);
        Assert.False(t.Landed);
        Report(1270, 25.5, 13, 130, true);
        // A bounce: one air report between ground reports, which must leave the -600 fpm and the
        // landing intact.
        Report(1275, 25.5, 20, 125, false);
        Report(1280, 25.5, 13, 120, true);
        // Stopping on the ground after touchdown sets block-on. 1500 s minus block-off at 60 s is
        // 1440 s, which is 24 minutes.
        Report(1500, 25.5, 13, 0, true);

        Assert.Equal(at.AddSeconds(60), t.BlockOff);
        Assert.Equal(at.AddSeconds(1500), t.BlockOn);
        Assert.True(t.Landed);
        Assert.Equal(30000, t.MaxAltFt);
        // Three steps of 0.5° latitude along one meridian, about 30 NM each.
        Assert.Equal(90, t.DistanceNm, 0);
        Assert.Equal(-600, t.TouchdownFpm());
        Assert.Equal(24, t.FlightMinutes());
        Assert.Equal(25.5, t.LastLat);
        t.Reset();
        Assert.False(t.HasPosition || t.Landed || t.BlockOff != null || t.DistanceNm != 0 || t.MaxAltFt != 0);
    }

    [Fact]
    public void PluginIni_SyncAndPolicy_SetTheirKeysAndKeepEveryOtherLine()
    {
        var path = PluginIni.Find()!;
        var before = File.ReadAllText(path);
        try
        {
            // The mixed-case Callsign=OLD line checks that the key is matched whatever its case
            // and rewritten in lower case in place. Keys that are missing are appended at the end.
            File.WriteAllText(path, "[pilot_client]\n; comment\nhost=127.0.0.1\nport=6811\nCallsign=OLD\nsound=1\n");
            var log = new List<string>();
            PluginIni.Sync("CSN5678", "P8L3N6V2B9C4", log.Add);
            PluginIni.SyncPolicy("A320,A321", "A320", log.Add);
            Assert.Equal(new[] { "[pilot_client]", "; comment", "host=127.0.0.1", "port=6811", "callsign=CSN5678", "sound=1",
                "paggoroi=C4F6Y2U1P0X4", "allowed_types=A320,A321", "plan_type=A320" }, File.ReadAllLines(path));
            // The password is written to the file but never to the log.
            Assert.DoesNotContain(log, l => l.Contains("P8L3N6V2B9C4"));
        }
        finally
        {
            File.WriteAllText(path, before);
        }
    }

    [Fact]
    public void Config_KeepsThePasswordProtected_AndMigratesAPlainOne()
    {
        var path = Config.IniPath();
        var before = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            new Config { Callsign = "CSN5678", Password = "P8L3N6V2B9C4", AutoPirep = false }.Save();
            Assert.Contains("password_dpapi=", File.ReadAllText(path));
            var back = Config.Load();
            Assert.Equal(("CSN5678", "P8L3N6V2B9C4", false), (back.Cid, back.Password, back.AutoPirep));

            // An older plain password line is still read. Saving again replaces it with the
            // protected form.
            File.WriteAllText(path, "callsign=CSN5678\npassword=PLAIN1234567\n");
            var plain = Config.Load();
            Assert.Equal("PLAIN1234567", plain.Password);
            plain.Save();
            Assert.DoesNotContain("password=", File.ReadAllText(path).Replace("password_dpapi=", ""));
            Assert.Equal("PLAIN1234567", Config.Load().Password);
        }
        finally
        {
            if (before != null) File.WriteAllText(path, before);
        }
    }

    [Fact]
    public void Tls_RefusesAServerOutsideTheLoadedCa_OrUnderAnotherName()
    {
        TcpClient? tcp = null;
        // The system CA bundle holds other roots, so the server's chain must be refused.
        var others = TlsUtil.LoadCa("/etc/ssl/certs/ca-certificates.crt");
        Assert.True(others.Count > 1);
        var e = Assert.Throws<AuthenticationException>(() => TlsUtil.Connect("fsd.rentatra.com", 6810, null, others, false, _ => { }, ref tcp));
        Assert.Contains("不是由已加载的 CA 签发", e.Message);
        tcp?.Close();
        // The right CA but the wrong host name must fail the name check.
        e = Assert.Throws<AuthenticationException>(() => TlsUtil.Connect("localhost", 6810, null, Ca, false, _ => { }, ref tcp));
        Assert.Contains("与主机名 localhost 不符", e.Message);
        tcp?.Close();
        // A missing CA file gives an empty collection rather than an exception.
        Assert.Equal(0, TlsUtil.LoadCa("/nonexistent.crt").Count);
    }

    [Fact]
    public void FsdCredentialCheck_TellsWrongPasswordSuspensionAndCallsignInUse()
    {
        string? Check(string cs, string pw)
        {
            var c = new FsdClient(new Config { Callsign = cs, Password = pw }, Ca, _ => { });
            // Null means the login succeeded; otherwise this is the client's last error text.
            return c.AuthenticateAsync(3000).Result ? null : c.LastError;
        }
        Assert.Equal("呼号或联飞口令不正确", Check("CSN5678", "WRONG1234567"));
        Assert.Equal("账号被暂停或封禁，请联系 VA 管理员", Check("CXA9012", "S5D8F1G4H7J2"));
        var online = new FsdClient(new Config { Callsign = "CSN5678", Password = "P8L3N6V2B9C4" }, Ca, _ => { });
        Assert.True(online.ConnectAsync().Result);
        // Gives the server time to register the first session before the second login tries the
        // same callsign.
        Thread.Sleep(500);
        try
        {
            Assert.StartsWith("呼号 CSN5678 已在其他地方登录", Check("CSN5678", "P8L3N6V2B9C4"));
        }
        finally
        {
            online.Disconnect();
        }
    }
}
