/*
 * Holds one leg of a flight plan as public fields and turns it into display text and an FSD $FP
 * flight-plan line. StatusCn supplies the status label for both summaries. FpLine takes its time
 * fields from EtdHhmm, so a leg whose Etd cannot be parsed still yields a complete line, with 0000
 * as the time.
 */
namespace PilotClient;

/// <summary>飞行计划一条程（航班 + 放行票数据）。</summary>
public class DispatchLeg
{
    public string FlightRef = "";
    public string FlightNo = "";
    public string Dep = "";
    public string Arr = "";
    public string Etd = "";
    public string AcftReg = "";           // 计划注册号（可能为空）
    public string TypeCode = "";          // 机型代码
    public int CruiseFl;
    public int Pax;
    public double CargoKg;
    public string Route = "";
    public string Status = "";
    public int Id;
    public double BlockFuelKg;
    public double TripFuelKg;
    public bool Mine;
    /// <summary>
    /// Matching ignores case and treats a null Status as empty. Any status outside the eight known
    /// values, including an empty one, is returned unchanged, so "Released" gives 已放行 but "hold"
    /// stays "hold".
    /// </summary>
    public string StatusCn()
    {
        switch ((Status ?? "").ToLowerInvariant())
        {
            case "draft": return "草稿";
            case "planned": return "已计划";
            case "released": return "已放行";
            case "boarding": return "登机中";
            case "departed": return "已起飞";
            case "landed": return "已落地";
            case "closed": return "已关闭";
            case "cancelled": return "已取消";
            default: return Status;
        }
    }

    /// <summary>
    /// Fuel and cargo are rounded to whole kilograms, so a BlockFuelKg of 12345.6 prints as
    /// 12346kg.
    /// </summary>
    public string Summary()
    {
        return $"{FlightNo} {Dep}→{Arr} FL{CruiseFl} 油{BlockFuelKg:0}kg 载{Pax}人/{CargoKg:0}kg · {StatusCn()}";
    }

    /// <summary>列表紧凑行：航班 FL·油(吨)·载 + 状态。</summary>
    public string CompactSummary()
    {
        // Fuel is shown in tonnes with one decimal: 12345 kg divided by 1000 is 12.345, which
        // prints as 12.3t.
        return $"{FlightNo} {Dep}→{Arr} FL{CruiseFl} 油{BlockFuelKg / 1000.0:0.0}t 载{Pax}人 · {StatusCn()}";
    }

    /// <summary>计划出发时间 → HHmm，无法解析时为 0000。</summary>
    private string EtdHhmm()
    {
        try
        {
            // Any parse failure, including an empty Etd, gives "0000". The output uses the 24-hour
            // clock, so "08:05" gives "0805".
            var dt = DateTime.Parse(Etd, System.Globalization.CultureInfo.InvariantCulture);
            return dt.ToString("HHmm");
        }
        catch { }
        return "0000";
    }

    /// <summary>
    /// $FP 飞行计划行。
    /// $FP&lt;发送方&gt;:*A:&lt;飞行类型&gt;:&lt;机型&gt;:&lt;巡航高度FL&gt;:&lt;起飞机场&gt;:&lt;出发HHmm&gt;:&lt;实际出发HHmm&gt;:
    ///   &lt;巡航高度FL&gt;:&lt;目的地&gt;:&lt;HH&gt;:&lt;mm&gt;:&lt;HH&gt;:&lt;mm&gt;:&lt;备降机场&gt;:&lt;备注&gt;:&lt;航路&gt;
    /// </summary>
    public string FpLine(string callsign, string altAirport = "ZSFZ")
    {
        // Colons separate the fields of the $FP line, so any colon in the remark or route is
        // replaced with a space to keep the field count fixed.
        var remark = ("RENTATRA VA DISPATCH " + FlightRef).Replace(":", " ");
        // A blank or whitespace-only route becomes DCT.
        var route = string.IsNullOrWhiteSpace(Route) ? "DCT" : Route.Replace(":", " ");
        // These fixed values fill the four HH/mm fields after the destination: time en route, then
        // fuel on board.
        int hoursEnroute = 1, minutesEnroute = 0, hoursFuel = 4, minutesFuel = 0;
        // The ETD fills both the planned and the actual departure fields. The cruise level is
        // written twice: once after the aircraft type and once after the departure times.
        return "$FP" + callsign + ":*A:V:" + TypeCode + ":" + CruiseFl + ":" + Dep + ":"
            + EtdHhmm() + ":" + EtdHhmm() + ":" + CruiseFl + ":" + Arr + ":"
            + hoursEnroute + ":" + minutesEnroute + ":" + hoursFuel + ":" + minutesFuel + ":" + altAirport + ":" + remark + ":" + route;
    }
}

// ====================== 飞行员授权 / 语音路径解析 ======================
/// <summary>飞行员授权查询的结果。</summary>
public class PilotAuthorization
{
    public bool Ok;
    public int AircraftId;
    public int AircraftSubfleetId;
    public int PlanId;
    public string Callsign = "";
    public string AircraftReg = "";
    public string AircraftName = "";
    public string Type = "";
    public string[] AllowedTypes = new string[0];
    public string PlanType = "";
    public string PlanReg = "";
    public string Reason = "";
}

/// <summary>语音路径解析的结果。</summary>
public class VoiceResolve
{
    public bool Ok;
    public string Freq = "";
    public string Channel = "";
    public string Path = "";
    public string Url = "";
    public string Reason = "";
    public string SeatCallsign = "";
    public string SeatName = "";
    public string Boundary = "";
    public int DistanceKm = -1;
    public int RadiusKm = -1;
}
