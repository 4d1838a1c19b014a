/*
 * Pairs a room face with the section view made for it, the view's name and its crop size.
 */
using Autodesk.Revit.DB;

namespace LorroFen.Core.RoomElevations.Revit
{
    /// <summary>Результат создания развертки для грани.</summary>
    public sealed class SectionResult
    {
        /// <summary>
        /// null! means these must be set before the result is read.
        /// </summary>
        public RoomFace Face { get; set; } = null!;
        public ViewSection View { get; set; } = null!;
        public string Name { get; set; } = string.Empty;

        /// <summary>Габарит crop-бокса, футы.</summary>
        public double CropWidthFt { get; set; }
        public double CropHeightFt { get; set; }
    }
}
