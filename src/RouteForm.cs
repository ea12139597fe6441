/*
 * A window that looks up a route between two ICAO airports and turns it into an X-Plane flight
 * plan. DoQuery trims and checks both codes, then fetches the route from HubApi on a worker thread
 * and shows it. It then loads departure and arrival procedures through CifpReader and fills the
 * two drop-downs, preselecting procedures that join the route. DoWrite and the copy button read
 * the state DoQuery leaves in _route, _sids and _stars, so they only act after a successful query.
 * Append is the shared log path: it can be called from any thread and echoes each line to the
 * caller's logger.
 */
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PilotClient;

/// <summary>
/// 航路查询 + SID/STAR + 写入 XP12 飞行计划
/// 航路来自服务器 xw_airway_seg，航路点来自本机 X-Plane 的 earth_fix.dat，
/// SID/STAR 来自本机 X-Plane 的 CIFP/<ICAO>.dat，.fms 写在 X-Plane 目录里（FMS 飞行计划），
/// 不是某个第三方品牌的飞行管理系统。
/// </summary>
public class RouteForm : Form
{
    private readonly Config _cfg;
    private readonly X509Certificate2Collection _ca;
    private readonly Action<string> _log;

    private TextBox _txtDep, _txtArr, _txtResult, _txtLog;
    private ComboBox _cbSid, _cbStar;
    private Button _btnQuery, _btnWrite, _btnCopy, _btnClose;
    private Label _lblHint;

    /// <summary>
    /// Null until the first query. After that it holds the latest result, even a failed one, so the
    /// write and copy actions check Ok rather than null.
    /// </summary>
    private RouteResult? _route;
    /// <summary>
    /// Each combo item sits at the same index as its procedure here, because FillCombo adds them in
    /// list order; Selected depends on that alignment.
    /// </summary>
    private List<CifpReader.Proc> _sids = new();
    private List<CifpReader.Proc> _stars = new();

    public RouteForm(Config cfg, X509Certificate2Collection ca, Action<string> log)
    {
        _cfg = cfg; _ca = ca; _log = log;
        AutoScaleMode = AutoScaleMode.None;          // 固定坐标，避免高 DPI 下错位
        AutoScaleDimensions = new SizeF(96, 96);
        Text = "航路查询";
        ClientSize = new Size(720, 600);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Microsoft YaHei UI", 9);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false; MinimizeBox = false;

        int left = 14, top = 14;
        AddLabel("出发 ICAO", left, top, 74);
        _txtDep = AddText(left + 78, top, 70, "ZSAM");
        AddLabel("到达 ICAO", left + 168, top, 74);
        _txtArr = AddText(left + 246, top, 70, "ZSPD");
        _btnQuery = AddButton("查询航路", left + 336, top - 2, 110, 30);
        // DoQuery catches its own exceptions, so the async void handler does not surface errors to
        // the message loop.
        _btnQuery.Click += async (_, _) => await DoQuery();
        // Pressing Enter anywhere in the form runs a query.
        AcceptButton = _btnQuery;

        top += 40;
        _txtResult = new TextBox { Left = left, Top = top, Width = 692, Height = 200, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BackColor = Color.WhiteSmoke, Font = new Font("Consolas", 9.5f), WordWrap = true };
        Controls.Add(_txtResult);

        top += 210;
        AddLabel("进/离场程序（来自本机 XP CIFP）", left, top, 340);

        top += 28;
        AddLabel("SID", left, top, 40);
        _cbSid = new ComboBox { Left = left + 44, Top = top, Width = 270, DropDownStyle = ComboBoxStyle.DropDownList };
        Controls.Add(_cbSid);
        AddLabel("STAR", left + 330, top, 46);
        _cbStar = new ComboBox { Left = left + 378, Top = top, Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
        Controls.Add(_cbStar);

        top += 32;
        _lblHint = new Label
        {
            Text = "提示：程序点取自 X-Plane 的 CIFP，航路点坐标取自 earth_fix.dat；写入的是 .fms 文件，XP 里用 FMS 的 CO ROUTE 载入。",
            Left = left, Top = top, Width = 692, Height = 50, ForeColor = Color.Gray, TextAlign = ContentAlignment.MiddleLeft
        };
        Controls.Add(_lblHint);

        top += 54;
        // 操作按钮统一设在三行文字的下方，避免挡住航线/程序文字
        _btnWrite = AddButton("写入 XP12 (.fms)", left, top, 150, 32);
        _btnWrite.Click += (_, _) => DoWrite();
        _btnCopy = AddButton("复制航路", left + 160, top, 100, 32);
        _btnCopy.Click += (_, _) =>
        {
            if (_route is { Ok: true }) { Clipboard.SetText(_route.Route); Append("航路已复制到剪贴板"); }
            else Append("还没有可复制的航路");
        };
        _btnClose = AddButton("关闭", left + 270, top, 80, 32);
        _btnClose.Click += (_, _) => Close();

        top += 42;
        // The height fills the space left below the buttons: top is 420 here, so the height is 600
        // − 420 − 16 = 164.
        _txtLog = new TextBox { Left = left, Top = top, Width = 692, Height = ClientSize.Height - top - 16,
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White,
            Font = new Font("Consolas", 9) };
        Controls.Add(_txtLog);

        // 诊断
        Append("航路数据: 服务器 xw_airway_seg（X-Plane 12 真实航路库，Navigraph 2406 周期）");
        // A null root only changes the message shown here; the query still works without it.
        var xp = CifpReader.XpRoot();
        Append(xp == null
            ? "XP 目录: 未找到（CIFP 与 .fms 写入不可用）"
            : "XP 目录: " + xp);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        ClientSize = new Size(720, 600);  // 兜底：强制与设计尺寸一致
    }

    // ---- 查询航路 ----
    private async Task DoQuery()
    {
        string dep = _txtDep.Text.Trim().ToUpperInvariant();
        string arr = _txtArr.Text.Trim().ToUpperInvariant();
        // The check runs after trimming, so " zsam " becomes "ZSAM" and passes, while a 3-letter
        // code is rejected before any request is made.
        if (dep.Length != 4 || arr.Length != 4) { Append("机场必须是 4 位 ICAO 码"); return; }

        // Disabling the button stops a second query from starting while one is in flight; the
        // finally block turns it back on whatever the outcome.
        _btnQuery.Enabled = false;
        try
        {
            Append($"查询 {dep} → {arr} …");
            // The network call runs off the UI thread. _log is handed over as is, so it may be
            // called from that worker thread rather than through Append.
            var r = await Task.Run(() => HubApi.QueryRoute(_cfg, _ca, dep, arr, _log));
            // Stored before the Ok check so that a failed query also blocks writing and copying.
            _route = r;
            if (!r.Ok)
            {
                _txtResult.Text = $"查询失败：{r.Reason}";
                Append($"查询失败: {r.Reason}");
                return;
            }
            _txtResult.Text =
                $"{r.Dep} {r.DepName}\r\n" +
                $"{r.Arr} {r.ArrName}\r\n" +
                "----------------------------------------------\r\n" +
                $"直线距离   {r.GcNm:0} NM\r\n" +
                $"航路距离   {r.RouteNm:0} NM\r\n" +
                $"航线串     {r.Route}\r\n" +
                $"使用航路   {string.Join(" / ", r.Airways)}\r\n" +
                $"航路点数   {r.Points.Count}\r\n" +
                $"数据来源   {r.Source}";
            Append($"航路: {r.Route}");

            // 进/离场程序
            _sids = CifpReader.Load(dep, "SID");
            _stars = CifpReader.Load(arr, "STAR");
            FillCombo(_cbSid, _sids, r.Points, true);
            FillCombo(_cbStar, _stars, r.Points, false);
            Append($"CIFP: {dep} 有 {_sids.Count} 个 SID，{arr} 有 {_stars.Count} 个 STAR" +
                   (_sids.Count == 0 && _stars.Count == 0 ? "（本机 XP 没有该机场的程序文件）" : ""));
        }
        catch (Exception ex) { Append($"查询异常: {ex.Message}"); }
        finally { _btnQuery.Enabled = true; }
    }

    // 下拉框：优先选与航路起止点相接的程序
    private void FillCombo(ComboBox cb, List<CifpReader.Proc> list, List<RoutePoint> points, bool isSid)
    {
        cb.Items.Clear();
        foreach (var p in list) cb.Items.Add(p.ToString());
        if (list.Count == 0) { cb.Enabled = false; return; }
        cb.Enabled = true;

        // If no procedure joins the route, the first item stays selected.
        int best = 0;
        if (points != null && points.Count > 0)
        {
            // SID：从起始点往后取；STAR：从终点往前取；最多看前 8 个点
            int n = Math.Min(8, points.Count);
            for (int k = 0; k < n; k++)
            {
                string want = isSid ? points[k].Id : points[points.Count - 1 - k].Id;
                for (int i = 0; i < list.Count; i++)
                {
                    var p = list[i];
                    if (p.Fixes.Count == 0) continue;
                    string joinFix = isSid ? p.Fixes[^1] : p.Fixes[0];
                    // Setting k to n, together with the break, leaves both loops at the first
                    // match.
                    if (string.Equals(joinFix, want, StringComparison.OrdinalIgnoreCase)) { best = i; k = n; break; }
                }
            }
        }
        cb.SelectedIndex = best;
    }

    private CifpReader.Proc? Selected(ComboBox cb, List<CifpReader.Proc> list)
    {
        // Returns null for a disabled (empty) combo or for no selection, so the plan is written
        // without that procedure.
        if (!cb.Enabled || cb.SelectedIndex < 0 || cb.SelectedIndex >= list.Count) return null;
        return list[cb.SelectedIndex];
    }

    // ---- 写入 ----
    private void DoWrite()
    {
        if (_route == null || !_route.Ok) { Append("先查询一条航路"); return; }
        var sid = Selected(_cbSid, _sids);
        var star = Selected(_cbStar, _stars);
        Append($"写入 .fms：SID {(sid?.Name ?? "(无)")} / STAR {(star?.Name ?? "(无)")}");
        // Append is the logger here. A null path means nothing was written, so no confirmation box
        // appears.
        var path = CifpReader.WriteFms(_route, sid, star, Append);
        if (path != null) MessageBox.Show($"已生成 XP 飞行计划：\r\n{path}\r\n\r\n在 X-Plane 的 FMS 里输入 CO ROUTE {_route.Dep}{_route.Arr} 即可载入。",
            "写入成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // ---- 辅助 ----
    private Label AddLabel(string text, int left, int top, int width)
    {
        var l = new Label { Text = text, Left = left, Top = top, Width = width, Height = 26, AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft };
        Controls.Add(l); return l;
    }
    private TextBox AddText(int left, int top, int width, string value)
    {
        // Upper casing in the box keeps the typed codes matching what DoQuery sends.
        var t = new TextBox { Left = left, Top = top, Width = width, Text = value, CharacterCasing = CharacterCasing.Upper };
        Controls.Add(t); return t;
    }
    private Button AddButton(string text, int left, int top, int width, int height)
    {
        var b = new Button { Text = text, Left = left, Top = top, Width = width, Height = height };
        Controls.Add(b); return b;
    }
    private void Append(string msg)
    {
        // A call from a worker thread is re-queued onto the UI thread without waiting, so the
        // caller never blocks on the form.
        if (InvokeRequired) { BeginInvoke(new Action<string>(Append), msg); return; }
        // The timestamp is UTC, marked with a Z suffix.
        _txtLog.AppendText($"[{DateTime.UtcNow:HH:mm:ss}Z] {msg}\r\n");
        // Any exception from the external logger is swallowed, so a failing logger cannot break
        // the form's own log.
        try { _log?.Invoke(msg); } catch { }
    }
}
