/*
 * Holds the switches and defaults that decide which annotations are placed on the elevation views,
 * and which text and line styles they use.
 */
namespace LorroFen.Core.RoomElevations.Revit
{
    using Autodesk.Revit.DB;

    // What the plugin adds to each elevation view.
    public sealed class AnnotationOptions
    {
        public bool ShowViewBreakLines { get; set; } = false;
        public bool PlaceCornerTags { get; set; } = true;
        public ElementId CornerTagTextTypeId { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// Ten millimetres expressed in feet, since one foot is 304.8 mm, giving about 0.0328 ft.
        /// </summary>
        public double TagOffsetFt { get; set; } = 10.0 / 304.8;
        public bool PlaceDetailLines { get; set; } = true;
        public ElementId DetailLineStyleId { get; set; } = ElementId.InvalidElementId;
        public bool PlaceFoldLines { get; set; } = true;
        public bool ShowViewCornerNumbers { get; set; } = true;

    }
}
