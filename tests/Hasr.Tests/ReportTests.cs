/*
 * Tests cover the report side of the plug-in: CSV splitting, mapping the active drawing to its
 * check.csv, the panel that HASRREPORT opens, and the watcher that reopens the panel when the
 * active drawing's report appears. Each panel test writes check.csv under Cad.Root with
 * WriteReport, opens a drawing of the same name and types HASRREPORT. It then reaches the panel's
 * controls through Cad.Find and reads the strings they sent with Cad.Sent.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AutoCadStandIn;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Hasr.Tests
{
    public class ReportTests
    {
        /// <summary>
        /// These are four full nine-field rows with severities 2 CONFIRMED, 1 POSSIBLE and 1 NOTE,
        /// plus one short row. Describe reports rows 4, so the short row is left out.
        /// </summary>
        static readonly string[] Rows = {
            "1,CONFIRMED,DUP,2,,,twice,,",
            "2,POSSIBLE,NOLABEL,1,,,no mark,MARK:B3:5,",
            "3,NOTE,ZERO,1,,,zero length,UNCOUNT,done",
            "4,CONFIRMED,ORPHANMARK,1,,,orphan,TEXT:C1,ignored",
            "5,short"
        };

        public ReportTests() { Cad.Start(); }

        /// <summary>
        /// Each test uses its own drawing name, and so its own report folder.
        /// </summary>
        static ListView Open(string drawing)
        {
            Cad.WriteReport(drawing, Rows);
            Host.Open("/drawings/" + drawing + ".dwg");
            Cad.Output(() => Host.Type("HASRREPORT"));
            return Cad.Find<ListView>(Cad.Panel());
        }

        [Fact]
        public void SplitCsvKeepsQuotedCommasAndDoubledQuotes()
        {
            Assert.Equal(new[] { "a", "b,c", "say \"hi\"", "" }, Report.SplitCsv("a,\"b,c\",\"say \"\"hi\"\"\","));
            // Empty input still gives one empty field, not an empty array.
            Assert.Equal(new[] { "" }, Report.SplitCsv(""));
        }

        [Fact]
        public void CheckPathMakesAFolderNameOfTheDrawing()
        {
            Host.Open("/drawings/a<b>c:d|e*f?g\"h. .dwg");
            // Each of < > : | * ? and " becomes _, and the trailing dots and spaces are removed.
            Assert.Equal(Cad.Root + "\\HASR\\CAD/a_b_c_d_e_f_g_h/check.csv", Report.CheckPath());
            Host.Open("/drawings/. .dwg");
            // A name that is left empty after that becomes "project".
            Assert.Equal(Cad.Root + "\\HASR\\CAD/project/check.csv", Report.CheckPath());
            Application.DocumentManager.MdiActiveDocument = null;
            // With no active drawing there is no path, and the result is null.
            Assert.Null(Report.CheckPath());
        }

        [Fact]
        public void HasrReportShowsRowsSuggestionsAndFixedLinesOfTheSameRun()
        {
            string check = Cad.WriteReport("report", Rows);
            string fixedCsv = Path.Combine(Path.GetDirectoryName(check), "fixed.csv");
            // One fixed line after its header. Its file is newer than check.csv here, so it counts
            // for this run.
            File.WriteAllLines(fixedCsv, new[] { "code,value,was", "DUP,3,removed" });
            ListView list = Open("report");

            // Suggestions is 1 because only row 2 has a fix with no outcome. Rows 3 and 4 have
            // fixes but are already done or ignored.
            Assert.Equal("report panel open, rows 4, fixed lines 1, suggestions 1", Report.Describe());
            Assert.Equal("HASR | تقرير الفحص", Cad.Panel().Text);
            string summary = Cad.Find<Label>(Cad.Panel()).Text;
            Assert.Contains("مؤكدة 2  ·  محتملة 1  ·  ملاحظات 1", summary);
            // The fixed line for DUP shows its value and the "was" field joined by an arrow.
            Assert.Contains("عنصر مكرر في نفس المكان: 3 ← removed", summary);
            // The column shows empty for row 1, which has no fix; text built from MARK's B3 and 5
            // for row 2; and outcome marks for the done row 3 and the ignored row 4.
            Assert.Equal(new[] { "", "يتكتب رمز «B3» على العنصر (زي 5 عنصر جنبه بنفس المقاس)",
                "✓ اتطبق — ما يتحسبش — مالوش عنصر مرسوم", "✗ اتجاهل" },
                list.Items.Cast<ListViewItem>().Select(i => i.SubItems[4].Text));
            // A decided row takes the outcome's colour over its severity's.
            Assert.Equal(Color.FromArgb(255, 225, 225).ToArgb(), list.Items[0].BackColor.ToArgb());
            Assert.Equal(Color.FromArgb(235, 235, 235).ToArgb(), list.Items[3].BackColor.ToArgb());

            // With fixed.csv three minutes older than check.csv, it counts as another run, and
            // fixed lines drop to 0.
            File.SetLastWriteTime(fixedCsv, File.GetLastWriteTime(check).AddMinutes(-3));
            Cad.Output(() => Host.Type("HASRREPORT"));
            Assert.Equal("report panel open, rows 4, fixed lines 0, suggestions 1", Report.Describe());
        }

        [Fact]
        public void PanelSendsWhatItsRowsAndButtonsAsk()
        {
            ListView list = Open("panel");
            Cad.Sent();
            Rectangle row = list.Items[1].Bounds;
            // OnMouseClick is protected, so reflection raises the click at the centre of the
            // second row, whose id is 2.
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(list,
                new object[] { new MouseEventArgs(MouseButtons.Left, 1, row.X + row.Width / 2, row.Y + row.Height / 2, 0) });
            Assert.Equal("(hq:goto 2) ", Cad.Sent());

            Func<string, Button> button = text => Cad.Find<Button>(Cad.Panel(), b => b.Text == text);
            // With every row selected, accept sends only id 2, the one pending suggestion. Ignore
            // sends 1 and 2, the rows with no outcome yet.
            foreach (ListViewItem item in list.Items) item.Selected = true;
            button("✓ موافق").PerformClick();
            button("✗ تجاهل").PerformClick();
            Assert.Equal("(setq hq:*pick* '(2)) HQ_ACCEPT |(setq hq:*pick* '(1 2)) HQ_IGNORE ", Cad.Sent());
            list.Items[1].Selected = false;
            button("✓ موافق").PerformClick();
            // Once row 2 is deselected, the selection holds no pending suggestion, so accept sends
            // nothing at all.
            Assert.Equal("", Cad.Sent());

            button("✓ موافق على كل الاقتراحات").PerformClick();
            button("فحص اللوحة").PerformClick();
            button("مسح العلامات").PerformClick();
            Assert.Equal("(setq hq:*pick* 'ALL) HQ_ACCEPT |HQ_BOARDCHECK |QTCLEAR ", Cad.Sent());

            ComboBox filter = Cad.Find<ComboBox>(Cad.Panel());
            // Index 1 keeps the CONFIRMED rows, 1 and 4, and index 3 keeps the NOTE row, 3. Index
            // 0 is restored afterwards.
            filter.SelectedIndex = 1;
            Assert.Equal(new[] { "1", "4" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            filter.SelectedIndex = 3;
            Assert.Equal(new[] { "3" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
            filter.SelectedIndex = 0;
        }

        [Fact]
        public void LoadingLogsAndTheWatcherFollowsTheActiveDrawingsReport()
        {
            // Cad.Start loaded the plug-in, and its Initialize wrote this line to the log.
            Assert.Contains("Initialize " + Plugin.Version, File.ReadAllText(Cad.LogPath));
            Host.Open("/drawings/watch-a.dwg");
            // Each wait of over a second is followed by a Step, whose Idle gives the watcher its
            // chance to look at the active drawing's report.
            Thread.Sleep(1100);
            Host.Step();
            // The panel is hidden so that the next check can only pass if the watcher shows it
            // again.
            if (Cad.Panel() != null) Cad.Panel().Visible = false;

            Cad.WriteReport("watch-a", Rows.Take(3).ToArray());
            Thread.Sleep(1100);
            Host.Step();
            // The report written for the active drawing reopened the panel with its three rows.
            Assert.StartsWith("report panel open, rows 3,", Report.Describe());

            Cad.WriteReport("watch-b", Rows.Take(2).ToArray());
            Host.Open("/drawings/watch-b.dwg");
            Thread.Sleep(1100);
            Host.Step();
            // After switching drawings, the panel follows watch-b's report and its two rows.
            Assert.StartsWith("report panel open, rows 2,", Report.Describe());
        }
    }
}
