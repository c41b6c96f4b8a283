// Stand-in for AutoCAD's ribbon API (Autodesk.Windows), not the ribbon itself: plain objects
// that hold what the plug-in builds. Images and orientations, WPF types, are kept as object,
// since Mono cannot load a class with a field of a WPF type.
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        public static RibbonControl Ribbon { get; internal set; }
        /// <summary>
        /// This is raised once, with empty arguments, when Host.Step creates the ribbon. AutoCAD
        /// raises it again as ribbon items are initialized.
        /// </summary>
        public static event EventHandler<RibbonItemEventArgs> ItemInitialized;

        internal static void RaiseItemInitialized()
        {
            if (ItemInitialized != null) ItemInitialized(null, new RibbonItemEventArgs());
        }
    }

    public class RibbonItemEventArgs : EventArgs { }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
        public RibbonTab FindTab(string id) { return Tabs.Find(t => t.Id == id); }
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Id { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public enum RibbonItemSize { Standard, Large }

    public enum RibbonSplitButtonListStyle { List }

    public class RibbonItem
    {
        public string Id { get; set; }
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public object Image { get; set; }
        public object LargeImage { get; set; }
        public object ToolTip { get; set; }
        public RibbonItemSize Size { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
        public object Orientation { get; set; }
    }

    public class RibbonSplitButton : RibbonButton
    {
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
        public bool IsSplit { get; set; }
        public bool IsSynchronizedWithCurrentItem { get; set; }
        public RibbonSplitButtonListStyle ListStyle { get; set; }
    }

    public class RibbonRowPanel : RibbonItem
    {
        public List<RibbonItem> Items { get; } = new List<RibbonItem>();
    }

    public class RibbonRowBreak : RibbonItem { }
}
