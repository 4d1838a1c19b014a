/*
 * CreateSections builds the sections of one room per call, given the existing view names and a
 * report to fill. FinalizeViews takes the collected section results with the same options and
 * report.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;

using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;

namespace LorroFen.Services.RoomElevations
{
    public interface ISectionFactory
    {
        List<SectionResult> CreateSections(Document doc, RoomElevationData room, SectionOptions options,
                                           ISet<string> existingViewNames, ElevationReport report);

        /// <summary>Segunda pasada sobre las vistas creadas.</summary>
        void FinalizeViews(Document doc, IReadOnlyList<SectionResult> sections,
                           SectionOptions options, ElevationReport report);
    }
}
