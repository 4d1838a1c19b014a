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

    public partial class RibbonItem
    {
        public string Text { get; set; }

        public object ToolTip { get; set; }
    }

    public partial class RibbonCommandItem : RibbonItem
    {
    }

    public partial class RibbonButton : RibbonCommandItem
    {
        public System.Windows.Media.ImageSource Image { get; set; }

        public System.Windows.Media.ImageSource LargeImage { get; set; }
    }

    public partial class RibbonItemCollection : Collection<RibbonItem>
    {
    }

    public partial class RibbonPanelSource
    {
        public string Title { get; set; }

        public RibbonItemCollection Items { get; } = new();

        public RibbonCommandItem DialogLauncher { get; set; }
    }

    public partial class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public partial class RibbonTab
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public bool IsVisible { get; set; } = true;

        public bool IsEnabled { get; set; } = true;

        public bool IsActive { get; set; }

        public ObservableCollection<RibbonPanel> Panels { get; } = new();
    }

    public partial class RibbonControl
    {
        public ObservableCollection<RibbonTab> Tabs { get; } = new();
    }

    public static partial class ComponentManager
    {
        /// <summary>The host's ribbon; null until the host has built it.</summary>
        public static RibbonControl Ribbon { get; internal set; }

        /// <summary>The ribbon as the host builds it: its own tab with the one host command the add-in posts.</summary>
        internal static RibbonControl HostRibbon()
        {
            var source = new RibbonPanelSource { Title = "Координация" };
            source.Items.Add(new RibbonButton { Id = "ID_COPY_WATCH_LINK", Text = "Копирование/Мониторинг" });
            var ribbon = new RibbonControl();
            ribbon.Tabs.Add(new RibbonTab { Id = "Collaborate", Title = "Совместная работа" });
            ribbon.Tabs[0].Panels.Add(new RibbonPanel { Source = source });
            return ribbon;
        }

        public static event EventHandler<Autodesk.Internal.Windows.RibbonItemExecutedEventArgs> ItemExecuted;

        /// <summary>What the host does when the user runs a ribbon item.</summary>
        internal static void RaiseItemExecuted(RibbonItem item) =>
            ItemExecuted?.Invoke(null, new Autodesk.Internal.Windows.RibbonItemExecutedEventArgs(item));
    }
}

namespace Autodesk.Internal.Windows
{
    public partial class RibbonItemExecutedEventArgs : EventArgs
    {
        public RibbonItemExecutedEventArgs(Autodesk.Windows.RibbonItem item) => Item = item;

        public Autodesk.Windows.RibbonItem Item { get; }
    }
}
