using System;

namespace LotteryMonitor
{
    internal sealed class AuthSession
    {
        public string Username = "";
        public string Token = "";
        public string Expires = "";
        public string MachineId = "";
        public bool SyncEnabled;
        public bool IsLoggedIn { get { return !string.IsNullOrEmpty(Token); } }
        public static AuthSession Load(string rootDir) { return new AuthSession(); }
        public void Save(string rootDir) { }
        public void Clear(string rootDir) { }
    }
}
