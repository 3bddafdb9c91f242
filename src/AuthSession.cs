using System;
using System.IO;
using System.Text;

namespace LotteryMonitor
{
    /// <summary>云同步登录会话，保存在 config/config/cloud_session.json。</summary>
    internal sealed class AuthSession
    {
        public string Username = "";
        public string Token = "";
        public string Expires = "";
        public string MachineId = "";
        public bool SyncEnabled;
        public bool IsLoggedIn { get { return !string.IsNullOrEmpty(Token); } }

        private static string GetPath(string rootDir)
        {
            return Path.Combine(rootDir ?? "", "config", "config", "cloud_session.json");
        }

        public static AuthSession Load(string rootDir)
        {
            var session = new AuthSession();
            try
            {
                var path = GetPath(rootDir);
                if (!File.Exists(path)) return session;
                var json = AtomicFileIo.ReadAllTextShared(path, Encoding.UTF8);
                session.Username = JsonHelper.GetString(json, "username", "");
                session.Token = JsonHelper.GetString(json, "token", "");
                session.Expires = JsonHelper.GetString(json, "expires", "");
                session.MachineId = JsonHelper.GetString(json, "machine_id", "");
                session.SyncEnabled = JsonHelper.GetBool(json, "sync_enabled", true);
            }
            catch { }
            return session;
        }

        public void Save(string rootDir)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            sb.Append("\"username\":").Append(JsonHelper.Quote(Username)).Append(',');
            sb.Append("\"token\":").Append(JsonHelper.Quote(Token)).Append(',');
            sb.Append("\"expires\":").Append(JsonHelper.Quote(Expires)).Append(',');
            sb.Append("\"machine_id\":").Append(JsonHelper.Quote(MachineId)).Append(',');
            sb.Append("\"sync_enabled\":").Append(SyncEnabled ? "true" : "false");
            sb.Append('}');
            try { AtomicFileIo.WriteAllTextAtomic(GetPath(rootDir), sb.ToString(), null); } catch { }
        }

        public void Clear(string rootDir)
        {
            Username = Token = Expires = MachineId = "";
            SyncEnabled = false;
            try { File.Delete(GetPath(rootDir)); } catch { }
        }
    }
}
