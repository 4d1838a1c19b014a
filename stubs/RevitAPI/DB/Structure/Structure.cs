// Stand-in for the Revit API (RevitAPI.dll): the structural usage of a placed family instance.
namespace Autodesk.Revit.DB.Structure;

public enum StructuralType
{
    NonStructural,
    Beam,
    Brace,
    Column,
    Footing,
    UnknownFraming,
}
