/*
 * Holds the planner's user settings and a plan-space rectangle with an overlap test. DimSettings
 * decides for each curve whether it is measured to its axis or to an edge, whether its kind is
 * enabled and whether its type is excluded by a kind|type key. Its remaining properties are
 * tunable distances, counts and tolerances with defaults. PlanRect stores an oriented rectangle
 * and precomputes its axis-aligned bounds in the constructor, so Intersects can reject distant
 * pairs before running the full axis test.
 */
using System;
using System.Collections.Generic;

namespace LorroFen.Core.AutoDimension
{
    public sealed class DimSettings
    {
        public bool Pipes { get; set; } = true;
        public bool Ducts { get; set; } = true;
        public bool Trays { get; set; } = true;
        public MeasureMode RectDuctMode { get; set; } = MeasureMode.Edge;
        public MeasureMode TrayMode { get; set; } = MeasureMode.Edge;
        public EdgeSide Edge { get; set; }
        public RefPriority Priority { get; set; }

        public MeasureMode ModeOf(SceneCurve c)
        {
            // Round curves are measured to the axis whatever their kind, so RectDuctMode and
            // TrayMode only affect non-round ducts and trays.
            if (c.Shape == CurveShape.Round) return MeasureMode.Axis;
            switch (c.Kind)
            {
                case CurveKind.Pipe: return MeasureMode.Axis;
                case CurveKind.Duct: return RectDuctMode;
                // Any kind other than Pipe or Duct falls to the tray setting, here and in Enabled.
                default: return TrayMode;
            }
        }

        /// <summary>Key of a curve type: the element kind combined with the name of its type.</summary>
        public static string TypeKey(CurveKind kind, string typeName) => $"{kind}|{typeName}";

        /// <summary>
        /// Contains compares whole strings, so entries must be built with TypeKey; when the list is
        /// empty, no key is built at all.
        /// </summary>
        public bool Excluded(SceneCurve c) => ExcludedTypes.Count > 0 && ExcludedTypes.Contains(TypeKey(c.Kind, c.TypeName));
        public List<string> ExcludedTypes { get; set; } = new List<string>();

        public bool Enabled(CurveKind kind)
        {
            switch (kind)
            {
                case CurveKind.Pipe: return Pipes;
                case CurveKind.Duct: return Ducts;
                default: return Trays;
            }
        }
        public double ChainGap { get; set; } = 1000.0;
        public double MinRunLength { get; set; } = 300.0;
        public double EndOffset { get; set; } = 300.0;
        public double MaxRefDistance { get; set; } = 20000.0;
        public double MinRefGap { get; set; } = 50.0;
        public double OnRefTolerance { get; set; } = 5.0;
        public double LineSpacing { get; set; } = 1000.0;
        public double MinChainStep { get; set; } = 100.0;
        public int MaxChainSize { get; set; } = 5;
        public bool MoveText { get; set; } = true;
        public double AngleTolerance { get; set; } = 1.0;
        public double LineTolerance { get; set; } = 1.0;
    }

    /// <summary>
    /// An oriented rectangle of the plan: its centre, axis and half sizes, together with its
    /// axis-aligned bounds.
    /// </summary>
    public readonly struct PlanRect
    {
        public readonly Vec2 C;
        public readonly Vec2 U;
        public readonly double Hu, Hv, MinX, MinY, MaxX, MaxY;

        public PlanRect(Vec2 c, Vec2 u, double hu, double hv)
        {
            // U is normalized so that Hu is a length along a unit axis and Hv a length along V.
            C = c; U = u.Normalized(); Hu = hu; Hv = hv;
            // exact AABB of an oriented rectangle
            double eu = Math.Abs(U.X) * hu + Math.Abs(U.Y) * hv, ev = Math.Abs(U.Y) * hu + Math.Abs(U.X) * hv;
            // For example, U = (0.6, 0.8), hu = 5 and hv = 2 give eu = 0.6*5 + 0.8*2 = 4.6 and ev
            // = 0.8*5 + 0.6*2 = 5.2.
            MinX = c.X - eu; MaxX = c.X + eu; MinY = c.Y - ev; MaxY = c.Y + ev;
        }

        /// <summary>
        /// An axis-aligned box becomes a rectangle centred on its midpoint, with U = (1,0) and half
        /// its width and height.
        /// </summary>
        public static PlanRect FromBox(SceneBox b) =>
            new PlanRect((b.Min + b.Max) * 0.5, new Vec2(1, 0), (b.Max.X - b.Min.X) / 2, (b.Max.Y - b.Min.Y) / 2);

        /// <summary>
        /// The second axis, along which Hv is measured.
        /// </summary>
        public Vec2 V => U.Perp();

        /// <summary>
        /// Separating axes theorem for rotated rectangles: two of them overlap unless some line
        /// separates them. The bounding-box test first makes the common, disjoint case cheap.
        /// </summary>
        public bool Intersects(PlanRect o)
        {
            // The comparisons are inclusive, so boxes that only touch at an edge are treated as
            // disjoint.
            if (o.MinX >= MaxX || o.MaxX <= MinX || o.MinY >= MaxY || o.MaxY <= MinY) return false;
            foreach (var axis in new[] { U, V, o.U, o.V })
            {
                double apart = Math.Abs(Vec2.Dot(o.C - C, axis));
                double mine = Hu * Math.Abs(Vec2.Dot(U, axis)) + Hv * Math.Abs(Vec2.Dot(V, axis));
                double theirs = o.Hu * Math.Abs(Vec2.Dot(o.U, axis)) + o.Hv * Math.Abs(Vec2.Dot(o.V, axis));
                // The 1e-6 slack makes rectangles that merely touch along an axis count as
                // separated.
                if (apart >= mine + theirs - 1e-6) return false;
            }
            return true;
        }

        /// <summary>The four corners.</summary>
        public Vec2[] Corners()
        {
            var du = U * Hu; var dv = V * Hv;
            return new[] { C - du - dv, C + du - dv, C + du + dv, C - du + dv };
        }
    }
}
