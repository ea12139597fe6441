/*
 * Updates chosen key=value lines in the plugin's ini file and leaves every other line alone. Sync
 * and SyncPolicy only supply keys and a log label to Set. Set locates the file through Find,
 * rewrites the matching lines, appends keys it did not find at the end, and saves the file. Every
 * outcome, including a missing file or an I/O error, is reported through the log callback rather
 * than thrown.
 */
using System.Text;

namespace PilotClient;

/// <summary>
/// X-Plane 插件自己的 pilot_client.ini：客户端装在插件的 server/ 目录里，插件 ini 在上一级
/// （&lt;X-Plane&gt;/Resources/plugins/&lt;插件&gt;/pilot_client.ini）。只改指定的键，其余行原样保留。
/// </summary>
public static class PluginIni
{
    public static string? Find()
    {
        // BaseDirectory usually ends with a separator, and trimming it makes GetDirectoryName
        // return the parent. For example, …/plugin/server/ becomes …/plugin, which is where the
        // ini is looked for.
        var own = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var plugin = Path.GetDirectoryName(own);
        if (plugin == null) return null;
        var ini = Path.Combine(plugin, "pilot_client.ini");
        return File.Exists(ini) ? ini : null;
    }

    /// <summary>把客户端呼号与口令写给插件。</summary>
    public static void Sync(string callsign, string password, Action<string> log)
    {
        Set("插件凭据", log, ("callsign", callsign), ("password", password));
    }

    /// <summary>把放行机型与计划机型写给插件。</summary>
    public static void SyncPolicy(string allowedTypesCsv, string planType, Action<string> log)
    {
        Set("插件机型策略", log, ("allowed_types", allowedTypesCsv), ("plan_type", planType));
    }

    private static void Set(string what, Action<string> log, params (string Key, string Value)[] values)
    {
        var ini = Find();
        if (ini == null)
        {
            log(what + "未同步：没找到插件的 pilot_client.ini（客户端应在插件的 server/ 目录里）");
            return;
        }
        try
        {
            var lines = File.ReadAllLines(ini, Encoding.UTF8).ToList();
            var missing = values.ToList();
            for (var i = 0; i < lines.Count; i++)
            {
                var eq = lines[i].IndexOf('=');
                // Lines with no '=' after the first character, such as section headers and blank
                // lines, are kept unchanged. Keys match case-insensitively, and every duplicate of
                // a key is rewritten using the caller's spelling.
                if (eq <= 0) continue;
                var k = lines[i][..eq].Trim();
                foreach (var v in values)
                    if (string.Equals(k, v.Key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = v.Key + "=" + v.Value;
                        missing.Remove(v);
                    }
            }
            lines.AddRange(missing.Select(v => v.Key + "=" + v.Value));
            // The file is written back as UTF-8 without a byte order mark, so a mark that was
            // present before is dropped.
            File.WriteAllLines(ini, lines, new UTF8Encoding(false));
            // 只记键名，口令不进日志
            log(what + "已写入 " + ini + "（" + string.Join("、", values.Select(v => v.Key)) + "）");
        }
        catch (Exception e)
        {
            log(what + "写入失败: " + e.Message);
        }
    }
}
