using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.AutoDimension;

namespace LorroFen.Services.MEP.AutoDimension
{
    /// <summary>Axis-aligned plan bounding box in (feet, feet).</summary>
    internal readonly struct PlanBox
    {
        public readonly double MinX, MinY, MaxX, MaxY;
        public PlanBox(double minX, double minY, double maxX, double maxY) { MinX = minX; MinY = minY; MaxX = maxX; MaxY = maxY; }

        /// <summary>
        /// Comparisons are inclusive, so boxes that only share an edge or a corner count as
        /// intersecting.
        /// </summary>
        public bool Intersects(PlanBox o) => o.MinX <= MaxX && o.MaxX >= MinX && o.MinY <= MaxY && o.MaxY >= MinY;

        public bool Contains(Vec2 p) => p.X >= MinX && p.X <= MaxX && p.Y >= MinY && p.Y <= MaxY;

        /// <summary>Liang-Barsky: does segment a→b cross (or touch) this box?</summary>
        public bool Touches(Vec2 a, Vec2 b)
        {
            // An endpoint inside the box counts as a hit, so the clipping loop only has to handle
            // segments with both ends outside.
            if (Contains(a) || Contains(b)) return true;
            double t0 = 0, t1 = 1, dx = b.X - a.X, dy = b.Y - a.Y;
            foreach (var (p, q) in new[] { (-dx, a.X - MinX), (dx, MaxX - a.X), (-dy, a.Y - MinY), (dy, MaxY - a.Y) })
            {
                // A zero direction component means the segment runs parallel to this edge, so it
                // misses entirely when the start point lies outside that edge; dividing would give
                // infinity.
                if (Math.Abs(p) < 1e-12) { if (q < 0) return false; continue; }
                double t = q / p;
                // Where p is negative the segment is entering across this edge, which raises the
                // entry parameter; otherwise it is leaving, which lowers the exit parameter. Once
                // entry passes exit, no part of the segment lies inside.
                if (p < 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
                if (t0 > t1) return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Estimates the size of dimension text from a dimension type: text height, widest digit,
    /// per-digit widths, text offset and line extension, all in mm scaled by the view scale.
    /// </summary>
    internal static class DimTextMetrics
    {
        const double Mm = 304.8; // feet → mm
        const double FallbackRatio = 0.777; // digit width per text height when the font can't be read

        /// <summary>Digit advance widths of the font as a fraction of its caps height.
        /// Digits that can't be read keep the fallback ratio.</summary>
        static double[] DigitRatios(string font)
        {
            var r = Enumerable.Repeat(FallbackRatio, 10).ToArray();
            try
            {
                // Ratios are taken against caps height because the type's text size is treated as
                // a caps height.
                if (!new System.Windows.Media.Typeface(font).TryGetGlyphTypeface(out var gt) || gt.CapsHeight <= 0) return r;
                for (int c = 0; c < 10; c++)
                    if (gt.CharacterToGlyphMap.TryGetValue('0' + c, out var gl) && gt.AdvanceWidths[gl] > 0)
                        r[c] = gt.AdvanceWidths[gl] / gt.CapsHeight;
            }
            catch { /* no WPF font provider in this session → constant */ }
            return r;
        }

        static double? Feet(Element e, BuiltInParameter p) => e.get_Parameter(p) is Parameter par && par.HasValue && par.StorageType == StorageType.Double ? par.AsDouble() : (double?)null;

        public static DimTextStyle Style(Document doc, View view, DimensionType type)
        {
            type ??= doc.GetElement(doc.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType)) as DimensionType;
            // A scale below 1 is clamped to 1, so sizes never collapse to zero or turn negative.
            int k = Math.Max(1, view.Scale); // view scale factor (1:50 → ×50)
            if (type == null) return new DimTextStyle { Height = 2.5 * k, CharWidth = 2.5 * FallbackRatio * k, Gap = 1.0 * k, WitnessExtension = 2.0 * k };

            // Values are stored in feet, so a 2.5 mm text on a 1:100 view becomes 2.5 × 100 = 250
            // mm of model size.
            double h = (Feet(type, BuiltInParameter.TEXT_SIZE) ?? 2.5 / Mm) * Mm * k; // text height, mm
            double gap = (Feet(type, BuiltInParameter.TEXT_DIST_TO_LINE) ?? 1.0 / Mm) * Mm * k; // text offset from the dimension line, mm
            double witness = (Feet(type, BuiltInParameter.DIM_LINE_EXTENSION) ?? 2.0 / Mm) * Mm * k; // line extension, mm
            double widthScale = type.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.AsDouble() ?? 1.0;
            // A zero or negative width factor would zero or flip every width, so it falls back to
            // 1.
            if (widthScale <= 0) widthScale = 1.0;
            string font = type.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString() ?? "Arial";
            double[] d = DigitRatios(font);
            return new DimTextStyle
            {
                Height = h,
                CharWidth = d.Max() * h * widthScale,
                DigitWidths = d.Select(r => r * h * widthScale).ToList(),
                Gap = gap,
                WitnessExtension = witness,
            };
        }
    }

    /// <summary>Data origin of the grids a grid-dimension view sets out.</summary>
    public sealed class GridSourceInfo
    {
        public string Key = string.Empty, Title = string.Empty;
        public int Grids;
    }

    /// <summary>Result of "use model's grids": per-view rebind to same-named (else origin) grids.</summary>
    public sealed class GridRebindReport
    {
        public int Checked, Rebound;
        public List<ElementId> Attention = new List<ElementId>();
        public List<string> Notes = new List<string>();
    }
}
