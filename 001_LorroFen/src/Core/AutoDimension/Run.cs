/*
 * Describes a straight run of curves in its own coordinates: t along Dir, from T0 to T1, at normal
 * coordinate C.
 */
using System.Collections.Generic;

namespace LorroFen.Core.AutoDimension
{
    public sealed class Run
    {
        public int Index { get; set; }                        // tie-break key
        public List<SceneCurve> Curves { get; } = new List<SceneCurve>();
        public CurveKind Kind { get; set; }
        public MeasureMode Mode { get; set; }
        public Vec2 Dir { get; set; }
        public Vec2 Normal { get; set; }
        public double C { get; set; }                         // normal coordinate of the run
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Width { get; set; }
        public List<double> Joints { get; } = new List<double>();
        public bool InScope { get; set; }
        public bool FreeAtT0 { get; set; }
        public bool FreeAtT1 { get; set; }

        public double Length => T1 - T0;

        /// <summary>
        /// With Dir (1,0), Normal (0,1) and C = 5, t = 3 maps to (3,5).
        /// </summary>
        public Vec2 PointAt(double t) => Dir * t + Normal * C;  // plan point at a segment coordinate

        /// <summary>The curve nearest this segment coordinate along the run.</summary>
        public SceneCurve CurveAt(double t)
        {
            SceneCurve best = null;
            double bd = double.MaxValue;
            foreach (var sc in Curves)
            {
                double p = Vec2.Dot(sc.A, Dir), q = Vec2.Dot(sc.B, Dir);
                double lo = System.Math.Min(p, q), hi = System.Math.Max(p, q);
                // The distance is how far t lies outside the curve's span projected on Dir, and
                // zero inside it.
                double d = t < lo ? lo - t : t > hi ? t - hi : 0;
                // The strict comparison keeps the earlier curve on ties: spans 0..4 and 6..9 with
                // t = 5 both give 1, so the first wins. With no curves the result is null.
                if (d < bd) { bd = d; best = sc; }
            }
            return best;
        }

        public override string ToString()
            => $"Run#{Index} {Kind} C={C:0} [{T0:0}..{T1:0}] n={Curves.Count}";
    }
}
