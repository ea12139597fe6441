/*
 * Provides independent flight calculators on the tabs of one fixed-size window. AddText builds
 * each input box, stores the field name in Tag and hooks TextChanged to that tab's Calc method.
 * Each Calc method parses its inputs through Num, which writes the first problem into the tab's
 * result label and stops that calculation. Everything runs on the UI thread, and no state is kept
 * outside the controls.
 */
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using static System.FormattableString;

namespace PilotClient;

/// <summary>
/// 机长工具箱：油量计划、下降爬升、风分量、单位换算、密度高度、频率速查。
/// 每个工具在输入变化时立即重算，结果显示在该页的结果标签里。
/// </summary>
public class ToolboxForm : Form
{
    private readonly TextBox _fuelDist, _fuelGs, _fuelBurn, _fuelReserve, _fuelTaxi;
    private readonly TextBox _vsFrom, _vsTo, _vsGs;
    private readonly TextBox _windRwy, _windDir, _windSpeed;
    private readonly TextBox _convValue;
    private readonly ComboBox _convUnit;
    private readonly TextBox _daElev, _daQnh, _daOat;
    private readonly TextBox _freqFilter, _freqList;
    private readonly Label _fuelResult, _vsResult, _windResult, _convResult, _daResult;

    /// <summary>
    /// Each name holds the two units around the arrow. CalcConv splits on the arrow to label the
    /// result, so a new entry needs exactly one '→'.
    /// </summary>
    private static readonly (string Name, Func<double, double> Fn)[] Conversions =
    {
        ("kg→lb", v => v * 2.20462), ("lb→kg", v => v / 2.20462),
        ("ft→m", v => v * 0.3048), ("m→ft", v => v / 0.3048),
        ("NM→km", v => v * 1.852), ("km→NM", v => v / 1.852),
        ("kt→km/h", v => v * 1.852), ("km/h→kt", v => v / 1.852),
        ("hPa→inHg", v => v / 33.8639), ("inHg→hPa", v => v * 33.8639),
        ("°C→°F", v => v * 9 / 5 + 32), ("°F→°C", v => (v - 32) * 5 / 9),
    };

    private static readonly string[] Frequencies =
    {
        "121.500          国际遇险/紧急（VHF Guard）",
        "243.000          军用遇险（UHF Guard）",
        "123.450          空对空通信",
        "122.750          空对空（通用航空）",
        "122.800          非管制机场通用（UNICOM）",
        "121.600-121.900  地面管制常用段",
        "118.000-136.975  民航 VHF 通信频段",
        "108.000-117.950  VOR/ILS 导航频段",
    };

    public ToolboxForm()
    {
        AutoScaleMode = AutoScaleMode.None;          // 固定坐标，避免高 DPI 下错位
        AutoScaleDimensions = new SizeF(96, 96);
        Text = "机长工具箱";
        ClientSize = new Size(460, 310);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Microsoft YaHei UI", 9);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false; MinimizeBox = false;

        var tabs = new TabControl { Left = 10, Top = 10, Width = 440, Height = 290 };
        Controls.Add(tabs);
        TabPage Page(string title)
        {
            var p = new TabPage(title) { UseVisualStyleBackColor = true };
            tabs.TabPages.Add(p); return p;
        }

        var page = Page("油量计划");
        // AddText sets the initial text before subscribing to TextChanged, so no calculation runs
        // while the result labels are still unassigned. The calls at the end of the constructor
        // fill all results once every control exists.
        _fuelDist = AddText(page, "航段距离（NM）", 0, "500", CalcFuel);
        _fuelGs = AddText(page, "地速（kt）", 1, "450", CalcFuel);
        _fuelBurn = AddText(page, "油耗（kg/h）", 2, "2500", CalcFuel);
        _fuelReserve = AddText(page, "备份时间（min）", 3, "45", CalcFuel);
        _fuelTaxi = AddText(page, "滑行油量（kg）", 4, "200", CalcFuel);
        _fuelResult = AddResult(page, 180);

        page = Page("下降爬升");
        _vsFrom = AddText(page, "当前高度（ft）", 0, "35000", CalcVs);
        _vsTo = AddText(page, "目标高度（ft）", 1, "3000", CalcVs);
        _vsGs = AddText(page, "地速（kt）", 2, "280", CalcVs);
        _vsResult = AddResult(page, 116);

        page = Page("风分量");
        _windRwy = AddText(page, "跑道航向（°）", 0, "240", CalcWind);
        _windDir = AddText(page, "风向（°）", 1, "270", CalcWind);
        _windSpeed = AddText(page, "风速（kt）", 2, "15", CalcWind);
        _windResult = AddResult(page, 116);

        page = Page("单位换算");
        _convValue = AddText(page, "数值", 0, "1000", CalcConv);
        AddLabel(page, "换算", 12, 46, 130);
        _convUnit = new ComboBox { Left = 146, Top = 46, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var c in Conversions) _convUnit.Items.Add(c.Name);
        // The index is set before the handler is attached for the same reason: _convResult does
        // not exist yet.
        _convUnit.SelectedIndex = 0;
        _convUnit.SelectedIndexChanged += (_, _) => CalcConv();
        page.Controls.Add(_convUnit);
        _convResult = AddResult(page, 116);

        page = Page("密度高度");
        _daElev = AddText(page, "机场标高（ft）", 0, "1500", CalcDa);
        _daQnh = AddText(page, "QNH（hPa）", 1, "1003", CalcDa);
        _daOat = AddText(page, "外界温度（°C）", 2, "30", CalcDa);
        _daResult = AddResult(page, 116);

        page = Page("频率速查");
        _freqFilter = AddText(page, "筛选（频率或用途）", 0, "", CalcFreq);
        _freqList = new TextBox { Left = 12, Top = 48, Width = 408, Height = 200, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BackColor = Color.WhiteSmoke, Font = new Font("Consolas", 9.5f) };
        page.Controls.Add(_freqList);

        CalcFuel(); CalcVs(); CalcWind(); CalcConv(); CalcDa(); CalcFreq();
    }

    // ---- 各工具计算 ----
    private void CalcFuel()
    {
        var r = _fuelResult;
        // Fields are checked in order, and only the first empty or non-numeric one is named in the
        // result.
        if (!Num(_fuelDist, r, out var dist) || !Num(_fuelGs, r, out var gs) || !Num(_fuelBurn, r, out var burn)
            || !Num(_fuelReserve, r, out var reserve) || !Num(_fuelTaxi, r, out var taxi)) return;
        if (gs <= 0) { r.Text = "地速必须大于 0"; return; }
        // With the defaults, 500 NM at 450 kt takes 1.111 h. Trip fuel is then about 2,778 kg and
        // the time rounds to 67 min, shown as 1:07. Reserve is 2500 × 45 / 60 = 1,875 kg, and
        // block fuel comes to about 4,853 kg.
        double hours = dist / gs, trip = burn * hours, res = burn * reserve / 60;
        long min = (long)Math.Round(hours * 60);
        r.Text = Invariant($"航段时间 {min / 60}:{min % 60:00} · 航段油量 {trip:N0} kg\r\n") +
                 Invariant($"备份油量 {res:N0} kg · 轮挡油量 {trip + res + taxi:N0} kg");
    }

    private void CalcVs()
    {
        var r = _vsResult;
        if (!Num(_vsFrom, r, out var from) || !Num(_vsTo, r, out var to) || !Num(_vsGs, r, out var gs)) return;
        if (gs <= 0) { r.Text = "地速必须大于 0"; return; }
        // Uses a 3° path and 6076.12 ft per NM. The defaults descend 32,000 ft, which gives 32000
        // / (0.0524 × 6076.12) ≈ 100.5 NM. The rate is 280 × 6076.12 / 60 × 0.0524 ≈ 1,486 fpm.
        double delta = to - from, tan3 = Math.Tan(3 * Math.PI / 180);
        if (delta == 0) { r.Text = "已在目标高度"; return; }
        string dir = delta < 0 ? "下降" : "爬升";
        r.Text = Invariant($"{dir} {Math.Abs(delta):N0} ft · 3° 航迹距离 {Math.Abs(delta) / (tan3 * 6076.12):0.0} NM\r\n") +
                 Invariant($"所需{dir}率 {gs * 6076.12 / 60 * tan3:N0} fpm（地速 {gs:0} kt）");
    }

    private void CalcWind()
    {
        var r = _windResult;
        if (!Num(_windRwy, r, out var rwy) || !Num(_windDir, r, out var dir) || !Num(_windSpeed, r, out var spd)) return;
        // The double modulo maps any difference into 0..360, because C# % keeps the sign. For
        // example, wind 200 on runway 240 gives -40, then 320, which is a left-side wind.
        double d = ((dir - rwy) % 360 + 360) % 360, a = d * Math.PI / 180;
        // A negative head component means a tailwind. The defaults, 15 kt at 30° off the runway,
        // give 13.0 kt of headwind and 7.5 kt of crosswind from the right.
        double head = Math.Round(spd * Math.Cos(a), 1), cross = Math.Round(Math.Abs(spd * Math.Sin(a)), 1);
        // 风向减跑道航向在 0~180° 之间为右侧来风
        string side = cross == 0 ? "" : d < 180 ? "（右侧来风）" : "（左侧来风）";
        r.Text = Invariant($"{(head >= 0 ? "顶风" : "顺风")} {Math.Abs(head):0.0} kt · 侧风 {cross:0.0} kt{side}");
    }

    private void CalcConv()
    {
        var r = _convResult;
        if (!Num(_convValue, r, out var v)) return;
        if (_convUnit.SelectedIndex < 0) { r.Text = "请选择：换算"; return; }
        var c = Conversions[_convUnit.SelectedIndex];
        var units = c.Name.Split('→');
        // #,0.## prints at most two decimals; for example, 1000 with kg→lb shows 2,204.62 lb.
        r.Text = Invariant($"{v:#,0.##} {units[0]} = {c.Fn(v):#,0.##} {units[1]}");
    }

    private void CalcDa()
    {
        var r = _daResult;
        if (!Num(_daElev, r, out var elev) || !Num(_daQnh, r, out var qnh) || !Num(_daOat, r, out var oat)) return;
        // Pressure altitude adds 27 ft per hPa below 1013.25, and ISA temperature falls 1.98 °C
        // per 1000 ft. Density altitude adds 120 ft per degree above ISA. The defaults give 1,777
        // ft, 11.5 °C, +18.5 °C and 3,999 ft.
        double pa = elev + (1013.25 - qnh) * 27, isa = 15 - 1.98 * pa / 1000, dev = oat - isa;
        // The three-part format puts a sign on both positive and negative deviations and prints
        // zero without one.
        r.Text = Invariant($"压力高度 {pa:N0} ft · ISA 温度 {isa:0.0} °C\r\n") +
                 Invariant($"ISA 偏差 {dev:+0.0;-0.0;0.0} °C · 密度高度 {pa + 120 * dev:N0} ft");
    }

    private void CalcFreq()
    {
        string f = _freqFilter.Text.Trim();
        // An empty filter matches every line, because IndexOf with an empty string returns 0.
        var hits = Frequencies.Where(l => l.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        _freqList.Text = hits.Count == 0 ? "没有匹配的频率" : string.Join("\r\n", hits);
    }

    // ---- 辅助 ----
    // 统一解析：空或非数字时在结果标签上写明是哪一栏
    private static bool Num(TextBox t, Label result, out double v)
    {
        string s = t.Text.Trim(), name = t.Tag as string ?? "";
        if (s.Length == 0) { v = 0; result.Text = "请填写：" + name; return false; }
        // Invariant culture makes '.' the decimal separator whatever the system locale. NaN and
        // infinity are refused, so no result line ever shows them.
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || double.IsNaN(v) || double.IsInfinity(v))
        { result.Text = "不是数字：" + name; return false; }
        return true;
    }

    private static Label AddLabel(Control parent, string text, int left, int top, int width)
    {
        var l = new Label { Text = text, Left = left, Top = top, Width = width, Height = 26, AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft };
        parent.Controls.Add(l); return l;
    }

    // 一行输入：左侧名称标签 + 输入框，名称同时用于提示信息
    private static TextBox AddText(Control parent, string name, int row, string value, Action calc)
    {
        // Rows are 32 px apart starting at 14 px, so row 4 sits at 142. That is why the five-row
        // fuel tab places its result at 180 and the three-row tabs at 116.
        int top = 14 + row * 32;
        AddLabel(parent, name, 12, top, 130);
        // Tag carries the label text so Num can name this field in its messages.
        var t = new TextBox { Left = 146, Top = top, Width = 110, Text = value, Tag = name };
        t.TextChanged += (_, _) => calc();
        parent.Controls.Add(t); return t;
    }

    private static Label AddResult(Control parent, int top)
    {
        var l = new Label { Left = 12, Top = top, Width = 408, Height = 60, AutoSize = false,
            ForeColor = Color.DarkBlue, TextAlign = ContentAlignment.MiddleLeft };
        parent.Controls.Add(l); return l;
    }
}
