// Stand-in for AutoCAD's managed API (not AutoCAD itself): only the members that src/ calls,
// doing the plain work of their names so that the plug-in runs in the stand-in host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

// The tests read the strings that the document keeps for the command line.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Hasr.Tests")]

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class LispFunctionAttribute : Attribute
    {
        public LispFunctionAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public enum LispDataType { Text, T_atom }
}

namespace Autodesk.AutoCAD.DatabaseServices
{
    public struct TypedValue
    {
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public TypedValue(int typeCode, object value) { TypeCode = typeCode; Value = value; }
        public int TypeCode { get; }
        public object Value { get; }
    }

    public class ResultBuffer : IEnumerable
    {
        readonly List<TypedValue> values;
        public ResultBuffer(params TypedValue[] values) { this.values = new List<TypedValue>(values); }
        public IEnumerator GetEnumerator() { return values.GetEnumerator(); }
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        internal Editor() { }
        // The stand-in's command line is standard output.
        public void WriteMessage(string message) { Console.Write(message); }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices
{
    using Autodesk.AutoCAD.EditorInput;

    public class Document
    {
        // Sent strings wait here in order until the host's command line runs them.
        internal readonly Queue<string> Sent = new Queue<string>();
        internal Document(string name) { Name = name; }
        public string Name { get; }
        public Editor Editor { get; } = new Editor();
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Sent.Enqueue(command);
        }
    }

    public class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public class SystemVariableChangedEventArgs : EventArgs
    {
        internal SystemVariableChangedEventArgs(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        public static event EventHandler Idle;
        public static event EventHandler<SystemVariableChangedEventArgs> SystemVariableChanged;
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static object GetSystemVariable(string name)
        {
            object value;
            return variables.TryGetValue(name, out value) ? value : null;
        }

        public static void SetSystemVariable(string name, object value)
        {
            variables[name] = value;
            if (SystemVariableChanged != null) SystemVariableChanged(null, new SystemVariableChangedEventArgs(name));
        }

        internal static void RaiseIdle()
        {
            if (Idle != null) Idle(null, EventArgs.Empty);
        }
    }
}

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 1, ShowAutoHideButton = 2, ShowCloseButton = 4 }

    [Flags]
    public enum DockSides { Left = 1, Right = 2 }

    // A palette here is a plain WinForms window.
    public class PaletteSet : Form
    {
        public PaletteSet(string name, Guid toolId)
        {
            Text = name;
            // Closing only hides it, so the plug-in can show the same window again.
            FormClosing += (s, e) => { e.Cancel = true; Hide(); };
        }

        public PaletteSetStyles Style { get; set; }
        public DockSides DockEnabled { get; set; }
        // There is no docking here; the window keeps the side it was given.
        public new DockSides Dock { get; set; }

        public void Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            Controls.Add(control);
        }
    }
}
