using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace LotteryMonitor
{
    /// <summary>
    /// 导入文件夹 import/：放入与 data/ 同类的数据文件（如备份的 data 文件夹中的文件），
    /// *.db 按期号合并进 data/&lt;彩种&gt;.db，bet_records_*.jsonl / decision_history.jsonl 追加 data/ 中尚无的行；
    /// 处理后移入 import/done（失败移入 import/failed），并请求云同步尽快上传。
    /// 轮询发现文件，文件大小与修改时间连续两次不变（已写完）才处理。
    /// </summary>
    internal sealed class IncomingDataWatcher : IDisposable
    {
        /// <summary>
        /// Each pass runs after the previous one has finished, so a file waits at least one full
        /// interval (about 2 s) between its first sighting and its import.
        /// </summary>
        private const int PollMs = 2000;
        private readonly string _rootDir;
        private readonly Action _onDataImported;
        private readonly Action<string> _onStatus;
        /// <summary>
        /// Keyed by full path, case-insensitively. The value is "length|ticks", e.g. "1024|638...";
        /// a file is imported only when this stamp equals the one from the previous pass.
        /// </summary>
        private readonly Dictionary<string, string> _seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private Timer _timer;
        /// <summary>
        /// 0 or 1, swapped with Interlocked so a timer tick that arrives during a slow scan returns
        /// at once instead of running alongside it.
        /// </summary>
        private int _scanning;
        private volatile bool _pendingUpload;
        private string _repeatText;

        public IncomingDataWatcher(string rootDir, Action onDataImported, Action<string> onStatus)
        {
            _rootDir = rootDir;
            _onDataImported = onDataImported;
            _onStatus = onStatus;
        }

        private static string ImportDir(string rootDir)
        {
            // A null root gives a path relative to the working directory.
            return Path.Combine(rootDir ?? "", AppDataStore.ImportFolderName);
        }

        public static void EnsureFolders(string rootDir)
        {
            // A failure here is ignored; Scan simply returns while the folder is missing.
            try { Directory.CreateDirectory(ImportDir(rootDir)); }
            catch { }
        }

        public void Start()
        {
            if (_timer != null) return;
            EnsureFolders(_rootDir);
            // A due time of 0 scans at once, but a first sighting only records the stamp, so the
            // earliest import happens on the next tick.
            _timer = new Timer(delegate { Scan(); }, null, 0, PollMs);
        }

        public void Stop()
        {
            var t = _timer;
            _timer = null;
            // Disposing the timer does not wait for a scan already in progress; that scan may
            // still finish after Stop returns.
            if (t != null) t.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        public void OnUploadCompleted()
        {
            if (!_pendingUpload) return;
            _pendingUpload = false;
            Report("导入数据已上传云端");
        }

        private void Scan()
        {
            if (Interlocked.Exchange(ref _scanning, 1) == 1) return;
            try
            {
                // 导入后立即触发的同步会改写同一状态栏，下一轮再报一次，让用户看得到
                string repeat = _repeatText;
                _repeatText = null;
                // The repeat is shown only while the upload is still pending; once
                // OnUploadCompleted clears the flag, it is dropped.
                if (repeat != null && _pendingUpload) Report(repeat);
                string dir = ImportDir(_rootDir);
                if (!Directory.Exists(dir)) return;
                int taken = 0;
                var failed = new List<string>();
                var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string file in Directory.GetFiles(dir))
                {
                    present.Add(file);
                    var fi = new FileInfo(file);
                    if (!fi.Exists) continue;
                    string stamp = fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                    string before;
                    // A new file, or one whose size or write time changed since the last pass,
                    // only records its stamp and waits another pass.
                    if (!_seen.TryGetValue(file, out before) || before != stamp)
                    {
                        _seen[file] = stamp;
                        continue;
                    }
                    bool ok = ImportFile(file);
                    // Dropped before the move. If the move fails, the file is seen as new next
                    // pass and is imported again after it has been stable.
                    _seen.Remove(file);
                    MoveTo(file, ok ? "done" : "failed");
                    if (ok) taken++;
                    else failed.Add(Path.GetFileName(file));
                }
                // Forgets files that vanished from the folder, so the map does not grow. The keys
                // are copied first because removing while enumerating would throw.
                foreach (string key in new List<string>(_seen.Keys))
                {
                    if (!present.Contains(key)) _seen.Remove(key);
                }
                if (taken > 0)
                {
                    // Set before the callback, so an upload that finishes from that callback still
                    // finds the flag set and reports.
                    _pendingUpload = true;
                    if (_onDataImported != null) _onDataImported();
                }
                if (taken > 0 || failed.Count > 0)
                {
                    string text = taken > 0 ? "导入：已接收 " + taken + " 个文件，等待上传…" : "";
                    if (failed.Count > 0)
                        text += (text.Length > 0 ? "；" : "导入：") + "无法识别 " + string.Join("、", failed.ToArray()) + "（已移至 import\\failed）";
                    Report(text);
                    // Only messages that include imported files are queued for one repeat;
                    // failure-only messages are shown once.
                    if (taken > 0) _repeatText = text;
                }
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _scanning, 0);
            }
        }

        private bool ImportFile(string file)
        {
            try
            {
                string name = Path.GetFileName(file);
                string ext = Path.GetExtension(file).ToLowerInvariant();
                string dataDir = AppDataStore.GetDataDirectory(_rootDir);
                Directory.CreateDirectory(dataDir);
                string target = Path.Combine(dataDir, name);
                if (ext == ".db")
                {
                    string text = File.ReadAllText(file, Encoding.UTF8);
                    List<DrawRecord> records = RecordParser.ParseRecords(text);
                    // A .db file with no parseable records counts as a failure and is moved to
                    // failed.
                    if (records.Count == 0) return false;
                    string code = JsonHelper.GetString(text, "lottery_code", "").Trim();
                    // Falls back to the file name without extension, e.g. "abc.db" gives "abc".
                    if (code.Length == 0) code = Path.GetFileNameWithoutExtension(file);
                    new DrawRecordDatabase(_rootDir).MergeAndSave(new ProfileConfig { LotteryCode = code, Name = code }, records);
                    return true;
                }
                if (ext == ".jsonl" && (name.StartsWith(AppDataStore.BetRecordsFilePrefix, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, AppDataStore.DecisionHistoryFileName, StringComparison.OrdinalIgnoreCase)))
                {
                    // Matching is by exact string: trimmed incoming lines are compared with the
                    // target's lines as stored. Add also skips repeats within the incoming file.
                    var existing = new HashSet<string>(File.Exists(target) ? File.ReadAllLines(target, Encoding.UTF8) : new string[0]);
                    var sb = new StringBuilder();
                    foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        // Only lines beginning with "{" are kept; blank or other lines are
                        // dropped.
                        if (line.StartsWith("{") && existing.Add(line)) sb.Append(line).Append('\n');
                    }
                    // UTF-8 without a BOM, so the append does not insert a BOM in mid-file. A file
                    // with no new lines still returns true and goes to done.
                    if (sb.Length > 0) File.AppendAllText(target, sb.ToString(), new UTF8Encoding(false));
                    return true;
                }
                // Any other extension or name is rejected and moved to failed.
                return false;
            }
            catch
            {
                return false;
            }
        }

        private void MoveTo(string file, string sub)
        {
            try
            {
                string dir = Path.Combine(ImportDir(_rootDir), sub);
                Directory.CreateDirectory(dir);
                // The local-time prefix to the second keeps repeated imports of the same name
                // apart. Two same-named files in one second collide, and the catch below applies.
                File.Move(file, Path.Combine(dir, DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Path.GetFileName(file)));
            }
            catch
            {
                // 移不走的文件下一轮会再处理一次：合并与追加都不会重复写入
            }
        }

        private void Report(string text)
        {
            if (_onStatus != null) _onStatus(text);
        }
    }
}
