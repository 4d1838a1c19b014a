using Autodesk.Revit.DB;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Revit
{
    /// <summary>
    /// Грань контура помещения в координатах модели.
    /// </summary>
    public sealed class RoomFace
    {
        /// <summary>
        /// Unnumbered faces carry no meaningful FaceNumber; numbering assigns consecutive numbers
        /// only to faces with no skip reason.
        /// </summary>
        public int FaceNumber { get; set; }

        /// <summary>Начало и конец грани.</summary>
        public XYZ P0 { get; set; } = XYZ.Zero;
        public XYZ P1 { get; set; } = XYZ.Zero;

        /// <summary>Направление вправо вдоль грани.</summary>
        public XYZ RightDir { get; set; } = XYZ.BasisX;

        /// <summary>Нормаль внутрь помещения.</summary>
        public XYZ InwardNormal { get; set; } = XYZ.BasisY;

        public double BottomZ { get; set; }
        public double TopZ { get; set; }
        public double Length { get; set; }
        /// <summary>
        /// Negative when TopZ is below BottomZ; nothing here keeps the two in order.
        /// </summary>
        public double Height => TopZ - BottomZ;

        /// <summary>Середина грани.</summary>
        public XYZ Midpoint => (P0 + P1) * 0.5;

        /// <summary>
        /// InvalidElementId when no bounding element was recorded; BoundingDoc then may stay null.
        /// </summary>
        public ElementId BoundingElementId { get; set; } = ElementId.InvalidElementId;
        public Document? BoundingDoc { get; set; }
        public bool FromLink { get; set; }
        public bool IsArcChord { get; set; }

        /// <summary>Индекс кольца контура.</summary>
        public int LoopIndex { get; set; }

        /// <summary>Номер следующей грани кольца.</summary>
        public int NextFaceNumber { get; set; }

        /// <summary>
        /// Any value other than None means no elevation is made for this face.
        /// </summary>
        public SkipReason Skip { get; set; } = SkipReason.None;
    }
}
