// Stand-in for the Revit API (RevitAPI.dll): creating dimensions in a view.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Creation;

public partial class Document
{
    public Dimension NewDimension(View view, Line line, ReferenceArray references) =>
        NewDimension(view, line, references, null);

    /// <summary>
    /// A dimension in the view along the line; it needs two references or more, each of which must
    /// lie somewhere the dimension can measure to.
    /// </summary>
    public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
    {
        if (view == null || view.Document != _document) throw new Autodesk.Revit.Exceptions.ArgumentException("The view is not of this document.");
        if (references == null || references.Size < 2) throw new Autodesk.Revit.Exceptions.ArgumentException("A dimension needs at least two references.");
        var copy = new ReferenceArray();
        foreach (Reference r in references)
        {
            if (r.Point == null) throw new Autodesk.Revit.Exceptions.ArgumentException("A reference is not valid for a dimension.");
            copy.Append(r);
        }
        var dimension = new Dimension(Line.CreateBound(line.Origin, line.Origin + line.Direction), copy) { OwnerViewId = view.Id };
        var typeId = dimensionType?.Id ?? _document.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType);
        dimension.SetTypeId(typeId);
        _document.AddElement(dimension);
        dimension.AddParameter("Comments", StorageType.String, null, false, BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
        dimension.AddParameter("Value Orientation", StorageType.Integer, 0, false, BuiltInParameter.LINEAR_DIM_VALUE_ORIENTATION);
        return dimension;
    }
}
