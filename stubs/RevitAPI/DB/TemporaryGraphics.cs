// Stand-in for the Revit API (RevitAPI.dll): temporary in-canvas graphics of a document. Controls are
// kept per document with their image and position until removed; nothing enters the model.
namespace Autodesk.Revit.DB;

public class InCanvasControlData
{
    public InCanvasControlData(string imagePath, XYZ position)
    {
        ImagePath = imagePath;
        Position = position;
    }

    public string ImagePath { get; set; }

    public XYZ Position { get; set; }
}

public class TemporaryGraphicsManager
{
    private static readonly Dictionary<Document, TemporaryGraphicsManager> Managers = new();
    private readonly Dictionary<int, (InCanvasControlData Data, ElementId ViewId)> _controls = new();
    private int _next = 1;

    private TemporaryGraphicsManager() { }

    public static TemporaryGraphicsManager GetTemporaryGraphicsManager(Document document)
    {
        if (!Managers.TryGetValue(document, out var manager)) Managers[document] = manager = new TemporaryGraphicsManager();
        return manager;
    }

    public int AddControl(InCanvasControlData data, ElementId viewId)
    {
        if (!System.IO.File.Exists(data.ImagePath)) throw new Exceptions.ArgumentException("The image file does not exist.");
        _controls[_next] = (data, viewId);
        return _next++;
    }

    public void RemoveControl(int index)
    {
        if (!_controls.Remove(index)) throw new Exceptions.ArgumentException("No control has this index.");
    }

    internal int Count => _controls.Count;
}
