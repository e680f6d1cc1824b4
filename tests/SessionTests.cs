/*
 * xUnit tests that open real MainForm windows against an in-process Relay on a fresh loopback port
 * and act as a helper would: they join, poll and send events over the relay's JSON API. Meanwhile
 * they pump the WinForms message loop until the window's title, labels or fields show the expected
 * state. Ui owns the relay, the forms and the timers a test creates, and it tears them down in
 * Dispose. Private fields are read by reflection. Parallel runs are off because the tests share
 * the cursor, the clipboard, the data folder and the port counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using RemoteOne.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteOne.Tests
{
    /// <summary>
    /// Runs MainForm and HostSession as Program joins them, against the relay stand-in on its own
    /// port, with the settings and the log in a temporary folder.
    /// </summary>
    public abstract class Ui : IDisposable
    {
        /// <summary>
        /// Interlocked.Increment returns the new value, so the first test gets 18701 and every
        /// later test gets a port no earlier relay holds.
        /// </summary>
        private static int nextPort = 18700;
        protected readonly int Port = Interlocked.Increment(ref nextPort);
        /// <summary>
        /// Not readonly, because a test replaces it with a fresh Relay to simulate a restarted
        /// server.
        /// </summary>
        protected Relay Relay;
        private readonly List<MainForm> forms = new List<MainForm>();
        private readonly List<System.Windows.Forms.Timer> timers = new List<System.Windows.Forms.Timer>();

        /// <summary>
        /// Runs before the first test instance exists. Cfg reads the environment only when it is
        /// first used, so HOME and XDG_DATA_HOME set here decide Cfg.DataDir wherever local
        /// application data is derived from them. All tests in the process then share that folder.
        /// </summary>
        static Ui()
        {
            string tmp = Path.Combine(Path.GetTempPath(), "remoteone-tests-" + Process.GetCurrentProcess().Id);
            Environment.SetEnvironmentVariable("HOME", tmp);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", tmp);
            // Hooked once for the whole run, so any assembly that fails to load is also tried
            // through Wv2Files.Resolve.
            AppDomain.CurrentDomain.AssemblyResolve += Wv2Files.Resolve;
        }

        protected Ui()
        {
            Relay = new Relay(Port);
            Relay.Start();
        }

        protected string Url { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>
        /// Timers stop first so that a pending Answer cannot click inside a form being disposed.
        /// Each session gets at most 2 s to stop, and Wait returns instead of throwing if it takes
        /// longer. The relay stops last so that sessions can still reach it while stopping.
        /// </summary>
        public void Dispose()
        {
            foreach (var t in timers) t.Stop();
            foreach (MainForm f in forms)
            {
                HostSession s = Get<HostSession>(f, "session");
                if (s != null) s.StopAsync(false).Wait(2000);
                f.Dispose();
            }
            Relay.Stop();
        }

        /// <summary>
        /// A null Conf leaves whatever an earlier window saved, which is how a restart is
        /// simulated. Otherwise the Conf is pointed at this test's relay and saved before the form
        /// is built. The form is given no Conf, so it must load the saved one.
        /// </summary>
        internal MainForm Open(Conf c)
        {
            if (c != null)
            {
                c.Server = Url;
                c.Save();
            }
            MainForm f = new MainForm();
            forms.Add(f);
            f.Show();
            return f;
        }

        /// <summary>
        /// Looks only on the runtime type, so a private field declared in a base class is not
        /// found. A wrong name gives a NullReferenceException, and a wrong T gives an
        /// InvalidCastException.
        /// </summary>
        internal static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        internal static string Code(MainForm f) { return Get<Conf>(f, "conf").Code; }

        internal static string Status(MainForm f) { return Get<Label>(f, "lblStatus").Text; }

        /// <summary>
        /// The relay issues eight-digit codes. The status check also has to pass, so a code that is
        /// only loaded from saved settings does not count until the session is waiting on it.
        /// </summary>
        internal static string WaitCode(MainForm f)
        {
            Until(() => Code(f).Length == 8 && Status(f).StartsWith("접속 대기"), "code issued and waiting");
            return Code(f);
        }

        /// <summary>
        /// The form, its timers and any message box all run on this thread, so DoEvents between
        /// checks is what lets the window change at all. The condition is checked before the time
        /// limit, so a state reached just in time still passes.
        /// </summary>
        protected static void Until(Func<bool> ok, string what, int seconds = 20)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!ok())
            {
                Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out: " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The return leaves only the current level. Outer levels carry on searching after a match
        /// in a nested container.
        /// </summary>
        protected static void Click(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button && c.Text == text) { ((Button)c).PerformClick(); return; }
                Click(c, text);
            }
        }

        /// <summary>
        /// Clicks the button `text` of the next message box, from inside its modal loop; the result
        /// tells whether it has.
        /// </summary>
        protected Func<bool> Answer(string text)
        {
            // The timer ticks on the UI thread and keeps firing inside a message box's modal loop.
            // It must therefore be armed before the action that shows the box.
            bool done = false;
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            timers.Add(t);
            // Only direct children of each open form are searched. The timer stops at the first
            // match, so one Answer clicks one box.
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    foreach (Control c in f.Controls)
                        if (c is Button && c.Text == text) { t.Stop(); done = true; ((Button)c).PerformClick(); return; }
            };
            t.Start();
            return () => done;
        }

        /// <summary>
        /// A status other than success makes GetResponse throw WebException. Refused turns that
        /// into the status code.
        /// </summary>
        protected Dictionary<string, object> Call(string path, object body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url + path);
            req.Method = "POST";
            byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            using (Stream s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            using (WebResponse r = req.GetResponse())
            using (StreamReader sr = new StreamReader(r.GetResponseStream()))
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
        }

        /// <summary>
        /// Returns 200 on success and otherwise the HTTP status. A failure with no response at all,
        /// such as a refused connection, leaves e.Response null and throws instead.
        /// </summary>
        protected int Refused(string path, object body)
        {
            try { Call(path, body); return 200; }
            catch (WebException e) { return (int)((HttpWebResponse)e.Response).StatusCode; }
        }

        /// <summary>
        /// A wrong password or unknown code makes the relay refuse, and then this throws
        /// WebException instead of returning an id.
        /// </summary>
        protected string Join(string code, string pw) { return Call("/api/view/join", new { code, pw })["id"].ToString(); }

        /// <summary>
        /// The "t" of the viewer's next events, joined by spaces.
        /// </summary>
        protected string Poll(string code, string id)
        {
            // The relay may hold the poll until events arrive or 20 s pass, so an empty result
            // means nothing came in that time. An offer's sdp is appended after a colon, giving
            // offer:OFFER.
            var ts = new List<string>();
            foreach (Dictionary<string, object> e in (System.Collections.IEnumerable)Call("/api/view/poll", new { code, id })["events"])
                ts.Add(e["t"] + (e.ContainsKey("sdp") ? ":" + e["sdp"] : ""));
            return string.Join(" ", ts);
        }

        protected void Input(string code, string id, object ev)
        {
            // Round-tripping through JSON turns the anonymous object into a mutable dictionary.
            // The routing fields are added afterwards, so a t inside ev is always overwritten with
            // input.
            var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(new JavaScriptSerializer().Serialize(ev));
            d["code"] = code;
            d["id"] = id;
            d["t"] = "input";
            Call("/api/view/send", d);
        }

        /// <summary>
        /// The point of the control's centre as 0..1 of the primary screen, as a viewer sends it.
        /// </summary>
        protected static double[] At(Control c)
        {
            // Dividing by size minus one maps the last pixel to exactly 1. For example, x 1919 on
            // a 1920-wide screen gives 1.0. The control must lie on the primary screen.
            var p = c.PointToScreen(new System.Drawing.Point(c.Width / 2, c.Height / 2));
            var s = Screen.PrimaryScreen.Bounds;
            return new[] { (double)p.X / (s.Width - 1), (double)p.Y / (s.Height - 1) };
        }
    }

    /// <summary>
    /// These tests never call the relay, though Ui starts one for each of them.
    /// </summary>
    public class ConfTests : Ui
    {
        [Fact]
        public void PasswordIsStoredEncryptedAndCleared()
        {
            Conf c = new Conf { Server = "http://x" };
            c.SetPassword("abcd");
            c.Save();
            // The raw file is read to show that the password does not appear in plain text.
            string file = File.ReadAllText(Path.Combine(Cfg.DataDir, "config.json"));
            Assert.DoesNotContain("abcd", file);
            Conf back = Conf.Load();
            Assert.Equal("http://x", back.Server);
            Assert.Equal("abcd", back.GetPassword());
            back.SetPassword("");
            back.Save();
            // Clearing stores an empty PwEnc, not an encryption of the empty string.
            Assert.Equal("", Conf.Load().PwEnc);
            Assert.Equal("", Conf.Load().GetPassword());
        }

        [Fact]
        public void BrokenFileGivesDefaults()
        {
            string file = Path.Combine(Cfg.DataDir, "config.json");
            Directory.CreateDirectory(Cfg.DataDir);
            // Unparseable JSON must still load defaults, with AskApprove on.
            File.WriteAllText(file, "{not json");
            Assert.True(Conf.Load().AskApprove);
            // A null Code and this PwEnc must both load as empty strings, not throw.
            File.WriteAllText(file, "{\"Code\":null,\"PwEnc\":\"bm90IHNlYWxlZA==\"}");
            Assert.Equal("", Conf.Load().Code);
            Assert.Equal("", Conf.Load().GetPassword());
        }
    }

    public class SessionTests : Ui
    {
        [Fact]
        public void IssuedCodeIsShownAndCopied()
        {
            MainForm f = Open(new Conf());
            string code = WaitCode(f);
            // The label splits the code four and four, so 12345678 shows as 1234 5678.
            Assert.Equal(code.Substring(0, 4) + " " + code.Substring(4), Get<Label>(f, "lblCode").Text);
            Click(f, "번호 복사");
            Assert.Equal(code, Clipboard.GetText());
            Click(f, "접속링크 복사");
            Assert.Equal(Url + "/?code=" + code, Clipboard.GetText());
        }

        [Fact]
        public void AskedHelperIsDeniedOrApprovedThenControlsUntilKicked()
        {
            MainForm f = Open(new Conf());
            string code = WaitCode(f);
            // The engine cannot start here, so the session falls back to JPEG frames.
            Assert.False(f.Rtc.Ready);
            // Armed before Join, because the approval prompt opens while Until pumps messages and
            // would otherwise block the test.
            var no = Answer("No");
            string a = Join(code, "");
            Until(no, "asked");
            Assert.Equal("deny", Poll(code, a));

            var yes = Answer("Yes");
            string b = Join(code, "");
            // The prompt is answered before the title changes. Both are required so the test knows
            // approval came from this Answer.
            Until(() => yes() && f.Text.StartsWith("● 원격 제어 중"), "approved");
            Assert.Equal("approve", Poll(code, b));
            byte[] jpeg = null;
            Until(() => (jpeg = Frame(code, b)) != null, "a frame");
            // Every JPEG starts with the bytes FF D8, so these two checks show the frame is one.
            Assert.Equal(0xFF, jpeg[0]);
            Assert.Equal(0xD8, jpeg[1]);
            // Viewer a was denied, so the relay refuses its frame with 403 even though a frame now
            // exists.
            Assert.Equal(403, Refused("/api/view/frame?code=" + code + "&id=" + a, new { }));

            TextBox box = Get<TextBox>(f, "txtServer");
            double[] p = At(box);
            // Only X is compared, within 1 pixel, because converting to 0..1 and back can round.
            Input(code, b, new { k = "move", x = p[0], y = p[1] });
            Until(() => Math.Abs(Cursor.Position.X - box.PointToScreen(new System.Drawing.Point(box.Width / 2, 0)).X) <= 1, "pointer moved");
            // A down and an up at the same point make a click, which focuses the text box.
            Input(code, b, new { k = "down", b = 0, x = p[0], y = p[1] });
            Input(code, b, new { k = "up", b = 0, x = p[0], y = p[1] });
            Until(() => box.Focused, "clicked");
            // 0x51 is the virtual-key code of Q. Pressing and releasing it types q into the
            // focused box.
            Input(code, b, new { k = "key", vk = 0x51 });
            Input(code, b, new { k = "keyup", vk = 0x51 });
            Until(() => box.Text.EndsWith("q"), "typed");

            // Disconnecting must restore the idle title and leave a kick event for the viewer.
            Click(f, "연결 끊기");
            Until(() => f.Text == "RemoteOne 원격받기", "kicked");
            Assert.Equal("kick", Poll(code, b));
        }

        private byte[] Frame(string code, string id)
        {
            // While the host has sent no frame, the relay answers 404. That gives null here, and
            // Until keeps trying.
            try { return new WebClient().DownloadData(Url + "/api/view/frame?code=" + code + "&id=" + id); }
            catch (WebException) { return null; }
        }

        [Fact]
        public void PasswordOrNoAskingApprovesAtOnce()
        {
            // With AskApprove off, a join is approved without any prompt.
            MainForm f = Open(new Conf { AskApprove = false });
            string code = WaitCode(f);
            Join(code, "");
            Until(() => f.Text.StartsWith("●"), "approved without asking");
            Click(f, "연결 끊기");
            Until(() => f.Text == "RemoteOne 원격받기", "kicked");

            // What the password dialog does on save.
            Get<CheckBox>(f, "chkAsk").Checked = true;
            Get<Conf>(f, "conf").SetPassword("abcd");
            // SetPassword alone changes only local settings. PushPassword sends the password to
            // the relay, which checks joins against it.
            Get<HostSession>(f, "session").PushPassword();
            Until(() => Get<Label>(f, "lblPw").Text.StartsWith("🔒"), "password state shown");
            // One wrong letter must be refused by the relay before the form ever hears of the
            // join.
            Assert.Equal(403, Refused("/api/view/join", new { code, pw = "abce" }));
            // A prompt would be denied, and the wait below would fail.
            Answer("No");
            Join(code, "abcd");
            Until(() => f.Text.StartsWith("●"), "approved by password");
        }

        [Fact]
        public void RevokedCodeIsForgotten()
        {
            MainForm f = Open(new Conf());
            string code = WaitCode(f);
            // Click returns only after the confirmation box is answered, so yes() is already true
            // on the next line.
            var yes = Answer("Yes");
            Click(f, "번호 폐기");
            Assert.True(yes());
            // The revocation reaches the relay on its own schedule, so the test waits until a join
            // gets 404.
            Until(() => Refused("/api/view/join", new { code, pw = "" }) == 404, "code unknown to the relay");
            Assert.Equal("", Code(f));
            Assert.Equal("—", Get<Label>(f, "lblCode").Text);
        }

        [Fact]
        public void ClosedAndStartedAgainWaitsOnTheSameCode()
        {
            // AutoResume lets a later window pick up the saved code. AskApprove off lets the final
            // join succeed without a prompt.
            MainForm f = Open(new Conf { AutoResume = true, AskApprove = false });
            string code = WaitCode(f);
            var yes = Answer("Yes");
            f.Close();
            Assert.True(yes());
            // A null Conf keeps the settings the first window saved, code and secret included.
            MainForm g = Open(null);
            Assert.Equal(code, WaitCode(g));
            Join(code, "");
            Until(() => g.Text.StartsWith("●"), "the same code reaches the new window");
        }

        [Fact]
        public void RestartedRelayExpiresTheCode()
        {
            MainForm f = Open(new Conf());
            WaitCode(f);
            // A new Relay has no rooms, so the session's next poll gets 404. The test expects that
            // 404 to show as expiry, clear the code and drop the session.
            Relay.Stop();
            Relay = new Relay(Port);
            Relay.Start();
            Until(() => Status(f).StartsWith("번호가 만료"), "expired");
            Assert.Equal("", Code(f));
            Assert.Null(Get<HostSession>(f, "session"));
        }

        [Fact]
        public void LostServerIsRetried()
        {
            MainForm f = Open(new Conf());
            string code = WaitCode(f);
            // Stopping and restarting the same Relay keeps its rooms, so the code must still be
            // valid afterwards.
            Relay.Stop();
            Until(() => Status(f).StartsWith("서버 재연결"), "reconnecting");
            Relay.Start();
            // Waiting shows once a poll is answered, which the relay may hold for 20 s.
            Until(() => Status(f).StartsWith("접속 대기"), "waiting again", 30);
            Assert.Equal(code, Code(f));
        }

        [Fact]
        public void WrongSecretStopsAndKeepsTheCode()
        {
            // Issued directly, so the form never learns the real secret, and its host calls get
            // 403.
            string code = Call("/api/new", new { })["code"].ToString();
            MainForm f = Open(new Conf { AutoResume = true, Code = code, Secret = "wrong" });
            // The relay's 403 must show in the status and end the session. The code must stay, and
            // issuing a new one must still be possible.
            Until(() => Status(f).Contains("(403)"), "refused");
            Until(() => Get<HostSession>(f, "session") == null, "stopped");
            Assert.Equal(code, Code(f));
            Assert.True(Get<Button>(f, "btnIssue").Enabled);
        }

        /// <summary>
        /// A fake engine that reports Ready, so the session uses it instead of JPEG frames. Send
        /// raises Message as if the peer had sent that text, and it throws if nothing has
        /// subscribed.
        /// </summary>
        private class ReadyRtc : IRtc
        {
            public string Answered;
            public bool Closed;
            public bool Ready { get { return true; } }
            public Task<string> Offer() { return Task.FromResult("OFFER"); }
            public void Answer(string sdp) { Answered = sdp; }
            public void Close() { Closed = true; }
            public event Action<string> Message;
            public void Send(string m) { Message(m); }
        }

        [Fact]
        public void ReadyEngineSendsOfferAndGetsAnswer()
        {
            MainForm f = Open(new Conf { AskApprove = false });
            string code = WaitCode(f);
            ReadyRtc rtc = new ReadyRtc();
            // Swapped in after the code is waiting but before Join, so that join is handled with
            // this engine.
            f.Rtc = rtc;
            string v = Join(code, "");
            string got = "";
            // Polls are accumulated because the offer can arrive in a later poll than the approve
            // event.
            Until(() => (got += " " + Poll(code, v)).Contains("offer:OFFER"), "offer");
            Call("/api/view/send", new { code, id = v, t = "answer", sdp = "ANSWER" });
            Until(() => rtc.Answered == "ANSWER", "answer handed back");
            // Input over the engine's channel must move the pointer like relay input: 0,0 is the
            // top-left corner.
            rtc.Send("{\"t\":\"input\",\"k\":\"move\",\"x\":0,\"y\":0}");
            Until(() => Cursor.Position.X == 0 && Cursor.Position.Y == 0, "engine input done");
            Click(f, "연결 끊기");
            Until(() => rtc.Closed, "engine closed");
        }
    }

    public class EngineFilesTests : Ui
    {
        [Fact]
        public void EmbeddedFilesAreExtractedAndResolved()
        {
            // Extract writes the embedded engine files under Wv2Files.Dir and returns whether it
            // succeeded.
            Assert.True(Wv2Files.Extract());
            foreach (string f in new[] { "rtc.html", "wv2/Microsoft.Web.WebView2.WinForms.dll", "wv2/x86/WebView2Loader.dll", "wv2/x64/WebView2Loader.dll", "wv2/arm64/WebView2Loader.dll" })
                Assert.True(File.Exists(Path.Combine(Wv2Files.Dir, f)), f);
            // A WebView2 Core name must resolve to the copy in the extracted folder. An unrelated
            // name gives null, which lets other resolvers try.
            Assembly a = Wv2Files.Resolve(null, new ResolveEventArgs("Microsoft.Web.WebView2.Core, Version=1.0.2903.40, Culture=neutral, PublicKeyToken=2a8ab48044d2601e"));
            Assert.StartsWith(Wv2Files.Dir, a.Location);
            Assert.Null(Wv2Files.Resolve(null, new ResolveEventArgs("System.Missing")));
        }
    }
}
