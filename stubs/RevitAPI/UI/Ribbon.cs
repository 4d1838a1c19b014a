// Stand-in for the Revit API (RevitAPIUI.dll): ribbon items as the add-in's ribbon code sees them.
using System.Windows.Media;

namespace Autodesk.Revit.UI;

public abstract class RibbonItem
{
}

public class RibbonButton : RibbonItem
{
    public ImageSource Image { get; set; }

    public ImageSource LargeImage { get; set; }
}
