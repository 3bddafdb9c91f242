using System;

namespace LotteryMonitor
{
    /// <summary>
    /// A plain result holder. Strings start empty and numbers start at zero.
    /// </summary>
    internal sealed class LicenseStatus
    {
        public bool Required;
        public bool Allowed;
        public bool Activated;
        public string Reason = "";
        public string StatusLabel = "";
        public string ExpiresAt = "";
        public string Message = "";
        public int DaysLeft;
    }
}
