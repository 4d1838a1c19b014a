/*
 * Draws a scene, and optionally a plan, as SVG markup. Render sets the extents from the endpoints
 * of in-scope curves, falling back to all curves, then to the references, then to the origin, and
 * pads them by 3000. It then draws annotation boxes, references clipped to those extents, and
 * curves and risers. When a result is given, it adds each dimension line with its ticks and either
 * its planned texts or spacing labels worked out from the target offsets, then dashed red lines
 * for curves that found no reference.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LorroFen.Core.AutoDimension
{
    /// <summary>
    /// Renders a prepared scene and its dimension plan as a standalone SVG, so the plan can
    /// be inspected, diffed and shared without opening Revit. Coordinates are scaled by 0.05
    /// with the Y axis flipped.
    /// </summary>
    public static class DimSceneSvg
    {
        public static string Render(DimScene scene, DimPlanResult result)
        {
            const double K = 0.05;

            // Extents come from endpoints only, so curve widths and risers' circles can reach into
            // the padding.
            var inScope = scene.Curves.Where(c => c.InScope).SelectMany(c => new[] { c.A, c.B }).ToList();
            if (inScope.Count == 0) inScope = scene.Curves.SelectMany(c => new[] { c.A, c.B }).ToList();
            if (inScope.Count == 0) inScope = scene.Refs.SelectMany(r => new[] { r.A, r.B }).ToList();
            if (inScope.Count == 0) inScope.Add(new Vec2(0, 0));
            // Endpoints spanning x 0 to 10000 give minX -3000 and maxX 13000, an image width of
            // 16000 * 0.05 = 800.
            double minX = inScope.Min(p => p.X) - 3000;
            double maxX = inScope.Max(p => p.X) + 3000;
            double minY = inScope.Min(p => p.Y) - 3000;
            double maxY = inScope.Max(p => p.Y) + 3000;
            double width = (maxX - minX) * K;
            double height = (maxY - minY) * K;

            // X puts minX at the left edge; Y counts down from maxY because SVG y grows downward.
            // Both round to one decimal.
            string X(double v) => ((v - minX) * K).ToString("0.#", CultureInfo.InvariantCulture);
            string Y(double v) => ((maxY - v) * K).ToString("0.#", CultureInfo.InvariantCulture);
            string S(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

            var sb = new StringBuilder();
            sb.Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{S(width)}\" height=\"{S(height)}\" viewBox=\"0 0 {S(width)} {S(height)}\">");
            sb.Append("<rect width=\"100%\" height=\"100%\" fill=\"#fff\"/>");

            foreach (var box in scene.Annotations)
            {
                // The top-left corner in image space is (Min.X, Max.Y) because Y is flipped.
                sb.Append($"<rect x=\"{X(box.Min.X)}\" y=\"{Y(box.Max.Y)}\" width=\"{S((box.Max.X - box.Min.X) * K)}\" height=\"{S((box.Max.Y - box.Min.Y) * K)}\" fill=\"#f1f1f1\" stroke=\"#c8c8c8\" stroke-width=\"0.5\"/>");
            }

            foreach (var r in scene.Refs)
            {
                // clip to the drawing area
                var (a, b) = Clip(r, minX, minY, maxX, maxY);
                // Grid references are drawn dash-dot and lighter; every other kind is solid.
                string style = r.Kind == RefKind.Grid
                    ? "stroke=\"#999\" stroke-dasharray=\"12 3 2 3\" stroke-width=\"0.6\"" : "stroke=\"#777\" stroke-width=\"1\"";
                sb.Append($"<line x1=\"{X(a.X)}\" y1=\"{Y(a.Y)}\" x2=\"{X(b.X)}\" y2=\"{Y(b.Y)}\" {style}/>");
            }

            foreach (var c in scene.Curves)
            {
                string stroke = c.Kind == CurveKind.Pipe ? "#C0392B" : (c.Kind == CurveKind.Duct ? "#6A4FB3" : "#9A6B00");
                // Being out of scope overrides the kind colour.
                if (!c.InScope) stroke = "#bbb";
                if (c.IsRiser)
                    sb.Append($"<circle cx=\"{X(c.A.X)}\" cy=\"{Y(c.A.Y)}\" r=\"{S(Math.Max(2, c.Width * K / 2))}\" fill=\"none\" stroke=\"{stroke}\"/>");
                else
                    sb.Append($"<line x1=\"{X(c.A.X)}\" y1=\"{Y(c.A.Y)}\" x2=\"{X(c.B.X)}\" y2=\"{Y(c.B.Y)}\" stroke=\"{stroke}\" stroke-opacity=\"0.6\" stroke-width=\"{S(Math.Max(1, c.Width * K))}\"/>");
            }

            if (result != null)
            {
                foreach (var d in result.Dimensions)
                {
                    // Each dimension needs at least one target, since Min and Max throw on an
                    // empty sequence.
                    double lo = d.Targets.Min(t => t.Offset), hi = d.Targets.Max(t => t.Offset);
                    // The station is read as a coordinate along dir, and the dimension line runs
                    // along Normal.
                    var dir = d.Normal.Perp();
                    double station = Vec2.Dot(d.Station, dir);
                    // Builds a point whose dir component is the station's and whose Normal
                    // component is off.
                    Vec2 At(double off) => dir * station + d.Normal * off;
                    var loP = At(lo); var hiP = At(hi);
                    sb.Append($"<line x1=\"{X(loP.X)}\" y1=\"{Y(loP.Y)}\" x2=\"{X(hiP.X)}\" y2=\"{Y(hiP.Y)}\" stroke=\"#0E639C\" stroke-width=\"0.8\"/>");
                    foreach (var t in d.Targets)
                    {
                        var at = At(t.Offset);
                        // When Normal and dir are perpendicular unit vectors, this is a 45-degree
                        // tick extending 60 units each way from the target.
                        var e = (d.Normal + dir) * (60 / Math.Sqrt(2));
                        sb.Append($"<line x1=\"{X(at.X - e.X)}\" y1=\"{Y(at.Y - e.Y)}\" x2=\"{X(at.X + e.X)}\" y2=\"{Y(at.Y + e.Y)}\" stroke=\"#0E639C\" stroke-width=\"1.2\"/>");
                    }
                    // Planned texts replace the computed labels; continue skips the fallback
                    // below.
                    if (d.Texts.Count > 0)
                    {
                        foreach (var t in d.Texts) sb.Append(Text(t, X, Y));
                        continue;
                    }
                    var ordered = d.Targets.OrderBy(t => t.Offset).ToList();
                    for (int i = 1; i < ordered.Count; i++)
                    {
                        // Labels give the gap between consecutive sorted offsets, shifted 120
                        // along dir: offsets 0, 250 and 1000 give labels 250 and 750.
                        var mid = At((ordered[i - 1].Offset + ordered[i].Offset) / 2) + dir * 120;
                        string label = (ordered[i].Offset - ordered[i - 1].Offset).ToString("0", CultureInfo.InvariantCulture);
                        sb.Append($"<text x=\"{X(mid.X)}\" y=\"{Y(mid.Y)}\" font-size=\"7\" font-family=\"Arial\" fill=\"#0E639C\">{label}</text>");
                    }
                }
                // Ids with no matching curve are skipped.
                foreach (var id in result.NoReference)
                {
                    var c = scene.Curves.FirstOrDefault(x => x.Id == id);
                    if (c == null) continue;
                    sb.Append($"<line x1=\"{X(c.A.X)}\" y1=\"{Y(c.A.Y)}\" x2=\"{X(c.B.X)}\" y2=\"{Y(c.B.Y)}\" stroke=\"#B3261E\" stroke-dasharray=\"4 3\" stroke-width=\"2\"/>");
                }
            }
            sb.Append("</svg>");
            return sb.ToString();
        }

        /// <summary>
        /// The part of the reference segment inside the drawing box (Liang-Barsky), so a
        /// far-away line cannot stretch the extents of the image.
        /// </summary>
        private static (Vec2, Vec2) Clip(SceneRef r, double minX, double minY, double maxX, double maxY)
        {
            double t0 = 0, t1 = 1;
            double dx = r.B.X - r.A.X, dy = r.B.Y - r.A.Y;
            // Each pair is one side of the box: p is how fast the parameter moves toward that
            // side, and q is the slack A has inside it.
            foreach (var (p, q) in new[] { (-dx, r.A.X - minX), (dx, maxX - r.A.X), (-dy, r.A.Y - minY), (dy, maxY - r.A.Y) })
            {
                // Parallel to a side: if A lies outside it, the whole segment does, and a
                // zero-length segment at A is returned.
                if (Math.Abs(p) < 1e-12) { if (q < 0) return (r.A, r.A); continue; }
                double t = q / p;
                // Sides being entered (p < 0) raise t0, and sides being left lower t1. For A
                // (-10,0), B (10,0) and a box spanning x 0 to 5, t0 = 0.5 and t1 = 0.75, giving
                // (0,0) to (5,0).
                if (p < 0) t0 = Math.Max(t0, t); else t1 = Math.Min(t1, t);
            }
            // No overlap leaves a zero-length line at A.
            if (t0 > t1) return (r.A, r.A);
            return (new Vec2(r.A.X + dx * t0, r.A.Y + dy * t0), new Vec2(r.A.X + dx * t1, r.A.Y + dy * t1));
        }

        /// <summary>
        /// A placed value rotated to follow <see cref="PlannedText.Reading"/>, with a leader
        /// line from the dimension line when the placer moved the text off its default place.
        /// </summary>
        private static string Text(PlannedText t, Func<double, string> X, Func<double, string> Y)
        {
            // Texts that overlap something are drawn red.
            string stroke = t.Overlaps > 0 ? "#B3261E" : "#0E639C";
            // The angle is negated because image y runs opposite to plan y.
            double angle = -Math.Atan2(t.Reading.Y, t.Reading.X) * 180 / Math.PI;
            // The same 0.05 scale as Render's K, repeated here.
            double w = t.Width * 0.05, h = t.Height * 0.05;
            var sb = new StringBuilder();
            if (t.Moved)
            {
                var n = t.Reading.Perp();
                // r is how far the centre lies from Mid along the reading direction, and side
                // picks the end of the text nearest Mid.
                double r = Vec2.Dot(t.Center - t.Mid, t.Reading);
                int side = r >= 0 ? 1 : -1;
                // A drift across the reading direction of more than 1 makes a broken leader: a
                // line from Mid to the near corner of the text's lower edge, then along that edge
                // to the far end.
                double drift = Vec2.Dot(t.Center - t.Default, n);
                // How far the default place sits across from Mid beyond half the text height,
                // floored at 0; a broken leader's edge line is pushed this much further down.
                double breaker = Math.Max(0, Vec2.Dot(t.Default - t.Mid, n) - t.Height / 2);
                var edge = t.Center - n * (t.Height / 2 + (Math.Abs(drift) > 1 ? breaker : 0));
                var hook = edge - t.Reading * (side * t.Width / 2);
                // The point on the reading line through Mid level with the text's near end, used
                // as the end of an unbroken leader.
                var from = t.Mid + t.Reading * (r - side * t.Width / 2);
                bool broken = Math.Abs(drift) > 1;
                sb.Append($"<line x1=\"{X(t.Mid.X)}\" y1=\"{Y(t.Mid.Y)}\" x2=\"{X((broken ? hook : from).X)}\" y2=\"{Y((broken ? hook : from).Y)}\" stroke=\"{stroke}\" stroke-width=\"0.5\"/>");
                if (broken)
                {
                    var until = edge + t.Reading * (side * t.Width / 2);
                    sb.Append($"<line x1=\"{X(hook.X)}\" y1=\"{Y(hook.Y)}\" x2=\"{X(until.X)}\" y2=\"{Y(until.Y)}\" stroke=\"{stroke}\" stroke-width=\"0.5\"/>");
                }
            }
            // Translating before rotating centres both the box and the value on the origin of the
            // group.
            sb.Append($"<g transform=\"translate({X(t.Center.X)} {Y(t.Center.Y)}) rotate({S(angle)})\">");
            sb.Append($"<rect x=\"{S(-w / 2)}\" y=\"{S(-h / 2)}\" width=\"{S(w)}\" height=\"{S(h)}\" fill=\"none\" stroke=\"{stroke}\" stroke-opacity=\"0.35\" stroke-width=\"0.3\"/>");
            // the text body is about 71.6% of its font size
            sb.Append($"<text x=\"0\" y=\"{S(h / 2)}\" font-size=\"{S(h / 0.716)}\" font-family=\"Arial\" text-anchor=\"middle\" fill=\"{stroke}\">{t.Value}</text>");
            sb.Append("</g>");
            return sb.ToString();
        }

        /// <summary>Formats a number with up to two decimals in the invariant culture.</summary>
        internal static string S(double v)
        {
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
