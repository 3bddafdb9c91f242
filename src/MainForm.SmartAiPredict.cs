/*
 * Runs AI predictions for grid positions or numbers on thread-pool workers, caps how many calls
 * run at once, and applies each result to the stats grid on the UI thread.
 * EnsureSmartAiParallelPredict collects requests, marks each cache key in flight and queues it as
 * a one-item list. DrainSmartAiPredictQueue takes as many as the worker cap allows and calls
 * SmartAiClient off the UI thread. Each result comes back through BeginInvoke to
 * OnSmartAiSinglePredictReady, which caches it, may queue a capture-only retry, and drains again.
 * The pending queue, in-flight key set, active worker count and generation are shared and guarded
 * by _smartAiQueueLock; the round ends when the in-flight set is empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Automation;

namespace LotteryMonitor
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Entry point for a prediction round; other paths call it too. It does nothing while
        /// prediction is disabled or the stored key trims to empty, so callers can invoke it
        /// freely.
        /// </summary>
        private void EnsureSmartAiParallelPredict()
        {
            if (!_smartAiPredictEnabled)
                return;
            if ((_appSettings?.SmartAiApiKey ?? "").Trim().Length == 0)
                return;

            List<SmartAiBatchRequest> batch = CollectSmartAiRequests();
            // An empty collection leaves status and counters untouched, so no "in progress" state
            // is shown for a round with no work.
            if (batch.Count == 0)
                return;

            lock (_smartAiQueueLock)
            {
                // The target count is added to, not replaced, so requests joining a round that is
                // still running extend its progress total. For example, 5 collected requests on an
                // idle round give a target of 5, shown as "0/5" until results arrive.
                _smartAiPredictTargetCount += batch.Count;
                foreach (SmartAiBatchRequest req in batch)
                {
                    // The key enters the in-flight set before any worker starts, so
                    // OnSmartAiSinglePredictReady cannot see an empty set and end the round early.
                    // TryQueueAiCaptureRetry also uses this set to reject duplicate requests.
                    _smartAiInflight.Add(req.CacheKey);
                    // Each request is queued as its own one-item list, so each worker handles one
                    // position or number and results arrive one at a time.
                    _smartAiPendingQueue.Enqueue(new List<SmartAiBatchRequest> { req });
                }
            }

            SetSmartAiKeyStatus("推演中...", Color.FromArgb(0, 70, 160));
            UpdateSmartAiPredictStatus(true);
            if (IsDynamicCaptureOnlyUi() && _statusLabel != null)
                _statusLabel.Text = "并行推演中（" + batch.Count + " 个位置同时请求）…";
            // Called directly on the calling thread; it starts at most the worker cap, and the
            // rest wait for completions to drain them.
            DrainSmartAiPredictQueue();
        }

        /// <summary>
        /// Called inside the queue lock on every iteration of the drain loop, so a provider change
        /// during a round takes effect at the next refill. Capture-only UI ignores the provider.
        /// Zhipu allows 5 workers, Doubao and SiliconFlow allow 4, and any other provider uses
        /// SmartAiMaxConcurrentRequests.
        /// </summary>
        private int GetSmartAiMaxParallelWorkers()
        {
            // 动态户查询模式强制并发 5。
            if (IsDynamicCaptureOnlyUi())
                return AiCaptureParallelWorkers;

            string provider = GetSmartAiProvider();
            if (provider == "zhipu")
                return 5;
            if (provider == "doubao" || provider == "siliconflow")
                return 4;

            return SmartAiMaxConcurrentRequests;
        }

        /// <summary>
        /// Refills free worker slots from the pending queue. It is re-entered after every
        /// completion, and each pass only claims the slots that are free at that moment.
        /// </summary>
        private void DrainSmartAiPredictQueue()
        {
            int generation;
            List<List<SmartAiBatchRequest>> tasks = new List<List<SmartAiBatchRequest>>();

            lock (_smartAiQueueLock)
            {
                // The generation is captured together with the dequeue, so each task reports the
                // round it was started for. OnSmartAiSinglePredictReady drops any result whose
                // generation no longer matches.
                generation = _smartAiPredictGeneration;
                // Slots are reserved under the lock before any work is dispatched. With a cap of
                // 4, 1 active worker and 6 pending, three tasks are taken, the active count
                // becomes 4 and 3 stay queued.
                while (_smartAiActiveWorkers < GetSmartAiMaxParallelWorkers() && _smartAiPendingQueue.Count > 0)
                {
                    tasks.Add(_smartAiPendingQueue.Dequeue());
                    _smartAiActiveWorkers++;
                }
            }

            if (tasks.Count == 0)
                return;

            // Key, provider, model, record snapshot and lottery code are read once on the UI
            // thread and shared by every task in this pass. Workers therefore use a stable copy of
            // the draw records (ToList) instead of reading form state.
            string apiKey = (_appSettings?.SmartAiApiKey ?? "").Trim();
            string provider = GetSmartAiProvider();
            string model = GetSmartAiModel();
            List<DrawRecord> snapshot = GetStatsQueryRecords().ToList();
            ProfileConfig profile = CurrentProfile();
            string lotteryCode = profile != null ? profile.LotteryCode : "";
            // AI Capture Only：单位置必须只靠当前 AI 响应，不能用本地统计降级冒充“AI结果”。
            bool captureOnlyNoLocalFallback = IsDynamicCaptureOnlyUi();

            foreach (List<SmartAiBatchRequest> task in tasks)
            {
                // A null or empty task still reserved a slot in the loop above, so the slot is
                // released here. Without this the active count would never fall and the drain
                // would stall.
                if (task == null || task.Count == 0)
                {
                    lock (_smartAiQueueLock)
                    {
                        _smartAiActiveWorkers--;
                    }
                    continue;
                }

                // Only the first entry is used, because every queued list is built with exactly
                // one request, both here and in TryQueueAiCaptureRetry.
                SmartAiBatchRequest request = task[0];
                // The blocking HTTP call runs on a pool thread; request, result and generation are
                // captured per iteration, so each callback reports its own request.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    SmartAiPredictResult result;
                    // NumberMode requests go through PredictNumber with the current number
                    // strategy; position requests go through Predict with the fallback flags.
                    if (request.NumberMode)
                        result = SmartAiClient.PredictNumber(
                            apiKey,
                            provider,
                            model,
                            request.Position,
                            request.IssueCount,
                            snapshot,
                            lotteryCode,
                            GetSmartAiNumberStrategy());
                    else
                        result = SmartAiClient.Predict(
                            apiKey,
                            provider,
                            model,
                            request.Position,
                            request.IssueCount,
                            snapshot,
                            lotteryCode,
                            !captureOnlyNoLocalFallback,
                            captureOnlyNoLocalFallback);
                    try
                    {
                        // Order matters inside the UI callback: the result is handled first, then
                        // the slot is released, then the queue is drained. The completion check in
                        // OnSmartAiSinglePredictReady reads the in-flight set, not the worker
                        // count, so it is not affected by the slot still being held.
                        BeginInvoke(new Action(delegate
                        {
                            OnSmartAiSinglePredictReady(request, result, generation);
                            lock (_smartAiQueueLock)
                            {
                                _smartAiActiveWorkers--;
                            }
                            DrainSmartAiPredictQueue();
                        }));
                    }
                    catch
                    {
                        lock (_smartAiQueueLock)
                        {
                            _smartAiActiveWorkers--;
                            _smartAiInflight.Remove(request.CacheKey);
                        }
                        try
                        {
                            // A second marshal attempt to keep draining; if that fails too, the
                            // error is swallowed because nothing else can run on the UI thread.
                            BeginInvoke(new Action(DrainSmartAiPredictQueue));
                        }
                        catch
                        {
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Runs on the UI thread for every finished request. It records the result, decides on
        /// retries and status text, and ends the round once no keys are in flight.
        /// </summary>
        private void OnSmartAiSinglePredictReady(
            SmartAiBatchRequest request,
            SmartAiPredictResult result,
            int generation)
        {
            if (request == null)
                return;

            lock (_smartAiQueueLock)
            {
                // A result from an older generation returns here, before the in-flight key is
                // removed and before the cache or counters are touched.
                if (generation != _smartAiPredictGeneration)
                    return;
                _smartAiInflight.Remove(request.CacheKey);
            }

            bool captureOnly = IsDynamicCaptureOnlyUi();
            // A result counts as usable only if it is Ok, is not a local fallback and carries grid
            // cells. Anything else goes to the failure path below.
            bool hasUsableResult = result != null && result.Ok && !result.LocalFallback && result.GridCells != null;
            bool scheduledSameSetRetry = false;

            // AI 成功结果直接入缓存。
            if (hasUsableResult)
                _smartAiCache[request.CacheKey] = result;

            // Capture-only position mode compares this round's shown code set with the last one
            // for the same position. The comparison uses the sorted form, so order does not
            // matter: balls 7,2,5 and 5,7,2 produce the same sorted text.
            if (captureOnly && hasUsableResult && !request.NumberMode)
            {
                List<int> balls = ExtractBallsFromSmartAiGridCells(result.GridCells);
                int codeCount = GetSmartNumberCodeCount();
                if (balls == null)
                    balls = new List<int>();
                List<int> shown = balls.Take(codeCount).ToList();
                string shownText = string.Concat(shown.Select(FormatFunctionBallDigit));
                string sortedText = string.Concat(shown.OrderBy(delegate (int x) { return x; }).Select(FormatFunctionBallDigit));
                // Positions are 1-based while the per-position arrays are 0-based; out-of-range
                // positions skip the comparison and the stored text.
                int idx = request.Position - 1;
                bool sameAsPreviousShownSet = false;
                if (idx >= 0 && idx < _aiCaptureLastCodeSets.Length)
                {
                    sameAsPreviousShownSet =
                        !string.IsNullOrEmpty(_aiCaptureLastCodeSets[idx]) &&
                        string.Equals(_aiCaptureLastCodeSets[idx], sortedText, StringComparison.Ordinal);
                    // The stored set is overwritten even when it matched, so the next round
                    // compares against this result.
                    _aiCaptureLastCodeSets[idx] = sortedText;
                }

                if (idx >= 0 && idx < _aiCaptureLastShownCodes.Length)
                    _aiCaptureLastShownCodes[idx] = shownText;

                // A retry needs all three: the same set as last time, time and capacity left in
                // the round, and an accepted queue entry. Meanwhile the cached result stays in
                // place and keeps showing.
                if (sameAsPreviousShownSet && CanAffordAiCaptureSameSetRetry() && TryQueueAiCaptureRetry(request))
                {
                    scheduledSameSetRetry = true;
                    if (_statusLabel != null)
                        _statusLabel.Text = "位置" + request.Position + " 已出结果，集合同于上期，后台重推中…";
                }
            }

            if (!hasUsableResult)
            {
                // Each unusable result adds one to the fail count shown as "failed x/y" when the
                // round ends. Retries that later succeed do not lower it.
                _smartAiPredictFailCount++;

                // AI 不返回有效结果时不回退本地。
                SmartAiPredictResult failed = result ?? new SmartAiPredictResult { Error = "推演失败" };
                if (failed.LocalFallback)
                {
                    // A local-fallback result is turned into a failure here, so statistical output
                    // never appears as an AI result.
                    failed.Ok = false;
                    failed.Error = "AI无效(已禁止本地回退)";
                }
                else
                {
                    failed.Ok = false;
                    if (string.IsNullOrEmpty(failed.Error))
                        failed.Error = "AI未返回有效推演";
                }
                _smartAiCache[request.CacheKey] = failed;

                // AI Capture Only 模式下，单位置失败要尽量重试。
                if (captureOnly &&
                    !request.NumberMode &&
                    TryQueueAiCaptureRetry(request))
                {
                    if (_statusLabel != null)
                        _statusLabel.Text = "位置" + request.Position + " AI失败，重试中（保留占位）…";
                    DrainSmartAiPredictQueue();
                    return;
                }

                // The per-item failure text appears only outside capture-only position mode, where
                // no retry is made.
                if (_statusLabel != null && (!captureOnly || request.NumberMode))
                {
                    string label = request.NumberMode ? "号码" : "位置";
                    _statusLabel.Text = label + request.Position + " 推演失败: " +
                        (result != null ? result.Error : "推演失败");
                }
            }

            // In an AI query view only the rows matching this cache key are redrawn. In
            // capture-only mode the shared capture results view is rebuilt instead.
            if (IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex()))
            {
                RefreshSmartAiRowsForCacheKey(request.CacheKey);
            }
            else if (captureOnly)
            {
                RefreshAiCaptureOnlyPredictResults();
            }

            // The same-set retry is drained only after the refresh, so the current result is shown
            // before the retry takes its slot.
            if (scheduledSameSetRetry)
                DrainSmartAiPredictQueue();

            bool queueDrained;
            lock (_smartAiQueueLock)
            {
                // Completion is measured by the in-flight set, not by the worker count. Pending
                // items are still in the set, so the round is not finished while anything is
                // queued or running.
                queueDrained = _smartAiInflight.Count == 0;
            }

            if (queueDrained)
            {
                if (captureOnly)
                {
                    // Capture-only rounds first retry positions that still have no result. Only
                    // when none is queued is the round finalized: the deadline timer stops,
                    // counters reset and usage is logged.
                    if (TryRetryMissingAiCapturePositions())
                    {
                        DrainSmartAiPredictQueue();
                        UpdateSmartAiPredictStatus(true);
                        return;
                    }
                    if (_aiCaptureDeadlineTimer != null)
                        _aiCaptureDeadlineTimer.Stop();
                    FinalizeAiCaptureRoundAiOnly();
                    _smartAiPredictTargetCount = 0;
                    _smartAiPredictFailCount = 0;
                    TrackUsage("smart_ai_complete", -1, null, GetSmartAiPlatformLabel() + " capture15s-ai-n");
                    SyncSmartAiPredictControlStates();
                    SyncAiCaptureOnlyStartStopButton();
                    return;
                }

                // A round that ends after prediction was disabled shows the stopped state, and its
                // counters are not reset or logged here.
                if (!_smartAiPredictEnabled)
                {
                    SetSmartAiKeyStatus("已停止", Color.FromArgb(120, 125, 135));
                    SyncSmartAiPredictControlStates();
                    SyncAiCaptureOnlyStartStopButton();
                    return;
                }

                if (_smartAiPredictFailCount == 0)
                {
                    SetSmartAiKeyStatus("推演完成", Color.FromArgb(0, 120, 60));
                    if (_statusLabel != null)
                        _statusLabel.Text = "智能AI下期号码推演完成 (" + GetSmartAiPlatformLabel() + ")";
                }
                else
                {
                    SetSmartAiKeyStatus("部分失败", Color.FromArgb(180, 0, 0));
                    if (_statusLabel != null)
                        _statusLabel.Text = "智能AI下期推演完成，失败 " +
                            _smartAiPredictFailCount + "/" + _smartAiPredictTargetCount + " 个位置";
                }

                // The counts are copied before they are reset, so the usage label still has them:
                // 5 targets with 1 failure are logged as "4/5".
                int failCount = _smartAiPredictFailCount;
                int targetCount = _smartAiPredictTargetCount;
                _smartAiPredictTargetCount = 0;
                _smartAiPredictFailCount = 0;
                RefreshSmartAiVisibleRows();
                if (captureOnly)
                    RefreshAiCaptureOnlyPredictResults();
                TrackUsage(
                    "smart_ai_complete",
                    -1,
                    null,
                    GetSmartAiPlatformLabel() + " " + (targetCount - failCount) + "/" + targetCount);
                SyncSmartAiPredictControlStates();
                SyncAiCaptureOnlyStartStopButton();
            }
            else
            {
                // While requests remain, progress is updated through the throttled path, so a
                // burst of completions does not redraw the status on every result.
                UpdateSmartAiPredictStatus();
            }
        }

        /// <summary>
        /// Gate for same-set retries only. It needs a started round, less than 26.5 seconds
        /// elapsed, and at most 2 requests running or waiting, so retries do not crowd out first
        /// attempts.
        /// </summary>
        private bool CanAffordAiCaptureSameSetRetry()
        {
            if (_aiCaptureRoundStartedUtc == DateTime.MinValue)
                return false;
            if ((DateTime.UtcNow - _aiCaptureRoundStartedUtc).TotalSeconds >= 26.5)
                return false;
            lock (_smartAiQueueLock)
            {
                return _smartAiActiveWorkers + _smartAiPendingQueue.Count <= 2;
            }
        }

        private bool TryQueueAiCaptureRetry(SmartAiBatchRequest request)
        {
            // Retries exist only for position requests in capture-only mode while a capture round
            // is running and prediction is enabled; any other case returns false without side
            // effects.
            if (request == null || request.NumberMode ||
                !IsDynamicCaptureOnlyUi() ||
                !_aiCaptureOnlyPredictRunning ||
                !_smartAiPredictEnabled)
                return false;
            if (_aiCaptureRoundStartedUtc == DateTime.MinValue)
                return false;
            if ((DateTime.UtcNow - _aiCaptureRoundStartedUtc).TotalSeconds >= AiCaptureRetryCutoffSeconds)
                return false;
            int position = request.Position;
            int tried;
            if (!_aiCaptureRetryCounts.TryGetValue(position, out tried))
                tried = 0;
            // Each position gets at most 6 retries per the counts in _aiCaptureRetryCounts.
            if (tried >= 6)
                return false;

            // The attempt is counted before the duplicate checks below, so a request rejected as a
            // duplicate still uses up one of the 6 attempts.
            _aiCaptureRetryCounts[position] = tried + 1;
            lock (_smartAiQueueLock)
            {
                // A key that is already running or queued is not queued again, so no position ever
                // has two requests waiting at once.
                if (_smartAiInflight.Contains(request.CacheKey))
                    return false;
                foreach (List<SmartAiBatchRequest> pending in _smartAiPendingQueue)
                {
                    if (pending == null)
                        continue;
                    for (int i = 0; i < pending.Count; i++)
                    {
                        SmartAiBatchRequest item = pending[i];
                        if (item != null && string.Equals(item.CacheKey, request.CacheKey, StringComparison.Ordinal))
                            return false;
                    }
                }

                // The retry adds to the target and the in-flight set like a new request, so
                // progress counts it: 5 positions plus 1 retry read as x/6.
                _smartAiInflight.Add(request.CacheKey);
                _smartAiPredictTargetCount++;
                // A fresh request that copies position, issue count and cache key keeps the retry
                // separate from the original object, which has already been handled.
                _smartAiPendingQueue.Enqueue(new List<SmartAiBatchRequest>
                {
                    new SmartAiBatchRequest
                    {
                        NumberMode = false,
                        Position = request.Position,
                        IssueCount = request.IssueCount,
                        CacheKey = request.CacheKey
                    }
                });
            }

            return true;
        }

        /// <summary>
        /// Progress display: calls without force are skipped when less than 200 ms have passed
        /// since the last update, and the timestamp advances only when an update actually runs.
        /// </summary>
        private void UpdateSmartAiPredictStatus(bool force = false)
        {
            if (!force)
            {
                DateTime now = DateTime.UtcNow;
                if ((now - _smartAiLastStatusUpdateUtc).TotalMilliseconds < 200)
                    return;
                _smartAiLastStatusUpdateUtc = now;
            }

            int target;
            int pendingCount;
            lock (_smartAiQueueLock)
            {
                target = _smartAiPredictTargetCount;
                // The in-flight count includes queued requests that have not started, so "done"
                // counts only finished requests.
                pendingCount = _smartAiInflight.Count;
            }

            // With no target, progress cannot be computed; the busy status is shown only if work
            // still remains in any of the three places.
            if (target <= 0)
            {
                lock (_smartAiQueueLock)
                {
                    if (_smartAiInflight.Count > 0 || _smartAiPendingQueue.Count > 0 || _smartAiActiveWorkers > 0)
                        SetSmartAiKeyStatus("推演中...", Color.FromArgb(0, 70, 160));
                }
                if (!IsDynamicCaptureOnlyUi())
                    SyncSmartAiPredictControlStates();
                return;
            }

            // Finished count: with a target of 6 and 2 keys in flight, the status reads "4/6".
            int done = target - pendingCount;
            SetSmartAiKeyStatus(
                "推演 " + done + "/" + target,
                Color.FromArgb(0, 70, 160));
            if (_statusLabel != null)
            {
                string unitLabel = IsSmartAiNumberQueryMode() ? "个号码" : "个位置";
                int workers = GetSmartAiMaxParallelWorkers();
                _statusLabel.Text = "智能AI推演 " + done + "/" + target + " " + unitLabel + " (" +
                    workers + "路并行)";
            }
            if (!IsDynamicCaptureOnlyUi())
                SyncSmartAiPredictControlStates();
        }

        /// <summary>
        /// Active while anything is queued, in flight or holding a worker slot. The start and stop
        /// buttons depend on it.
        /// </summary>
        private bool IsSmartAiPredictActive()
        {
            lock (_smartAiQueueLock)
            {
                return _smartAiPendingQueue.Count > 0 ||
                       _smartAiInflight.Count > 0 ||
                       _smartAiActiveWorkers > 0;
            }
        }

        /// <summary>
        /// Puts the startup state into "stopped". The AI rows are filled from the local cache and
        /// the stopped notice shows only when an AI query view is selected.
        /// </summary>
        private void ApplySmartAiStartupStoppedState()
        {
            _smartAiPredictEnabled = false;
            _aiCaptureOnlyPredictRunning = false;
            ClearAiCaptureOnlySharedCodes();
            ResetSmartAiPredictQueue(false);
            SyncAiCaptureOnlyStartStopButton();
            if (_positionSection != null &&
                _positionSection.FunctionQueryCombo != null &&
                IsSmartAiLikeQueryComboIndex(_positionSection.FunctionQueryCombo.SelectedIndex))
            {
                PrefillSmartAiLocalCache();
                SetSmartAiKeyStatus("已停止", Color.FromArgb(120, 125, 135));
                if (_statusLabel != null)
                    _statusLabel.Text = "智能AI推演已停止，点击「启动」开始真实AI推演";
                RefreshSmartAiVisibleRows();
                SyncSmartAiPredictControlStates();
            }
        }

        private void SyncSmartAiPredictControlStates()
        {
            if (_positionSection == null || _positionSection.SmartAiStartBtn == null || _positionSection.SmartAiStopBtn == null)
                return;

            bool hasKey = IsSmartAiApiKeyConfigured();
            bool active = IsSmartAiPredictActive();
            // Start is enabled with a key when nothing runs or prediction is disabled. Stop is
            // enabled only while an enabled round still has work, so both can be disabled once a
            // round finishes.
            _positionSection.SmartAiStartBtn.Enabled = hasKey && (!active || !_smartAiPredictEnabled);
            _positionSection.SmartAiStopBtn.Enabled = hasKey && _smartAiPredictEnabled && active;
        }

        /// <summary>
        /// Checks come first: a missing key or a Doubao model without an endpoint ID stops the
        /// start with a status hint and changes no state.
        /// </summary>
        private void StartSmartAiPredict()
        {
            if (!IsSmartAiApiKeyConfigured())
            {
                SetSmartAiKeyStatus("请先填密钥", Color.FromArgb(180, 110, 0));
                return;
            }
            if (IsDoubaoComboIndex(ResolveSmartAiModelComboIndex()) && !IsDoubaoEndpointModel(GetSmartAiModel()))
            {
                SetSmartAiKeyStatus("需填接入点", Color.FromArgb(180, 110, 0));
                return;
            }

            _smartAiPredictEnabled = true;
            // The cache is cleared and the queue reset before collecting, so every row is
            // requested again and no earlier result is reused.
            _smartAiCache.Clear();
            ResetSmartAiPredictQueue(false);
            if (IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex()))
                ShowAllSmartAiRowsPredicting();

            SetSmartAiKeyStatus("推演中...", Color.FromArgb(0, 70, 160));
            if (_statusLabel != null)
                _statusLabel.Text = "智能AI正在真实推演，请稍候...";
            EnsureSmartAiParallelPredict();
            SyncSmartAiPredictControlStates();
        }

        /// <summary>
        /// Disables prediction before resetting the queue, so EnsureSmartAiParallelPredict and
        /// capture retries refuse new work. The visible rows are then redrawn from local data.
        /// </summary>
        private void StopSmartAiPredict()
        {
            _smartAiPredictEnabled = false;
            ResetSmartAiPredictQueue(true);
            SetSmartAiKeyStatus("已停止", Color.FromArgb(120, 125, 135));
            if (_statusLabel != null)
                _statusLabel.Text = "智能AI推演已停止";
            RefreshSmartAiVisibleRows();
            SyncSmartAiPredictControlStates();
        }

        private void RefreshSmartAiVisibleRows()
        {
            if (!IsSmartAiLikeQueryComboIndex(GetFunctionQueryComboIndex()))
                return;

            // When prediction is off, rows are filled from the local cache first, so they show
            // local values instead of empty cells.
            if (!_smartAiPredictEnabled)
                PrefillSmartAiLocalCache();

            // Begin and End are paired through finally, so an exception in a row update does not
            // leave the grid in batch mode.
            BeginStatsGridBatchUpdate();
            try
            {
                if (_positionSection != null)
                {
                    foreach (StatsRowUi row in _positionSection.Rows)
                        UpdateStatsRow(row);
                }
                if (_numberQuerySection != null)
                {
                    foreach (StatsRowUi row in _numberQuerySection.Rows)
                        UpdateStatsRow(row);
                }
            }
            finally
            {
                EndStatsGridBatchUpdate();
            }
        }

        /// <summary>
        /// Redraws only rows whose computed cache key equals the given key. It covers every stats
        /// section and the number query section; a key that is not in the cache changes nothing.
        /// </summary>
        private void RefreshSmartAiRowsForCacheKey(string cacheKey)
        {
            SmartAiPredictResult cached;
            ProfileConfig profile = CurrentProfile();
            string lotteryCode = profile != null ? profile.LotteryCode : "";
            if (!_smartAiCache.TryGetValue(cacheKey, out cached))
                return;

            BeginStatsGridBatchUpdate();
            try
            {
                Action<StatsRowUi> apply = delegate(StatsRowUi row)
                {
                    string rowKey;
                    if (!TryGetSmartAiRowCacheKey(row, lotteryCode, GetStatsQueryRecords(), out rowKey))
                        return;
                    if (rowKey != cacheKey)
                        return;
                    // A row without its own grid uses its section's grid; rows with neither are
                    // skipped.
                    DataGridView grid = row.Grid ?? (row.Section != null ? row.Section.Grid : null);
                    if (grid == null)
                        return;
                    ApplySmartAiResult(row, grid, cached);
                };

                foreach (StatsSectionUi section in _statsSections)
                {
                    foreach (StatsRowUi row in section.Rows)
                        apply(row);
                }
                if (_numberQuerySection != null)
                {
                    foreach (StatsRowUi row in _numberQuerySection.Rows)
                        apply(row);
                }
            }
            finally
            {
                EndStatsGridBatchUpdate();
            }
        }

        /// <summary>
        /// Display form of a key. Keys of 12 characters or fewer are returned whole after trimming.
        /// Longer keys keep the first 8 and last 4 characters around an ellipsis, so a 40-character
        /// key shows 12 of its characters.
        /// </summary>
        private static string MaskSmartAiApiKey(string apiKey)
        {
            string key = (apiKey ?? "").Trim();
            if (key.Length <= 12)
                return key;
            return key.Substring(0, 8) + "…" + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Reopens key entry. It clears the verified flag, so SetSmartAiKeyStatus writes to the
        /// section labels again and not to the status bar.
        /// </summary>
        private void ShowSmartAiKeyEditor(StatsSectionUi section)
        {
            if (section == null || section.SmartAiKeyBox == null)
                return;
            _smartAiKeyVerified = false;
            // Prefers the saved setting and falls back to the box's own text when settings are
            // missing or the saved key is null.
            string currentKey = _appSettings != null ? _appSettings.SmartAiApiKey : section.SmartAiKeyBox.Text;
            if (currentKey == null)
                currentKey = section.SmartAiKeyBox.Text ?? "";
            section.SmartAiKeyBox.Text = currentKey;
            if (section.SmartAiKeyCaptionLabel != null)
                section.SmartAiKeyCaptionLabel.Visible = true;
            section.SmartAiKeyBox.Visible = true;
            if (section.SmartAiKeyTagPanel != null)
                section.SmartAiKeyTagPanel.Visible = false;
            if (section.SmartAiKeyStatusLabel != null)
            {
                section.SmartAiKeyStatusLabel.Visible = true;
                section.SmartAiKeyStatusLabel.Text = "各模型通用";
                section.SmartAiKeyStatusLabel.ForeColor = Color.FromArgb(120, 125, 135);
            }
            if (section.SmartAiPasteBtn != null)
            {
                section.SmartAiPasteBtn.Text = "粘贴";
                section.SmartAiPasteBtn.Location = new Point(StatsSmartAiPasteBtnX, 2);
                section.SmartAiPasteBtn.Visible = true;
            }
            section.SmartAiKeyBox.Focus();
            section.SmartAiKeyBox.SelectAll();
        }

        /// <summary>
        /// Marks the key verified and hides the entry controls. The paste button becomes the only
        /// visible control and is moved to the left edge for changing the key.
        /// </summary>
        private void HideSmartAiKeyAfterVerified(StatsSectionUi section)
        {
            if (section == null)
                return;
            _smartAiKeyVerified = true;
            if (section.SmartAiKeyCaptionLabel != null)
                section.SmartAiKeyCaptionLabel.Visible = false;
            if (section.SmartAiKeyBox != null)
                section.SmartAiKeyBox.Visible = false;
            if (section.SmartAiKeyTagPanel != null)
                section.SmartAiKeyTagPanel.Visible = false;
            if (section.SmartAiKeyStatusLabel != null)
                section.SmartAiKeyStatusLabel.Visible = false;
            if (section.SmartAiPasteBtn != null)
            {
                section.SmartAiPasteBtn.Text = "更换密钥";
                section.SmartAiPasteBtn.Location = new Point(0, 2);
                section.SmartAiPasteBtn.Visible = true;
            }
        }

        /// <summary>
        /// The key is trimmed and stored in settings before validation, so it is kept even if
        /// validation fails; it is saved to disk only on success.
        /// </summary>
        private void BeginSmartAiApiKeyValidation(StatsSectionUi section, string apiKey, bool startPredictAfterSuccess)
        {
            if (section == null || section.SmartAiKeyBox == null || string.IsNullOrWhiteSpace(apiKey))
                return;
            apiKey = apiKey.Trim();
            section.SmartAiKeyBox.Text = apiKey;
            if (_appSettings != null)
                _appSettings.SmartAiApiKey = apiKey;
            ShowSmartAiKeyTag(section, apiKey, "验证中...", Color.FromArgb(180, 110, 0));
            _smartAiKeyVerified = false;
            if (section.SmartAiPasteBtn != null)
                section.SmartAiPasteBtn.Enabled = false;
            // With startPredictAfterSuccess, a fresh round is prepared before validation: the
            // cache, draw key and queue are reset and rows show "predicting". The requests
            // themselves start only after the key passes.
            if (startPredictAfterSuccess)
            {
                _smartAiCache.Clear();
                _smartAiCacheDrawKey = "";
                _smartAiPredictEnabled = true;
                ResetSmartAiPredictQueue(false);
                ShowAllSmartAiRowsPredicting();
            }
            if (_statusLabel != null)
                _statusLabel.Text = "正在验证AI密钥...";

            string provider = GetSmartAiProvider();
            string model = GetSmartAiModel();
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                // Validation runs on a pool thread; the result is handled on the UI thread, and
                // exceptions from BeginInvoke are swallowed.
                SmartAiValidateResult validateResult = SmartAiClient.ValidateApiKey(apiKey, provider, model);
                try
                {
                    BeginInvoke(new Action(delegate
                    {
                        if (section.SmartAiPasteBtn != null)
                            section.SmartAiPasteBtn.Enabled = true;
                        // On failure the editor reopens with a red "failed" status and no
                        // prediction starts, but rows already marked as predicting keep that text.
                        if (!validateResult.Ok)
                        {
                            _smartAiKeyVerified = false;
                            ShowSmartAiKeyEditor(section);
                            if (section.SmartAiKeyStatusLabel != null)
                            {
                                section.SmartAiKeyStatusLabel.Visible = true;
                                section.SmartAiKeyStatusLabel.Text = "验证失败";
                                section.SmartAiKeyStatusLabel.ForeColor = Color.FromArgb(180, 0, 0);
                            }
                            if (_statusLabel != null)
                                _statusLabel.Text = "AI密钥验证失败: " + (validateResult.Error ?? "未知错误");
                            return;
                        }

                        HideSmartAiKeyAfterVerified(section);
                        SaveSettings();
                        if (_statusLabel != null)
                            _statusLabel.Text = startPredictAfterSuccess
                                ? "AI密钥验证成功，开始推演..."
                                : "AI密钥验证成功";
                        if (startPredictAfterSuccess)
                            EnsureSmartAiParallelPredict();
                    }));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Replaces the key box with a masked tag plus status text. It needs both the tag panel and
        /// the label; without them it returns before hiding the key box.
        /// </summary>
        private void ShowSmartAiKeyTag(StatsSectionUi section, string apiKey, string status, Color statusColor)
        {
            if (section == null || section.SmartAiKeyTagPanel == null || section.SmartAiKeyTagLabel == null)
                return;
            section.SmartAiKeyBox.Visible = false;
            section.SmartAiKeyTagPanel.Visible = true;
            section.SmartAiKeyTagLabel.Text = MaskSmartAiApiKey(apiKey);
            section.SmartAiKeyTagLabel.ForeColor = Color.FromArgb(0, 70, 160);
            if (section.SmartAiKeyStatusLabel != null)
            {
                section.SmartAiKeyStatusLabel.Visible = true;
                section.SmartAiKeyStatusLabel.Text = status ?? "";
                section.SmartAiKeyStatusLabel.ForeColor = statusColor;
            }
            if (section.SmartAiPasteBtn != null)
                section.SmartAiPasteBtn.Text = "更换";
        }

        /// <summary>
        /// Routes a status to where it can be seen. After verification the text goes to the status
        /// bar; otherwise it goes to the tag when the tag is visible, or to the position section's
        /// status label. The default colour is gray.
        /// </summary>
        private void SetSmartAiKeyStatus(string text, Color? foreColor = null)
        {
            Color color = foreColor ?? Color.FromArgb(80, 85, 95);
            if (_smartAiKeyVerified)
            {
                if (_statusLabel != null && !string.IsNullOrWhiteSpace(text))
                    _statusLabel.Text = text;
                return;
            }

            string key = _appSettings != null ? _appSettings.SmartAiApiKey : null;
            // Key fallback order: saved settings, then the position section's key box, then an
            // empty string.
            if (key == null && _positionSection != null && _positionSection.SmartAiKeyBox != null)
                key = _positionSection.SmartAiKeyBox.Text ?? "";
            else if (key == null)
                key = "";

            if (_positionSection != null && _positionSection.SmartAiKeyTagPanel != null &&
                _positionSection.SmartAiKeyTagPanel.Visible)
            {
                ShowSmartAiKeyTag(_positionSection, key, text, color);
                return;
            }

            if (_positionSection != null && _positionSection.SmartAiKeyStatusLabel != null)
            {
                _positionSection.SmartAiKeyStatusLabel.Visible = true;
                _positionSection.SmartAiKeyStatusLabel.Text = text ?? "";
                _positionSection.SmartAiKeyStatusLabel.ForeColor = color;
            }
        }

        /// <summary>
        /// Fills the row's first 10 cells, one per digit column 0–9, with the same text and
        /// repaints the row.
        /// </summary>
        private static void ShowSmartAiGridPlaceholder(StatsRowUi row, DataGridView grid, string placeholder)
        {
            for (int i = 0; i < 10; i++)
                grid.Rows[row.RowIndex].Cells[i].Value = placeholder;
            grid.InvalidateRow(row.RowIndex);
        }

        /// <summary>
        /// A failed result shows the failure placeholder in all 10 cells and clears both number
        /// boxes. A successful one copies GridCells indexes 0–9 into the row and refreshes the
        /// sorted numbers box from the new cells.
        /// </summary>
        private void ApplySmartAiResult(StatsRowUi row, DataGridView grid, SmartAiPredictResult result)
        {
            if (row == null || grid == null || result == null)
                return;

            if (!result.Ok)
            {
                ShowSmartAiGridPlaceholder(row, grid, "AI\n失败");
                if (row.SortedNumbersBox != null)
                    row.SortedNumbersBox.Text = "";
                if (row.HiddenNumbersBox != null)
                    row.HiddenNumbersBox.Text = "";
                grid.InvalidateRow(row.RowIndex);
                return;
            }

            for (int d = 0; d < 10; d++)
                grid.Rows[row.RowIndex].Cells[d].Value = result.GridCells[d];
            grid.InvalidateRow(row.RowIndex);
            UpdateRowSortedNumbersBox(row);
        }
    }
}
