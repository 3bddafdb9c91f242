using System;
using System.Windows.Forms;

namespace LotteryMonitor
{
    public sealed partial class MainForm
    {
        private int GetAiCapturePeriodCount() { return 40; }
        private void EnsureAiCaptureOnlyInputBar() { }
        private void EnsureAiCaptureOnlyPositionPanel() { }
        private void SyncAiCaptureOnlyInputBarFromSettings() { }
        private void SyncAiCaptureOnlyLatestDraw() { }
        private void SyncAiCaptureOnlyStartStopButton() { }
        private void SyncAiCaptureOnlySharedCodesLabel() { }
        private void SyncAiCaptureOnlyPeriodHint() { }
        private void SyncAiCaptureOnlyPositionResults(StatsSectionUi section) { }
        private void ShowAiCaptureOnlyKeyEditor() { }
        private void HideAiCaptureOnlyKeyEditor() { }
    }
}
