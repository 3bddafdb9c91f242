/*
 * OutputWindowDriver builds a MainForm, never shown, over 80 synthetic PK10JSC draws, and reaches
 * its bottom stats rows and tab headers through private fields. OutputQueryTests use it to check
 * that 输出 opens three OutputQueryForm windows that mirror those rows, and that hide counts edited
 * in a window flow back to the main rows. OutputQueryForm is also tested alone: SetRows and
 * UpdateRowNumbers must raise no HideCountChanged, and only a box edit does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LotteryMonitor.Tests
{
    /// <summary>Starts MainForm on a test root with 80 draws of the last ~100 minutes, as the program loads them (Load handler, then 刷新 from the local database), without showing it.</summary>
    internal static class OutputWindowDriver
    {

        public static MainForm Start(int port)
        {
            TestRoot.CreateAppRoot(port);
            // Oldest first, so each merge appends a newer draw, as repeated syncs would.
            for (int i = 80; i >= 1; i--) SaveDraw(i);
            var main = new MainForm();
            // Reading Handle creates the window without showing it, so the load can run headless.
            Assert.NotEqual(IntPtr.Zero, main.Handle);
            // OnLoad is invoked directly, since a form that is never shown does not raise Load.
            FormDriver.Call(main, "OnLoad", EventArgs.Empty);
            // false loads from the local database instead of fetching.
            FormDriver.Call(main, "RefreshData", false);
            FormDriver.Settle();
            return main;
        }

        /// <summary>The PK10JSC draw of <paramref name="age"/>×75 s ago, merged into data/PK10JSC.db as the draw sync does.</summary>
        public static void SaveDraw(int age)
        {
            // age 80 gives number …0920 and age 0 gives …1000, so a smaller age is always a newer
            // draw.
            DateTime now = DateTime.Now, t = now.AddSeconds(-75 * age);
            var r = new DrawRecord { DrawNumber = now.ToString("yyyyMMdd") + (1000 - age).ToString("0000"), TimeText = t.ToString("HH:mm:ss"), DrawTimeLocal = t };
            r.DrawTimeMs = (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalMilliseconds;
            // Seeded by age, so the same draw always gets the same shuffled balls.
            var rnd = new Random(age);
            r.Numbers = Enumerable.Range(1, 10).OrderBy(n => rnd.Next()).Select(n => n.ToString()).ToList();
            new DrawRecordDatabase(AppDomain.CurrentDomain.BaseDirectory).MergeAndSave(new ProfileConfig { Name = "极速赛车", LotteryCode = "PK10JSC" }, new[] { r });
        }

        public static StatsRowUi BottomRow(MainForm main, int rowIndex)
        {
            StatsSectionUi section = FormDriver.Get<StatsSectionUi>(main, "_positionSection");
            // First throws if the bottom grid lacks a Function row with that index.
            return section.Rows.First(r => r.Mode == StatsRowMode.Function && r.Grid == section.SecondGrid && r.RowIndex == rowIndex);
        }

        public static void SelectTab(MainForm main, int tab)
        {
            // The tab header's own click handler is raised, as a mouse click would do.
            FormDriver.Raise(FormDriver.Get<StatsSectionUi>(main, "_positionSection").FunctionQueryTabHeaders[tab], "OnClick");
        }
    }

    public sealed class OutputQueryTests : IClassFixture<StubServer>
    {
        private readonly StubServer _stub;
        public OutputQueryTests(StubServer stub) { _stub = stub; }

        [Fact]
        public void HideCountEditedInWindowReachesMainRowAndComesBack()
        {
            MainForm main = OutputWindowDriver.Start(_stub.Port);
            OutputQueryForm[] forms = null;
            try
            {
                // 输出 creates and shows the query windows, which are then read from
                // _outputQueryForms.
                FormDriver.Raise(FormDriver.Get<Button>(main, "_outputBtn"), "OnClick");
                forms = FormDriver.Get<OutputQueryForm[]>(main, "_outputQueryForms");
                Assert.Equal(new[] { "查询条件1 - 位置次数查询", "查询条件2 - 位追切换", "查询条件3 - 位置查询" }, forms.Select(f => f.Text));
                Assert.All(forms, f => Assert.True(f.Visible));

                // A new newest draw and a refresh, so the windows must follow an update, not just
                // their opening values.
                OutputWindowDriver.SaveDraw(0);
                FormDriver.Call(main, "RefreshData", false);
                OutputQueryForm w1 = forms[0];
                TextBox[] hide = FormDriver.Get<TextBox[]>(w1, "_hideCountBoxes");
                TextBox[] sorted = FormDriver.Get<TextBox[]>(w1, "_sortedBoxes");
                TextBox[] numbers = FormDriver.Get<TextBox[]>(w1, "_numbersBoxes");
                // Tab 3 is 位置次数查询, the query the first window shows.
                OutputWindowDriver.SelectTab(main, 3);
                StatsRowUi row = OutputWindowDriver.BottomRow(main, 0);
                Assert.Equal(row.HideCountBox.Text, hide[0].Text);
                // Window and row split the ten balls differently, but their sorted and hidden
                // parts concatenate to the same text.
                Assert.Equal(row.SortedNumbersBox.Text + row.HiddenNumbersBox.Text, sorted[0].Text + numbers[0].Text);
                Assert.Equal(10, (sorted[0].Text + numbers[0].Text).Length);

                // Setting Text counts as a user edit, so the window raises HideCountChanged and
                // the main row follows.
                hide[0].Text = "3";
                Assert.Equal("3", row.HideCountBox.Text);
                Assert.Equal(3, row.HiddenNumbersBox.Text.Length);
                Assert.Equal(row.HiddenNumbersBox.Text, numbers[0].Text);
                Assert.Equal(row.SortedNumbersBox.Text, sorted[0].Text);

                // A double-click copies the hide count to all ten rows, in both the main form and
                // the window.
                FormDriver.Raise(hide[0], "OnDoubleClick");
                for (int i = 1; i < 10; i++)
                {
                    Assert.Equal("3", OutputWindowDriver.BottomRow(main, i).HideCountBox.Text);
                    Assert.Equal("3", hide[i].Text);
                    Assert.Equal(3, numbers[i].Text.Length);
                }
                // the 10th row shows its position as "0" and counts position 10
                StatsRowUi tenth = OutputWindowDriver.BottomRow(main, 9);
                Assert.Equal("0", tenth.PositionBox.Text);
                // The aggregate for position 10 is what the row labelled "0" must show.
                var position10 = (string[])FormDriver.Call(main, "ResolvePositionCountAggregateDisplay", 10, "PK10JSC");
                Assert.Equal(position10, Enumerable.Range(0, 10).Select(c => (string)tenth.Grid.Rows[9].Cells[c].Value));
            }
            finally
            {
                // Disposed in finally, so a failed assertion does not leave windows open for later
                // tests.
                if (forms != null) foreach (OutputQueryForm f in forms) f?.Dispose();
                FormDriver.Close(main);
            }
        }

        [Fact]
        public void SettingRowsRaisesNoEditsAndToleratesShortLists()
        {
            // Standalone window, with no MainForm behind it.
            using (var form = new OutputQueryForm(2))
            {
                var raised = new List<int>();
                form.HideCountChanged += (s, e) => raised.Add(e.RowIndex);
                // A single row with a null NumbersText: the other nine boxes must stay empty.
                form.SetRows(new List<OutputQueryRowData> { new OutputQueryRowData { PositionText = "1", HideCountText = "5", NumbersText = null } });
                form.UpdateRowNumbers(0, "6", "1234", "567890");
                // Row index 10 is past the ten rows, and the call must be ignored without an
                // exception.
                form.UpdateRowNumbers(10, "6", "", "");
                // Programmatic updates must not look like user edits.
                Assert.Empty(raised);
                TextBox[] hide = FormDriver.Get<TextBox[]>(form, "_hideCountBoxes");
                Assert.Equal("6", hide[0].Text);
                Assert.Equal("", hide[9].Text);
                // Only a direct edit of a box raises the event, and it carries that box's row
                // index.
                hide[4].Text = "2";
                Assert.Equal(new[] { 4 }, raised);
            }
        }
    }
}
