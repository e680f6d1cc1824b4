using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RemoteOne
{
    internal static class Program
    {
        /// <summary>
        /// WinForms and the clipboard need an STA thread.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // Set before any window is created so the DPI mode applies to all of them.
            Native.SetDpiAware();
            // Hooked before MainForm is constructed so the bundled WebView2 assemblies can be
            // found when the engine type first loads.
            AppDomain.CurrentDomain.AssemblyResolve += Wv2Files.Resolve;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.ThreadException += delegate (object s, ThreadExceptionEventArgs e) { Log.Warn("UI 예외: {0}", e.Exception); };
            AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs e) { Log.Warn("치명적 예외: {0}", e.ExceptionObject); };
            TaskScheduler.UnobservedTaskException += delegate (object s, UnobservedTaskExceptionEventArgs e)
            {
                Log.Warn("Task 예외: {0}", e.Exception);
                // After logging, the exception is marked observed so faults from fire-and-forget
                // tasks go no further.
                e.SetObserved();
            };
            bool created;
            // The Local\ name limits this to one instance per logon session. The mutex is held
            // until Main returns.
            using (Mutex m = new Mutex(true, @"Local\RemoteOneHost_Single", out created))
            {
                if (!created)
                {
                    MessageBox.Show("RemoteOne이 이미 실행 중입니다. 작업표시줄을 확인하세요.", "RemoteOne");
                    return;
                }
                try
                {
                    Application.Run(new MainForm());
                }
                catch (Exception e)
                {
                    Log.Warn("종료 오류: {0}", e);
                    MessageBox.Show("오류로 종료합니다.\n" + e.Message + "\n\n로그: " + Cfg.LogFile, "RemoteOne");
                }
            }
        }
    }

    internal static class Wv2Files
    {
        /// <summary>
        /// The directory name carries the version so files from another build are never mixed in.
        /// </summary>
        public static readonly string Dir = Path.Combine(Cfg.DataDir, "engine-3.0.0");
        private static readonly object Lk = new object();
        private static bool done = false;

        public static string Arch()
        {
            // A 32-bit process always gets x86. A 64-bit one reports ARM64 through either
            // variable.
            if (!Environment.Is64BitProcess) return "x86";
            string a = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? "").ToUpperInvariant();
            string wow = (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") ?? "").ToUpperInvariant();
            return (a == "ARM64" || wow == "ARM64") ? "arm64" : "x64";
        }

        /// <summary>
        /// The lock makes concurrent resolve calls extract only once. done is set only after every
        /// file succeeds, so a failed run returns false and a later call tries again.
        /// </summary>
        public static bool Extract()
        {
            lock (Lk)
            {
                if (done) return true;
                try
                {
                    Directory.CreateDirectory(Dir);
                    Assembly asm = Assembly.GetExecutingAssembly();
                    foreach (var rn in asm.GetManifestResourceNames())
                    {
                        if (!rn.StartsWith("ro/")) continue;
                        // "ro/wv2/x.dll" becomes "wv2\x.dll" under Dir.
                        string rel = rn.Substring(3).Replace('/', Path.DirectorySeparatorChar);
                        string dest = Path.Combine(Dir, rel);
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        using (Stream inp = asm.GetManifestResourceStream(rn))
                        {
                            // An existing file of the same length is kept. Content is not
                            // compared.
                            if (File.Exists(dest) && new FileInfo(dest).Length == inp.Length) continue;
                            using (FileStream outp = File.Create(dest))
                                inp.CopyTo(outp);
                        }
                    }
                    done = true;
                    return true;
                }
                catch (Exception e)
                {
                    Log.Warn("엔진 파일 풀기 실패: {0}", e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Handles only Microsoft.Web.WebView2* names. Returning null lets normal binding go on for
        /// everything else, or fail.
        /// </summary>
        public static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            try
            {
                string name = new AssemblyName(e.Name).Name;
                if (!name.StartsWith("Microsoft.Web.WebView2")) return null;
                if (!Extract()) return null;
                string p = Path.Combine(Dir, "wv2", name + ".dll");
                return File.Exists(p) ? Assembly.LoadFrom(p) : null;
            }
            catch (Exception ex)
            {
                Log.Warn("DLL 로드 실패: {0}", ex.Message);
                return null;
            }
        }
    }
}
