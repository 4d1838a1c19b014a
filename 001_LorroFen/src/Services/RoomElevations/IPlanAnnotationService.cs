using Autodesk.Revit.DB;

using LorroFen.Core.RoomElevations;
using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;

namespace LorroFen.Services.RoomElevations
{
    /// <summary>
    /// Adds this room's annotations to the plan view and records any problems in the report.
    /// </summary>
    public interface IPlanAnnotationService
    {
        /// <summary>
        /// Annotates the plan view for the given room.
        /// </summary>
        void Annotate(Document doc, View planView, RoomElevationData room,
                      AnnotationOptions options, ElevationReport report);
    }
}
