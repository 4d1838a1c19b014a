using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using LorroFen.Core.RoomElevations.Geometry;
using LorroFen.Core.RoomElevations.Models;

namespace LorroFen.Core.RoomElevations.Revit
{
    /// <summary>
    /// Как снимать контур: связи, проемы, короткие грани, дуги, обход и старт, оси плана.
    /// Расстояния — футы. Оси и ManualStart обработчик выставляет перед каждым сбором.
    /// </summary>
    public sealed class BoundaryOptions
    {
        public bool IncludeLinks { get; set; } = true;

        /// <summary>Развертки граней внутренних колец (колонн и шахт внутри помещения).</summary>
        public bool IncludeIslands { get; set; } = true;

        /// <summary>Грани короче порога не разворачиваются.</summary>
        public double MinSegmentLengthFt { get; set; }

        /// <summary>Число хорд дуги по допуску отступа ArcSagFt; иначе ArcSegmentCount.</summary>
        public bool UseArcSag { get; set; } = true;
        public double ArcSagFt { get; set; }
        public int ArcSegmentCount { get; set; } = 8;

        public bool Clockwise { get; set; } = true;
        public StartCornerRule StartRule { get; set; }

        /// <summary>Правое и верхнее направления плана (в координатах хоста).</summary>
        public Vec2 ViewRight { get; set; } = new Vec2(1, 0);
        public Vec2 ViewUp { get; set; } = new Vec2(0, 1);

        /// <summary>Свое начало помещения в его собственных координатах; null — не задано.</summary>
        public Func<Room, RevitLinkInstance, Vec2?> ManualStart { get; set; }
    }
}
