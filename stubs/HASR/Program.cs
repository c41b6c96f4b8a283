// Stand-in for the HASR takeoff program that HQ_SENDHASR starts (not the program itself): it
// says which folder it was sent and which .csv files it finds there, and nothing more.
using System;
using System.IO;

namespace HasrStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            int at = Array.IndexOf(args, "--cad-send");
            if (at < 0 || at + 1 >= args.Length)
            {
                Say("usage: HASR.exe --cad-send \"<folder>\"");
                return 1;
            }
            string folder = args[at + 1];
            Say("HASR: sent folder " + folder);
            if (!Directory.Exists(folder))
            {
                Say("HASR: the folder does not exist");
                return 1;
            }
            string[] files = Directory.GetFiles(folder, "*.csv");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                // The first line is the header, and blank lines are no rows.
                int rows = 0;
                string[] lines = File.ReadAllLines(file);
                for (int i = 1; i < lines.Length; i++) if (lines[i].Trim() != "") rows++;
                Say("HASR: " + Path.GetFileName(file) + ": " + rows + " rows");
            }
            if (files.Length == 0) Say("HASR: no .csv files");
            return 0;
        }

        static void Say(string line)
        {
            Console.WriteLine(line);
            // HASR.log beside HASR.exe; the path may hold a backslash, which MONO_IOMAP maps.
            File.AppendAllText(Path.ChangeExtension(typeof(Program).Assembly.Location, ".log"), line + Environment.NewLine);
        }
    }
}
