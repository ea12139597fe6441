using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PilotClient
{
    /// <summary>
    /// 本人语音频率检测：
    /// 监听插件推来的当前 COM1 频率（UDP 本机回环 127.0.0.1:port）。
    /// 频率变化 → 触发 OnFrequency("xxx.xxx")。
    /// </summary>
    public class VoiceFreq
    {
        public int Port { get; private set; } = Config.BuiltinVoiceFreqPort;
        public string LastFreq { get; private set; } = "";

        private readonly Action<string> _log;
        private UdpClient _udp;
        private Thread _th;
        private volatile bool _running;

        public event Action<string> OnFrequency;

        public VoiceFreq(Action<string> log) { _log = log; }

        /// <summary>启动监听。</summary>
        public bool Start(int port)
        {
            // Closes any earlier socket first, so calling Start again rebinds to the new port.
            Stop();
            Port = port;
            try
            {
                // Binds to loopback only, so only local senders can push frequencies.
                _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                _running = true;
                _th = new Thread(Loop) { IsBackground = true };
                _th.Start();
                _log("频率推送已监听 127.0.0.1:" + port + "（XP 调 COM1 自动切语音频道）");
                return true;
            }
            catch (Exception e) { _log("频率监听失败(" + port + "): " + e.Message + "（端口被别的进程占用？）"); return false; }
        }

        public void Stop()
        {
            // Closing the socket unblocks Receive. The exception lands in the catch, which sees
            // _running false and exits; the join waits for that, so a following Start gets a
            // listener of its own.
            _running = false;
            try { _udp?.Close(); } catch { }
            _th?.Join();
            _udp = null;
        }

        public bool Running { get { return _running; } }

        private void Loop()
        {
            var any = new IPEndPoint(IPAddress.Any, 0);
            while (_running)
            {
                try
                {
                    byte[] data = _udp.Receive(ref any);
                    string f = Norm(Encoding.UTF8.GetString(data));
                    if (f.Length == 0) continue;
                    if (f == LastFreq) continue;          // 重复丢弃
                    // Raised on the background listener thread, not the UI thread. It fires only
                    // when the value changes; LastFreq follows once it is delivered, so a failed
                    // delivery is tried again with the next push.
                    OnFrequency?.Invoke(f);
                    LastFreq = f;
                }
                catch (Exception e)
                {
                    if (!_running) break;
                    _log("频率推送处理失败: " + e.Message);
                    // Waits briefly after an error so repeated failures do not spin the loop.
                    Thread.Sleep(80);
                }
            }
        }

        /// <summary>频率归一化：取所有数字与小数点 → "121500"/"12150" → 121.500。</summary>
        public static string Norm(string raw)
        {
            if (raw == null) return "";
            var sb = new StringBuilder();
            foreach (char c in raw)
                if ((c >= '0' && c <= '9') || c == '.') sb.Append(c);
            string s = sb.ToString();
            if (s.Length == 0) return "";
            if (!double.TryParse(s, System.Globalization.NumberStyles.Float,
                 System.Globalization.CultureInfo.InvariantCulture, out double mhz)) return "";
            // "121500" gives 121.5 and "12150" gives 121.5. "1215" gives 12.15, which falls
            // outside the range and is rejected.
            if (mhz >= 118000) mhz /= 1000; else if (mhz >= 1180) mhz /= 100;
            // Anything outside 118.000–136.975 MHz returns "", which the listener ignores.
            if (mhz < 118 || mhz > 136.975) return "";
            // Invariant culture keeps the dot as the separator on every locale.
            return mhz.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
