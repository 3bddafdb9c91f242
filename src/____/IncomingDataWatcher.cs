using System;

namespace LotteryMonitor
{
    internal sealed class IncomingDataWatcher : IDisposable
    {
        public IncomingDataWatcher(string rootDir, Action onDataImported, Action<string> onStatus) { }
        public static void EnsureFolders(string rootDir) { }
        public void Start() { }
        public void Stop() { }
        public void OnUploadCompleted() { }
        public void Dispose() { }
    }
}
