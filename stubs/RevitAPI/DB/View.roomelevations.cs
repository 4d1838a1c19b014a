// Stand-in for the Revit API (RevitAPI.dll): section views made from a section box, unique view names,
// annotation hiding and the model-to-projection frame of a view (its crop box frame).
namespace Autodesk.Revit.DB;

public partial class View
{
    private bool _annotationsHidden;

    public bool AreAnnotationCategoriesHidden
    {
        get => _annotationsHidden;
        set => Change(_annotationsHidden, value, v => _annotationsHidden = v);
    }

    /// <summary>View names are unique among the views of a document that are not sheets.</summary>
    public override string Name
    {
        get => base.Name;
        set
        {
            if (this is not ViewSheet && Document != null
                && Document.Elements.OfType<View>().Any(v => v != this && v is not ViewSheet && v.Name == value))
                throw new Exceptions.ArgumentException("The name is already in use by another view.");
            base.Name = value;
        }
    }

    /// <summary>One frame: model coordinates into the view's own (the inverse of its crop box frame).</summary>
    public IList<TransformWithBoundary> GetModelToProjectionTransforms() =>
        new List<TransformWithBoundary> { new(CropBox.Transform.Inverse) };
}

public partial class ViewSection
{
    /// <summary>A section whose crop box is the given box: X right, Y up, Z towards the viewer.</summary>
    public static ViewSection CreateSection(Document document, ElementId viewFamilyTypeId, BoundingBoxXYZ sectionBox)
    {
        if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.Section })
            throw new Exceptions.ArgumentException("The type is not a section view family type.");
        var t = sectionBox.Transform;
        if (sectionBox.Max.X - sectionBox.Min.X < 1e-6 || sectionBox.Max.Y - sectionBox.Min.Y < 1e-6)
            throw new Exceptions.ArgumentException("The section box is empty.");
        var view = new ViewSection
        {
            ViewType = ViewType.Section,
            Origin = t.Origin,
            RightDirection = t.BasisX,
            UpDirection = t.BasisY,
            ViewDirection = t.BasisZ,
        };
        view.SetTypeId(viewFamilyTypeId);
        document.AddElement(view);
        view.Name = document.UniqueName("Section ");
        view.CropBox = new BoundingBoxXYZ { Transform = new Transform(t), Min = sectionBox.Min, Max = sectionBox.Max };
        view.CropBoxActive = true;
        return view;
    }
}
