// Stand-in for AutoCAD the host program (not AutoCAD itself): it loads the plug-in, calls
// Initialize, raises Idle while it waits and runs what is typed or sent on its command line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AutoCadStandIn
{
    public static class Host
    {
        static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, MethodInfo> functions = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        static bool quit;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: AutoCAD.exe <plug-in dll> <drawing>");
                return 1;
            }
            Open(args[1]);
            Load(Assembly.LoadFrom(args[0]));
            // Lines are read on their own thread, so this one keeps raising Idle while it waits.
            ConcurrentQueue<string> typed = new ConcurrentQueue<string>();
            Thread reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) typed.Enqueue(line);
                typed.Enqueue("QUIT");
            });
            reader.IsBackground = true;
            reader.Start();
            Console.Write("Command: ");
            while (!quit)
            {
                Step();
                string line;
                if (!typed.TryDequeue(out line)) { Thread.Sleep(50); continue; }
                Type(line);
                Step();
                if (!quit) Console.Write("\nCommand: ");
            }
            Console.WriteLine();
            return 0;
        }

        public static void Open(string drawing)
        {
            Application.DocumentManager.MdiActiveDocument = new Document(drawing);
        }

        public static void Load(Assembly plugin)
        {
            foreach (Type type in plugin.GetTypes())
            {
                foreach (MethodInfo m in type.GetMethods())
                {
                    // Under Mono a method that names WPF types cannot be read; none is a command.
                    try
                    {
                        CommandMethodAttribute command = m.GetCustomAttribute<CommandMethodAttribute>();
                        if (command != null) commands[command.GlobalName] = m;
                        LispFunctionAttribute function = m.GetCustomAttribute<LispFunctionAttribute>();
                        if (function != null) functions[function.GlobalName] = m;
                    }
                    catch (System.IO.FileNotFoundException) { }
                }
                if (typeof(IExtensionApplication).IsAssignableFrom(type) && !type.IsAbstract)
                    ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();
            }
        }

        // One pass of the host's loop: window messages, Idle, then the strings sent to the drawing.
        public static void Step()
        {
            System.Windows.Forms.Application.DoEvents();
            Application.RaiseIdle();
            // The ribbon is made once startup is done, after the first Idle.
            if (ComponentManager.Ribbon == null)
            {
                // The ribbon appears after the first Idle, and ItemInitialized fires just once
                // with empty arguments. AutoCAD raises ItemInitialized repeatedly as ribbon items
                // come up.
                ComponentManager.Ribbon = new RibbonControl();
                ComponentManager.RaiseItemInitialized();
            }
            Document doc;
            while ((doc = Application.DocumentManager.MdiActiveDocument) != null && doc.Sent.Count > 0)
                Send(doc.Sent.Dequeue());
        }

        // A sent string: ^C cancels, and each space-ended word or (...) expression is one input.
        static void Send(string text)
        {
            // Leading ^C characters are simply dropped, since nothing runs between inputs here.
            // AutoCAD uses them to cancel an active command.
            text = text.TrimStart('\x03');
            int i = 0;
            while (i < text.Length)
            {
                if (text[i] == ' ') { i++; continue; }
                int end = i, depth = 0;
                bool quoted = false;
                do
                {
                    char c = text[end++];
                    if (c == '"') quoted = !quoted;
                    else if (!quoted && c == '(') depth++;
                    else if (!quoted && c == ')') depth--;
                }
                while (end < text.Length && (depth > 0 || (text[i] != '(' && text[end] != ' ')));
                string input = text.Substring(i, end - i);
                Console.Write("\nCommand: " + input);
                Type(input);
                i = end;
            }
        }

        public static void Type(string line)
        {
            line = line.Trim();
            string[] words = line.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            string word = words[0].ToUpperInvariant();
            MethodInfo m;
            if (line.StartsWith("(")) Lisp(line);
            else if (word == "QUIT") quit = true;
            else if (word == "OPEN" && words.Length > 1) Open(line.Substring(4).Trim());
            else if (word == "SETVAR" && words.Length > 2) Application.SetSystemVariable(words[1], words[2]);
            else if (word == "SETVAR" && words.Length > 1)
                Console.Write("\n" + words[1] + " = " + Application.GetSystemVariable(words[1]));
            else if (commands.TryGetValue(word, out m)) Run(m);
            else Console.Write("\nUnknown command \"" + word + "\".");
        }

        // (NAME "text" ...) calls the plug-in's lisp function NAME with those texts.
        static void Lisp(string expression)
        {
            Match call = Regex.Match(expression, "^\\(\\s*([^\\s()\"]+)(.*)\\)$", RegexOptions.Singleline);
            MethodInfo m;
            if (!call.Success || !functions.TryGetValue(call.Groups[1].Value, out m))
            {
                Console.Write("\nUnknown command \"" + expression + "\".");
                return;
            }
            List<TypedValue> args = new List<TypedValue>();
            // Only double-quoted strings become arguments, all typed as text. Numbers, symbols and
            // nested lists are dropped, whereas AutoCAD passes them with their own type codes.
            foreach (Match text in Regex.Matches(call.Groups[2].Value, "\"((?:[^\"\\\\]|\\\\.)*)\""))
                args.Add(new TypedValue((int)LispDataType.Text, Regex.Replace(text.Groups[1].Value, "\\\\(.)", "$1")));
            ResultBuffer result = Run(m, new ResultBuffer(args.ToArray())) as ResultBuffer;
            List<string> shown = new List<string>();
            if (result != null)
                foreach (TypedValue v in result)
                    shown.Add(v.TypeCode == (int)LispDataType.T_atom ? "T" : Convert.ToString(v.Value));
            Console.Write("\n" + (shown.Count == 0 ? "nil" : string.Join(" ", shown.ToArray())));
        }

        static object Run(MethodInfo m, params object[] args)
        {
            try
            {
                // An instance command method gets a new object on every call, whereas AutoCAD
                // keeps one instance of the class for each document.
                return m.Invoke(m.IsStatic ? null : Activator.CreateInstance(m.DeclaringType), args);
            }
            catch (TargetInvocationException ex)
            {
                Console.Write("\n; error: " + ex.InnerException.Message);
                return null;
            }
        }
    }
}
