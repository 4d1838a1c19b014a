// Stand-in for the Revit API (RevitAPI.dll): external file references and Copy/Monitor of elements.
namespace Autodesk.Revit.DB;

public partial class Element
{
    /// <summary>True when the element stands for an external file (a linked model or CAD file).</summary>
    internal bool ExternalFile { get; set; }

    /// <summary>True when the element monitors an element of a linked model (Copy/Monitor).</summary>
    internal bool MonitorsLinkElement { get; set; }

    public bool IsExternalFileReference() => ExternalFile || this is RevitLinkType;

    public bool IsMonitoringLinkElement() => MonitorsLinkElement;
}
