/*
 * Three entry points build elevations for rooms, walls or columns from a UI document and settings,
 * and each returns an ElevationReport.
 */
using System.Collections.Generic;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using LorroFen.Core.RoomElevations.Models;
using LorroFen.Core.RoomElevations.Revit;

namespace LorroFen.Services.RoomElevations
{
    public interface IRoomElevationsRunner
    {
        /// <summary>
        /// Room variant, taking room references instead of the element references used by the wall
        /// and column variants.
        /// </summary>
        ElevationReport Run(UIDocument uidoc, IReadOnlyList<RoomRefItem> rooms, RoomElevationsSettings settings);

        /// <summary>Alzados de muro.</summary>
        ElevationReport RunWalls(UIDocument uidoc, IReadOnlyList<ElementRefItem> walls,
                                 RoomElevationsSettings settings);

        /// <summary>Alzados de pilar.</summary>
        ElevationReport RunColumns(UIDocument uidoc, IReadOnlyList<ElementRefItem> columns,
                                   RoomElevationsSettings settings);
    }
}
