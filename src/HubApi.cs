/*
 * Talks to the Hub's HTTP API and to a separate voice/route API over TLS, building each request by
 * hand and turning the JSON replies into client-side objects. Every public call goes through the
 * host-aware Http method. That method opens a fresh connection, writes one HTTP/1.1 request and
 * reads until the server closes or the chunked body ends. It returns the body and passes the
 * status code back through an out parameter. Replies are cleaned by Dechunk and ExtractJson, then
 * read with the Str, Dbl, Int and IntOr helpers, which turn missing or null properties into empty
 * strings or defaults. Failures come back as null, false, or a Reason/error string, depending on
 * the caller, and are optionally logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Rentatra.Client.Shared;

namespace PilotClient
{
    // Hub public-API helpers: HTTP/1.1 over TLS, no client certificate.
    public static class HubApi
    {
        /// <summary>One HTTP/1.1 exchange against the Hub; returns the body or null.</summary>
        /// <remarks>`code` is -1 when no HTTP status line was parsed.</remarks>
        private static string Http(Config cfg, X509Certificate2Collection ca, string method,
                                   string path, string jsonBody, Action<string> log, out int code)
        {
            // Hub endpoints (dispatch, authorization, claim, PIREP) use this overload, which takes
            // the host and port from HubHost and HubPort; voice and route calls pass VoiceApiHost
            // and VoiceApiPort to the overload below.
            return Http(cfg, ca, cfg.HubHost, cfg.HubPort, method, path, jsonBody, log, out code);
        }

        /// <summary>
        /// One HTTP/1.1 exchange against an explicit host/port (Hub API or voice API). Returns the
        /// response body, or null on failure. Sends no client certificate.
        /// </summary>
        private static string Http(Config cfg, X509Certificate2Collection ca, string host, int port,
                                   string method, string path, string jsonBody, Action<string> log, out int code)
        {
            // Set before anything can fail, so the out parameter has a value on every path,
            // including the catch that returns null.
            code = -1;
            // Declared outside the try so the finally block can close the socket even when the
            // handshake or a read throws; TlsUtil.Connect fills it through the ref argument.
            TcpClient tcp = null;
            try
            {
                // The null argument sits where a client certificate could go; ca is the collection
                // handed to TlsUtil for the server side of the handshake.
                SslStream ssl = TlsUtil.Connect(host, port, null, ca, false, log, ref tcp);

                StringBuilder req = new StringBuilder();
                // Builds the request line, e.g. GET /api/dispatch/mine?callsign=ABC HTTP/1.1; path
                // must already be URL-escaped by the caller.
                req.Append(method).Append(' ').Append(path).Append(" HTTP/1.1\r\n");
                req.Append("Host: ").Append(host).Append("\r\n");
                req.Append("User-Agent: rentatra-pilot-client\r\n");
                req.Append("Accept: application/json\r\n");
                if (jsonBody != null)
                {
                    req.Append("Content-Type: application/json\r\n");
                    // Content-Length counts UTF-8 bytes, not characters: {"a":"é"} is 9 characters
                    // but 10 bytes, and sending the character count would cut the body short.
                    req.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(jsonBody)).Append("\r\n");
                }
                // Asking the server to close after responding is what lets the read loop treat EOF
                // as the end of the message, so no keep-alive framing has to be handled.
                req.Append("Connection: close\r\n\r\n");
                if (jsonBody != null) req.Append(jsonBody);
                // Headers and body are encoded in one pass, so the body bytes match the
                // Content-Length computed above.
                byte[] bytes = Encoding.UTF8.GetBytes(req.ToString());
                ssl.Write(bytes, 0, bytes.Length);
                ssl.Flush();

                // ── read the whole response (Connection: close → until EOF) ──
                byte[] buf = new byte[8192];
                StringBuilder raw = new StringBuilder();
                // Latin-1 keeps one character per byte, so chunk sizes count bytes and a UTF-8
                // character split across two reads stays whole; the body is decoded as UTF-8 below.
                Encoding latin1 = Encoding.GetEncoding(28591);
                // Reading ends on EOF, on the chunked terminator, or once more than 524288
                // bytes have collected. The body is therefore never larger than that limit
                // plus one read.
                for (;;)
                {
                    // Read returns 0 when the server closes the stream, which is the normal end of
                    // a Connection: close response.
                    int n = ssl.Read(buf, 0, buf.Length);
                    if (n <= 0) break;
                    // The whole accumulated text is searched again after every read, so a
                    // terminator split across two reads is still found.
                    raw.Append(latin1.GetString(buf, 0, n));
                    // A chunked END is "\r\n0\r\n\r\n".
                    if (raw.ToString().IndexOf("\r\n0\r\n", StringComparison.Ordinal) >= 0
                        || raw.Length > 524288) break;
                }

                // Splits at the first blank line: the status line and headers come before it, the
                // raw body after it. With no blank line, or one at position 0, the whole text is
                // treated as headers and the body is empty.
                string all = raw.ToString();
                int sep = all.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string headers = sep > 0 ? all.Substring(0, sep) : all;
                string body = sep > 0 ? all.Substring(sep + 4) : "";

                // The status is the second space-separated token of the first line, so HTTP/1.1
                // 404 Not Found gives 404. If that token does not parse, TryParse sets code to 0;
                // a line with no space leaves it at -1.
                string[] first = headers.Split('\r')[0].Split(' ');
                if (first.Length > 1) int.TryParse(first[1], out code);

                // Any occurrence of "chunked" in the header block, in any letter case, triggers
                // chunk decoding before the body is passed on.
                if (headers.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                    body = Dechunk(body);
                // The Latin-1 round trip restores the original bytes, which are then decoded as
                // UTF-8 so non-ASCII text in the JSON comes out intact.
                return ExtractJson(Encoding.UTF8.GetString(latin1.GetBytes(body)));
            }
            catch (Exception e)
            {
                // Any exception from connecting, writing, reading or decoding ends here with a
                // null body; code stays -1 unless the status line had already been parsed.
                if (log != null) log("Hub 请求失败(" + path + "): " + e.Message);
                return null;
            }
            finally { try { tcp?.Close(); } catch { } }
        }

        /// <summary>Slice the JSON value out of a response body, dropping any trailing junk
        /// after the first complete object or array.</summary>
        private static string ExtractJson(string s)
        {
            // Null and empty input are returned as they are, so a response with no body yields an
            // empty string rather than null.
            if (string.IsNullOrEmpty(s)) return s;
            // Scanning starts at the first '{'; only if there is none anywhere does it fall back
            // to the first '['. Text with neither is returned trimmed.
            int start = s.IndexOf('{');
            if (start < 0) start = s.IndexOf('[');
            if (start < 0) return s.Trim();
            // depth counts open brackets seen outside string literals. inStr and esc track whether
            // the scan is inside a quoted string and whether the previous character was a
            // backslash, so brackets and escaped quotes inside strings do not count.
            int depth = 0; bool inStr = false, esc = false;
            for (int i = start; i < s.Length; i++)
            {
                char c = s[i];
                if (inStr)
                {
                    // The character after a backslash, such as an escaped quote, is consumed
                    // without ending the string.
                    if (esc) esc = false;
                    else if (c == '\\') esc = true;
                    else if (c == '"') inStr = false;
                    continue;
                }
                if (c == '"') { inStr = true; continue; }
                if (c == '{' || c == '[') depth++;
                else if (c == '}' || c == ']')
                {
                    depth--;
                    // The value ends where the opening bracket balances. For {"a":[1]}xyz the
                    // depth goes 1, 2, 1, 0 and the slice stops at the final brace, dropping xyz.
                    if (depth == 0) return s.Substring(start, i - start + 1);
                }
            }
            // If the brackets never balance, everything from the opening bracket onward is
            // returned, and the JSON parser decides what to do with it.
            return s.Substring(start);
        }

        /// <summary>
        /// This decodes "5\r\nhello\r\n0\r\n\r\n" to "hello". If a size line fails to parse, the
        /// text decoded so far is kept. Sizes count characters, so s holds one character per byte.
        /// </summary>
        internal static string Dechunk(string s)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                int pos = 0;
                while (pos < s.Length)
                {
                    // Each chunk starts with a size line ending in CRLF. When no further CRLF
                    // exists the input ends mid-chunk, and decoding stops with what has been
                    // collected.
                    int nl = s.IndexOf("\r\n", pos, StringComparison.Ordinal);
                    if (nl < 0) break;
                    string sizeLine = s.Substring(pos, nl - pos).Trim();
                    int semi = sizeLine.IndexOf(';');
                    // Chunk extensions after ';' are dropped, so 1a;name=x is read as size 1a.
                    if (semi > 0) sizeLine = sizeLine.Substring(0, semi);
                    // The size is hexadecimal: 1a means 26 characters. A malformed size makes
                    // Convert throw; the empty catch below swallows it, and the chunks decoded
                    // before it are returned.
                    int size = Convert.ToInt32(sizeLine.Trim(), 16);
                    // A zero-size chunk is the terminator; anything after it, such as trailers, is
                    // ignored.
                    if (size == 0) break;
                    pos = nl + 2;
                    // A chunk claiming more data than remains is clamped to the rest of the
                    // string, so a truncated response still yields its partial data instead of
                    // throwing.
                    if (pos + size > s.Length) size = s.Length - pos;
                    sb.Append(s, pos, size);
                    // Skips the chunk data and the CRLF after it, landing on the next size line.
                    pos += size + 2;
                }
            }
            catch { }
            return sb.ToString();
        }

        // ── small JSON readers ──
        private static string Str(JsonElement o, string name)
        {
            JsonElement el;
            // Missing properties and JSON null both read as an empty string, so callers can test
            // Length or IsNullOrEmpty without null checks.
            if (!o.TryGetProperty(name, out el) || el.ValueKind == JsonValueKind.Null) return "";
            // Non-string values come back as their JSON text, e.g. the number 42 becomes "42".
            // This is why Dbl and Int accept numbers sent either as JSON numbers or as quoted
            // strings.
            return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
        }
        private static double Dbl(JsonElement o, string name)
        {
            // Uses the invariant culture, so a decimal point is read the same whatever the
            // machine's locale. Anything unparseable, including a missing property, gives 0.
            return double.TryParse(Str(o, name), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        }
        private static int Int(JsonElement o, string name)
        {
            // A whole-number string parses directly. Anything else is read as a double and
            // truncated toward zero, so "12.9" gives 12 and a missing field gives 0.
            if (int.TryParse(Str(o, name), out int i)) return i;
            return (int)Dbl(o, name);
        }

        /// <summary>
        /// Fetches the dispatch plan for a callsign and maps its fields onto a DispatchLeg. Returns
        /// null when the request fails, the status is not 200, the JSON is invalid, or there is no
        /// plan object. Non-200 statuses and parse errors are logged here; transport errors are
        /// logged inside Http.
        /// </summary>
        public static DispatchLeg GetDispatch(Config cfg, X509Certificate2Collection ca, string callsign,
                                              Action<string> log)
        {
            int code;
            string body = Http(cfg, ca, "GET", "/api/dispatch/mine?callsign=" + Uri.EscapeDataString(callsign),
                               null, log, out code);
            if (body == null) return null;
            if (code != 200) { if (log != null) log("签派单查询返回 HTTP " + code); return null; }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement plan;
                    // A missing or non-object plan returns null just like an error, but without a
                    // log line.
                    if (!root.TryGetProperty("plan", out plan) || plan.ValueKind != JsonValueKind.Object) return null;
                    DispatchLeg leg = new DispatchLeg
                    {
                        Id = Int(plan, "id"),
                        FlightRef = Str(plan, "flight_ref"),
                        FlightNo = Str(plan, "flight_no"),
                        Dep = Str(plan, "dep"), Arr = Str(plan, "arr"),
                        Etd = Str(plan, "etd"),
                        AcftReg = Str(plan, "acft_reg"), TypeCode = Str(plan, "type_code"),
                        Route = Str(plan, "route"),
                        Status = Str(plan, "status"),
                        CruiseFl = Int(plan, "cruise_fl"),
                        Pax = Int(plan, "pax"), CargoKg = Dbl(plan, "cargo_kg"),
                        BlockFuelKg = Dbl(plan, "block_fuel_kg"), TripFuelKg = Dbl(plan, "trip_fuel_kg"),
                    };
                    JsonElement mine;
                    // Mine becomes true only for a literal JSON true; false, absent, or the string
                    // "true" leave it at its default.
                    if (plan.TryGetProperty("mine", out mine) && mine.ValueKind == JsonValueKind.True) leg.Mine = true;
                    return leg;
                }
            }
            catch (Exception e) { if (log != null) log("签派单解析失败: " + e.Message); return null; }
        }

        /// <summary>Query the caller's current pilot authorization from the Hub.</summary>
        public static PilotAuthorization GetAuthorization(Config cfg, X509Certificate2Collection ca,
                                                          string callsign, string type, string reg, int planId,
                                                          Action<string> log)
        {
            int code;
            // callsign is always sent, empty when null. type and reg are added only when
            // non-empty, and plan_id only when greater than 0.
            string path = "/api/pilot/authorization?callsign=" + Uri.EscapeDataString(callsign ?? "");
            if (!string.IsNullOrEmpty(type)) path += "&type=" + Uri.EscapeDataString(type);
            if (!string.IsNullOrEmpty(reg)) path += "&reg=" + Uri.EscapeDataString(reg);
            if (planId > 0) path += "&plan_id=" + planId;
            string body = Http(cfg, ca, "GET", path, null, log, out code);
            // Unlike GetDispatch, a non-200 status is not logged separately; the caller just sees
            // null.
            if (body == null || code != 200) return null;
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    JsonElement root = doc.RootElement;
                    PilotAuthorization auth = new PilotAuthorization
                    {
                        Callsign = Str(root, "callsign"), Type = Str(root, "type"),
                        PlanType = Str(root, "plan_type"), PlanReg = Str(root, "plan_reg"),
                        Reason = Str(root, "reason"), PlanId = Int(root, "plan_id"),
                    };
                    JsonElement ok;
                    // Ok is set only for a literal JSON true.
                    if (root.TryGetProperty("ok", out ok) && ok.ValueKind == JsonValueKind.True) auth.Ok = true;
                    JsonElement aircraft;
                    // Aircraft fields are assigned only when an aircraft object is present;
                    // otherwise they are left untouched.
                    if (root.TryGetProperty("aircraft", out aircraft) && aircraft.ValueKind == JsonValueKind.Object)
                    {
                        auth.AircraftId = Int(aircraft, "id");
                        auth.AircraftReg = Str(aircraft, "registration");
                        auth.AircraftName = Str(aircraft, "name");
                        auth.AircraftSubfleetId = Int(aircraft, "subfleet_id");
                    }
                    JsonElement types;
                    if (root.TryGetProperty("allowed_types", out types) && types.ValueKind == JsonValueKind.Array)
                    {
                        List<string> list = new List<string>();
                        foreach (JsonElement el in types.EnumerateArray())
                        {
                            string s = el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
                            // Entries are trimmed and upper-cased, and blank ones dropped, so ["
                            // a320 ", "", "B738"] becomes A320, B738. When the array is missing,
                            // AllowedTypes is not assigned at all.
                            if (!string.IsNullOrWhiteSpace(s)) list.Add(s.Trim().ToUpperInvariant());
                        }
                        auth.AllowedTypes = list.ToArray();
                    }
                    return auth;
                }
            }
            catch (Exception e) { if (log != null) log("机型授权解析失败: " + e.Message); return null; }
        }

        /// <summary>
        /// Posts a claim on a dispatch plan, optionally stating the type and registration actually
        /// flown. Success means exactly HTTP 200. The response body is only logged, and a transport
        /// failure shows as code -1 and false.
        /// </summary>
        public static bool Claim(Config cfg, X509Certificate2Collection ca, string callsign, int planId,
                                 string actualType, string actualReg, Action<string> log)
        {
            int code;
            StringBuilder sb = new StringBuilder();
            // For callsign ABC, plan 7 and type A320 this builds
            // {"callsign":"ABC","plan_id":7,"type":"A320"}; double quotes are stripped from type
            // and registration before insertion.
            sb.Append('{').Append("\"callsign\":\"").Append(callsign).Append("\",\"plan_id\":").Append(planId);
            if (!string.IsNullOrEmpty(actualType)) sb.Append(",\"type\":\"").Append(actualType.Replace("\"", "")).Append('"');
            if (!string.IsNullOrEmpty(actualReg)) sb.Append(",\"acft_reg\":\"").Append(actualReg.Replace("\"", "")).Append('"');
            sb.Append('}');
            string json = sb.ToString();
            string body = Http(cfg, ca, "POST", "/api/dispatch/claim",
                               json, log, out code);
            if (log != null) log("签派认领: HTTP " + code + " " + body);
            return code == 200;
        }

        /// <summary>
        /// Submits a flight report built from the dispatch leg and the measured flight figures.
        /// With no leg, plan_id and cruise_fl are 0, dep and arr are empty, and the flight number
        /// falls back to the callsign. As with Claim, the result is true only for HTTP 200.
        /// </summary>
        public static bool PostPirep(Config cfg, X509Certificate2Collection ca, DispatchLeg leg,
                                     string callsign,
                                     int flightMinutes, double fuelUsedKg, double blockFuelKg,
                                     int landingRateFpm, double distanceNm,
                                     string blockOff, string blockOn,
                                     string actualType, string actualReg,
                                     Action<string> log)
        {
            int code;
            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"callsign\":\"").Append(callsign).Append("\",");
            sb.Append("\"plan_id\":").Append(leg != null ? leg.Id : 0).Append(',');
            sb.Append("\"flight_no\":\"").Append(leg != null ? leg.FlightNo : callsign).Append("\",");
            sb.Append("\"dep\":\"").Append(leg != null ? leg.Dep : "").Append("\",");
            sb.Append("\"arr\":\"").Append(leg != null ? leg.Arr : "").Append("\",");
            sb.Append("\"cruise_fl\":").Append(leg != null ? leg.CruiseFl : 0).Append(',');
            // Flight time is at least one minute, so a measured 0 is sent as 1.
            sb.Append("\"flight_time_min\":").Append(Math.Max(1, flightMinutes)).Append(',');
            // Fuel and distance are rounded to whole numbers with Math.Round's default
            // round-half-to-even, so 1234.5 kg is sent as 1234 and 1235.5 as 1236.
            sb.Append("\"fuel_used_kg\":").Append((int)Math.Round(fuelUsedKg)).Append(',');
            sb.Append("\"block_fuel_kg\":").Append((int)Math.Round(blockFuelKg)).Append(',');
            sb.Append("\"landing_rate_fpm\":").Append(landingRateFpm).Append(',');
            sb.Append("\"distance_nm\":").Append((int)Math.Round(distanceNm)).Append(',');
            // A missing route is sent as DCT, and double quotes inside a route become single
            // quotes so the string literal stays closed.
            sb.Append("\"route\":\"").Append((leg != null && leg.Route != null ? leg.Route : "DCT").Replace("\"", "'")).Append("\",");
            // The type actually reported takes precedence over the planned one from the leg; with
            // neither, an empty string is sent. The registration on the next line follows the same
            // rule.
            string acftType = string.IsNullOrEmpty(actualType) ? (leg != null ? leg.TypeCode : "") : actualType;
            sb.Append("\"aircraft\":\"").Append(acftType.Replace("\"", "")).Append("\",");
            sb.Append("\"acft_reg\":\"").Append(string.IsNullOrEmpty(actualReg) ? (leg != null ? leg.AcftReg : "") : actualReg).Append("\",");
            sb.Append("\"block_off\":\"").Append(blockOff ?? "").Append("\",");
            sb.Append("\"block_on\":\"").Append(blockOn ?? "").Append("\"");
            sb.Append('}');
            string json = sb.ToString();
            string body = Http(cfg, ca, "POST", "/api/pirep", json, log, out code);
            if (log != null) log("PIREP 提交: HTTP " + code + " " + body);
            return code == 200;
        }

        // ── voice-feature helpers ──

        private static int IntOr(JsonElement o, string name, int dft)
        {
            // Unlike Int, this keeps a caller-chosen default for missing, null or unparseable
            // values, so a real 0 can be told apart from a value that was not given. JSON numbers
            // are read as double and truncated, so 12.7 gives 12.
            JsonElement el;
            if (!o.TryGetProperty(name, out el)) return dft;
            if (el.ValueKind == JsonValueKind.Null) return dft;
            if (el.ValueKind == JsonValueKind.Number) return (int)el.GetDouble();
            return int.TryParse(el.ToString(), out int i) ? i : dft;
        }

        /// <summary>
        /// Trades a callsign and password for a voice token on the voice API host. Returns the
        /// token, or an empty string with error explaining why. error stays empty only when a
        /// non-blank token came back; a blank token is returned with an error set.
        /// </summary>
        public static string GetVoiceToken(Config cfg, X509Certificate2Collection ca,
                                           string callsign, string password, Action<string> log, out string error)
        {
            error = "";
            int code;
            // JsonSerializer escapes both values, so quotes or backslashes in them arrive in the
            // body as proper JSON escapes.
            string json = JsonSerializer.Serialize(new { callsign = callsign, password = password });
            string body = Http(cfg, ca, cfg.VoiceApiHost, cfg.VoiceApiPort, "POST",
                               "/api/voice/token", json, log, out code);
            if (body == null) { error = "语音认证接口不可达"; return ""; }
            if (code != 200)
            {
                // A non-200 reply may carry a JSON error field. If the body is not JSON or the
                // field is blank, the message falls back to the status code.
                try { using (JsonDocument doc = JsonDocument.Parse(body)) error = Str(doc.RootElement, "error"); }
                catch { }
                if (string.IsNullOrWhiteSpace(error)) error = "语音认证 HTTP " + code;
                return "";
            }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    string tok = Str(doc.RootElement, "token");
                    if (string.IsNullOrWhiteSpace(tok)) error = "服务端未返回语音 token";
                    return tok;
                }
            }
            catch (Exception e) { error = "语音 token 解析失败: " + e.Message; return ""; }
        }

        /// <summary>Server-side frequency → position judgement (/api/ctrl/voice/resolve).</summary>
        public static VoiceResolve ResolveVoice(Config cfg, X509Certificate2Collection ca, string freq,
                                                double lat, double lon, Action<string> log)
        {
            int code;
            string path = "/api/ctrl/voice/resolve?freq=" + Uri.EscapeDataString(freq ?? "");
            // Coordinates are sent only when strictly inside the valid ranges, so exact poles,
            // ±180 longitude and NaN all count as no position. Each is written with five decimals
            // in the invariant culture, e.g. 31.2 becomes 31.20000.
            if (lat > -90 && lat < 90 && lon > -180 && lon < 180)
                path += "&lat=" + lat.ToString("F5", CultureInfo.InvariantCulture)
                      + "&lon=" + lon.ToString("F5", CultureInfo.InvariantCulture);
            // Built before the request so every failure path can return it with Ok false, the
            // requested Freq and a Reason, instead of null.
            VoiceResolve r = new VoiceResolve { Freq = freq ?? "" };
            string body = Http(cfg, ca, cfg.VoiceApiHost, cfg.VoiceApiPort, "GET", path, null, log, out code);
            if (body == null) { r.Reason = "判定接口不可达"; return r; }
            if (code != 200) { r.Reason = "判定接口 HTTP " + code; return r; }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement ok;
                    if (root.TryGetProperty("ok", out ok) && ok.ValueKind == JsonValueKind.True) r.Ok = true;
                    // The server's frequency replaces the requested one only when it is non-empty.
                    r.Freq = string.IsNullOrEmpty(Str(root, "freq")) ? r.Freq : Str(root, "freq");
                    r.Channel = Str(root, "channel");
                    r.Url = Str(root, "url");
                    r.Reason = Str(root, "reason");
                    // -1 marks a distance the server did not give; in that case it is taken from
                    // the first candidate, if there is one.
                    r.DistanceKm = IntOr(root, "distanceKm", -1);
                    JsonElement seat;
                    if (root.TryGetProperty("seat", out seat) && seat.ValueKind == JsonValueKind.Object)
                    {
                        r.SeatCallsign = Str(seat, "callsign");
                        r.SeatName = Str(seat, "realname");
                        r.Boundary = Str(seat, "boundary");
                    }
                    JsonElement cands;
                    if (root.TryGetProperty("candidates", out cands) && cands.ValueKind == JsonValueKind.Array
                        && cands.GetArrayLength() > 0)
                    {
                        // Only the first candidate is read: its radius is kept, and its distance
                        // fills in a missing top-level distance.
                        JsonElement c0 = cands[0];
                        r.RadiusKm = IntOr(c0, "radiusKm", -1);
                        if (r.DistanceKm < 0) r.DistanceKm = IntOr(c0, "distanceKm", -1);
                    }
                    return r;
                }
            }
            catch (Exception e) { r.Reason = "判定结果解析失败: " + e.Message; return r; }
        }

        /// <summary>Route query (GET /api/route/query).</summary>
        public static RouteResult QueryRoute(Config cfg, X509Certificate2Collection ca,
                                             string dep, string arr, Action<string> log)
        {
            int code;
            // Airport codes are upper-cased, with null read as empty, so the query and the
            // returned Dep/Arr agree: abcd is sent and stored as ABCD.
            RouteResult r = new RouteResult { Dep = (dep ?? "").ToUpperInvariant(), Arr = (arr ?? "").ToUpperInvariant() };
            string path = "/api/route/query?dep=" + Uri.EscapeDataString(r.Dep)
                        + "&arr=" + Uri.EscapeDataString(r.Arr);
            string body = Http(cfg, ca, cfg.VoiceApiHost, cfg.VoiceApiPort, "GET", path, null, log, out code);
            if (body == null) { r.Reason = "航路接口不可达"; return r; }
            if (code != 200) { r.Reason = "航路接口 HTTP " + code; return r; }
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(body))
                {
                    JsonElement root = doc.RootElement;
                    JsonElement ok;
                    // Without ok set to true the reply is a failure even under HTTP 200; the
                    // server's reason is used when present, otherwise a generic message.
                    if (!root.TryGetProperty("ok", out ok) || ok.ValueKind != JsonValueKind.True)
                    { r.Reason = Str(root, "reason").Length > 0 ? Str(root, "reason") : "查询失败"; return r; }
                    r.Ok = true;
                    JsonElement d;
                    // Airport blocks are optional; when present, missing coordinates read as 0 and
                    // missing elevations default to 0.
                    if (root.TryGetProperty("dep", out d) && d.ValueKind == JsonValueKind.Object)
                    { r.DepName = Str(d, "name"); r.DepLat = Dbl(d, "lat"); r.DepLon = Dbl(d, "lon"); r.DepElev = IntOr(d, "elev", 0); }
                    JsonElement a;
                    if (root.TryGetProperty("arr", out a) && a.ValueKind == JsonValueKind.Object)
                    { r.ArrName = Str(a, "name"); r.ArrLat = Dbl(a, "lat"); r.ArrLon = Dbl(a, "lon"); r.ArrElev = IntOr(a, "elev", 0); }
                    r.GcNm = Dbl(root, "gcNm");
                    r.RouteNm = Dbl(root, "routeNm");
                    r.Route = Str(root, "route");
                    r.Source = Str(root, "source");
                    JsonElement aw;
                    // Each airways entry is read with GetString, which throws for numbers or
                    // objects; such a throw is caught below and reported through Reason.
                    if (root.TryGetProperty("airways", out aw) && aw.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement x in aw.EnumerateArray()) r.Airways.Add(x.GetString());
                    JsonElement pts;
                    if (root.TryGetProperty("points", out pts) && pts.ValueKind == JsonValueKind.Array)
                        foreach (JsonElement pt in pts.EnumerateArray())
                            r.Points.Add(new RoutePoint
                            {
                                Id = Str(pt, "id"),
                                Lat = Dbl(pt, "lat"),
                                Lon = Dbl(pt, "lon"),
                                Via = Str(pt, "via"),
                            });
                    return r;
                }
            }
            catch (Exception e) { r.Reason = "航路结果解析失败: " + e.Message; return r; }
        }
    }

    /// <summary>
    /// One waypoint of a queried route. Id, Lat, Lon and Via are copied from the same-named fields
    /// of each points entry, and the strings start empty.
    /// </summary>
    public class RoutePoint
    {
        public double Lat, Lon;
        public string Id = "", Via = "";
    }

    /// <summary>
    /// Result of QueryRoute. Ok is false with Reason set on any failure, and the two lists start
    /// empty, so callers can enumerate them without null checks.
    /// </summary>
    public class RouteResult
    {
        public bool Ok;
        public string Reason = "";
        public string Dep = "", Arr = "";
        public string DepName = "", ArrName = "";
        public double DepLat, DepLon, ArrLat, ArrLon;
        /// <summary>
        /// Distances in nautical miles copied from gcNm and routeNm; both read as 0 when absent or
        /// unparseable.
        /// </summary>
        public double GcNm, RouteNm;
        public string Route = "";
        public string Source = "";
        public List<string> Airways = new List<string>();
        public List<RoutePoint> Points = new List<RoutePoint>();
        public int DepElev, ArrElev;

        public string Summary()
        {
            // A failed query shows only its Reason. The success line shows both distances with no
            // decimals: GcNm 512.6, RouteNm 560.2 and three airways print as 513NM, 560NM and 3.
            if (!Ok) return "查询失败：" + Reason;
            return $"{Dep} → {Arr}  直线 {GcNm:0}NM / 航路 {RouteNm:0}NM  航路 {Airways.Count} 条";
        }
    }
}
