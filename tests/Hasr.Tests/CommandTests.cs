using System;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using AutoCadStandIn;
using Microsoft.Win32;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Hasr.Tests
{
    public class CommandTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so this runs every time, but only the first
        /// Cad.Start call does any work.
        /// </summary>
        public CommandTests() { Cad.Start(); }

        [Fact]
        public void HasrInfoWritesTheStateToTheCommandLineAndUsers5()
        {
            // A tab as HasrRibbon.Build makes it, which WPF's icons keep from being built here.
            RibbonTab tab = new RibbonTab { Id = HasrRibbon.TabId };
            // Two 120-character titles push the info line past 250 characters. The fixed prefix is
            // 29 characters, each title with its count adds 122, and the separator adds 3, which
            // is already 276 characters before the Describe text. That makes the USERS5 check
            // below test truncation.
            RibbonPanelSource flow = new RibbonPanelSource { Title = new string('a', 120) };
            RibbonRowPanel quick = new RibbonRowPanel();
            quick.Items.AddRange(new RibbonItem[] { new RibbonButton(), new RibbonRowBreak(), new RibbonButton(), new RibbonRowBreak(), new RibbonButton() });
            // The expected count for this panel is 4: the lone button plus the row panel's three
            // buttons. Row breaks and the row panel itself are not counted.
            flow.Items.AddRange(new RibbonItem[] { new RibbonButton(), quick });
            RibbonPanelSource tools = new RibbonPanelSource { Title = new string('b', 120) };
            RibbonSplitButton menu = new RibbonSplitButton();
            menu.Items.AddRange(new RibbonItem[] { new RibbonButton(), new RibbonButton() });
            // The expected count here is 2, which are the split button's two items, so the split
            // button itself is not counted.
            tools.Items.Add(menu);
            tab.Panels.Add(new RibbonPanel { Source = flow });
            tab.Panels.Add(new RibbonPanel { Source = tools });
            // The tab goes onto the shared ribbon, and the finally block removes it so later tests
            // don't find a second tab with this id.
            ComponentManager.Ribbon.Tabs.Add(tab);
            try
            {
                string output = Cad.Output(() => Host.Type("HASRINFO"));
                string info = "HASR plugin 0.9.1 | tab ok | " + flow.Title + ":4 | " + tools.Title + ":2 | " + Report.Describe();
                Assert.Contains("\n" + info, output);
                // USERS5 gets only the first 250 characters of the line that the command line
                // shows in full.
                Assert.Equal(info.Substring(0, 250), Application.GetSystemVariable("USERS5"));
            }
            finally { ComponentManager.Ribbon.Tabs.Remove(tab); }
        }

        [Fact]
        public void RibbonButtonSendsItsCommandToTheActiveDrawing()
        {
            // A freshly opened drawing starts with an empty queue of sent strings.
            Host.Open("/drawings/button.dwg");
            RunCommand run = new RunCommand();
            run.Execute(new RibbonButton { CommandParameter = "HASRREPORT" });
            run.Execute(new RibbonButton());
            // The button with a parameter sends two cancel characters, the command and a trailing
            // space. The one without a parameter sends nothing; if it had sent anything, the
            // joined result would contain a "|".
            Assert.Equal("\x03\x03HASRREPORT ", Cad.Sent());
            Document drawing = Application.DocumentManager.MdiActiveDocument;
            // With no active drawing the handler must neither send nor throw. The drawing is
            // restored afterwards for later tests.
            Application.DocumentManager.MdiActiveDocument = null;
            run.Execute(new RibbonButton { CommandParameter = "HASRREPORT" });
            Application.DocumentManager.MdiActiveDocument = drawing;
            Assert.Equal("", Cad.Sent());
        }

        static ResultBuffer Texts(params string[] texts)
        {
            TypedValue[] values = new TypedValue[texts.Length + 1];
            // A value of another type comes first: only text counts.
            values[0] = new TypedValue((int)LispDataType.T_atom);
            for (int i = 0; i < texts.Length; i++) values[i + 1] = new TypedValue((int)LispDataType.Text, texts[i]);
            return new ResultBuffer(values);
        }

        // Sends a folder with one .csv to HASR.exe installed in install (when not null), and
        // returns what the stand-in logged.
        static string Send(string install, Func<ResultBuffer, ResultBuffer> send)
        {
            // This lies under Cad.Root, which Cad.Start deleted and made the SystemDrive, so the
            // test leaves nothing outside it.
            string root = Path.Combine(Cad.Root, "send");
            string folder = Path.Combine(root, "to send");
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "quantities.csv"), new[] { "item,qty", "wall,3", "door,2" });
            // Mono takes the per-user local application data folder from XDG_DATA_HOME. Pointing
            // it at root/user makes user/HASR, the install folder in the first test, a place the
            // plug-in searches.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "user"));
            try
            {
                string log = install == null ? null : Path.Combine(install, "HASR.log");
                if (install != null)
                {
                    Directory.CreateDirectory(install);
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HASR.exe"), Path.Combine(install, "HASR.exe"));
                }
                // The trailing "//" must be trimmed by SendHasr. The test that starts the program
                // expects the log to show ".../send/to send" with no slashes after it.
                ResultBuffer result = send(Texts(folder + "//"));
                // With no program installed, only whether the answer is nil is checked.
                if (install == null) return result == null ? "nil" : "T";
                // Success is a buffer that holds exactly one T atom.
                Assert.Equal((int)LispDataType.T_atom, result.Cast<TypedValue>().Single().TypeCode);
                // The program runs as its own process, so the log is polled up to 100 times, 100
                // ms apart, about ten seconds in all, for its "rows" line.
                for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("rows")); i++) Thread.Sleep(100);
                return File.ReadAllText(log);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                // Deleting root also removes the copied HASR.exe and its log. Without this,
                // File.Copy in the next Send would throw because the file already exists.
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void SendHasrStartsTheProgramWithTheFolder()
        {
            string install = Path.Combine(Cad.Root, "send", "user", "HASR");
            string log = Send(install, args => new Commands().SendHasr(args));
            // The folder name contains a space, so this whole path arriving after --cad-send shows
            // the plug-in passed it as one quoted argument.
            Assert.Contains("HASR: sent folder " + Path.Combine(Cad.Root, "send", "to send") + Environment.NewLine
                + "HASR: quantities.csv: 2 rows", log);
        }

        [Fact]
        public void SendHasrFindsTheProgramByItsUninstallEntry()
        {
            string install = Path.Combine(Cad.Root, "send", "installed here");
            const string key = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\HASR tests";
            // The first key that the test creates goes again at the end, so nothing is left behind.
            string created = key;
            // The loop walks from the full key up through each parent and overwrites created with
            // every missing key. It ends with the topmost missing one. For example, if Uninstall
            // exists but "HASR tests" does not, created stays the full key, and deleting it
            // removes only what the test made.
            for (string k = key; k != ""; k = k.Contains("\\") ? k.Substring(0, k.LastIndexOf('\\')) : "")
                using (RegistryKey open = Registry.CurrentUser.OpenSubKey(k)) if (open == null) created = k;
            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(key))
            {
                entry.SetValue("DisplayName", "HASR");
                // The install path holds a space and is stored in quotes, so finding the program
                // needs those quotes stripped.
                entry.SetValue("InstallLocation", "\"" + install + "\"");
            }
            try { Assert.Contains("HASR: quantities.csv: 2 rows", Send(install, args => new Commands().SendHasr(args))); }
            finally { Registry.CurrentUser.DeleteSubKeyTree(created); }
        }

        [Fact]
        public void SendHasrAnswersNilWithoutAFolderOrAProgram()
        {
            Commands commands = new Commands();
            // A null buffer, a buffer holding only the T atom, and an empty text each have no
            // folder, so each answers null.
            Assert.Null(commands.SendHasr(null));
            Assert.Null(commands.SendHasr(Texts()));
            Assert.Null(commands.SendHasr(Texts("")));
            string answer = null;
            // The message about the missing program goes to the command line, which Cad.Output
            // captures.
            string output = Cad.Output(() => answer = Send(null, args => commands.SendHasr(args)));
            Assert.Equal("nil", answer);
            Assert.Contains("HASR: the HASR program is not installed on this computer.", output);
        }
    }
}
