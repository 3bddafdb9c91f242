/*
 * Reads the rows of a scheme log that is shown in another program's windows, using three sources
 * in turn: classic ListView controls, UI Automation elements, and plain text split from child
 * windows. TryReadSchemeRows collects candidate top-level windows and reads each one through all
 * three sources. Within a window, MergeRows keeps the first row seen for each rank and issue pair,
 * so ListView rows win over automation rows, and automation rows win over text rows. The window
 * with the highest score is kept. Its rows are then cut down to the latest issue and to one row
 * per rank from 1 to 10. BuildSummaryText turns that result into display text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace LotteryMonitor
{
    /// <summary>
    /// 读取绑定窗口【多方方案日志】：ListView + UI Automation + 子窗口文本兜底。
    /// </summary>
    internal static class ExternalSchemeReader
    {
        /// <summary>
        /// Callback shape shared by EnumWindows and EnumChildWindows. Returning true continues the
        /// enumeration and returning false stops it.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, IntPtr lParam);

        /// <summary>
        /// Overload whose LVITEM is marshalled by reference. Within this class, ListView text is
        /// fetched through the IntPtr overload with a pointer into the other process.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, ref LvItem lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        [DllImport("kernel32.dll")]
        private static extern IntPtr OpenProcess(int dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        [DllImport("kernel32.dll")]
        private static extern IntPtr VirtualAllocEx(IntPtr hProcess, IntPtr lpAddress, IntPtr dwSize, int flAllocationType, int flProtect);

        [DllImport("kernel32.dll")]
        private static extern bool VirtualFreeEx(IntPtr hProcess, IntPtr lpAddress, IntPtr dwSize, int dwFreeType);

        [DllImport("kernel32.dll")]
        private static extern bool WriteProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, ref LvItem lpBuffer, IntPtr nSize, out IntPtr lpNumberOfBytesWritten);

        [DllImport("kernel32.dll")]
        private static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, IntPtr lpBuffer, IntPtr nSize, out IntPtr lpNumberOfBytesRead);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// On success, rows holds at most 10 rows, all for the same issue, ordered by rank 1..10,
        /// and error is empty. On failure, rows is empty or unusable and error holds a user-facing
        /// message. The scheme number is used only for scoring and in the message.
        /// </summary>
        public static bool TryReadSchemeRows(IntPtr boundRoot, int schemeNumber, out List<ExternalSchemeRow> rows, out string error)
        {
            rows = new List<ExternalSchemeRow>();
            error = "";
            if (boundRoot == IntPtr.Zero)
            {
                error = "尚未绑定窗口";
                return false;
            }

            List<IntPtr> candidates = CollectCandidateWindows(boundRoot);
            List<ExternalSchemeRow> best = new List<ExternalSchemeRow>();
            // Starts at -1 so that the first window with any parsed rows is accepted even when its
            // score is 0.
            int bestScore = -1;

            foreach (IntPtr hwnd in candidates)
            {
                List<ExternalSchemeRow> parsed;
                if (!TryReadFromWindow(hwnd, out parsed) || parsed.Count == 0)
                {
                    continue;
                }
                int score = ScoreSchemeRows(parsed, schemeNumber);
                // The comparison is strict, so on a tie the earlier candidate stays. When the
                // bound root was inserted, it is first in the list and wins ties.
                if (score <= bestScore)
                {
                    continue;
                }
                bestScore = score;
                best = parsed;
            }

            if (best.Count == 0)
            {
                error = "未读取到【方案" + schemeNumber + "】，请打开外部「多方方案日志」并切到方案" + schemeNumber + " 页签";
                return false;
            }

            rows = best;
            // Issues are compared ordinally as strings. For equal-length numeric issues, such as
            // 1234567 against 1234570, the larger number is chosen.
            string latestIssue = FindLatestIssue(rows);
            if (!string.IsNullOrEmpty(latestIssue))
            {
                List<ExternalSchemeRow> filtered = new List<ExternalSchemeRow>();
                foreach (ExternalSchemeRow row in rows)
                {
                    if (string.Equals(row.Issue, latestIssue, StringComparison.Ordinal))
                    {
                        filtered.Add(row);
                    }
                }
                // Only when latestIssue is empty, meaning every row has a blank issue, is the list
                // left unfiltered. Otherwise at least one row matches.
                if (filtered.Count > 0)
                {
                    rows = filtered;
                }
            }
            // Rows whose rank is outside 1..10 are dropped here. So the list can become empty even
            // though the best window returned rows.
            DeduplicateByRank(rows);
            if (rows.Count == 0)
            {
                error = "方案列表为空";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Candidates are visible top-level windows that belong to the bound window's process, or
        /// whose title contains one of four fixed substrings. The bound root itself is always
        /// included.
        /// </summary>
        private static List<IntPtr> CollectCandidateWindows(IntPtr boundRoot)
        {
            uint boundPid;
            GetWindowThreadProcessId(boundRoot, out boundPid);

            List<IntPtr> list = new List<IntPtr>();
            HashSet<IntPtr> seen = new HashSet<IntPtr>();

            // The lambda captures list and seen. It does not use lParam, so IntPtr.Zero is passed.
            EnumWindows((hwnd, lParam) =>
            {
                if (!IsWindowVisible(hwnd))
                {
                    return true;
                }
                uint pid;
                GetWindowThreadProcessId(hwnd, out pid);
                string title = Win32Native.GetWindowTitle(hwnd);
                bool sameProcess = pid == boundPid;
                bool titleMatch = !string.IsNullOrEmpty(title) &&
                                  (title.IndexOf("方案", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   title.IndexOf("日志", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   title.IndexOf("91600", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   title.IndexOf("会员", StringComparison.OrdinalIgnoreCase) >= 0);
                // seen keeps a handle from being added twice when it matches both conditions or
                // appears again.
                if ((sameProcess || titleMatch) && seen.Add(hwnd))
                {
                    list.Add(hwnd);
                }
                return true;
            }, IntPtr.Zero);

            // The root goes to the front only if enumeration did not already add it. For example,
            // a visible root in its own process is already in the list and keeps its enumeration
            // position.
            if (seen.Add(boundRoot))
            {
                list.Insert(0, boundRoot);
            }
            return list;
        }

        /// <summary>
        /// All three sources feed the same list through merging. The result is the union of rows
        /// with distinct rank and issue pairs, where earlier sources take precedence.
        /// </summary>
        private static bool TryReadFromWindow(IntPtr hwnd, out List<ExternalSchemeRow> rows)
        {
            rows = new List<ExternalSchemeRow>();

            // 1) 直接枚举子窗口中的 ListView（经典控件日志表）
            List<IntPtr> listViews = new List<IntPtr>();
            CollectListViews(hwnd, listViews);
            foreach (IntPtr listView in listViews)
            {
                List<ExternalSchemeRow> partial;
                if (TryReadListViewRows(listView, out partial))
                {
                    MergeRows(rows, partial);
                }
            }

            // 2) UI Automation
            List<ExternalSchemeRow> uiaRows;
            if (ExternalSchemeUiaReader.TryReadSchemeRows(hwnd, out uiaRows))
            {
                MergeRows(rows, uiaRows);
            }

            // 3) 子窗口纯文本拆行（日志表未走 ListView/UIA Table 时兜底）
            TryReadWindowTextLines(hwnd, rows);

            return rows.Count > 0;
        }

        /// <summary>
        /// Linear duplicate check on the pair (Rank, Issue, compared ordinally). Cost is O(n·m),
        /// which is fine for the few hundred rows read here. An existing target row is never
        /// replaced.
        /// </summary>
        private static void MergeRows(List<ExternalSchemeRow> target, List<ExternalSchemeRow> source)
        {
            if (source == null)
            {
                return;
            }
            foreach (ExternalSchemeRow row in source)
            {
                bool exists = false;
                for (int i = 0; i < target.Count; i++)
                {
                    if (target[i].Rank == row.Rank && string.Equals(target[i].Issue, row.Issue, StringComparison.Ordinal))
                    {
                        exists = true;
                        break;
                    }
                }
                if (!exists)
                {
                    target.Add(row);
                }
            }
        }

        /// <summary>
        /// Each line is parsed with the same text parser that UI Automation uses, and only
        /// recognised rows are merged in.
        /// </summary>
        private static void TryReadWindowTextLines(IntPtr hwnd, List<ExternalSchemeRow> rows)
        {
            List<string> lines = new List<string>();
            CollectWindowTextLines(hwnd, lines, 0);
            foreach (string line in lines)
            {
                ExternalSchemeRow parsed = ExternalSchemeUiaReader.ParseRowLine(line);
                if (parsed != null)
                {
                    MergeRows(rows, new List<ExternalSchemeRow> { parsed });
                }
            }
        }

        /// <summary>
        /// Depth is capped at 20 levels of recursion. Only segments of at least 10 characters,
        /// measured before trimming, are kept, which drops short labels and buttons.
        /// </summary>
        private static void CollectWindowTextLines(IntPtr hwnd, List<string> lines, int depth)
        {
            if (hwnd == IntPtr.Zero || depth > 20)
            {
                return;
            }

            string text = GetWindowTextDirect(hwnd);
            if (!string.IsNullOrWhiteSpace(text))
            {
                string[] split = text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < split.Length; i++)
                {
                    if (split[i].Length >= 10)
                    {
                        lines.Add(split[i].Trim());
                    }
                }
                // A single-line text of 10 or more characters is also added whole. Any repeated
                // row this causes is collapsed later by MergeRows.
                if (text.Length >= 10 && !text.Contains("\n"))
                {
                    lines.Add(text.Trim());
                }
            }

            EnumChildWindows(hwnd, (child, lParam) =>
            {
                CollectWindowTextLines(child, lines, depth + 1);
                return true;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// Uses WM_GETTEXTLENGTH and WM_GETTEXT instead of the title helper, so that edit and
        /// static control contents are returned. When the length is 0 or negative, it falls back to
        /// Win32Native.GetWindowTitle.
        /// </summary>
        private static string GetWindowTextDirect(IntPtr hwnd)
        {
            int len = (int)SendMessage(hwnd, 0x000E, 0, IntPtr.Zero); // WM_GETTEXTLENGTH
            if (len <= 0)
            {
                return Win32Native.GetWindowTitle(hwnd);
            }
            // The buffer holds len+2 UTF-16 characters, which leaves room for the terminator
            // requested with len+1.
            IntPtr buf = Marshal.AllocHGlobal((len + 2) * 2);
            try
            {
                int got = (int)SendMessage(hwnd, 0x000D, len + 1, buf); // WM_GETTEXT：返回复制的字符数
                // The copy is limited to the smaller of the returned count and the measured
                // length. If the text shrank between the two messages, only the part actually
                // copied is read.
                return got > 0 ? Marshal.PtrToStringUni(buf, Math.Min(got, len)).Trim() : "";
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
        }

        /// <summary>按日志最新期 + 名次1~10 展示摆牌图。</summary>
        public static string BuildSummaryText(List<ExternalSchemeRow> rows, int[] beforeArr, int[] afterArr, int cycleLeft, int hitCount, int trackCount)
        {
            // This placeholder text is returned whenever no rows were read.
            if (rows == null || rows.Count == 0)
            {
                return "等待读取绑定窗口【方案2】";
            }

            // Hits are counted per round bucket. Round is clamped into index 0..2, so round 0 or 1
            // goes to index 0, round 2 to index 1, and round 3 or higher to index 2. For example,
            // Round 5 counts toward index 2.
            int[] hitCounts = new int[3];
            foreach (ExternalSchemeRow row in rows)
            {
                int idx = Math.Max(0, Math.Min(2, row.Round - 1));
                if (IsHitStatus(row.Status))
                {
                    hitCounts[idx]++;
                }
            }

            // The before and after arrays and the hit buckets are passed straight to
            // StatsAnalysis, which produces the layout map. The map uses the default dynamic
            // scheme order.
            string map = StatsAnalysis.FormatDynamicSchemeMap(StatsAnalysis.CreateDefaultDynamicSchemeOrder(), beforeArr, afterArr, hitCounts, 0);

            // The buckets match hitCounts above: Round 1 or less counts as first, Round 2 as the
            // second bucket, and anything greater as the third.
            int roundFirst = 0;
            int roundSecond = 0;
            int roundThird = 0;
            foreach (ExternalSchemeRow row in rows)
            {
                if (row.Round <= 1)
                {
                    roundFirst++;
                }
                else if (row.Round == 2)
                {
                    roundSecond++;
                }
                else
                {
                    roundThird++;
                }
            }

            // The issue is taken from the first row. After TryReadSchemeRows filters the list, all
            // rows share one issue.
            string issueText = "期" + (rows[0].Issue ?? "-");
            return map + "\r\n初" + roundFirst + " 未1×" + roundSecond + " 未2×" + roundThird +
                   " 剩" + cycleLeft + "期 " + hitCount + "/" + trackCount + "中\r\n【方案2】" + issueText;
        }

        /// <summary>
        /// Convenience overload. It assumes 10 remaining issues, counts hits itself, and uses the
        /// row count as the tracked total. For example, 10 rows with 3 hit statuses give "剩10期
        /// 3/10中".
        /// </summary>
        public static string BuildSummaryText(List<ExternalSchemeRow> rows, int[] beforeArr, int[] afterArr)
        {
            int n = rows != null ? rows.Count : 0;
            int hits = 0;
            for (int i = 0; i < n; i++)
            {
                if (IsHitStatus(rows[i].Status))
                {
                    hits++;
                }
            }
            return BuildSummaryText(rows, beforeArr, afterArr, 10, hits, n);
        }

        /// <summary>
        /// Negative markers are checked first. This matters because the text that marks a miss
        /// contains the single hit character, and without this order a miss would count as a hit.
        /// </summary>
        private static bool IsHitStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }
            status = status.Trim();
            if (status.IndexOf("失败", StringComparison.OrdinalIgnoreCase) >= 0 ||
                status.IndexOf("未中", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }
            return status.IndexOf("中", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   status.IndexOf("赢", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   status.IndexOf("成功", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Each row adds 1, plus 2 for a rank in 1..10, plus 2 for non-empty numbers, plus 1 for a
        /// round in 1..3. Scheme 2 gets a bonus of 10 when the window has at least 8 rows. For
        /// example, 10 complete rows for scheme 2 score 10 + 10×5 + 10 = 70.
        /// </summary>
        private static int ScoreSchemeRows(List<ExternalSchemeRow> rows, int schemeNumber)
        {
            if (rows == null || rows.Count == 0)
            {
                return 0;
            }

            int score = rows.Count;
            foreach (ExternalSchemeRow row in rows)
            {
                if (row.Rank >= 1 && row.Rank <= 10)
                {
                    score += 2;
                }
                if (!string.IsNullOrWhiteSpace(row.Numbers))
                {
                    score += 2;
                }
                if (row.Round >= 1 && row.Round <= 3)
                {
                    score += 1;
                }
            }

            if (schemeNumber == 2 && rows.Count >= 8)
            {
                score += 10;
            }

            return score;
        }

        /// <summary>
        /// Public access to the same latest-issue rule used for filtering. Returns "" when no row
        /// has a non-blank issue.
        /// </summary>
        public static string GetLatestIssue(List<ExternalSchemeRow> rows)
        {
            return FindLatestIssue(rows);
        }

        /// <summary>
        /// The loop starts from "", so any non-blank issue is greater and replaces it on the first
        /// comparison.
        /// </summary>
        private static string FindLatestIssue(List<ExternalSchemeRow> rows)
        {
            string latest = "";
            foreach (ExternalSchemeRow row in rows)
            {
                if (string.IsNullOrWhiteSpace(row.Issue))
                {
                    continue;
                }
                if (string.Compare(row.Issue, latest, StringComparison.Ordinal) > 0)
                {
                    latest = row.Issue;
                }
            }
            return latest;
        }

        /// <summary>
        /// Keeps the last row read for each rank in 1..10. The list is rebuilt in place in
        /// ascending rank order, so at most 10 rows remain.
        /// </summary>
        private static void DeduplicateByRank(List<ExternalSchemeRow> rows)
        {
            Dictionary<int, ExternalSchemeRow> byRank = new Dictionary<int, ExternalSchemeRow>();
            foreach (ExternalSchemeRow row in rows)
            {
                if (row.Rank < 1 || row.Rank > 10)
                {
                    continue;
                }
                byRank[row.Rank] = row;
            }
            rows.Clear();
            for (int rank = 1; rank <= 10; rank++)
            {
                ExternalSchemeRow row;
                if (byRank.TryGetValue(rank, out row))
                {
                    rows.Add(row);
                }
            }
        }

        /// <summary>
        /// Returns the first visible top-level window of the given process whose title contains any
        /// of the parts, ignoring case. Returning false from the callback stops enumeration at that
        /// window. Returns IntPtr.Zero when nothing matches.
        /// </summary>
        private static IntPtr FindWindowInProcess(int processId, params string[] titleParts)
        {
            IntPtr found = IntPtr.Zero;
            EnumWindows((hwnd, lParam) =>
            {
                if (!IsWindowVisible(hwnd))
                {
                    return true;
                }
                uint pid;
                GetWindowThreadProcessId(hwnd, out pid);
                if ((int)pid != processId)
                {
                    return true;
                }
                string title = Win32Native.GetWindowTitle(hwnd);
                if (string.IsNullOrEmpty(title))
                {
                    return true;
                }
                bool match = false;
                for (int i = 0; i < titleParts.Length; i++)
                {
                    if (title.IndexOf(titleParts[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        match = true;
                        break;
                    }
                }
                if (!match)
                {
                    return true;
                }
                found = hwnd;
                return false;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Collects every descendant whose class is SysListView32. It recurses into each child, so
        /// nested containers are searched too.
        /// </summary>
        private static void CollectListViews(IntPtr root, List<IntPtr> output)
        {
            if (root == IntPtr.Zero)
            {
                return;
            }
            EnumChildWindows(root, (hwnd, lParam) =>
            {
                string className = Win32Native.GetWindowClassName(hwnd);
                if (string.Equals(className, "SysListView32", StringComparison.OrdinalIgnoreCase))
                {
                    output.Add(hwnd);
                }
                CollectListViews(hwnd, output);
                return true;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// Reads at most the last 200 items. For example, with 350 items it reads rows 150 to 349.
        /// Columns 6 and 7 are not read.
        /// </summary>
        private static bool TryReadListViewRows(IntPtr listView, out List<ExternalSchemeRow> rows)
        {
            rows = new List<ExternalSchemeRow>();
            int count = (int)SendMessage(listView, 0x1004, 0, IntPtr.Zero); // LVM_GETITEMCOUNT
            if (count <= 0)
            {
                return false;
            }

            // Each cell costs one GetListViewText call, which opens the process, allocates memory
            // in it, sends a message and frees the memory again.
            for (int row = Math.Max(0, count - 200); row < count; row++)
            {
                string leadingText = GetListViewText(listView, row, 0);
                string issueOrRankText = GetListViewText(listView, row, 1);
                string rankText = GetListViewText(listView, row, 2);
                string numbersText = GetListViewText(listView, row, 3);
                string altNumbersText = GetListViewText(listView, row, 4);
                string drawResultText = GetListViewText(listView, row, 5);
                string statusText = GetListViewText(listView, row, 8);
                string roundText = GetListViewText(listView, row, 9);

                ExternalSchemeRow parsed = ParseRow(leadingText, issueOrRankText, rankText, numbersText, altNumbersText, drawResultText, statusText, roundText);
                if (parsed != null)
                {
                    rows.Add(parsed);
                }
            }
            return rows.Count > 0;
        }

        /// <summary>
        /// Two column layouts are accepted. In the first, column 1 is the issue and column 2 the
        /// rank. If column 2 does not give a rank in 1..10, columns 0 and 1 are used as issue and
        /// rank instead. Rows with no valid rank in either layout return null.
        /// </summary>
        private static ExternalSchemeRow ParseRow(string leadingText, string issueOrRankText, string rankText, string numbersText, string altNumbersText, string drawResultText, string statusText, string roundText)
        {
            int rank = ParseInt(rankText);
            string issue = issueOrRankText;
            string numbers = numbersText;
            int round = ParseInt(roundText);

            if (rank < 1 || rank > 10)
            {
                rank = ParseInt(issueOrRankText);
                issue = leadingText;
            }

            if (rank < 1 || rank > 10)
            {
                return null;
            }

            // When column 3 is blank, column 4 supplies the numbers.
            if (string.IsNullOrWhiteSpace(numbers))
            {
                numbers = altNumbersText;
            }
            // A missing or zero round defaults to 1, so every parsed row has Round of 1 or more.
            if (round <= 0)
            {
                round = 1;
            }

            return new ExternalSchemeRow
            {
                Rank = rank,
                Issue = issue ?? "",
                Numbers = numbers ?? "",
                DrawResult = drawResultText ?? "",
                Status = statusText ?? "",
                Round = round
            };
        }

        /// <summary>
        /// Returns the first run of digits in the text and ignores any leading non-digits. For
        /// example, "第3名" gives 3, "12ab34" gives 12, and text with no digits gives 0. There is no
        /// overflow check.
        /// </summary>
        private static int ParseInt(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }
            text = text.Trim();
            int value = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] >= '0' && text[i] <= '9')
                {
                    value = value * 10 + (text[i] - '0');
                }
                else if (value > 0)
                {
                    break;
                }
            }
            return value;
        }

        /// <summary>列表控件属于绑定进程：LVITEM 与文本缓冲须分配在该进程内，由它写入后再读回。</summary>
        private static string GetListViewText(IntPtr listView, int row, int col)
        {
            uint pid;
            GetWindowThreadProcessId(listView, out pid);
            // Requests the VM_OPERATION, VM_READ and VM_WRITE rights that VirtualAllocEx,
            // ReadProcessMemory and WriteProcessMemory need. If the process cannot be opened, an
            // empty string is returned.
            IntPtr process = OpenProcess(0x0008 | 0x0010 | 0x0020, false, pid); // PROCESS_VM_OPERATION | VM_READ | VM_WRITE
            if (process == IntPtr.Zero)
            {
                return "";
            }
            int itemSize = Marshal.SizeOf(typeof(LvItem));
            // One remote block holds the LVITEM followed by a 512-byte text area. That is 256
            // UTF-16 characters, matching cchTextMax.
            IntPtr remote = VirtualAllocEx(process, IntPtr.Zero, (IntPtr)(itemSize + 512), 0x1000, 0x04); // MEM_COMMIT, PAGE_READWRITE
            IntPtr buffer = Marshal.AllocHGlobal(512);
            try
            {
                LvItem item = new LvItem();
                item.mask = 0x0001; // LVIF_TEXT
                item.iItem = row;
                item.iSubItem = col;
                // pszText is an address inside the other process, pointing just past the LVITEM in
                // the same block.
                item.pszText = IntPtr.Add(remote, itemSize);
                item.cchTextMax = 256;
                IntPtr done;
                // The structure is written only after the null check on remote. The finally block
                // frees memory only when remote is non-zero.
                if (remote == IntPtr.Zero || !WriteProcessMemory(process, remote, ref item, (IntPtr)itemSize, out done))
                {
                    return "";
                }
                // wParam is the item index, and lParam is the remote LVITEM address, which the
                // list control reads and fills in its own process.
                int len = (int)SendMessage(listView, 0x1073, row, remote); // LVM_GETITEMTEXT：返回写入的字符数
                if (len <= 0 || !ReadProcessMemory(process, item.pszText, buffer, (IntPtr)512, out done))
                {
                    return "";
                }
                // At most 255 characters are converted. This keeps the copy inside the
                // 256-character area that was read back.
                return Marshal.PtrToStringUni(buffer, Math.Min(len, 255)).Trim();
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                if (remote != IntPtr.Zero)
                {
                    // With MEM_RELEASE the size must be zero, and the whole block allocated by
                    // VirtualAllocEx is released.
                    VirtualFreeEx(process, remote, IntPtr.Zero, 0x8000); // MEM_RELEASE
                }
                CloseHandle(process);
            }
        }

        /// <summary>
        /// Sequential Unicode layout that follows the LVITEMW field order. Marshal.SizeOf gives the
        /// byte size written to the other process and the offset of the text area. Only mask,
        /// iItem, iSubItem, pszText and cchTextMax are set. The other fields stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LvItem
        {
            public int mask;
            public int iItem;
            public int iSubItem;
            public int state;
            public int stateMask;
            public IntPtr pszText;
            public int cchTextMax;
            public int iImage;
            public IntPtr lParam;
            public int iIndent;
            public int iGroupId;
            public int cColumns;
            public IntPtr puColumns;
        }
    }

    /// <summary>
    /// One parsed log row. The parsers in this file give Rank in 1..10, Round of 1 or more, and
    /// non-null strings. Status from text parsing is one of three fixed words. Status from a
    /// ListView is the raw cell text.
    /// </summary>
    internal sealed class ExternalSchemeRow
    {
        public int Rank;
        public string Issue;
        public string Numbers;
        public string DrawResult;
        public string Status;
        public int Round;
    }

    /// <summary>从可见窗口读取【方案2】日志表（UI Automation）。</summary>
    internal static class ExternalSchemeUiaReader
    {
        /// <summary>
        /// Text is gathered in three passes over the same element tree: all element names, then
        /// table, grid and list items, then list items anywhere. Each pass adds through
        /// TryParseRowLine, which skips rank and issue pairs already present.
        /// </summary>
        public static bool TryReadSchemeRows(IntPtr hwnd, out List<ExternalSchemeRow> rows)
        {
            rows = new List<ExternalSchemeRow>();
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                AutomationElement root = AutomationElement.FromHandle(hwnd);
                if (root == null)
                {
                    return false;
                }

                List<string> lines = new List<string>();
                CollectAutomationText(root, lines, 0);
                foreach (string line in lines)
                {
                    TryParseRowLine(line, rows);
                }

                TryReadTableItems(root, rows);
                TryReadListItems(root, rows);
                return rows.Count > 0;
            }
            catch
            {
                return rows.Count > 0;
            }
        }

        /// <summary>
        /// Collects element names of at least 8 characters, depth-first, up to 24 levels. An
        /// exception on one element skips that element and its subtree but not its siblings.
        /// </summary>
        private static void CollectAutomationText(AutomationElement element, List<string> lines, int depth)
        {
            if (element == null || depth > 24)
            {
                return;
            }

            try
            {
                string name = element.Current.Name ?? "";
                if (!string.IsNullOrWhiteSpace(name) && name.Length >= 8)
                {
                    lines.Add(name.Trim());
                }

                AutomationElementCollection children = element.FindAll(TreeScope.Children, Condition.TrueCondition);
                if (children != null)
                {
                    for (int i = 0; i < children.Count; i++)
                    {
                        CollectAutomationText(children[i], lines, depth + 1);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each item is tried first as a whole by its Name. It is then tried again from the joined
        /// names of its children, which covers grids whose row Name is empty or only an index.
        /// </summary>
        private static void TryReadTableItems(AutomationElement root, List<ExternalSchemeRow> rows)
        {
            AutomationElementCollection tables = root.FindAll(TreeScope.Descendants,
                new OrCondition(
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Table),
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataGrid),
                    new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List)));

            if (tables == null)
            {
                return;
            }

            for (int t = 0; t < tables.Count; t++)
            {
                AutomationElementCollection items = tables[t].FindAll(TreeScope.Descendants,
                    new OrCondition(
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.DataItem),
                        new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem)));
                if (items == null)
                {
                    continue;
                }

                for (int i = 0; i < items.Count; i++)
                {
                    string rowText = "";
                    try
                    {
                        rowText = items[i].Current.Name ?? "";
                    }
                    catch
                    {
                    }

                    if (!string.IsNullOrWhiteSpace(rowText))
                    {
                        TryParseRowLine(rowText, rows);
                    }

                    // The children are read even when the item Name has already parsed. A
                    // duplicate from the second read is rejected by TryParseRowLine.
                    TryParseRowFromChildren(items[i], rows);
                }
            }
        }

        /// <summary>
        /// Covers list items that sit outside any Table, DataGrid or List container found above.
        /// </summary>
        private static void TryReadListItems(AutomationElement root, List<ExternalSchemeRow> rows)
        {
            AutomationElementCollection items = root.FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem));
            if (items == null)
            {
                return;
            }

            for (int i = 0; i < items.Count; i++)
            {
                string text = "";
                try
                {
                    text = items[i].Current.Name ?? "";
                }
                catch
                {
                }
                if (!string.IsNullOrWhiteSpace(text))
                {
                    TryParseRowLine(text, rows);
                }
            }
        }

        /// <summary>
        /// Fewer than four text parts are not enough for an issue, rank, numbers and trailing
        /// field, so such items are skipped. The item's own Name, when long enough, is the first
        /// part.
        /// </summary>
        private static void TryParseRowFromChildren(AutomationElement item, List<ExternalSchemeRow> rows)
        {
            List<string> parts = new List<string>();
            CollectAutomationText(item, parts, 0);
            if (parts.Count >= 4)
            {
                string joined = string.Join(" ", parts);
                TryParseRowLine(joined, rows);
            }
        }

        /// <summary>
        /// Like MergeRows, this keeps the first row for each rank and issue pair.
        /// </summary>
        private static void TryParseRowLine(string line, List<ExternalSchemeRow> rows)
        {
            ExternalSchemeRow parsed = ParseRowLine(line);
            if (parsed == null)
            {
                return;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Rank == parsed.Rank && string.Equals(rows[i].Issue, parsed.Issue, StringComparison.Ordinal))
                {
                    return;
                }
            }
            rows.Add(parsed);
        }

        /// <summary>
        /// Parses one text line into a row, or returns null. Header lines, lines that match neither
        /// pattern, and ranks outside 1..10 give null.
        /// </summary>
        internal static ExternalSchemeRow ParseRowLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
            {
                return null;
            }

            // Tabs become spaces so that the whitespace-separated patterns match tab-delimited
            // text.
            line = line.Replace('\t', ' ').Trim();
            if (line.IndexOf("期号", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("名次", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return null;
            }

            // The full pattern is an issue of 7 to 12 digits, a rank of 1 or 2 digits, and a
            // numbers run of digits, commas or spaces. It then allows any text and takes the
            // trailing digits as the round. For example, "1234567 3 0102 中 2" gives issue 1234567,
            // rank 3, numbers 0102 and round 2.
            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                line,
                @"(?<issue>\d{7,12})\s+(?<rank>\d{1,2})\s+(?<numbers>[\d,\s]{4,})\s+.*?(?<round>\d+)\s*$");

            if (!m.Success)
            {
                // The fallback has no round. It allows one leading number, such as a row index,
                // before the issue, and needs 4 to 12 contiguous digits as numbers.
                m = System.Text.RegularExpressions.Regex.Match(
                    line,
                    @"(?:\d+\s+)?(?<issue>\d{7,12})\s+(?<rank>\d{1,2})\s+(?<numbers>\d{4,12})");
            }

            if (!m.Success)
            {
                return null;
            }

            int rank = ParseInt(m.Groups["rank"].Value);
            if (rank < 1 || rank > 10)
            {
                return null;
            }

            // When the fallback pattern matched, the round group did not take part, so the round
            // defaults to 1.
            int round = m.Groups["round"].Success ? ParseInt(m.Groups["round"].Value) : 1;
            if (round <= 0)
            {
                round = 1;
            }

            // The status is always one of three words. A success marker takes precedence. Next
            // comes the hit character, as long as the miss phrase is absent. Anything else counts
            // as a failure.
            string status = "失败";
            if (line.IndexOf("成功", StringComparison.OrdinalIgnoreCase) >= 0 ||
                line.IndexOf("赢", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                status = "成功";
            }
            else if (line.IndexOf("中", StringComparison.OrdinalIgnoreCase) >= 0 &&
                     line.IndexOf("未中", StringComparison.OrdinalIgnoreCase) < 0)
            {
                status = "中";
            }

            string drawResult = "";
            // DrawResult is the first one- or two-digit token that is followed by a token of
            // digits and dots or of dashes. If there is none, it stays empty.
            System.Text.RegularExpressions.Match draw = System.Text.RegularExpressions.Regex.Match(line, @"\s(\d{1,2})\s+(?:[\d\.]+|[-]+)\s");
            if (draw.Success)
            {
                drawResult = draw.Groups[1].Value;
            }

            return new ExternalSchemeRow
            {
                Rank = rank,
                Issue = m.Groups["issue"].Value,
                Numbers = m.Groups["numbers"].Value.Replace(",", "").Replace(" ", ""),
                DrawResult = drawResult,
                Status = status,
                Round = round
            };
        }

        /// <summary>
        /// Same first-digit-run rule as the ListView parser's ParseInt. There is no Trim, but
        /// leading spaces are skipped anyway because they come before any digit.
        /// </summary>
        private static int ParseInt(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 0;
            }
            int value = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] >= '0' && text[i] <= '9')
                {
                    value = value * 10 + (text[i] - '0');
                }
                else if (value > 0)
                {
                    break;
                }
            }
            return value;
        }
    }
}
