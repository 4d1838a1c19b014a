// Stand-in for the Revit API (RevitAPIUI.dll): ribbon items as the add-in's ribbon code sees them.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

public abstract class RibbonItem
{
    public string Name { get; internal set; } = string.Empty;

    public string ItemText { get; set; } = string.Empty;

    public string ToolTip { get; set; } = string.Empty;

    public bool Enabled { get; set; } = true;

    public bool Visible { get; set; } = true;
}

public class RibbonButton : RibbonItem
{
    public ImageSource Image { get; set; }

    public ImageSource LargeImage { get; set; }
}

public class PushButton : RibbonButton
{
}
