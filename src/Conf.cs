using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RemoteOne
{
    /// <summary>
    /// The saved settings, a JSON file in Cfg.DataDir. The password is kept only as PwEnc, encrypted
    /// for the current Windows user, so the file never holds it in plain text.
    /// </summary>
    internal class Conf
    {
        private static readonly string FilePath = Path.Combine(Cfg.DataDir, "config.json");

        public string Server = "";
        public string Code = "";
        public string Secret = "";
        public string PwEnc = "";
        public bool AskApprove = true;
        public bool AutoResume = false;

        /// <summary>
        /// A missing or unreadable file gives the defaults. Nulls from the file become "", since
        /// the callers read Length without checking.
        /// </summary>
        public static Conf Load()
        {
            Conf c = null;
            try
            {
                if (File.Exists(FilePath))
                    c = new JavaScriptSerializer().Deserialize<Conf>(File.ReadAllText(FilePath));
            }
            catch (Exception e) { Log.Warn("설정 읽기 실패: {0}", e.Message); }
            if (c == null) return new Conf();
            c.Server = c.Server ?? "";
            c.Code = c.Code ?? "";
            c.Secret = c.Secret ?? "";
            c.PwEnc = c.PwEnc ?? "";
            return c;
        }

        public void Save()
        {
            Directory.CreateDirectory(Cfg.DataDir);
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }

        /// <summary>
        /// "" clears the password.
        /// </summary>
        public void SetPassword(string pw)
        {
            PwEnc = pw.Length == 0 ? "" : Convert.ToBase64String(
                ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// "" when none is set, or when PwEnc cannot be decrypted (another user or machine).
        /// </summary>
        public string GetPassword()
        {
            if (PwEnc.Length == 0) return "";
            try
            {
                return Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(Convert.FromBase64String(PwEnc), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception e)
            {
                Log.Warn("비밀번호 복호화 실패: {0}", e.Message);
                return "";
            }
        }
    }
}
