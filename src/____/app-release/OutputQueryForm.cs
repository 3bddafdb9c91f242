using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LotteryMonitor
{
    internal sealed class OutputQueryRowData
    {
        public string PositionText = "", IssueCountText = "", SortedNumbersText = "", HideCountText = "", NumbersText = "";
    }

    internal sealed class OutputQueryHideCountChangedEventArgs : EventArgs
    {
        public OutputQueryHideCountChangedEventArgs(int rowIndex, string hideCountText) { RowIndex = rowIndex; HideCountText = hideCountText; }
        public int RowIndex { get; private set; }
        public string HideCountText { get; private set; }
    }

    internal sealed class OutputQueryForm : Form
    {
        public OutputQueryForm(int panelIndex) { PanelIndex = panelIndex; }
        public int PanelIndex { get; private set; }
        public event EventHandler SettingsClicked;
        public event EventHandler<OutputQueryHideCountChangedEventArgs> HideCountChanged;
        public event EventHandler<int> HideCountFillBelowRequested;
        public void SetTabTitle(string tabTitle) { }
        public void SetRows(List<OutputQueryRowData> rows) { }
        public void UpdateRowNumbers(int rowIndex, string hideCountText, string sortedNumbersText, string numbersText) { }
    }
}
