// Stand-in for the ribbon library of the host (AdWindows.dll): the ribbon's global item events.
namespace Autodesk.Windows
{
    public class RibbonItem
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }

    public static class ComponentManager
    {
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
