// Stand-in for the ribbon library of the host (AdWindows.dll): the ribbon's tabs, panels and items,
// and its global item events. Plain objects: the ribbon the host shows.
using System.Collections.ObjectModel;

namespace Autodesk.Windows
{
    public partial class RibbonItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public class RibbonCommandItem : RibbonItem
    {
    }

    public class RibbonItemCollection : Collection<RibbonItem>
    {
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }

        public RibbonItemCollection Items { get; } = new();

        public RibbonCommandItem DialogLauncher { get; set; }
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonTab
    {
        public string Title { get; set; }

        public ObservableCollection<RibbonPanel> Panels { get; } = new();
    }

    public class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new();
    }

    public static class ComponentManager
    {
        /// <summary>The host's ribbon; null until the host has built it.</summary>
        public static RibbonControl Ribbon { get; internal set; }

        public static event EventHandler<Autodesk.Internal.Windows.RibbonItemExecutedEventArgs> ItemExecuted;

        /// <summary>What the host does when the user runs a ribbon item.</summary>
        internal static void RaiseItemExecuted(RibbonItem item) =>
            ItemExecuted?.Invoke(null, new Autodesk.Internal.Windows.RibbonItemExecutedEventArgs(item));
    }
}

namespace Autodesk.Internal.Windows
{
    public class RibbonItemExecutedEventArgs : EventArgs
    {
        public RibbonItemExecutedEventArgs(Autodesk.Windows.RibbonItem item) => Item = item;

        public Autodesk.Windows.RibbonItem Item { get; }
    }
}
