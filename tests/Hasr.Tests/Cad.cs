using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;
using AutoCadStandIn;
using Xunit;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

// The plug-in keeps its state in statics, as it does in AutoCAD, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hasr.Tests
{
    // Starts the plug-in once in the AutoCAD stand-in, as its host does, and reaches into it.
    static class Cad
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "hasr-tests");
        public static readonly string LogPath = Path.Combine(Path.GetTempPath(), "hasr_plugin.log");
        static bool started;

        public static void Start()
        {
            if (started) return;
            started = true;
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            Environment.SetEnvironmentVariable("SystemDrive", Root);
            File.Delete(LogPath);
            Host.Open("/drawings/start.dwg");
            Host.Load(typeof(Plugin).Assembly);
            Host.Step();
        }

        // Writes a drawing's check.csv as the lisp tools do, under a header line.
        public static string WriteReport(string drawing, params string[] rows)
        {
            string dir = Path.Combine(Root, "HASR", "CAD", drawing);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "check.csv");
            File.WriteAllLines(path, new[] { "id,severity,code,count,x,y,details,fix,outcome" }.Concat(rows));
            return path;
        }

        // What the command line shows while the action and then the strings it sent run.
        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
                Host.Step();
            }
            finally { Console.SetOut(console); }
            return output.ToString();
        }

        // The strings sent to the active drawing since the last call, as they were sent.
        public static string Sent()
        {
            var sent = Application.DocumentManager.MdiActiveDocument.Sent;
            string all = string.Join("|", sent);
            sent.Clear();
            return all;
        }

        public static PaletteSet Panel()
        {
            return System.Windows.Forms.Application.OpenForms.OfType<PaletteSet>().FirstOrDefault();
        }

        public static T Find<T>(Control parent, Func<T, bool> which = null) where T : Control
        {
            foreach (Control c in parent.Controls)
            {
                T found = c as T;
                if (found != null && (which == null || which(found))) return found;
                found = Find(c, which);
                if (found != null) return found;
            }
            return null;
        }
    }
}
