// Stand-in for the Revit API (RevitAPI.dll): the document's share of workset display settings.
namespace Autodesk.Revit.DB;

public partial class Document
{
    /// <summary>Worksets hidden on all views by default (their integer ids).</summary>
    internal HashSet<int> HiddenByDefault { get; } = new();
}
