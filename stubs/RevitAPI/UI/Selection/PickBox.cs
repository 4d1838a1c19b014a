// Stand-in for the Revit API (RevitAPIUI.dll): a box the user drags on the view. Answered from what a
// test queued; with none left, the pick is cancelled, as when the user presses Esc.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI.Selection;

public enum PickBoxStyle
{
    Crossing,
    Enclosing,
    Directional,
}

public partial class PickedBox
{
    internal PickedBox(XYZ min, XYZ max)
    {
        Min = min;
        Max = max;
    }

    public XYZ Min { get; }

    public XYZ Max { get; }
}

public partial class Selection
{
    internal Queue<PickedBox> Boxes { get; } = new();

    public PickedBox PickBox(PickBoxStyle style, string statusPrompt) =>
        Boxes.Count > 0 ? Boxes.Dequeue() : throw new Exceptions.OperationCanceledException("The user cancelled the pick.");
}
