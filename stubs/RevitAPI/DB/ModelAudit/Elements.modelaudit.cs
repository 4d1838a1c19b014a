// Stand-in for the Revit API (RevitAPI.dll): what the model audit reads and fixes beside the base
// elements: materials, group types and placed groups, imported CAD, fitting part types, level parameters of
// MEP curves and family instances (set through the parameter, the element stays in place), monitoring
// of copied levels and grids.
namespace Autodesk.Revit.DB
{
    public partial class Material : Element
    {
        internal Material() { }

        /// <summary>A material of the project, for a test model.</summary>
        internal static Material Make(Document document, string name)
        {
            var material = document.AddElement(new Material(), BuiltInCategory.INVALID);
            material.Name = name;
            return material;
        }
    }

    public partial class GroupType : ElementType
    {
        internal GroupType() { }

        /// <summary>A model group type, for a test model.</summary>
        internal static GroupType Make(Document document, string name)
        {
            var type = document.AddElement(new GroupType(), BuiltInCategory.OST_IOSModelGroups);
            type.Name = name;
            return type;
        }

        /// <summary>Places an instance of the group (an element of the model groups category).</summary>
        internal Element Place()
        {
            var group = new Element();
            group.SetTypeId(Id);
            Document.AddElement(group, BuiltInCategory.OST_IOSModelGroups);
            group.Name = Name;
            return group;
        }
    }

    /// <summary>An imported (IsLinked false) or linked CAD file placed in a view or the model.</summary>
    public partial class MechanicalFitting
    {
        public PartType PartType { get; internal set; } = PartType.Normal;
    }

    public abstract partial class MEPCurve
    {
        /// <summary>The reference level is the curve's start level parameter; setting it keeps the geometry.</summary>
        public override ElementId LevelId
        {
            get => get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
            internal set => LevelParameter(BuiltInParameter.RBS_START_LEVEL_PARAM, "Reference Level").Store(value);
        }
    }

    public partial class FamilyInstance
    {
        /// <summary>The level parameter of a level-based instance; its offset stays as the user sets it.</summary>
        public override ElementId LevelId
        {
            get => get_Parameter(BuiltInParameter.FAMILY_LEVEL_PARAM)?.AsElementId() ?? ElementId.InvalidElementId;
            internal set
            {
                LevelParameter(BuiltInParameter.FAMILY_LEVEL_PARAM, "Level").Store(value);
                if (get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM) == null)
                    AddParameter("Elevation from Level", StorageType.Double, 0.0, false, BuiltInParameter.INSTANCE_ELEVATION_PARAM);
            }
        }
    }

    public partial class Element
    {
        internal Parameter LevelParameter(BuiltInParameter builtIn, string name) =>
            get_Parameter(builtIn) ?? AddParameter(name, StorageType.ElementId, ElementId.InvalidElementId, false, builtIn);
    }
}
