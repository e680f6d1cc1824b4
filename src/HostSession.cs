using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RemoteOne
{
    /// <summary>
    /// One code's session with the relay server. It long-polls for the helpers' events, lets one
    /// approved helper see the screen and control it, and reaches the form only through MainForm's
    /// public callbacks, which marshal to the UI thread themselves.
    /// </summary>
    internal class HostSession
    {
        private readonly MainForm form;
        private readonly string server, code, secret;
        private volatile bool stopped;
        private volatile HttpWebRequest poll;
        /// <summary>
        /// The approved helper's id, or null. The frame loop runs only while it stays the same.
        /// </summary>
        private volatile string viewer;
        private volatile IRtc rtc;

        public HostSession(MainForm form, string server, string code, string secret)
        {
            this.form = form;
            this.server = server;
            this.code = code;
            this.secret = secret;
        }

        /// <summary>
        /// A network failure, a 5xx or a reply without events is retried after a short wait; 404
        /// means the code is gone, any other 4xx that the server refuses this host. Both end the
        /// session.
        /// </summary>
        public async Task RunAsync()
        {
            form.Status("서버 연결 중…", Theme.Muted);
            await PushPassword();
            // Shown before the first poll, which may wait 20 s; a failure turns it into reconnecting.
            ShowState();
            bool live = true;
            while (!stopped)
            {
                IEnumerable events;
                try
                {
                    events = (IEnumerable)Post("/api/host/poll", "application/json", Body(null), true)["events"];
                }
                catch (Exception e)
                {
                    if (stopped) return;
                    int st = StatusOf(e);
                    if (st >= 400 && st < 500)
                    {
                        Log.Warn("서버가 세션을 끝냄 ({0}): {1}", st, e.Message);
                        stopped = true;
                        Drop();
                        if (st == 404) { form.Expired(); return; }
                        form.Status("서버가 접속을 거부했습니다 (" + st + ") — 번호를 새로 발행하세요", Theme.Danger);
                        form.Stopped();
                        return;
                    }
                    Log.Warn("서버 연결 실패, 재시도: {0}", e.Message);
                    live = false;
                    form.Status("서버 재연결 중…", Theme.Warn);
                    await Task.Delay(2000);
                    continue;
                }
                if (!live)
                {
                    live = true;
                    ShowState();
                }
                foreach (object ev in events)
                {
                    try { await OnEvent((Dictionary<string, object>)ev); }
                    catch (Exception e) { Log.Warn("이벤트 처리 실패: {0}", e.Message); }
                }
            }
        }

        private async Task OnEvent(Dictionary<string, object> ev)
        {
            string id = ev.ContainsKey("id") ? ev["id"].ToString() : "";
            switch (ev["t"].ToString())
            {
                case "join":
                    Log.Info("접속 요청 {0}", id);
                    // The password already proves the helper; otherwise the user decides, unless
                    // asking is turned off.
                    if (true.Equals(ev["pw"]) || !form.AskApprove) await Approve(id);
                    else form.Ask(id);
                    break;
                case "leave":
                    if (id == viewer)
                    {
                        Log.Info("상대가 연결을 끊음 {0}", id);
                        Drop();
                    }
                    break;
                case "input":
                    if (id == viewer) Input(ev);
                    break;
                case "answer":
                    IRtc r = rtc;
                    if (id == viewer && r != null) r.Answer(ev["sdp"].ToString());
                    break;
            }
        }

        /// <summary>
        /// The engine is used when it is ready, else the basic method: JPEG frames through the relay.
        /// </summary>
        public async Task Approve(string id)
        {
            Drop();
            viewer = id;
            Log.Info("접속 허용 {0}", id);
            Send("approve", "id", id);
            form.Controlled(true);
            ShowState();
            IRtc r = form.Rtc;
            if (r != null && r.Ready)
            {
                try
                {
                    r.Message += OnRtcMessage;
                    rtc = r;
                    Send("offer", "id", id, "sdp", await r.Offer());
                    return;
                }
                catch (Exception e)
                {
                    r.Message -= OnRtcMessage;
                    rtc = null;
                    Log.Warn("고속 엔진 연결 실패 → 기본 방식: {0}", e.Message);
                }
            }
            StartFrames(id);
        }

        public Task Deny(string id)
        {
            Log.Info("접속 거부 {0}", id);
            return Task.Run(delegate { Send("deny", "id", id); });
        }

        public void Kick()
        {
            string id = viewer;
            if (id == null) return;
            Log.Info("연결 끊기 {0}", id);
            Drop();
            Task.Run(delegate { Send("kick", "id", id); });
        }

        public Task PushPassword()
        {
            return Task.Run(delegate
            {
                string pw = form.Password();
                Send("pw", "pw", pw);
                form.PwState(pw.Length > 0);
            });
        }

        /// <summary>
        /// MainForm has already replaced or dropped this session, so neither Stopped nor Expired is
        /// called. The pending poll is aborted so that the loop ends at once.
        /// </summary>
        public Task StopAsync(bool revoke)
        {
            stopped = true;
            HttpWebRequest p = poll;
            if (p != null) p.Abort();
            Drop();
            Log.Info("세션 종료 {0} (폐기 {1})", code, revoke);
            return Task.Run(delegate { Send("bye", "revoke", revoke); });
        }

        private void ShowState()
        {
            if (viewer != null) form.Status("원격 제어 중 — [연결 끊기]로 언제든 끊을 수 있습니다", Theme.Warn);
            else form.Status("접속 대기 중 — 위 번호를 접속할 사람에게 알려주세요", Theme.Ok);
        }

        /// <summary>
        /// Ends the current helper's control: the frame loop sees viewer change and stops, and the
        /// engine is closed. A stopped session leaves the status to MainForm.
        /// </summary>
        private void Drop()
        {
            if (viewer == null) return;
            viewer = null;
            IRtc r = rtc;
            rtc = null;
            if (r != null)
            {
                r.Message -= OnRtcMessage;
                r.Close();
            }
            form.Controlled(false);
            if (!stopped) ShowState();
        }

        private void StartFrames(string id)
        {
            string path = "/api/host/frame?code=" + Uri.EscapeDataString(code) + "&secret=" + Uri.EscapeDataString(secret);
            Task.Run(async delegate
            {
                while (!stopped && viewer == id)
                {
                    try { Post(path, "image/jpeg", Capture(), false); }
                    catch (Exception e) { Log.Warn("화면 전송 실패: {0}", e.Message); }
                    await Task.Delay(200);
                }
            });
        }

        private static byte[] Capture()
        {
            Rectangle b = Screen.PrimaryScreen.Bounds;
            using (Bitmap bmp = new Bitmap(b.Width, b.Height))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp))
                    g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        private void OnRtcMessage(string m)
        {
            try { Input(new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(m)); }
            catch (Exception e) { Log.Warn("입력 처리 실패: {0}", e.Message); }
        }

        /// <summary>
        /// x and y run from 0 to 1 across the primary screen; b is 0 left, 1 middle, 2 right.
        /// </summary>
        private static void Input(Dictionary<string, object> ev)
        {
            Rectangle s = Screen.PrimaryScreen.Bounds;
            if (ev.ContainsKey("x") && ev.ContainsKey("y"))
                Native.SetCursorPos(s.Left + (int)(Convert.ToDouble(ev["x"]) * (s.Width - 1)),
                    s.Top + (int)(Convert.ToDouble(ev["y"]) * (s.Height - 1)));
            int b = ev.ContainsKey("b") ? Convert.ToInt32(ev["b"]) : 0;
            // Each button's up flag is its down flag shifted left by one.
            uint down = b == 1 ? Native.MOUSEEVENTF_MIDDLEDOWN : b == 2 ? Native.MOUSEEVENTF_RIGHTDOWN : Native.MOUSEEVENTF_LEFTDOWN;
            byte vk = ev.ContainsKey("vk") ? (byte)Convert.ToInt32(ev["vk"]) : (byte)0;
            switch (ev["k"].ToString())
            {
                case "down": Native.mouse_event(down, 0, 0, 0, UIntPtr.Zero); break;
                case "up": Native.mouse_event(down << 1, 0, 0, 0, UIntPtr.Zero); break;
                case "wheel": Native.mouse_event(Native.MOUSEEVENTF_WHEEL, 0, 0, Convert.ToInt32(ev["d"]), UIntPtr.Zero); break;
                case "key": Native.keybd_event(vk, 0, 0, UIntPtr.Zero); break;
                case "keyup": Native.keybd_event(vk, 0, Native.KEYEVENTF_KEYUP, UIntPtr.Zero); break;
            }
        }

        private byte[] Body(string t, params object[] kv)
        {
            var d = new Dictionary<string, object> { { "code", code }, { "secret", secret } };
            if (t != null) d["t"] = t;
            for (int i = 0; i + 1 < kv.Length; i += 2)
                d[(string)kv[i]] = kv[i + 1];
            return Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(d));
        }

        /// <summary>
        /// Sends to the server's host/send. A failure is only logged: the poll loop notices a lost
        /// server on its own.
        /// </summary>
        private void Send(string t, params object[] kv)
        {
            try { Post("/api/host/send", "application/json", Body(t, kv), false); }
            catch (Exception e) { Log.Warn("서버 전송 실패 ({0}): {1}", t, e.Message); }
        }

        /// <summary>
        /// The poll's request is kept so that StopAsync can abort it. The server answers a poll
        /// within about 20 s, so the timeout leaves room for that.
        /// </summary>
        private Dictionary<string, object> Post(string path, string type, byte[] body, bool isPoll)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(server + path);
            req.Method = "POST";
            req.ContentType = type;
            req.Timeout = 30000;
            req.UserAgent = "RemoteOne/3.0.0";
            req.ContentLength = body.Length;
            if (isPoll) poll = req;
            using (Stream s = req.GetRequestStream())
                s.Write(body, 0, body.Length);
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        }

        private static int StatusOf(Exception e)
        {
            WebException we = e as WebException;
            HttpWebResponse r = we == null ? null : we.Response as HttpWebResponse;
            return r == null ? 0 : (int)r.StatusCode;
        }
    }
}
