// Stand-in for the Revit API (RevitAPI.dll): whether a document is still open.
namespace Autodesk.Revit.DB;

public partial class Document
{
    /// <summary>False once the document is closed.</summary>
    public bool IsValidObject => !Closed;

    internal bool Closed { get; set; }
}
