/*
 * Shows a dockable palette listing the rows of a per-drawing check.csv and keeps it in step with
 * the active drawing. Report holds the shared palette state: CheckPath maps the active document's
 * name to a CSV path, and both Show and the Idle poll (at most once a second) compare that path
 * and its write time with seenPath and seenTime. When the path or its write time changes, they
 * call ReportControl.LoadFrom, which parses rows with SplitCsv, adds a fixed.csv written close in
 * time, builds the summary and calls Fill. Buttons and row clicks act on the drawing only through
 * command strings passed to Report.Send. Ensure must run before ps or ctl is touched.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Windows;

namespace Hasr
{
    // The check report as ONE dockable panel. It follows the current drawing, re-reads
    // by itself when the file changes, colours each row by severity, and a click on a
    // row sends its label to the editor (which selects and zooms to it).
    public static class Report
    {
        /// <summary>
        /// ps and ctl are created together by Ensure; a null ps means the panel was never opened,
        /// which Describe reports.
        /// </summary>
        static PaletteSet ps;
        static ReportControl ctl;
        /// <summary>
        /// Last CSV path and its write time, with DateTime.MinValue for a missing file; OnIdle
        /// reloads only when the current values differ from these.
        /// </summary>
        static string seenPath;
        static DateTime seenTime;
        /// <summary>
        /// Starting at MinValue lets the first idle event pass the one-second throttle.
        /// </summary>
        static DateTime lastPoll = DateTime.MinValue;

        public static void Show()
        {
            Ensure();
            ps.Visible = true;
            // Show always reloads and then records path and time, so the next idle poll sees no
            // change and does not load again.
            string p = CheckPath();
            ctl.LoadFrom(p);
            seenPath = p;
            seenTime = p != null && File.Exists(p) ? File.GetLastWriteTime(p) : DateTime.MinValue;
        }

        static void Ensure()
        {
            // Idempotent: the palette and control are built once and reused for every drawing.
            if (ps != null) return;
            // The fixed Guid identifies this palette set to AutoCAD.
            ps = new PaletteSet("HASR | تقرير الفحص", new Guid("3F6A2C91-8E4B-4D17-A0C5-7B92E1D4F608"));
            ps.Style = PaletteSetStyles.ShowPropertiesMenu | PaletteSetStyles.ShowAutoHideButton | PaletteSetStyles.ShowCloseButton;
            ps.MinimumSize = new System.Drawing.Size(320, 300);
            ctl = new ReportControl();
            ps.Add("تقرير الفحص", ctl);
            ps.DockEnabled = DockSides.Left | DockSides.Right;
            ps.Dock = DockSides.Right;
            ps.Size = new System.Drawing.Size(430, 600);
        }

        // The UI MUST be touched on AutoCAD's own thread, so this only REGISTERS
        // an idle handler, and the handler does every bit of UI work.
        public static void StartWatching()
        {
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        static void OnIdle(object sender, EventArgs e)
        {
            try
            {
                // Idle fires very often, so file checks are limited to one per second.
                if ((DateTime.Now - lastPoll).TotalMilliseconds < 1000) return;
                lastPoll = DateTime.Now;
                string path = CheckPath();
                // No active document means there is nothing to watch.
                if (path == null) return;
                DateTime w = File.Exists(path) ? File.GetLastWriteTime(path) : DateTime.MinValue;
                // A different path means the active drawing changed.
                if (path != seenPath)
                {
                    seenPath = path; seenTime = w;
                    // The panel pops open only if the CSV was written in the last 30 seconds, for
                    // example by a check that just ran. An older file is only reloaded if the
                    // panel is already visible, so switching drawings does not open it.
                    bool opening = w != DateTime.MinValue && (DateTime.Now - w).TotalSeconds < 30;
                    if (opening) { Ensure(); ps.Visible = true; ctl.LoadFrom(path); }
                    else if (ps != null && ps.Visible) ctl.LoadFrom(path);
                }
                else if (w != seenTime)
                {
                    // Same drawing with a new write time means the check was rerun, so the panel
                    // is shown and reloaded. A deleted file only updates seenTime and leaves the
                    // old rows on screen.
                    seenTime = w;
                    if (w != DateTime.MinValue) { Ensure(); ps.Visible = true; ctl.LoadFrom(path); }
                }
            }
            catch (Exception ex) { Plugin.Log("report watch failed: " + ex.Message); }
        }

        // Snapshot of the panel state: not opened, hidden or open, with its counts.
        public static string Describe()
        {
            // ctl is non-null whenever ps is, because Ensure sets both.
            if (ps == null) return "report panel not opened";
            return "report panel " + (ps.Visible ? "open" : "hidden")
                + ", rows " + ctl.RowCount + ", fixed lines " + ctl.FixedCount
                + ", suggestions " + ctl.SuggestionCount;
        }

        public static string CheckPath()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            // Characters not allowed in Windows file names become '_', then outer spaces and dots
            // are trimmed. For example, "Level?1.dwg" gives "Level_1", and a name of only dots
            // gives "project".
            string name = Path.GetFileNameWithoutExtension(doc.Name);
            StringBuilder sb = new StringBuilder();
            foreach (char ch in name) sb.Append("\\/:*?\"<>|".IndexOf(ch) >= 0 ? '_' : ch);
            string drawing = sb.ToString().Trim(' ', '.');
            if (drawing == "") drawing = "project";
            // The result looks like C:\HASR\CAD\Level_1\check.csv, with C: used when SystemDrive
            // is unset.
            string sys = Environment.GetEnvironmentVariable("SystemDrive"); if (string.IsNullOrEmpty(sys)) sys = "C:";
            return Path.Combine(sys + "\\HASR\\CAD", drawing, "check.csv");
        }

        // Sends a command INTO the drawing so it runs with real entity context.
        public static void Send(string cmd)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // SendStringToExecute queues the string and returns before it runs. The trailing space
            // in each command string acts as Enter.
            if (doc != null) doc.SendStringToExecute(cmd, true, false, true);
        }

        // A CSV field can contain commas inside quotes — we never split on those.
        public static List<string> SplitCsv(string line)
        {
            // Trace: a,"b,""c""",d splits into a | b,"c" | d. A quote opens quoting only at the
            // start of a field; anywhere else it is kept as text. Fields are never trimmed.
            List<string> f = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool inq = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inq)
                {
                    // Inside quotes, a doubled quote is one literal quote, and i skips its second
                    // half.
                    if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                    else if (c == '"') inq = false;
                    else cur.Append(c);
                }
                else if (c == '"' && cur.Length == 0) inq = true;
                else if (c == ',') { f.Add(cur.ToString()); cur.Length = 0; }
                else cur.Append(c);
            }
            // The last field is always added, so "a," yields two fields and an empty line yields
            // one empty field.
            f.Add(cur.ToString());
            return f;
        }
    }

    /// <summary>
    /// Each row is a string[] from check.csv with index 0 as the id sent to the editor, 1 severity,
    /// 2 issue code, and 3 and 6 shown as-is. Index 7 holds an optional fix token and 8 an optional
    /// state.
    /// </summary>
    public class ReportControl : UserControl
    {
        string path;
        public int RowCount { get { return rows.Count; } }
        /// <summary>
        /// Both counts are set only by LoadFrom.
        /// </summary>
        public int FixedCount;
        public int SuggestionCount;
        readonly Label summary = new Label();
        readonly ComboBox filter = new ComboBox();
        readonly ListView list = new ListView();
        List<string[]> rows = new List<string[]>();
        /// <summary>
        /// Issue code to display text; NameOf shows unknown codes raw.
        /// </summary>
        static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            {"DUP","عنصر مكرر في نفس المكان"}, {"NEARDUP","نص أو بلوك مكرر بإزاحة صغيرة"},
            {"OVERLAP","خطوط متداخلة من نفس الطبقة"}, {"SPLITMARK","رمز مكتوب في نصين"},
            {"SPLITBAR","ملاحظة حديد أو قطاع في كذا نص"}, {"ORPHANMARK","رمز من غير عنصر"},
            {"NOLABEL","عنصر من غير رمز"}, {"NONUMBER","رمز من غير رقم نوع"},
            {"PAIRSKIP","ما اتقارنش (طبقة باسم غريب)"}, {"ZERO","خط طوله صفر"},
            {"ZLEVEL","عنصر مش على منسوب صفر"}, {"DIMTEXT","بعد مكتوب بإيد"},
            {"DIMLABEL","بعد مستخدم كنص"}, {"OPENGAP","حد مقفول فيه فتحة"},
            {"UNITS","وحدة الرسمة"}, {"PROXY","عنصر من برنامج تاني"},
            {"LAYER0","رسم على الطبقة 0"}
        };
        /// <summary>
        /// Severity to display text; Fill shows unknown severities raw.
        /// </summary>
        static readonly Dictionary<string, string> Sev = new Dictionary<string, string>
        { {"CONFIRMED","مؤكدة"}, {"POSSIBLE","محتملة"}, {"NOTE","ملاحظة"} };

        public ReportControl()
        {
            // Right-to-left layout for the Arabic captions.
            RightToLeft = RightToLeft.Yes;
            Font = new System.Drawing.Font("Segoe UI", 9.5f);
            BackColor = SystemColors.Window;

            summary.Dock = DockStyle.Top;
            summary.Height = 92;
            summary.Padding = new Padding(6);
            summary.Text = "لسه ما اتعملش فحص للرسمة دي — دوس «فحص اللوحة».";

            FlowLayoutPanel bar = new FlowLayoutPanel();
            bar.Dock = DockStyle.Top; bar.Height = 36; bar.FlowDirection = FlowDirection.RightToLeft;
            // The helper buttons send fixed commands with no row selection.
            bar.Controls.Add(Button("فحص اللوحة", "HQ_BOARDCHECK "));
            bar.Controls.Add(Button("مسح العلامات", "QTCLEAR "));
            Button ok = new Button(); ok.Text = "✓ موافق"; ok.AutoSize = true;
            // Accept sends only open rows that carry a suggestion; Ignore sends any open row.
            ok.Click += (s, e) => Pick("HQ_ACCEPT", true);
            Button no = new Button(); no.Text = "✗ تجاهل"; no.AutoSize = true;
            no.Click += (s, e) => Pick("HQ_IGNORE", false);
            Button allOk = new Button(); allOk.Text = "✓ موافق على كل الاقتراحات"; allOk.AutoSize = true;
            // 'ALL replaces the id list, so accepting everything does not depend on the selection.
            allOk.Click += (s, e) => Report.Send("(setq hq:*pick* 'ALL) HQ_ACCEPT ");
            bar.Controls.Add(ok); bar.Controls.Add(no); bar.Controls.Add(allOk);
            // The extra height leaves room for the buttons to wrap onto a second row.
            bar.Height = 64;
            filter.DropDownStyle = ComboBoxStyle.DropDownList;
            filter.Items.AddRange(new object[] { "الكل", "مؤكدة", "محتملة", "ملاحظة" });
            filter.SelectedIndex = 0; filter.Width = 90;
            // Changing the filter refills from the rows in memory without rereading the file.
            filter.SelectedIndexChanged += (s, e) => Fill();
            bar.Controls.Add(filter);

            list.Dock = DockStyle.Fill;
            list.View = View.Details;
            list.FullRowSelect = true;
            list.MultiSelect = true;
            list.HideSelection = false;
            list.RightToLeftLayout = true;
            list.Columns.Add("#", 40);
            list.Columns.Add("الدرجة", 70);
            list.Columns.Add("المشكلة", 190);
            list.Columns.Add("العناصر", 60);
            list.Columns.Add("الاقتراح", 280);
            list.Columns.Add("التفاصيل", 420);
            list.MouseClick += (s, e) =>
            {
                ListViewItem it = list.GetItemAt(e.X, e.Y);
                if (it == null) return;
                // The row's first column, its id, goes into the Lisp call without quotes.
                Report.Send("(hq:goto " + it.Text + ") ");
            };

            // WinForms docks in reverse order of addition, so summary ends up on top, bar below
            // it, and list fills the rest.
            Controls.Add(list);
            Controls.Add(bar);
            Controls.Add(summary);
        }

        // Applies / dismisses the SELECTED rows that are still open.
        void Pick(string cmd, bool needSuggestion)
        {
            // Rows whose Tag is not a string[] are skipped.
            List<string> wanted = new List<string>();
            foreach (ListViewItem it in list.SelectedItems)
            {
                string[] r = it.Tag as string[];
                if (r == null) continue;
                // A row is done once column 8 is non-empty, whether applied or ignored, so it is
                // never sent twice.
                bool has = r.Length > 7 && r[7] != "";
                bool done = r.Length > 8 && r[8] != "";
                if (done) continue;
                if (needSuggestion && !has) continue;
                wanted.Add(r[0]);
            }
            if (wanted.Count == 0) return;
            // Selecting open rows with ids 4 and 9 sends "(setq hq:*pick* '(4 9)) HQ_ACCEPT ".
            Report.Send("(setq hq:*pick* '(" + String.Join(" ", wanted.ToArray()) + ")) " + cmd + " ");
        }

        /// <summary>
        /// The fix token has the form CODE:VALUE:COUNT. For example, MARK:C1:3 names the mark C1
        /// and adds the note about 3 neighbours. An unknown code gives empty text unless a state
        /// applies.
        /// </summary>
        static string SuggestionText(string[] r)
        {
            string fix = r.Length > 7 ? r[7] : "";
            string state = r.Length > 8 ? r[8] : "";
            // Readable wording instead of the raw CODE:VALUE:COUNT token.
            string what = "";
            // Splitting an empty fix gives one empty part, so fp[0] is always safe to read.
            string[] fp = fix.Split(':');
            string around = fp.Length > 2 ? " (زي " + fp[2] + " عنصر جنبه بنفس المقاس)" : "";
            if (fp[0] == "MARK" && fp.Length > 1) what = "يتكتب رمز «" + fp[1] + "» على العنصر" + around;
            else if (fp[0] == "TEXT" && fp.Length > 1) what = "الرمز يبقى «" + fp[1] + "»" + around;
            else if (fix == "UNCOUNT") what = "ما يتحسبش — مالوش عنصر مرسوم";
            // "done" prefixes the wording, while "ignored" replaces it entirely.
            if (state == "done") what = "✓ اتطبق — " + what;
            else if (state == "ignored") what = "✗ اتجاهل";
            return what;
        }

        static Button Button(string text, string cmd)
        {
            Button b = new Button();
            b.Text = text; b.AutoSize = true;
            b.Click += (s, e) => Report.Send(cmd);
            return b;
        }

        /// <summary>
        /// Rows are rebuilt on every call, and stale rows are dropped even when the file is
        /// missing.
        /// </summary>
        public void LoadFrom(string p)
        {
            path = p;
            rows = new List<string[]>();
            List<string> fixedLines = new List<string>();
            if (p != null && File.Exists(p))
            {
                string[] lines = File.ReadAllLines(p, Encoding.UTF8);
                // Starting at 1 skips the header. Lines with fewer than 7 fields are dropped,
                // which keeps r[0] to r[6] safe in Fill.
                for (int i = 1; i < lines.Length; i++)
                {
                    List<string> f = Report.SplitCsv(lines[i]);
                    if (f.Count >= 7) rows.Add(f.ToArray());
                }
                // fixed.csv belongs to THIS report only if it was written in the same run —
                // otherwise an old list shows up and confirms things that never happened.
                string fixedPath = Path.Combine(Path.GetDirectoryName(p), "fixed.csv");
                // The 120-second window in either direction ties fixed.csv to the same run as
                // check.csv.
                if (File.Exists(fixedPath) &&
                    Math.Abs((File.GetLastWriteTime(fixedPath) - File.GetLastWriteTime(p)).TotalSeconds) < 120)
                {
                    string[] fl = File.ReadAllLines(fixedPath, Encoding.UTF8);
                    for (int i = 1; i < fl.Length; i++)
                    {
                        List<string> f = Report.SplitCsv(fl[i]);
                        // Each fixed entry reads as the issue name, then field 1 ← field 2; lines
                        // with fewer than 3 fields are skipped.
                        if (f.Count >= 3) fixedLines.Add(NameOf(f[0]) + ": " + f[1] + " ← " + f[2]);
                    }
                }
            }
            FixedCount = fixedLines.Count;
            // count per severity
            int confirmed = 0, possible = 0, note = 0, hasFix = 0;
            foreach (string[] r in rows)
            {
                // Any severity other than CONFIRMED or POSSIBLE counts as a note.
                if (r[1] == "CONFIRMED") confirmed++;
                else if (r[1] == "POSSIBLE") possible++;
                else note++;
                // A suggestion is open when column 7 is set and column 8 is absent or empty, the
                // same test Pick applies.
                if (r.Length > 7 && r[7] != "" && (r.Length <= 8 || r[8] == "")) hasFix++;
            }
            SuggestionCount = hasFix;
            StringBuilder sb = new StringBuilder();
            // Without a file the summary keeps its placeholder text and the list ends up empty.
            if (p == null || !File.Exists(p))
                sb.Append("لسه ما اتعملش فحص للرسمة دي — دوس «فحص اللوحة».");
            else
            {
                sb.Append("آخر فحص: " + File.GetLastWriteTime(p).ToString("yyyy-MM-dd HH:mm") + "\n");
                sb.Append("محتاج قرارك:  مؤكدة " + confirmed + "  ·  محتملة " + possible + "  ·  ملاحظات " + note + "\n");
                if (fixedLines.Count > 0) sb.Append("اتصلح:  " + String.Join("  ·  ", fixedLines.ToArray()) + "\n");
                if (hasFix > 0) sb.Append("اقتراحات جاهزة: " + hasFix + " — حدد السطور ودوس «موافق» أو «تجاهل».\n");
                sb.Append("دوس على أي سطر يوديك للمشكلة ويختار عناصرها.");
            }
            summary.Text = sb.ToString();
            Fill();
        }

        static string NameOf(string code)
        {
            string n; return Names.TryGetValue(code, out n) ? n : code;
        }

        void Fill()
        {
            // Redraw is suspended while items are rebuilt and resumes at EndUpdate.
            list.BeginUpdate();
            list.Items.Clear();
            // Filter index 0 gives null, meaning all severities; indexes 1 to 3 map to the raw
            // severity codes.
            string want = filter.SelectedIndex == 1 ? "CONFIRMED"
                        : filter.SelectedIndex == 2 ? "POSSIBLE"
                        : filter.SelectedIndex == 3 ? "NOTE" : null;
            foreach (string[] r in rows)
            {
                if (want != null && r[1] != want) continue;
                string sev; if (!Sev.TryGetValue(r[1], out sev)) sev = r[1];
                ListViewItem it = new ListViewItem(new string[] {
                    r[0], sev, NameOf(r[2]), r[3], SuggestionText(r), r[6] });
                // Tag keeps the full row so Pick can read columns 7 and 8 later.
                it.Tag = r;
                string st = r.Length > 8 ? r[8] : "";
                // A done or ignored state overrides the severity colour; otherwise CONFIRMED,
                // POSSIBLE and everything else each get their own tint.
                it.BackColor = st == "done" ? System.Drawing.Color.FromArgb(215, 240, 215)
                             : st == "ignored" ? System.Drawing.Color.FromArgb(235, 235, 235)
                             : r[1] == "CONFIRMED" ? System.Drawing.Color.FromArgb(255, 225, 225)
                             : r[1] == "POSSIBLE" ? System.Drawing.Color.FromArgb(255, 245, 205)
                             : System.Drawing.Color.FromArgb(220, 245, 250);
                list.Items.Add(it);
            }
            list.EndUpdate();
        }

    }
}
