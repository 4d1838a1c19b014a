/*
 * Holds the output of a dimension plan: the planned dimensions, each with a station point, a
 * normal, a reference kind, the curve targets it measures and its placed value texts, plus
 * curve-id lists and counters that sort runs and risers by outcome. Only PlannedText computes
 * anything, deriving its shift and moved flag from its default and placed centres. The SVG
 * renderer in this document reads Dimensions, their Targets and Texts, and NoReference.
 */
using System.Collections.Generic;

namespace LorroFen.Core.AutoDimension
{
    public sealed class PlannedTarget
    {
        public TargetKind Kind { get; set; }
        public long CurveId { get; set; }
        public int Side { get; set; }
        /// <summary>
        /// The renderer draws this target's tick at this coordinate along the dimension's Normal,
        /// and the dimension line spans the smallest to the largest offset.
        /// </summary>
        public double Offset { get; set; }
        public string RefKey { get; set; } = "";
    }

    public sealed class PlannedText
    {
        public string Value { get; set; } = "";
        public int Segment { get; set; }
        public Vec2 Mid { get; set; }
        public Vec2 Default { get; set; }
        public Vec2 Center { get; set; }
        public Vec2 Reading { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public bool Leader { get; set; }
        public int Overlaps { get; set; }
        public Vec2 Shift => Center - Default;
        /// <summary>
        /// The test is strictly greater than 0.5: Default (0,0) and Center (0.3,0.4) give a shift
        /// of length 0.5, which does not count as moved.
        /// </summary>
        public bool Moved => Shift.Length > 0.5;
    }

    public sealed class PlannedDimension
    {
        public Vec2 Station { get; set; }
        public Vec2 Normal { get; set; }
        public RefKind RefKind { get; set; }
        public List<PlannedTarget> Targets { get; set; } = new List<PlannedTarget>();
        public List<PlannedText> Texts { get; set; } = new List<PlannedText>();
        public List<long> CoveredCurves { get; set; } = new List<long>();
        public string RefLabel { get; set; } = "";
    }

    public sealed class DimPlanResult
    {
        public List<PlannedDimension> Dimensions { get; set; } = new List<PlannedDimension>();
        public List<long> AlreadyDimensioned { get; set; } = new List<long>();
        public List<long> NoReference { get; set; } = new List<long>();
        public List<long> Risers { get; set; } = new List<long>();
        public List<long> Short { get; set; } = new List<long>();
        public List<long> Dense { get; set; } = new List<long>();
        public int RunsDimensioned { get; set; }
        public int RunsOnGrid { get; set; }
        public int RisersDimensioned { get; set; }
        public int RisersPositioned { get; set; }
        public int RisersNoReference { get; set; }
        public int RunsAlready { get; set; }
        public int RunsNoReference { get; set; }
        public int RunsShort { get; set; }
        public int RunsDense { get; set; }
        public int RunsExcluded { get; set; }
        public int TextsMoved { get; set; }
        public int TextsOverlapping { get; set; }
    }
}
