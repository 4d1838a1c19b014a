using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace LorroFen.Core.RoomElevations.Revit
{
    /// <summary>Лист развертки, размещенные видовые экраны и желаемые центры их рамок обрезки.</summary>
    public sealed class SheetPlacementResult
    {
        public ViewSheet Sheet { get; set; }
        public List<Viewport> Viewports { get; } = new List<Viewport>();
        public Dictionary<ElementId, XYZ> CropCenters { get; } = new Dictionary<ElementId, XYZ>();
    }
}
