/*
 * Labels the given section views using annotation options, a both-sides flag and section offsets,
 * with the elevation report passed along.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;

using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;

namespace LorroFen.Services.RoomElevations
{
    public interface ISectionLabelService
    {
        void LabelViews(Document doc, IReadOnlyList<SectionResult> sections,
                        AnnotationOptions options, bool bothSides, SectionOffsets sectionOffsets,
                        ElevationReport report);
    }
}
