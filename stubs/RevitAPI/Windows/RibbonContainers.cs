// Stand-in for the ribbon library of the host (AdWindows.dll): a rich tooltip, and the items that
// hold other items (split and list buttons, row panels).
namespace Autodesk.Windows
{
    public class RibbonToolTip
    {
        public string Title { get; set; }

        public object Content { get; set; }
    }

    /// <summary>A button that opens a list of buttons (a drop-down).</summary>
    public class RibbonListButton : RibbonButton
    {
        public RibbonItemCollection Items { get; } = new();
    }

    /// <summary>A list button whose face runs the current item.</summary>
    public class RibbonSplitButton : RibbonListButton
    {
    }

    /// <summary>A row of items stacked inside a panel.</summary>
    public class RibbonRowPanel : RibbonItem
    {
        public RibbonItemCollection Items { get; } = new();
    }
}
