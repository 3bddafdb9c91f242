using System;

namespace LotteryMonitor
{
    internal static class JsonHelper
    {
        public static string GetString(string json, string key, string defaultValue) { return defaultValue; }
        public static bool GetBool(string json, string key, bool defaultValue) { return defaultValue; }
        public static int GetInt(string json, string key, int defaultValue) { return defaultValue; }
        public static string GetNumberString(string json, string key, string defaultValue) { return defaultValue; }
        public static string Escape(string s) { return s ?? ""; }
        public static string Quote(string s) { return "\"" + Escape(s) + "\""; }
        public static int FindMatchingBrace(string text, int openIndex) { return -1; }
        public static int FindMatchingBracket(string text, int openIndex) { return -1; }
        public static void UpsertStringField(ref string json, string key, string value, string insertAfterKey) { }
        public static void UpsertIntField(ref string json, string key, int value, string insertAfterKey) { }
    }
}
