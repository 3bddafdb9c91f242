/*
 * Defines a trading day that runs from 07:00 local time to 06:00 the next morning, with
 * 06:00–07:00 as a maintenance gap. It decides whether a draw record belongs to the current day. A
 * record's full DrawTimeLocal is checked against the span from the session start to now. When only
 * TimeText is present, the time of day is compared instead.
 */
using System;

namespace LotteryMonitor
{
    internal static class DaySession
    {
        /// <summary>
        /// 每日停盘时刻（本机时间 06:00）。
        /// </summary>
        public const int CloseHour = 6;

        /// <summary>
        /// 次日开盘时刻（本机时间 07:00）。
        /// </summary>
        public const int StartHour = 7;

        /// <summary>
        /// 本机时间当日 07:00 点，作为当天会话的起点。
        /// 例如：now=3/5 23:48 → 当日起点 = 3/5 07:00；now=3/5 06:30 → 当日起点 = 3/4 07:00。
        /// </summary>
        public static DateTime GetTodaySessionStart()
        {
            var open = DateTime.Today.AddHours(StartHour);
            return DateTime.Now >= open ? open : open.AddDays(-1);
        }

        public static bool IsSessionActive()
        {
            // 每日 06:00–07:00 停盘；7:00 之后才算新会话
            int h = DateTime.Now.Hour;
            return h < CloseHour || h >= StartHour;
        }

        public static bool IsInClosedMaintenance(DateTime drawTimeLocal)
        {
            if (drawTimeLocal == DateTime.MinValue) return false;
            return drawTimeLocal.Hour >= CloseHour && drawTimeLocal.Hour < StartHour;
        }

        public static bool IsInCurrentSession(DrawRecord record)
        {
            if (record == null) return false;
            if (record.DrawTimeLocal != DateTime.MinValue && IsInClosedMaintenance(record.DrawTimeLocal))
                return false;
            var start = GetTodaySessionStart();
            var end = DateTime.Now;
            if (record.DrawTimeLocal != DateTime.MinValue)
            {
                return record.DrawTimeLocal >= start && record.DrawTimeLocal <= end;
            }

            TimeSpan ts;
            if (TimeSpan.TryParse(record.TimeText, out ts))
            {
                if (ts.Hours >= CloseHour && ts.Hours < StartHour) return false;
                var sessionBegin = TimeSpan.FromHours(StartHour);
                // After 07:00 the window is 07:00 to now; before 07:00 it wraps past midnight. At
                // 02:30, "23:10" and "01:50" match while "03:00" does not.
                if (end >= DateTime.Today.AddHours(StartHour))
                    return ts >= sessionBegin && ts <= end.TimeOfDay;
                return (ts >= sessionBegin) || (ts <= end.TimeOfDay);
            }
            return false;
        }

        /// <summary>
        /// 按当前会话已过时长估算需要拉取的期数（约 75 秒一期，另加 30 期缓冲），最少 120 期。
        /// </summary>
        public static int GetRequiredFetchCount()
        {
            var start = GetTodaySessionStart();
            var elapsedSeconds = (DateTime.Now - start).TotalSeconds;
            if (elapsedSeconds <= 0) return 120;
            // About one draw per 75 seconds plus 30 spare. Ten hours elapsed gives 36000/75 = 480,
            // plus 30 = 510; one hour gives 78, which is raised to 120.
            return Math.Max(120, (int)Math.Ceiling(elapsedSeconds / 75.0) + 30);
        }
    }
}
