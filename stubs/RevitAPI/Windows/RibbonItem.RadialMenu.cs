// Stand-in for the ribbon library of the host (AdWindows.dll): what a ribbon item shows (text,
// tooltip, images), and the items that hold other items (split and list buttons, row panels).
using System.Windows.Media;

namespace Autodesk.Windows
{
    public partial class RibbonItem
    {
        /// <summary>The label shown on the ribbon.</summary>
        public string Text { get; set; }

        /// <summary>A plain string or a <see cref="RibbonToolTip"/>, as the host sets it.</summary>
        public object ToolTip { get; set; }

        public ImageSource Image { get; set; }

        public ImageSource LargeImage { get; set; }
    }

    public class RibbonToolTip
    {
        public string Title { get; set; }

        public object Content { get; set; }
    }

    public class RibbonButton : RibbonCommandItem
    {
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
