/*
 * Builds a per-machine identifier from the machine name, user name and OS version, and keeps it on
 * the settings object once created.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace LotteryMonitor
{
    internal static class MachineIdHelper
    {
        /// <summary>
        /// A stored id of at least 16 characters is returned trimmed; a blank or shorter id is
        /// replaced by a computed one written back to settings.
        /// </summary>
        public static string GetOrCreate(string rootDir, AppSettings settings)
        {
            if (settings != null && !string.IsNullOrWhiteSpace(settings.MachineId) && settings.MachineId.Length >= 16)
                return settings.MachineId.Trim();

            string id = ComputeMachineId();
            if (settings != null)
                settings.MachineId = id;
            return id;
        }

        public static string ComputeMachineId()
        {
            string raw = Environment.MachineName + "|" + Environment.UserName + "|" + Environment.OSVersion.VersionString;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
                StringBuilder sb = new StringBuilder(32);
                // Keeps only the first 16 of the 32 hash bytes, giving 32 lowercase hex
                // characters; a new machine name, user or OS version string gives a different id.
                for (int i = 0; i < 16; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public static string GetMachineDisplayName()
        {
            return (Environment.MachineName ?? "PC") + " / " + Environment.UserName;
        }
    }
}
