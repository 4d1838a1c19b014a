/*
 * Builds a small Revit document for the marking tests. The constructor creates a level at
 * elevation 0 and a floor plan on it, and the helpers add pipes, rectangular ducts, grids and
 * walls, each inside its own committed transaction. Sizes are given in millimetres and divided by
 * Mm, because the API takes feet. Pipe and RectDuct always work on Doc through Edit. Grid and Wall
 * open a transaction on whichever document they are given, so they can also build a second model
 * that is later linked.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace LorroFen.Tests.Marking;

/// <summary>A plan view with MEP curves and grids, built through the host calls the add-in uses.</summary>
internal sealed class MarkingModel
{
    /// <summary>
    /// Millimetres per foot: a 50 mm diameter becomes 50 / 304.8 ≈ 0.164 ft.
    /// </summary>
    public const double Mm = 304.8;

    public Document Doc { get; } = new();
    public Level Level { get; }
    public ViewPlan Plan { get; }

    public MarkingModel()
    {
        using var t = new Transaction(Doc, "model");
        t.Start();
        Level = Level.Create(Doc, 0);
        Plan = ViewPlan.Create(Doc, ViewFamilyType.Make(Doc, "Floor Plan", ViewFamily.FloorPlan).Id, Level.Id);
        t.Commit();
    }

    public void Edit(Action change)
    {
        using var t = new Transaction(Doc, "edit");
        t.Start();
        change();
        t.Commit();
    }

    public Pipe Pipe(double x0, double y0, double x1, double y1, double diameterMm = 50)
    {
        Pipe pipe = null!;
        Edit(() =>
        {
            // The first pipe type in the document is reused, and "Steel" is made only when there
            // is none, so every pipe in a model shares one type.
            var type = Doc.Elements.OfType<PipeType>().FirstOrDefault() ?? ElementType.Make<PipeType>(Doc, "Steel");
            // Pipes run at z = 1 ft and ducts at z = 2 ft.
            pipe = Autodesk.Revit.DB.Plumbing.Pipe.Create(Doc, ElementId.InvalidElementId, type.Id, Level.Id, new XYZ(x0, y0, 1), new XYZ(x1, y1, 1));
            pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameterMm / Mm);
        });
        return pipe;
    }

    public Duct RectDuct(double x0, double y0, double x1, double y1, double widthMm, double heightMm = 200)
    {
        Duct duct = null!;
        Edit(() =>
        {
            var type = Doc.Elements.OfType<DuctType>().FirstOrDefault() ?? ElementType.Make<DuctType>(Doc, "Rect");
            // The shape is set on every call, including on a reused type.
            type.Shape = ConnectorProfileType.Rectangular;
            duct = Duct.Create(Doc, ElementId.InvalidElementId, type.Id, Level.Id, new XYZ(x0, y0, 2), new XYZ(x1, y1, 2));
            duct.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM).Set(widthMm / Mm);
            duct.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM).Set(heightMm / Mm);
        });
        return duct;
    }

    public Grid Grid(Document doc, double x0, double y0, double x1, double y1)
    {
        Grid grid = null!;
        // This uses its own transaction rather than Edit, because Edit is bound to Doc and the
        // grid may belong to another document.
        using var t = new Transaction(doc, "grid");
        t.Start();
        grid = Autodesk.Revit.DB.Grid.Create(doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)));
        t.Commit();
        return grid;
    }

    /// <summary>A wall 10 ft high on the first level of the document (a new one in another model).</summary>
    public Wall Wall(Document doc, double x0, double y0, double x1, double y1, double widthMm)
    {
        using var t = new Transaction(doc, "wall");
        t.Start();
        // A document other than Doc gets a new level at 0 on every call.
        var level = doc == Doc ? Level : Level.Create(doc, 0);
        var wall = Autodesk.Revit.DB.Wall.Make(doc, Line.CreateBound(new XYZ(x0, y0, 0), new XYZ(x1, y1, 0)), level, widthMm / Mm, 10);
        t.Commit();
        return wall;
    }
}
