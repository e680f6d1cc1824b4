using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace RemoteOne
{
    /// <summary>
    /// The fast screen-sharing engine as HostSession sees it. Message carries each message of the
    /// "input" data channel, in the same JSON as the relay's input events.
    /// </summary>
    internal interface IRtc
    {
        bool Ready { get; }
        Task<string> Offer();
        void Answer(string sdp);
        void Close();
        event Action<string> Message;
    }

    /// <summary>
    /// WebRTC in a WebView2 page (rtc.html, extracted by Wv2Files). The page captures the screen and
    /// talks to this class only through web messages: {"t":"offer"|"answer"|"close"} in, and
    /// {"t":"offer","sdp"} (or "error") or a data channel message out.
    /// </summary>
    internal class RtcEngineAdapter : IRtc
    {
        private readonly Control host;
        private WebView2 view;
        private TaskCompletionSource<string> offer;

        public bool Ready { get; private set; }
        public event Action<string> Message;

        public RtcEngineAdapter(Control host)
        {
            this.host = host;
        }

        /// <summary>
        /// Runs on the UI thread and is not awaited by MainForm, so every failure is caught here and
        /// leaves Ready false: HostSession then takes the basic method.
        /// </summary>
        public async void InitAsync()
        {
            try
            {
                if (!Wv2Files.Extract()) throw new IOException("엔진 파일 없음");
                CoreWebView2Environment.SetLoaderDllFolderPath(Path.Combine(Wv2Files.Dir, "wv2", Wv2Files.Arch()));
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Cfg.DataDir, "wv2data"), null);
                // Created only once the environment exists, so that a host without the runtime never
                // shows or paints the control.
                view = new WebView2 { Dock = DockStyle.Fill };
                host.Controls.Add(view);
                await view.EnsureCoreWebView2Async(env);
                // The page asks for the screen itself; nobody sits at an unattended PC to allow it.
                view.CoreWebView2.ScreenCaptureStarting += delegate (object s, CoreWebView2ScreenCaptureStartingEventArgs e) { e.Cancel = false; e.Handled = true; };
                view.CoreWebView2.WebMessageReceived += OnPageMessage;
                view.CoreWebView2.NavigationCompleted += delegate (object s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    Ready = e.IsSuccess;
                    Log.Info("고속 엔진 준비 {0}", e.IsSuccess);
                };
                view.CoreWebView2.Navigate(new Uri(Path.Combine(Wv2Files.Dir, "rtc.html")).AbsoluteUri);
            }
            catch (Exception e)
            {
                Log.Warn("고속 엔진 사용 불가 → 기본 방식: {0}", e.Message);
            }
        }

        private void OnPageMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string m = e.TryGetWebMessageAsString();
            var j = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(m);
            if ("offer".Equals(j["t"]))
            {
                TaskCompletionSource<string> o = offer;
                if (o == null) return;
                if (j.ContainsKey("error")) o.TrySetException(new InvalidOperationException(j["error"].ToString()));
                else o.TrySetResult(j["sdp"].ToString());
            }
            else
            {
                Action<string> h = Message;
                if (h != null) h(m);
            }
        }

        public Task<string> Offer()
        {
            offer = new TaskCompletionSource<string>();
            Post(new Dictionary<string, object> { { "t", "offer" } });
            return offer.Task;
        }

        public void Answer(string sdp) { Post(new Dictionary<string, object> { { "t", "answer" }, { "sdp", sdp } }); }

        public void Close() { Post(new Dictionary<string, object> { { "t", "close" } }); }

        /// <summary>
        /// HostSession calls from the thread pool; WebView2 may only be touched on the UI thread.
        /// </summary>
        private void Post(Dictionary<string, object> msg)
        {
            string json = new JavaScriptSerializer().Serialize(msg);
            host.BeginInvoke((Action)delegate { view.CoreWebView2.PostWebMessageAsJson(json); });
        }
    }
}
