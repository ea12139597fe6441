/*
 * Turns the plugin's position lines into flight facts. Feed parses each '@' report, drops anything
 * malformed, and under one lock updates the last position, the summed distance, the highest
 * altitude and a small air/ground state machine. Airborne reports are kept as a sliding pair of
 * the last two samples. The first ground report after any airborne one marks a touchdown and turns
 * that pair into a vertical speed. Reset clears the results so the same instance can follow the
 * next flight.
 */
using System.Globalization;

namespace PilotClient;

/// <summary>
/// 航迹监视：读插件上行的 FSD 报位 @mode:callsign:squawk:rating:lat:lon:altFt:gsKt:pbh:pdelta
/// （pbh 的第 1 位是在地面标志），推出轮挡时间、最大高度、航程与接地率。
/// </summary>
public class TrackMonitor
{
    /// <summary>地速达到此值算在动，低于此值算停住。</summary>
    private const double MovingKt = 3;

    private readonly object _lock = new();
    /// <summary>
    /// Set at the first touchdown and cleared only by Reset; block-on waits for it, so stopping on
    /// the ground before takeoff never counts.
    /// </summary>
    private bool _touchedDown;
    private DateTime _prevAirAt, _lastAirAt;
    private double _prevAirAlt, _lastAirAlt;
    private int _airReports, _touchdownFpm;

    public bool HasPosition { get; private set; }
    public double LastLat { get; private set; }
    public double LastLon { get; private set; }
    public double MaxAltFt { get; private set; }
    /// <summary>沿报位累加的大圆距离（海里）。</summary>
    public double DistanceNm { get; private set; }
    /// <summary>地面上第一次动起来（UTC）。</summary>
    public DateTime? BlockOff { get; private set; }
    /// <summary>落地后在地面停住（UTC）。</summary>
    public DateTime? BlockOn { get; private set; }
    public bool Landed => BlockOn != null;

    public void Feed(string line)
    {
        Feed(line, DateTime.UtcNow);
    }

    /// <summary>
    /// Takes the clock as a parameter so a caller can replay reports at chosen times.
    /// </summary>
    internal void Feed(string line, DateTime now)
    {
        if (!line.StartsWith("@", StringComparison.Ordinal)) return;
        var f = line.Split(':');
        // Needs fields 0 to 8. A bad number in any of them returns before any state changes, so a
        // malformed report is simply dropped.
        if (f.Length < 9 || !Num(f[4], out var lat) || !Num(f[5], out var lon) || !Num(f[6], out var alt)
            || !Num(f[7], out var gs) || !long.TryParse(f[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pbh)) return;
        // Only the bit of value 2 in pbh is read; all other bits are ignored.
        var onGround = (pbh & 2) != 0;
        lock (_lock)
        {
            // Distance starts from the second report. In the tests, three 0.5° steps of latitude
            // sum to about 90 NM.
            if (HasPosition) DistanceNm += CifpReader.Hav(LastLat, LastLon, lat, lon);
            HasPosition = true;
            LastLat = lat;
            LastLon = lon;
            MaxAltFt = Math.Max(MaxAltFt, alt);
            if (!onGround)
            {
                _prevAirAt = _lastAirAt;
                _prevAirAlt = _lastAirAlt;
                _lastAirAt = now;
                _lastAirAlt = alt;
                _airReports++;
                // Airborne reports stop here, so block times only ever move on ground reports.
                return;
            }
            if (BlockOff == null && gs >= MovingKt) BlockOff = now;
            if (_airReports > 0)
            {
                // 接地：用最后两次空中报位算垂直速度；不足两次（如弹跳）保留已算出的接地率
                _touchedDown = true;
                var minutes = (_lastAirAt - _prevAirAt).TotalMinutes;
                // Example: air reports at 1000 ft and then 400 ft, one minute apart, give -600
                // fpm. After a bounce only one air report exists, so the earlier value is kept.
                if (_airReports >= 2 && minutes > 0) _touchdownFpm = (int)Math.Round((_lastAirAlt - _prevAirAlt) / minutes);
                _airReports = 0;
            }
            // Needs a touchdown and a speed under 3 kt; a rollout at 120 kt does not set block-on.
            if (_touchedDown && BlockOn == null && gs < MovingKt) BlockOn = now;
        }
    }

    /// <summary>接地时的垂直速度（fpm，下降为负）。</summary>
    public int TouchdownFpm()
    {
        return _touchdownFpm;
    }

    /// <summary>撤轮挡到挡轮挡（飞行中算到现在）的分钟数。</summary>
    public int FlightMinutes()
    {
        if (BlockOff == null) return 0;
        return (int)Math.Round(((BlockOn ?? DateTime.UtcNow) - BlockOff.Value).TotalMinutes);
    }

    public void Reset()
    {
        lock (_lock)
        {
            HasPosition = _touchedDown = false;
            LastLat = LastLon = MaxAltFt = DistanceNm = 0;
            BlockOff = BlockOn = null;
            _airReports = _touchdownFpm = 0;
        }
    }

    private static bool Num(string s, out double v)
    {
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
}
