/*
 * Adds a custom AutoCAD ribbon tab whose buttons send command names to the active drawing. It also
 * adds a few commands and a LISP function for diagnostics and for handing an export folder to an
 * external executable. Plugin defers all work to the first Idle event, then builds the tab through
 * SafeBuild, which wraps HasrRibbon.Build and logs the text of HasrRibbon.Describe. If the ribbon
 * does not exist yet, it waits for ComponentManager.ItemInitialized instead. Every button shares
 * one RunCommand instance and carries its command name in CommandParameter. Log and Say are the
 * shared outputs: a log file in the temp folder and the active document's command line.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Microsoft.Win32;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

/// <summary>
/// HASR ribbon — HASR's own drawing tools with Arabic buttons (custom tab, so RTL is ours
/// to control). Rebuilds on the first Idle plus every WSCURRENT change.
/// </summary>
namespace Hasr
{
    /// <summary>
    /// AutoCAD's entry point for the extension. Its static handlers hold the event subscriptions.
    /// The Idle and ItemInitialized handlers each remove themselves once their job is done, while
    /// the system-variable handler stays attached for the session.
    /// </summary>
    public class Plugin : IExtensionApplication
    {
        /// <summary>
        /// Written to the log on load and shown in the HASRINFO output.
        /// </summary>
        public const string Version = "0.9.1";

        public void Initialize()
        {
            try
            {
                Log("Initialize " + Version);
                // OnFirstIdle still has to check whether the ribbon exists, so the build is
                // postponed to the first Idle rather than done during load.
                Application.Idle += OnFirstIdle;
            }
            catch (System.Exception ex)
            {
                // The exception is logged and not rethrown, so a failure here does not abort
                // loading.
                Log("Initialize failed: " + ex);
            }
        }

        /// <summary>
        /// Nothing is unhooked here; the system-variable subscription lives until the process ends.
        /// </summary>
        public void Terminate() { }

        private static void OnFirstIdle(object sender, System.EventArgs e)
        {
            try
            {
                // Unhooking comes first so this handler runs only once, even if a later step
                // throws.
                Application.Idle -= OnFirstIdle;
                Report.StartWatching();
                // With no ribbon yet, the build moves to OnItemInitialized, which fires as ribbon
                // items are created.
                if (ComponentManager.Ribbon != null)
                {
                    SafeBuild("first idle");
                }
                else
                {
                    // the ribbon isn't built yet — wait for it
                    ComponentManager.ItemInitialized += OnItemInitialized;
                }
                // Subscribed on both branches. The handler itself ignores changes while the ribbon
                // is still null.
                Application.SystemVariableChanged += OnSysVarChanged;
            }
            catch (System.Exception ex)
            {
                Log("OnFirstIdle failed: " + ex);
            }
        }

        private static void OnItemInitialized(object sender, RibbonItemEventArgs e)
        {
            try
            {
                // While the ribbon is still null, the handler stays subscribed and tries again on
                // the next item event.
                if (ComponentManager.Ribbon == null) return;
                ComponentManager.ItemInitialized -= OnItemInitialized;
                SafeBuild("ribbon initialized");
            }
            catch (System.Exception ex)
            {
                Log("OnItemInitialized failed: " + ex);
            }
        }

        private static void OnSysVarChanged(object sender, SystemVariableChangedEventArgs e)
        {
            try
            {
                // Only WSCURRENT triggers a rebuild, matched case-insensitively. A change that
                // arrives before the ribbon exists is skipped, because the pending first build
                // covers it.
                if (string.Equals(e.Name, "WSCURRENT", System.StringComparison.OrdinalIgnoreCase)
                    && ComponentManager.Ribbon != null)
                    SafeBuild("workspace");
            }
            catch (System.Exception ex)
            {
                Log("OnSysVarChanged failed: " + ex);
            }
        }

        /// <summary>
        /// Shared by every event handler and the HASRINFO and HASRRIBBON commands, and it never
        /// throws. The full exception goes to the log with the trigger label, while the user sees
        /// only ex.Message. On success, Describe's summary is logged to show what was actually
        /// built.
        /// </summary>
        public static void SafeBuild(string why)
        {
            try
            {
                HasrRibbon.Build();
                Log("ribbon built (" + why + "): " + HasrRibbon.Describe());
            }
            catch (System.Exception ex)
            {
                Log("ribbon build failed (" + why + "): " + ex);
                Say("HASR: ribbon tab not created - " + ex.Message);
            }
        }

        public static void Log(string msg)
        {
            // Any I/O failure is swallowed so that logging can never break a caller.
            try
            {
                // The invariant-culture timestamp keeps the log format the same on every locale.
                // The file is only ever appended to.
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "hasr_plugin.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + msg + Environment.NewLine);
            }
            catch { }
        }

        public static void Say(string msg)
        {
            try
            {
                // With no active drawing, the message is silently dropped.
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // The leading newline puts the message on a fresh command-line row.
                if (doc != null) doc.Editor.WriteMessage("\n" + msg);
            }
            catch { }
        }
    }

    public class RunCommand : ICommand
    {
        /// <summary>
        /// The accessors are empty because CanExecute is constantly true, so there is never a
        /// change to announce.
        /// </summary>
        public event System.EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) { return true; }

        public void Execute(object parameter)
        {
            try
            {
                // The ribbon passes the clicked item itself as the parameter. Items without a
                // command name, or with no open drawing, do nothing.
                RibbonCommandItem item = parameter as RibbonCommandItem;
                if (item == null || item.CommandParameter == null) return;
                Document doc = Application.DocumentManager.MdiActiveDocument;
                if (doc == null) return;
                // The two Ctrl+C characters cancel any command in progress, and the trailing space
                // acts as Enter. For example, HQ_PREPARE is sent as the two cancels, then
                // "HQ_PREPARE ". The remaining flags activate the document and echo the command.
                doc.SendStringToExecute("\x03\x03" + item.CommandParameter.ToString() + " ", true, false, true);
            }
            catch (System.Exception ex)
            {
                Plugin.Log("button failed: " + ex);
            }
        }
    }

    public static class HasrRibbon
    {
        /// <summary>
        /// Build, Describe and HASRINFO all find the tab by this Id, so it must stay stable across
        /// versions.
        /// </summary>
        public const string TabId = "HASR_TAKEOFF_TAB";
        /// <summary>
        /// One handler serves every button; each button's CommandParameter tells it which command
        /// to send.
        /// </summary>
        private static readonly RunCommand Runner = new RunCommand();

        public static RibbonTab Build()
        {
            RibbonControl ribbon = ComponentManager.Ribbon;
            // Returns null when there is no ribbon. SafeBuild ignores the return value either way.
            if (ribbon == null) return null;

            // rebuild from scratch every time, so a new version's commands show up straight away
            RibbonTab old = ribbon.FindTab(TabId);
            // Removing any existing tab first keeps repeated calls (workspace changes, HASRRIBBON,
            // HASRINFO) from stacking duplicate tabs.
            if (old != null) ribbon.Tabs.Remove(old);

            RibbonTab tab = new RibbonTab();
            tab.Title = "HASR | حصر";
            tab.Id = TabId;

            // the product flow: prepare → classify → review → send to برنامج حصر.
            RibbonPanelSource flow = Panel(tab, "الخطوات الأربع");
            flow.Items.Add(Big("تجهيز اللوحة", "HQ_PREPARE",
                "الخطوة 1: نسخة شغل جنب الرسمة (<الاسم>_HASR.dwg — الأصلية ما تتلمسش)، وكل الأخطاء المؤكدة تتصلح لوحدها من غير سؤال، وتقرير باللي اتصلح واللي محتاج قرارك، والنسخة تتحفظ",
                "①", Colors.DarkGreen));
            flow.Items.Add(Big("تصنيف", "HQ_CLASSIFY",
                "الخطوة 2: الجداول (أعمدة / قواعد / كمرات)، والحوائط حسب السُمك، والأبواب والشبابيك، ورموز الأعمدة والقواعد والكمرات على المساقط — كله لوحده على نسخة الشغل. طبقة حوائط جديدة بتتسأل مرة واحدة للمكتب",
                "②", Colors.Teal));
            flow.Items.Add(Big("مراجعة", "HQ_REVIEW",
                "الخطوة 3: فحص تاني بعد التصنيف، ولوحة التقرير تفتح: كل حاجة محتاجة قرارك ليها اقتراح — «موافق» أو «تجاهل» (والتجاهل بيتفتكر)",
                "③", Colors.DarkOrange));
            flow.Items.Add(Big("إرسال لحصر", "HQ_SENDALL",
                "الخطوة 4: الأدوار من عناوين المساقط (GROUND FLOOR PLAN…)، كل الأدوار والجداول تتصدّر بسؤال واحد، وبرنامج حصر يفتح على شاشة الاستيراد — بتراجع «ما الذي سيتغير» وتضيف بنفسك",
                "④", Colors.MediumBlue));
            // Three small buttons stacked in rows, with a RibbonRowBreak between each pair.
            // Describe's counting relies on this button/break alternation.
            RibbonRowPanel quick = new RibbonRowPanel();
            quick.Items.Add(Small("السابق", "QTPREV", "المشكلة السابقة", "◄", Colors.SteelBlue));
            quick.Items.Add(new RibbonRowBreak());
            quick.Items.Add(Small("التالي", "QTNEXT", "المشكلة التالية: يقرّب عليها ويختار عناصرها", "►", Colors.SteelBlue));
            quick.Items.Add(new RibbonRowBreak());
            quick.Items.Add(Small("تقرير الفحص", "HASRREPORT",
                "يفتح لوحة التقرير: دوس على أي مشكلة توصلها، و«موافق» / «تجاهل» على الاقتراحات",
                "☰", Colors.SeaGreen));
            flow.Items.Add(quick);

            RibbonPanelSource tools = Panel(tab, "أدوات متقدمة");
            RibbonSplitButton safety = Menu("الفحص والإصلاح",
                "الفحص لوحده، والإصلاحات واحد واحد (كل إصلاح بيسألك الأول، وU واحد يرجعه)", "⚒", Colors.DarkOrange);
            safety.Items.Add(Small("فحص اللوحة", "HQ_BOARDCHECK",
                "يفحص الرسمة كلها ويسألك مرة واحدة قبل الإصلاحات المؤكدة، ويفتح التقرير", "✓", Colors.SeaGreen));
            safety.Items.Add(Small("مسح العلامات", "QTCLEAR", "يشيل دواير الفحص (طبقة QT_CHECK)", "✕", Colors.Gray));
            safety.Items.Add(Small("حذف المكرر", "HQ_FIXCOPIES",
                "العناصر المكررة في نفس المكان، والنصوص/البلوكات المكررة بإزاحة صغيرة", "2", Colors.Firebrick));
            safety.Items.Add(Small("دمج الخطوط المتداخلة", "QTFIXOVERLAP",
                "خطوط فوق بعض من نفس الطبقة تبقى خط واحد، والخط اللي على ضلع مضلع يتقص", "═", Colors.Firebrick));
            safety.Items.Add(Small("دمج النصوص المقسومة", "QTFIXSPLIT",
                "C + 1 = C1، و 6 + %%C + 16 = 6%%C16", "ab", Colors.Firebrick));
            safety.Items.Add(Small("خطوط طولها صفر", "QTFIXZERO",
                "يمسح الخطوط والمضلعات اللي طولها صفر", "0", Colors.Firebrick));
            safety.Items.Add(Small("منسوب Z = 0", "QTFIXZ",
                "يرجّع العناصر لمنسوب صفر", "Z", Colors.Firebrick));
            safety.Items.Add(Small("قفل الحدود", "QTFIXGAP",
                "يقفل الحدود اللي فيها فتحة صغيرة", "◻", Colors.Firebrick));
            safety.Items.Add(Small("وحدة الرسمة", "QTFIXUNITS",
                "يضبط وحدة الرسمة من أحجام النصوص", "m", Colors.Firebrick));
            tools.Items.Add(safety);

            RibbonSplitButton setup = Menu("تصنيف يدوي",
                "حدد العناصر ثم اختر نوعها فتنتقل لطبقتها", "▤", Colors.Teal);
            setup.Items.Add(Small("تجهيز الطبقات", "QTSETUP", "يعمل طبقات QT_ بألوانها", "+", Colors.Teal));
            setup.Items.Add(Small("تعريف الطبقات", "QTROLES",
                "طبقات الأعمدة والقواعد والكمرات لما أسماؤها غريبة (للرسمة دي، من غير تعديلها)", "≡", Colors.MediumPurple));
            // Each row holds a label and a command. The loop below reuses the label as the
            // tooltip.
            string[,] manualEntries = new string[,] {
                { "حائط خارجي 25", "HQ_EXT25" },
                { "حائط داخلي 20", "HQ_INT20" },
                { "حائط داخلي 15", "HQ_INT15" },
                { "حائط داخلي 10", "HQ_INT10" },
                { "حائط بكود آخر…", "QTMOVE" },
                { "باب", "HQ_DOOR" },
                { "شباك", "HQ_WINDOW" },
                { "بلاطة", "HQ_SLAB" },
                { "عمود", "HQ_COL" },
                { "كمرة", "HQ_BEAM" },
                { "قاعدة", "HQ_FOOTING" },
                { "جدول أعمدة", "HQ_TCOL" },
                { "جدول قواعد", "HQ_TFOOTING" },
                { "جدول كمرات بسيطة", "HQ_TSIMPLE" },
                { "جدول كمرات مستمرة", "HQ_TCONT" }
            };
            // GetLength(0) is the row count, 15 here, so the menu gets its 2 fixed buttons plus 15
            // entries.
            for (int k = 0; k < manualEntries.GetLength(0); k++)
                setup.Items.Add(Small(manualEntries[k, 0], manualEntries[k, 1],
                    manualEntries[k, 0], "▪", Colors.Teal));
            tools.Items.Add(setup);

            RibbonSplitButton export = Menu("تصدير يدوي",
                "تصدير دور واحد تحدده بنفسك", "⇪", Colors.RoyalBlue);
            export.Items.Add(Small("تصدير CSV", "HQ_EXPORT",
                "المشروع والدور والوحدة ثم حدد الدور: يكتب quantities.csv و tables_raw.csv بصيغة برنامج حصر — في فولدر HASR_export جنب الرسمة و/أو C:\\HASR\\CAD (حسب ملف الإعدادات)",
                "⇪", Colors.RoyalBlue));
            export.Items.Add(Small("إرسال دور واحد", "HQ_SEND",
                "يصدّر دور واحد تحدده بنفسك ويفتح برنامج حصر على شاشة الاستيراد",
                "➜", Colors.RoyalBlue));
            export.Items.Add(Small("فتح الفولدر", "HQ_OPENFOLDER", "يفتح فولدر ملفات التصدير",
                "📂", Colors.RoyalBlue));
            tools.Items.Add(export);

            RibbonPanelSource settingsPanel = Panel(tab, "الإعدادات");
            settingsPanel.Items.Add(Big("الإعدادات", "HQ_SETTINGS",
                "يفتح ملف الإعدادات C:\\HASR\\HASR_settings.ini: مكان التصدير، الوحدة، ألوان الطبقات، طبقات مكتبك، التصنيف التلقائي، كلمات الجداول، الأدوار، الفحوص",
                "⚙", Colors.DimGray));
            settingsPanel.Items.Add(Big("إعادة تحميل", "HQ_RELOAD",
                "بعد ما تحفظ ملف الإعدادات: يطبّقه على الرسمة المفتوحة ويعرض ملخصه", "↻", Colors.DimGray));

            // The tab is attached only after it is fully populated.
            ribbon.Tabs.Add(tab);
            return tab;
        }

        // ---------------- ribbon construction ----------------

        private static RibbonPanelSource Panel(RibbonTab tab, string title)
        {
            // The RibbonPanel is attached to the tab immediately, so panels appear in the order
            // Panel is called. The returned source is where callers add items.
            RibbonPanelSource src = new RibbonPanelSource();
            src.Title = title;
            RibbonPanel panel = new RibbonPanel();
            panel.Source = src;
            tab.Panels.Add(panel);
            return src;
        }

        private static RibbonButton Big(string text, string cmd, string tip, string glyph, Color c)
        {
            RibbonButton b = Btn(text, cmd, tip, glyph, c);
            b.Size = RibbonItemSize.Large;
            b.Orientation = Orientation.Vertical;
            return b;
        }

        private static RibbonButton Small(string text, string cmd, string tip, string glyph, Color c)
        {
            RibbonButton b = Btn(text, cmd, tip, glyph, c);
            b.Size = RibbonItemSize.Standard;
            b.Orientation = Orientation.Horizontal;
            return b;
        }

        /// <summary>
        /// Both sizes of icon are set on every button, and Big or Small then chooses which one
        /// shows. The tooltip gets the command name appended, so QTPREV's tip ends in "(QTPREV)".
        /// The Id becomes "HASR_QTPREV", and it stays distinct only while each command appears on
        /// one button.
        /// </summary>
        private static RibbonButton Btn(string text, string cmd, string tip, string glyph, Color c)
        {
            RibbonButton b = new RibbonButton();
            b.Text = text;
            b.ShowText = true;
            b.ShowImage = true;
            b.Image = Icon(glyph, c, 16);
            b.LargeImage = Icon(glyph, c, 32);
            b.ToolTip = tip + "  (" + cmd + ")";
            b.CommandParameter = cmd;
            b.CommandHandler = Runner;
            b.Id = "HASR_" + cmd;
            return b;
        }

        private static RibbonSplitButton Menu(string text, string tip, string glyph, Color c)
        {
            RibbonSplitButton sb = new RibbonSplitButton();
            sb.Text = text;
            sb.ShowText = true;
            sb.ShowImage = true;
            sb.Image = Icon(glyph, c, 16);
            sb.LargeImage = Icon(glyph, c, 32);
            sb.Size = RibbonItemSize.Large;
            sb.Orientation = Orientation.Vertical;
            // With IsSplit off, the whole button opens the list rather than running an item.
            sb.IsSplit = false;
            // the button stays and shows its own text, the arrow just opens the list;
            // Move/Copy/Rotate-style toggling doesn't apply to command launchers
            sb.IsSynchronizedWithCurrentItem = false;
            // Shows the entries as a plain list of text and small icons.
            sb.ListStyle = RibbonSplitButtonListStyle.List;
            sb.ToolTip = tip;
            return sb;
        }

        // ---------------- flat coloured icons ----------------

        public static ImageSource Icon(string glyph, Color c, int size)
        {
            // Draws a coloured rounded square with a centred white glyph, then rasterises it.
            DrawingVisual v = new DrawingVisual();
            using (DrawingContext d = v.RenderOpen())
            {
                // The corner radius is a sixth of the side: 16 gives about 2.67 and 32 gives about
                // 5.33.
                d.DrawRoundedRectangle(new SolidColorBrush(c), null,
                    new Rect(0, 0, size, size), size / 6.0, size / 6.0);
                FormattedText t = new FormattedText(glyph,
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI Symbol"),
                    size * (glyph.Length > 1 ? 0.45 : 0.62), Brushes.White, 1.0);
                // The text box is centred in both axes using its measured width and height.
                d.DrawText(t, new Point((size - t.Width) / 2.0, (size - t.Height) / 2.0));
            }
            // At 96 DPI one unit equals one pixel, so the bitmap is exactly size×size pixels.
            RenderTargetBitmap bmp = new RenderTargetBitmap(size, size, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(v);
            // Freezing makes the bitmap immutable, so the ribbon can share it freely.
            bmp.Freeze();
            return bmp;
        }

        // ---------------- diagnostics ----------------

        public static string Describe()
        {
            // Returns a status string instead of throwing, so it is safe to use in logs and
            // messages even when the ribbon or tab is absent.
            RibbonControl ribbon = ComponentManager.Ribbon;
            if (ribbon == null) return "ribbon not ready";
            RibbonTab t = ribbon.FindTab(TabId);
            if (t == null) return "tab missing";
            List<string> parts = new List<string>();
            foreach (RibbonPanel p in t.Panels)
            {
                int n = 0;
                foreach (RibbonItem it in p.Source.Items)
                {
                    // Row panels contain buttons separated by breaks, so Count/2+1 recovers the
                    // button count: 3 buttons plus 2 breaks gives 5/2+1 = 3. Split buttons count
                    // their list entries. For this tab, the expected counts are 7, 29 and 2, panel
                    // by panel.
                    if (it is RibbonRowPanel) n += ((RibbonRowPanel)it).Items.Count / 2 + 1;
                    else if (it is RibbonSplitButton) n += ((RibbonSplitButton)it).Items.Count;
                    else n += 1;
                }
                parts.Add(p.Source.Title + ":" + n);
            }
            // For example, "tab ok | <title>:7 | <title>:29 | <title>:2".
            return "tab ok | " + string.Join(" | ", parts.ToArray());
        }
    }

    public class Commands
    {
        [CommandMethod("HASRINFO")]
        public void Info()
        {
            // rebuild if the tab went missing, then write the state into the command line
            if (ComponentManager.Ribbon != null && ComponentManager.Ribbon.FindTab(HasrRibbon.TabId) == null)
                Plugin.SafeBuild("HASRINFO");
            // Combines the plugin version, the ribbon state and Report's own summary into one
            // line.
            string info = "HASR plugin " + Plugin.Version + " | " + HasrRibbon.Describe()
                + " | " + Report.Describe();
            Plugin.Say(info);
            // also into the AutoCAD system variable USERS5
            try
            {
                // The text is cut to its first 250 characters before being stored. Any failure to
                // set the variable is ignored, since the message has already been printed.
                Application.SetSystemVariable("USERS5", info.Length > 250 ? info.Substring(0, 250) : info);
            }
            catch { }
        }

        /// <summary>
        /// Callable from LISP with a folder path. The first text argument is taken as the folder
        /// and any others are ignored. The function returns T once the process has started, and nil
        /// when there is no folder, no executable, or an error.
        /// </summary>
        [LispFunction("HQ_SENDHASR")]
        public ResultBuffer SendHasr(ResultBuffer args)
        {
            try
            {
                string folder = null;
                if (args != null)
                {
                    foreach (TypedValue tv in args)
                    {
                        if (tv.TypeCode == (int)LispDataType.Text)
                        {
                            folder = (string)tv.Value;
                            break;
                        }
                    }
                }
                if (string.IsNullOrEmpty(folder)) return null;

                string exe = FindHasrExe();
                if (exe == null)
                {
                    Plugin.Say("HASR: the HASR program is not installed on this computer.");
                    return null;
                }
                // Trailing slashes are trimmed because a backslash right before the closing quote
                // would escape it in Windows argument parsing. For example, C:\HASR\CAD\ is passed
                // as "C:\HASR\CAD".
                ProcessStartInfo psi = new ProcessStartInfo(exe, "--cad-send \"" + folder.TrimEnd('\\', '/') + "\"");
                psi.UseShellExecute = true;
                Process.Start(psi);
                Plugin.Log("sent to HASR: " + exe + " --cad-send " + folder);
                return new ResultBuffer(new TypedValue((int)LispDataType.T_atom));
            }
            catch (System.Exception ex)
            {
                Plugin.Log("send to HASR failed: " + ex);
                return null;
            }
        }

        private static string FindHasrExe()
        {
            // Searches the 64-bit uninstall entries, machine-wide first and then per-user. A
            // failure in one hive is swallowed and the search moves on to the next.
            foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.LocalMachine, RegistryHive.CurrentUser })
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                    using (RegistryKey uninstall = root.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
                    {
                        if (uninstall == null) continue;
                        foreach (string name in uninstall.GetSubKeyNames())
                        {
                            using (RegistryKey app = uninstall.OpenSubKey(name))
                            {
                                // DisplayName must equal "HASR" exactly; the comparison is
                                // case-sensitive and ordinal.
                                if (app == null || !"HASR".Equals(app.GetValue("DisplayName") as string)) continue;
                                // The surrounding quotes and spaces are stripped, and a missing
                                // value becomes "".
                                string dir = (app.GetValue("InstallLocation") as string ?? "").Trim('"', ' ');
                                string exe = Path.Combine(dir, "HASR.exe");
                                // The empty-directory check matters because Path.Combine("",
                                // "HASR.exe") is a bare relative name that File.Exists would
                                // resolve against the current directory.
                                if (dir != "" && File.Exists(exe)) return exe;
                            }
                        }
                    }
                }
                catch { }
            }
            // These fixed locations are tried only when no registry entry yields an existing file.
            string[] fallbacks = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "HASR\\HASR.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HASR\\HASR.exe")
            };
            foreach (string candidate in fallbacks)
            {
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        [CommandMethod("HASRREPORT")]
        public void ShowReport()
        {
            // Any failure is logged in full and shown briefly on the command line.
            try { Report.Show(); }
            catch (System.Exception ex)
            {
                Plugin.Log("report failed: " + ex);
                Plugin.Say("HASR: report panel - " + ex.Message);
            }
        }

        [CommandMethod("HASRRIBBON")]
        public void Ribbon()
        {
            // Forces a rebuild on demand, then echoes the resulting ribbon state.
            Plugin.SafeBuild("HASRRIBBON");
            Plugin.Say("HASR: " + HasrRibbon.Describe());
        }
    }
}
