/*
 * Formats an elevation report into a single string.
 */
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Services.RoomElevations
{
    public interface IReportService
    {
        string Format(ElevationReport report);
    }
}
