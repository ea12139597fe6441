/*
 * Reads airport procedure files and a fix coordinate table from the simulator's default data
 * folders, and turns a dispatched route plus an optional departure and arrival procedure into an
 * X-Plane flight plan file. Both data sources are found through XpRoot, so Load returns an empty
 * list and Lookup returns false when that root cannot be resolved. Load merges one airport's
 * procedure lines by name into Proc objects. WriteFms resolves each procedure fix through Lookup,
 * which lazily fills a shared cache and picks the candidate nearest a moving reference point.
 * Route points keep their own coordinates, and one case-insensitive set drops repeated identifiers
 * across all three parts.
 */
using System.Globalization;
using System.Text;

namespace PilotClient;

public static class CifpReader
{
    // ── SID/STAR/APPCH/ARR 过程（导出 .fms 结构航路） ──

    public class Proc
    {
        public string Name = "";
        public string Rwy = "";
        public string Kind = "";
        /// <summary>
        /// Each identifier is held once, in first-seen order from the data file.
        /// </summary>
        public readonly List<string> Fixes = new();
        public override string ToString()
        {
            // Example: Rwy "RW18", Name "ABC1A" and five fixes display as "RW18 ABC1A  (5 点)"; an
            // empty runway drops the leading part and its space.
            var rw = Rwy.Length > 0 ? Rwy + " " : "";
            return rw + Name + "  (" + Fixes.Count + " 点)";
        }
    }

    /// <summary>X-Plane 根目录：插件 ini 所在位置向上四级。</summary>
    public static string? XpRoot()
    {
        var ini = PluginIni.Find();
        if (ini == null) return null;
        // Four GetDirectoryName calls strip the file name and three folders, so an ini at
        // root/a/b/c/pilot_client.ini yields root; the result is accepted only if it holds a
        // Resources folder.
        var root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(ini))));
        return Directory.Exists(Path.Combine(root ?? "", "Resources")) ? root : null;
    }

    public static string? CifpDir()
    {
        var r = XpRoot();
        return r == null ? null : Path.Combine(r, "Resources", "default data", "CIFP");
    }

    /// <summary>机场的 SID/STAR/APPCH/ARR 清单（按跑道分组排序）。</summary>
    public static List<Proc> Load(string icao, string kind)
    {
        var list = new List<Proc>();
        var dir = CifpDir();
        // A missing data folder or an empty identifier yields an empty list, never null; the file
        // read is the upper-cased identifier plus ".dat".
        if (dir == null || string.IsNullOrEmpty(icao)) return list;
        var path = Path.Combine(dir, icao.ToUpperInvariant() + ".dat");
        if (!File.Exists(path)) return list;
        var byName = new Dictionary<string, Proc>();
        var orderNames = new List<string>();
        foreach (var raw in File.ReadLines(path, Encoding.UTF8))
        {
            // Only lines starting with the requested kind and a colon are read; fields are then
            // taken by comma position (name at index 2, runway at 3, fix at 4), so shorter lines
            // are skipped.
            if (!raw.StartsWith(kind + ":", StringComparison.Ordinal)) continue;
            var f = raw.Split(',');
            if (f.Length < 5) continue;
            var name = f[2].Trim();
            var rwy = f[3].Trim();
            var wp = f[4].Trim();
            if (name.Length == 0 || wp.Length == 0) continue;
            // Lines sharing a procedure name merge into one Proc; its runway is the first one
            // seen, replaced only when that was empty and a later line names one starting with
            // "RW".
            var p = byName.TryGetValue(name, out var existing) ? existing : null;
            if (p == null)
            {
                p = new Proc { Name = name, Rwy = rwy, Kind = kind };
                byName[name] = p;
                orderNames.Add(name);
            }
            else if (p.Rwy.Length == 0 && rwy.StartsWith("RW", StringComparison.OrdinalIgnoreCase))
            {
                p.Rwy = rwy; // 空跑道补成真实跑道
            }

            // A fix met again later keeps its first position and is not added twice.
            if (!p.Fixes.Contains(wp)) p.Fixes.Add(wp);
        }

        foreach (var k in orderNames) list.Add(byName[k]);
        // Ordering is the ordinal comparison of runway and name joined together, so "RW09ABC1A"
        // sorts before "RW27ABC1A" and procedures of one runway end up adjacent.
        list.Sort((a, b) => string.CompareOrdinal(a.Rwy + a.Name, b.Rwy + b.Name));
        return list;
    }

    // ── 坐标查表：earth_fix（导出 .fms 需要各点经纬度） ──

    static Dictionary<string, List<double[]>>? _fixes;

    private static void EnsureFixes()
    {
        // The cache is assigned before the root and file checks, so a failed first load leaves it
        // empty and later calls do not retry; keys compare case-insensitively.
        if (_fixes != null) return;
        _fixes = new Dictionary<string, List<double[]>>(StringComparer.OrdinalIgnoreCase);
        var root = XpRoot();
        if (root == null) return;
        var path = Path.Combine(root, "Resources", "default data", "earth_fix.dat");
        if (!File.Exists(path)) return;
        foreach (var line in File.ReadLines(path, Encoding.UTF8))
        {
            // Tokens are split on runs of spaces; a line needs five of them, with latitude and
            // longitude in the first two parsed under the invariant culture so the decimal point
            // does not depend on the machine locale, and the identifier third.
            var t = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (t.Length < 5) continue;
            if (!double.TryParse(t[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)) continue;
            if (!double.TryParse(t[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)) continue;
            var id = t[2];
            if (!_fixes.TryGetValue(id, out var lst)) lst = _fixes[id] = new List<double[]>();
            if (lst.Count < 12) lst.Add(new[] { lat, lon }); // 同名点封顶（低空 WPT 区域性同名很多）
        }
    }

    /// <summary>航路点坐标（最近匹配优先）；earth_fix 没有则 false。</summary>
    public static bool Lookup(string id, double refLat, double refLon, out double lat, out double lon)
    {
        // Both outputs stay zero whenever false is returned.
        lat = lon = 0;
        EnsureFixes();
        if (!_fixes!.TryGetValue(id, out var lst) || lst.Count == 0) return false;
        // Among same-named candidates the nearest to the reference wins; strict less-than keeps
        // the earlier file entry on an exact tie.
        double best = double.MaxValue;
        foreach (var c in lst)
        {
            var d = Hav(refLat, refLon, c[0], c[1]);
            if (d < best)
            {
                best = d;
                lat = c[0];
                lon = c[1];
            }
        }

        return true;
    }

    internal static double Hav(double lat1, double lon1, double lat2, double lon2)
    {
        // Great-circle distance in NM: Lookup compares it, TrackMonitor adds it up along the track.
        const double rad = Math.PI / 180, earthDiameterNm = 6880.13;
        // Haversine form: a is the squared sine of half the central angle. Example: one degree of
        // latitude at equal longitude gives a = sin²(0.5°), so 6880.13 × asin(0.0087265) ≈ 60.04
        // NM.
        var dl = (lat2 - lat1) * rad;
        var dn = (lon2 - lon1) * rad;
        var a = Math.Sin(dl / 2) * Math.Sin(dl / 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad)
            * Math.Sin(dn / 2) * Math.Sin(dn / 2);
        // Min clamps rounding that could push the root just above 1, where Asin would return NaN.
        return earthDiameterNm * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    // ── 导出 X-Plane .fms 标准计划文件 ──

    public class FmsFix
    {
        public string Id = "";
        public double Lat;
        public double Lon;
        public string Via = "";
    }

    /// <summary>
    /// 签派单写一份 X-Plane .fms：SID 点 + 签派主航路 + STAR 点。
    /// 写入 {XP 根}/Output/FMS plans/DEPARR.fms。
    /// </summary>
    public static string? WriteFms(RouteResult route, Proc? sid, Proc? star, Action<string>? log)
    {
        // Every failure path logs through the optional callback and returns null; success returns
        // the written path.
        var root = XpRoot();
        if (root == null)
        {
            log?.Invoke("找不到 X-Plane 目录（pilot_client.ini 位置异常），无法写入 .fms");
            return null;
        }

        var dir = Path.Combine(root, "Output", "FMS plans");
        try
        {
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
        catch (Exception e)
        {
            log?.Invoke(".fms 目录创建失败: " + e.Message);
            return null;
        }

        var fixes = new List<FmsFix>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ① SID 点（从起飞机场坐标起逐点就近匹配）
        if (sid != null)
        {
            var refLat = route.DepLat;
            var refLon = route.DepLon;
            // Each resolved SID fix becomes the reference for the next, so same-named fixes are
            // resolved along the procedure's path instead of all against the airport.
            foreach (var w in sid.Fixes)
            {
                if (!Lookup(w, refLat, refLon, out var la, out var lo))
                {
                    log?.Invoke("SID 点 " + w + " 无坐标，已跳过");
                    continue;
                }

                // The set is updated only after a successful lookup, so an unresolved fix neither
                // enters the plan nor blocks a later fix of that name.
                if (!used.Add(w)) continue;
                fixes.Add(new FmsFix { Id = w, Lat = la, Lon = lo, Via = sid.Name });
                refLat = la;
                refLon = lo;
            }
        }

        // ② 主航路（从 SID 末点截到 STAR 起点）
        int i0 = 0, i1 = route.Points.Count - 1;
        // The route part starts at the first point matching the SID's last fix, which the set
        // already holds and so skips; with no SID or no match it starts at index 0, and the last
        // fix is used even if its coordinates were not found.
        if (sid != null && sid.Fixes.Count > 0)
        {
            var endwp = sid.Fixes[sid.Fixes.Count - 1];
            for (var k = 0; k < route.Points.Count; k++)
                if (string.Equals(route.Points[k].Id, endwp, StringComparison.OrdinalIgnoreCase)) { i0 = k; break; }
        }

        if (star != null && star.Fixes.Count > 0)
        {
            var stwp = star.Fixes[0];
            // The end is the last route point matching the STAR's first fix, searched from the
            // back; if it lies before the start index, no route points are added.
            for (var k = route.Points.Count - 1; k >= 0; k--)
                if (string.Equals(route.Points[k].Id, stwp, StringComparison.OrdinalIgnoreCase)) { i1 = k; break; }
        }

        for (var k = i0; k <= i1 && k < route.Points.Count; k++)
        {
            // Route points carry their own coordinates, so no table lookup is made for them.
            var p = route.Points[k];
            if (!used.Add(p.Id)) continue;
            fixes.Add(new FmsFix { Id = p.Id, Lat = p.Lat, Lon = p.Lon, Via = p.Via });
        }

        // ③ STAR 点
        if (star != null)
        {
            // STAR fixes chain from the arrival airport, not from the last route point.
            var refLat = route.ArrLat;
            var refLon = route.ArrLon;
            foreach (var w in star.Fixes)
            {
                if (!Lookup(w, refLat, refLon, out var la, out var lo))
                {
                    log?.Invoke("STAR 点 " + w + " 无坐标，已跳过");
                    continue;
                }

                if (!used.Add(w)) continue;
                fixes.Add(new FmsFix { Id = w, Lat = la, Lon = lo, Via = star.Name });
                refLat = la;
                refLon = lo;
            }
        }

        if (fixes.Count == 0)
        {
            log?.Invoke("没有任何可用航路点，未写入 .fms");
            return null;
        }

        // X-Plane 1100 版 .fms：1 行为机场、11 行为航路点（坐标 6 位小数）
        var sb = new StringBuilder();
        sb.Append("I\r\n1100 Version\r\nCYCLE 2601\r\n");
        sb.Append("ADEP ").Append(route.Dep).Append("\r\n");
        sb.Append("ADES ").Append(route.Arr).Append("\r\n");
        // The count covers the waypoint rows plus the two airport rows that frame them; for
        // example 14 fixes give NUMENR 16.
        sb.Append("NUMENR ").Append(fixes.Count + 2).Append("\r\n");
        // Six decimals under the invariant culture keep the separator a point on every locale.
        sb.Append("1 ").Append(route.Dep).Append(" ADEP 0 ")
            .Append(route.DepLat.ToString("F6", CultureInfo.InvariantCulture)).Append(' ')
            .Append(route.DepLon.ToString("F6", CultureInfo.InvariantCulture)).Append("\r\n");
        foreach (var f in fixes)
            sb.Append("11 ").Append(f.Id).Append(" ENRT 0 ")
                .Append(f.Lat.ToString("F6", CultureInfo.InvariantCulture)).Append(' ')
                .Append(f.Lon.ToString("F6", CultureInfo.InvariantCulture)).Append("\r\n");
        sb.Append("1 ").Append(route.Arr).Append(" ADES 0 ")
            .Append(route.ArrLat.ToString("F6", CultureInfo.InvariantCulture)).Append(' ')
            .Append(route.ArrLon.ToString("F6", CultureInfo.InvariantCulture)).Append("\r\n");

        // The name joins departure and arrival identifiers, so "AAAA" and "BBBB" give AAAABBBB.fms
        // and overwrite any earlier file of that pair; text is written as UTF-8 without a
        // byte-order mark.
        var path = Path.Combine(dir, route.Dep + route.Arr + ".fms");
        try
        {
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            log?.Invoke("已写入 XP 飞行计划: " + path + "（FMS 里用 CO ROUTE 载入 " + route.Dep + route.Arr + "）");
            return path;
        }
        catch (Exception e)
        {
            log?.Invoke(".fms 写入失败: " + e.Message);
            return null;
        }
    }
}
