using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RemoteOne
{
    /// <summary>
    /// Main window. It owns the one current HostSession, and only UI-thread code replaces or clears
    /// the session field. Callbacks from the session come in through Status, Controlled, PwState,
    /// Stopped, Expired and Ask, which all marshal through Ui.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly Conf conf;
        private HostSession session;
        /// <summary>
        /// Volatile because the checkbox handler writes it on the UI thread, and volatile makes the
        /// latest value visible to reads on other threads without a lock.
        /// </summary>
        public volatile bool AskApprove;
        public IRtc Rtc;
        private Panel rtcHost;
        private Label lblCode, lblStatus;
        private Button btnIssue;
        private CheckBox chkAsk, chkResume, chkBoot;
        private Label lblPw;
        private TextBox txtServer;

        public MainForm()
        {
            conf = Conf.Load();
            AskApprove = conf.AskApprove;
            BuildUi();
            // OnLoaded runs from Load, after the window handle exists, so the Ui/BeginInvoke
            // updates it starts are not dropped.
            Load += delegate { OnLoaded(); };
            FormClosing += OnClosingForm;
        }

        private static Button MkBtn(string text, Color bg, float size = 10f, bool bold = false)
        {
            return new Button
            {
                Text = text,
                BackColor = bg,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", size, bold ? FontStyle.Bold : FontStyle.Regular),
                Cursor = Cursors.Hand,
                Height = 34,
                Margin = new Padding(0),
                FlatAppearance = { BorderSize = 0 }
            };
        }

        private void BuildUi()
        {
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "RemoteOne 원격받기";
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            ClientSize = new Size(420, 610);
            MinimumSize = new Size(400, 610);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Malgun Gothic", 9.5f);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(18, 14, 18, 10),
                BackColor = Theme.Bg,
                AutoSize = false
            };
            Controls.Add(root);

            root.Controls.Add(new Label
            {
                Text = "원격받기",
                Font = new Font("Malgun Gothic", 17f, FontStyle.Bold),
                AutoSize = true,
                ForeColor = Theme.Text
            });
            root.Controls.Add(new Label
            {
                Text = "번호를 접속할 사람에게 알려주세요.",
                AutoSize = true,
                ForeColor = Theme.Muted,
                Margin = new Padding(3, 0, 3, 10)
            });

            btnIssue = MkBtn("인증번호 발행", Theme.Accent, 14f, true);
            btnIssue.Height = 52;
            btnIssue.Dock = DockStyle.Fill;
            btnIssue.Margin = new Padding(0, 0, 0, 10);
            btnIssue.Click += delegate { Issue(); };
            root.Controls.Add(btnIssue);

            Panel box = new Panel { BackColor = Theme.Panel, Height = 118, Dock = DockStyle.Fill, Margin = new Padding(0) };
            lblCode = new Label
            {
                Text = "—",
                Font = new Font("Consolas", 30f, FontStyle.Bold),
                ForeColor = Theme.Text,
                Dock = DockStyle.Top,
                Height = 66,
                TextAlign = ContentAlignment.MiddleCenter
            };
            FlowLayoutPanel links = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = Theme.Panel,
                Padding = new Padding(60, 0, 0, 0)
            };
            Button bCopyCode = MkBtn("번호 복사", Theme.Btn);
            bCopyCode.Width = 110;
            bCopyCode.Margin = new Padding(4, 0, 4, 0);
            Button bCopyLink = MkBtn("접속링크 복사", Theme.Btn);
            bCopyLink.Width = 120;
            bCopyLink.Margin = new Padding(4, 0, 4, 0);
            bCopyCode.Click += delegate { CopyCode(); };
            bCopyLink.Click += delegate { CopyLink(); };
            links.Controls.Add(bCopyCode);
            links.Controls.Add(bCopyLink);
            box.Controls.Add(links);
            box.Controls.Add(lblCode);
            root.Controls.Add(box);

            lblStatus = new Label
            {
                Text = "준비 중…",
                Font = new Font("Malgun Gothic", 10.5f, FontStyle.Bold),
                ForeColor = Theme.Muted,
                AutoSize = false,
                Height = 44,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 10, 0, 4)
            };
            root.Controls.Add(lblStatus);

            TableLayoutPanel row = new TableLayoutPanel
            {
                ColumnCount = 3,
                Dock = DockStyle.Fill,
                Height = 38,
                Margin = new Padding(0)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.4f));
            Button bKick = MkBtn("연결 끊기", Theme.Danger);
            bKick.Dock = DockStyle.Fill;
            bKick.Margin = new Padding(0, 0, 4, 0);
            Button bRev = MkBtn("번호 폐기", Theme.Btn);
            bRev.Dock = DockStyle.Fill;
            bRev.Margin = new Padding(4, 0, 4, 0);
            Button bPw = MkBtn("🔒 비밀번호", Theme.Btn);
            bPw.Dock = DockStyle.Fill;
            bPw.Margin = new Padding(4, 0, 0, 0);
            bPw.Click += delegate { EditPassword(); };
            bKick.Click += delegate
            {
                HostSession sn = session;
                if (sn != null) sn.Kick();
            };
            bRev.Click += delegate { Revoke(); };
            row.Controls.Add(bKick, 0, 0);
            row.Controls.Add(bRev, 1, 0);
            row.Controls.Add(bPw, 2, 0);
            root.Controls.Add(row);

            lblPw = new Label { AutoSize = true, ForeColor = Theme.Muted, Margin = new Padding(3, 8, 3, 0) };
            root.Controls.Add(lblPw);
            // A non-empty PwEnc means a password is stored, so the label starts in the "set"
            // state.
            PwLabel(conf.PwEnc.Length > 0);

            chkAsk = MkChk("접속 시 허용 여부 묻기 (끄면 번호만으로 바로 접속)", conf.AskApprove);
            chkResume = MkChk("켜면 같은 번호로 자동 대기 (무인 PC용)", conf.AutoResume);
            chkBoot = MkChk("윈도우 시작 시 자동 실행", IsAutostart());
            chkAsk.Margin = new Padding(3, 14, 3, 0);
            // Both the live field and the saved config are updated, so the change applies to the
            // running session and to the next start.
            chkAsk.CheckedChanged += delegate { AskApprove = chkAsk.Checked; conf.AskApprove = chkAsk.Checked; conf.Save(); };
            chkResume.CheckedChanged += delegate { conf.AutoResume = chkResume.Checked; conf.Save(); };
            // Turning this on also forces AutoResume on (see SetAutostart).
            chkBoot.CheckedChanged += delegate { SetAutostart(chkBoot.Checked); };
            root.Controls.Add(chkAsk);
            root.Controls.Add(chkResume);
            root.Controls.Add(chkBoot);

            root.Controls.Add(new Label
            {
                Text = "서버 주소",
                AutoSize = true,
                ForeColor = Theme.Muted,
                Font = new Font("Malgun Gothic", 8.5f),
                Margin = new Padding(3, 12, 3, 2)
            });
            txtServer = new TextBox
            {
                Text = conf.Server,
                Dock = DockStyle.Fill,
                BackColor = Theme.Panel,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9f)
            };
            root.Controls.Add(txtServer);

            root.Controls.Add(new Label
            {
                Text = "v3.0.0",
                AutoSize = true,
                ForeColor = Theme.Muted,
                Font = new Font("Malgun Gothic", 8f),
                Anchor = AnchorStyles.Right
            });

            // The engine gets a 1×1 host panel. It is added to the form itself, not to root, so
            // the table layout never places or sizes it.
            rtcHost = new Panel { Width = 1, Height = 1, Left = 0, Top = 0 };
            Controls.Add(rtcHost);
            rtcHost.BringToFront();
            ResumeLayout(true);
        }

        /// <summary>
        /// Not inlined, so the WebView2-backed type is only touched inside this call. A load
        /// failure then throws here and is caught by the try in OnLoaded, instead of surfacing when
        /// OnLoaded is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateEngine()
        {
            RtcEngineAdapter engine = new RtcEngineAdapter(rtcHost);
            Rtc = engine;
            engine.InitAsync();
        }

        private static CheckBox MkChk(string text, bool v)
        {
            return new CheckBox
            {
                Text = text,
                Checked = v,
                AutoSize = true,
                ForeColor = Theme.Text,
                Margin = new Padding(3, 2, 3, 0)
            };
        }

        /// <summary>
        /// Queues the action on the UI thread and returns without waiting. It is dropped silently
        /// if the handle is not yet created or the form is disposed. An exception from BeginInvoke,
        /// such as a handle torn down between the check and the call, is swallowed.
        /// </summary>
        private void Ui(Action a)
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(a);
            }
            catch { }
        }

        public void Status(string text, Color c)
        {
            Ui(delegate { lblStatus.Text = text; lblStatus.ForeColor = c; });
        }

        public void Controlled(bool on)
        {
            Ui(delegate
            {
                Text = on ? "● 원격 제어 중 — RemoteOne" : "RemoteOne 원격받기";
            });
        }

        public string Password() { return conf.GetPassword(); }

        private void PwLabel(bool on)
        {
            lblPw.Text = on ? "🔒 접속 비밀번호 설정됨 — 번호 + 비밀번호로 접속" : "접속 비밀번호 없음 (번호만으로 접속 요청)";
            lblPw.ForeColor = on ? Theme.Ok : Theme.Muted;
        }

        public void PwState(bool on) { Ui(delegate { PwLabel(on); }); }

        private void EditPassword()
        {
            using (Form f = new Form
            {
                Text = "접속 비밀번호",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ClientSize = new Size(340, 190),
                BackColor = Theme.Bg,
                ForeColor = Theme.Text,
                AutoScaleDimensions = new SizeF(96, 96),
                AutoScaleMode = AutoScaleMode.Dpi,
                Font = Font
            })
            {
                Label l = new Label
                {
                    Text = "무인 접속용 비밀번호 (4~64자)\n비워서 저장하면 비밀번호 해제",
                    Left = 16,
                    Top = 12,
                    Width = 310,
                    Height = 40,
                    ForeColor = Theme.Muted
                };
                TextBox t1 = new TextBox { Left = 16, Top = 58, Width = 308, UseSystemPasswordChar = true, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
                TextBox t2 = new TextBox { Left = 16, Top = 92, Width = 308, UseSystemPasswordChar = true, BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle };
                Button ok = MkBtn("저장", Theme.Accent);
                ok.Left = 16;
                ok.Top = 136;
                ok.Width = 150;
                Button cancel = MkBtn("취소", Theme.Btn);
                cancel.Left = 174;
                cancel.Top = 136;
                cancel.Width = 150;
                cancel.Click += delegate { f.Close(); };
                // Order of checks: both boxes must match, then the length must be 4 to 64, or 0 to
                // clear. The save comes before the label and session updates, so a failed save
                // leaves both unchanged.
                ok.Click += delegate
                {
                    if (t1.Text != t2.Text)
                    {
                        MessageBox.Show(f, "두 칸이 다릅니다.", "RemoteOne");
                        return;
                    }
                    if (t1.Text.Length > 0 && (t1.Text.Length < 4 || t1.Text.Length > 64))
                    {
                        MessageBox.Show(f, "4~64자로 입력하세요.", "RemoteOne");
                        return;
                    }
                    try
                    {
                        conf.SetPassword(t1.Text);
                        conf.Save();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(f, "저장 실패: " + ex.Message, "RemoteOne");
                        return;
                    }
                    PwLabel(t1.Text.Length > 0);
                    HostSession ss = session;
                    // Pushed on the thread pool and not awaited, so the dialog closes at once.
                    if (ss != null) Task.Run(delegate { return ss.PushPassword(); });
                    Log.Info(t1.Text.Length > 0 ? "비밀번호 설정" : "비밀번호 해제");
                    f.Close();
                };
                f.Controls.AddRange(new Control[] { l, t1, t2, ok, cancel });
                f.AcceptButton = ok;
                f.ShowDialog(this);
            }
        }

        /// <summary>
        /// Only drops the session and re-enables issuing. The stored code stays, unlike in Expired.
        /// </summary>
        public void Stopped() { Ui(delegate { session = null; btnIssue.Enabled = true; }); }

        /// <summary>
        /// The stored code and secret are cleared so that an AutoResume start never waits on a dead
        /// code.
        /// </summary>
        public void Expired()
        {
            Ui(delegate
            {
                session = null;
                conf.Code = "";
                conf.Secret = "";
                conf.Save();
                lblCode.Text = "—";
                btnIssue.Text = "인증번호 발행";
                btnIssue.Enabled = true;
                lblStatus.Text = "번호가 만료/폐기됨 — 새로 발행하세요";
                lblStatus.ForeColor = Theme.Danger;
            });
        }

        /// <summary>
        /// Called off the UI thread. The prompt is raised to the top so it is seen, and No is the
        /// default button so Enter denies.
        /// </summary>
        public void Ask(string id)
        {
            Ui(delegate
            {
                if (WindowState == FormWindowState.Minimized)
                    WindowState = FormWindowState.Normal;
                TopMost = true;
                Activate();
                bool ok = MessageBox.Show(this, "누군가 이 PC에 원격 접속하려고 합니다.\n\n허용하시겠습니까?", "RemoteOne",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                TopMost = false;
                // The session is read after the modal dialog returns. If none remains by then, the
                // answer is dropped.
                HostSession s = session;
                if (s != null)
                    Task.Run(async delegate { if (ok) await s.Approve(id); else await s.Deny(id); });
            });
        }

        private string ServerUrl()
        {
            string sv = (txtServer.Text ?? "").Trim().TrimEnd('/');
            if (sv.Length > 0 && !sv.StartsWith("http")) sv = "https://" + sv;
            return sv;
        }

        /// <summary>
        /// "12345678" becomes "1234 5678". Null or any other length is returned unchanged.
        /// </summary>
        private static string Fmt(string c)
        {
            if (c == null || c.Length != 8) return c;
            return c.Substring(0, 4) + " " + c.Substring(4);
        }

        private void OnLoaded()
        {
            Log.Info("{0} {1} 시작", "RemoteOne", "3.0.0");
            // If the engine fails, Rtc stays null and the basic method is used.
            try { CreateEngine(); }
            catch (Exception e) { Rtc = null; Log.Warn("고속 엔진 사용 불가 → 기본 방식: {0}", e.Message); }

            if (ServerUrl().Length == 0)
            {
                lblStatus.Text = "서버 주소가 없습니다. 아래 칸에 접속 사이트 주소를 넣고 [인증번호 발행]";
                lblStatus.ForeColor = Theme.Warn;
                return;
            }
            // Resume needs an 8-character code and a non-empty secret. Anything else issues a new
            // code.
            if (conf.AutoResume && conf.Code.Length == 8 && conf.Secret.Length > 0)
            {
                Log.Info("저장된 번호로 자동 대기 {0}", conf.Code);
                StartSession(conf.Code, conf.Secret, false);
            }
            else
            {
                Issue();
            }
        }

        /// <summary>
        /// The server is saved before the request so the next start uses it. The button stays
        /// disabled until StartSession or the failure path re-enables it, which blocks a second
        /// concurrent request.
        /// </summary>
        private void Issue()
        {
            string server = ServerUrl();
            if (server.Length == 0)
            {
                MessageBox.Show(this, "서버 주소가 비어 있습니다.", "RemoteOne");
                return;
            }
            conf.Server = server;
            conf.Save();
            btnIssue.Enabled = false;
            Status("번호 발행 중…", Theme.Muted);
            Task.Run(delegate
            {
                try
                {
                    // ORed in so TLS 1.2 is available on .NET 4.6.2 without dropping protocols
                    // already enabled.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(server + "/api/new");
                    req.Method = "POST";
                    req.ContentType = "application/json";
                    req.Timeout = 15000;
                    req.UserAgent = "RemoteOne/3.0.0";
                    byte[] body = Encoding.UTF8.GetBytes("{}");
                    req.ContentLength = body.Length;
                    using (Stream s = req.GetRequestStream())
                        s.Write(body, 0, body.Length);
                    string txt;
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        txt = sr.ReadToEnd();
                    // The reply must be a JSON object with "code" and "secret". A missing key
                    // throws and ends in the failure branch below.
                    var j = new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(txt);
                    string code = j["code"].ToString();
                    string secret = j["secret"].ToString();
                    Log.Info("번호 발행 {0}", code);
                    // StartSession touches controls, so it is marshalled back to the UI thread.
                    Ui(delegate { StartSession(code, secret, true); });
                }
                catch (Exception e)
                {
                    Log.Warn("발행 실패: {0}", e.Message);
                    Ui(delegate
                    {
                        btnIssue.Enabled = true;
                        lblStatus.Text = "번호 발행 실패 — 인터넷/서버 주소 확인\n" + e.Message;
                        lblStatus.ForeColor = Theme.Danger;
                    });
                }
            });
        }

        /// <summary>
        /// Stops the previous session first, passing isNew: true when a newly issued code replaces
        /// it, false when resuming. Code and secret are saved before the run starts so a restart
        /// with AutoResume can reuse them. The server falls back to conf.Server when the box is
        /// empty.
        /// </summary>
        private void StartSession(string code, string secret, bool isNew)
        {
            HostSession old = session;
            if (old != null) old.StopAsync(isNew);
            conf.Code = code;
            conf.Secret = secret;
            conf.Save();
            lblCode.Text = Fmt(code);
            btnIssue.Text = "새 번호 발행";
            btnIssue.Enabled = true;
            HostSession s = new HostSession(this, ServerUrl().Length > 0 ? ServerUrl() : conf.Server, code, secret);
            session = s;
            // Runs fire-and-forget on the thread pool. Errors are only logged.
            Task.Run(async delegate
            {
                try { await s.RunAsync(); }
                catch (Exception e) { Log.Warn("세션 에러: {0}", e); }
            });
        }

        private void Revoke()
        {
            // Nothing to revoke when there is neither a session nor a stored code.
            if (session == null && conf.Code.Length == 0) return;
            if (MessageBox.Show(this, "이 번호를 폐기할까요?\n폐기하면 이 번호로는 다시 접속할 수 없습니다.", "RemoteOne",
                MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            HostSession s = session;
            // The field is cleared before stopping, so Kick and Ask no longer reach this session.
            session = null;
            if (s != null) s.StopAsync(true);
            conf.Code = "";
            conf.Secret = "";
            conf.Save();
            lblCode.Text = "—";
            btnIssue.Text = "인증번호 발행";
            btnIssue.Enabled = true;
            lblStatus.Text = "번호 폐기됨";
            lblStatus.ForeColor = Theme.Muted;
        }

        private void CopyCode()
        {
            if (conf.Code.Length == 0) return;
            try { Clipboard.SetText(conf.Code); lblStatus.Text = "번호 복사됨"; lblStatus.ForeColor = Theme.Muted; }
            catch { }
        }

        private void CopyLink()
        {
            if (conf.Code.Length == 0) return;
            try
            {
                // Link form is server + "/?code=" + code, for example ".../?code=12345678".
                Clipboard.SetText(ServerUrl() + "/?code=" + conf.Code);
                lblStatus.Text = "접속링크 복사됨 — 카톡 등으로 보내세요";
                lblStatus.ForeColor = Theme.Muted;
            }
            catch { }
        }

        private static bool IsAutostart()
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    return rk != null && rk.GetValue("RemoteOneHost") != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// The Run entry points to a copy of the exe in Cfg.DataDir. The copy is skipped when
        /// already running from there (paths compared case-insensitively). Turning off removes only
        /// the Run value.
        /// </summary>
        private void SetAutostart(bool on)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true)
                    ?? Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                {
                    if (on)
                    {
                        string target = Path.Combine(Cfg.DataDir, "RemoteOne.exe");
                        string cur = Application.ExecutablePath;
                        Directory.CreateDirectory(Cfg.DataDir);
                        if (!string.Equals(Path.GetFullPath(cur), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                            File.Copy(cur, target, true);
                        // Quoted so a path containing spaces is read as one command.
                        rk.SetValue("RemoteOneHost", "\"" + target + "\"");
                        // A boot start should wait on the saved code, so AutoResume is forced on.
                        // Setting chkResume also fires its own save handler.
                        conf.AutoResume = true;
                        chkResume.Checked = true;
                        conf.Save();
                        Log.Info("자동 실행 등록 {0}", target);
                    }
                    else if (rk.GetValue("RemoteOneHost") != null)
                    {
                        rk.DeleteValue("RemoteOneHost");
                        Log.Info("자동 실행 해제");
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warn("자동 실행 설정 실패: {0}", e.Message);
                MessageBox.Show(this, "자동 실행 설정 실패\n" + e.Message, "RemoteOne");
            }
        }

        private void OnClosingForm(object sender, FormClosingEventArgs e)
        {
            // Confirmation is asked only while a session exists.
            if (session != null)
            {
                if (MessageBox.Show(this, "닫으면 원격 접속이 안 됩니다.\n(번호는 유지 — 다시 켜면 같은 번호로 대기 가능)\n\n닫을까요?",
                    "RemoteOne", MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
            }
            HostSession s = session;
            session = null;
            if (s != null)
            {
                // Stops with false so the code is kept for the next start. The wait is capped at
                // 2.5 s so closing never hangs on the network.
                try { s.StopAsync(false).Wait(2500); } catch { }
            }
        }
    }
}
