using System.Collections.Generic;

using Autodesk.Revit.DB;

using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;

namespace LorroFen.Services.RoomElevations
{
    public interface ISheetLayoutService
    {
        /// <summary>
        /// Places the room's views on a sheet; null when nothing is placed (problems go to the report).
        /// </summary>
        SheetPlacementResult? PlaceRoom(Document doc, RoomElevationData room, IReadOnlyList<SectionResult> sections,
                                        SheetOptions options, AnnotationOptions annotationOptions, ElevationReport report);

        /// <summary>Moves the viewports so their crop boxes sit at the planned centres.</summary>
        void AlignToCrops(Document doc, SheetPlacementResult placement);
    }
}
