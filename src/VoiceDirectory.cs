/*
 * Counts how many voice connections a callsign has open by sending a raw HTTPS GET over a TLS
 * stream, reading the reply as Latin-1, de-chunking it and decoding the body as UTF-8, then
 * walking the JSON tree. CountOnline drives the request and the read loop. IsWholeJson lets that
 * loop stop as soon as a complete object has arrived. Scan recurses through nested arrays and
 * objects to collect objects whose name matches. Distinct session numbers count once each, and
 * matches without a session add one each. A failure that throws is logged and yields -1.
 */
using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Rentatra.Client.Shared;

namespace PilotClient
{
    /// <summary>
    /// 查"本人在线语音连接数"：TLS 直连 /api/voice/state 并解析。
    /// </summary>
    public static class VoiceDirectory
    {
        /// <summary>解析 /api/voice/state：名字==callsign 的 session 计数。</summary>
        public static int CountOnline(Config cfg, X509Certificate2Collection ca, string callsign, Action<string> log)
        {
            // Passed by ref into TlsUtil.Connect so the finally block can close whatever socket it
            // leaves here, even when a later step throws.
            TcpClient tcp = null;
            try
            {
                SslStream ssl = TlsUtil.Connect(cfg.VoiceHost, 443, null, ca, false, log, ref tcp);
                // Connection: close asks the server to end the stream after one response, which
                // gives the read loop a zero-byte read as its end signal.
                string req = "GET /api/voice/state HTTP/1.1\r\nHost: " + cfg.VoiceHost
                    + "\r\nUser-Agent: rentatra-pilot-client\r\nAccept: application/json\r\nConnection: close\r\n\r\n";
                ssl.Write(Encoding.ASCII.GetBytes(req)); ssl.Flush();

                var sb = new StringBuilder();
                var buf = new byte[4096];
                // Latin-1 keeps one character per byte, as HubApi reads, so chunk sizes count
                // bytes; the body is decoded as UTF-8 below.
                var latin1 = Encoding.GetEncoding(28591);
                while (true)
                {
                    int r = ssl.Read(buf, 0, buf.Length);
                    if (r <= 0) break;
                    sb.Append(latin1.GetString(buf, 0, r));
                    // Caps the response at about 512K bytes in case the server never closes.
                    if (sb.Length > 512 * 1024) break;      // 防御上限
                    // Stops reading early once "users" appears and the text so far ends with the
                    // closing brace of the whole JSON object.
                    if (sb.ToString().IndexOf("\"users\"", StringComparison.Ordinal) >= 0
                        && sb.ToString().TrimEnd().EndsWith("}", StringComparison.Ordinal)
                        && IsWholeJson(sb.ToString()))
                        break;                              // 解到 users 且拿到尾括号即足够
                }

                string resp = sb.ToString();
                // Headers end at the first blank line; without that separator there is no body to
                // parse, so the result is -1.
                int bodyStart = resp.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (bodyStart < 0) { if (log != null) log("语音在线检查: 响应无正文"); return -1; }
                string body = resp.Substring(bodyStart + 4);
                // Any mention of "chunked" in the header block, in any case, sends the body
                // through HubApi.Dechunk before decoding.
                if (resp.Substring(0, bodyStart).IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                    body = HubApi.Dechunk(body);
                // Undoes the Latin-1 read: the characters are turned back into the original bytes
                // and decoded as UTF-8, so non-ASCII names compare correctly.
                body = Encoding.UTF8.GetString(latin1.GetBytes(body));
                // Drops any text before the first brace so that only the JSON object is parsed.
                int brace = body.IndexOf('{');
                if (brace < 0) { if (log != null) log("语音在线检查: 响应不是 JSON"); return -1; }
                body = body.Substring(brace);

                // A set, so the same session id found twice counts once: sessions 5, 5 and 9 plus
                // one match with no session give 2 + 1 = 3.
                var sessions = new HashSet<int>();
                int looseHits = 0;
                using (var doc = JsonDocument.Parse(body))
                    Scan(doc.RootElement, callsign, sessions, ref looseHits);
                int count = sessions.Count + looseHits;
                if (log != null) log($"语音在线检查: 呼号 {callsign} 当前 {count} 条连接");
                return count;
            }
            catch (Exception e)
            {
                if (log != null) log("语音在线检查失败（忽略）: " + e.Message);
                return -1;
            }
            finally
            {
                try { tcp?.Close(); } catch { }
            }
        }

        /// <summary>True once the text from the first brace after the headers parses as JSON.</summary>
        private static bool IsWholeJson(string resp)
        {
            // While the header separator is missing, IndexOf returns -1 and Math.Max makes the
            // brace search start at 0.
            int brace = resp.IndexOf('{', Math.Max(0, resp.IndexOf("\r\n\r\n", StringComparison.Ordinal)));
            if (brace < 0) return false;
            try { using (JsonDocument.Parse(resp.Substring(brace))) return true; }
            catch (JsonException) { return false; }
        }

        /// <summary>
        /// Depth-first walk: arrays recurse into each item, and scalar values end the branch.
        /// </summary>
        private static void Scan(JsonElement e, string callsign, HashSet<int> sessions, ref int looseHits)
        {
            if (e.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in e.EnumerateArray()) Scan(item, callsign, sessions, ref looseHits);
                return;
            }
            if (e.ValueKind != JsonValueKind.Object) return;

            string name = null;
            int? session = null;
            foreach (var p in e.EnumerateObject())
            {
                // Only a string "name" and a "session" number that fits in Int32 are taken; a
                // repeated key overwrites the earlier value.
                if (p.NameEquals("name") || p.Name == "name")
                {
                    if (p.Value.ValueKind == JsonValueKind.String) name = p.Value.GetString();
                }
                else if (p.Name == "session")
                {
                    if (p.Value.ValueKind == JsonValueKind.Number && p.Value.TryGetInt32(out int s))
                        session = s;
                }
            }
            // The callsign match ignores case.
            if (name != null && string.Equals(name, callsign, StringComparison.OrdinalIgnoreCase))
            {
                if (session.HasValue) sessions.Add(session.Value); else looseHits++;
            }

            // Children are scanned after this object is checked, so a matching object nested
            // inside another matching object is counted as well.
            foreach (var p in e.EnumerateObject())
            {
                var v = p.Value;
                if (v.ValueKind == JsonValueKind.Array || v.ValueKind == JsonValueKind.Object) Scan(v, callsign, sessions, ref looseHits);
            }
        }
    }
}
