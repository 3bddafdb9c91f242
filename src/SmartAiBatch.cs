/*
 * Data carriers for a batch of smart-AI prediction requests and their combined result. Results is
 * created with the object and can be filled but not replaced.
 */
using System.Collections.Generic;

namespace LotteryMonitor
{
    internal sealed class SmartAiBatchRequest
    {
        public bool NumberMode;
        public int Position;
        public int IssueCount;
        public string CacheKey;
    }

    internal sealed class SmartAiBatchPredictResult
    {
        public bool Ok;
        public string Error;
        public readonly Dictionary<string, SmartAiPredictResult> Results = new Dictionary<string, SmartAiPredictResult>();
    }
}
