/*
 * Renders a scene, and optionally a layout result, as a standalone SVG string. It first gathers
 * every point it will draw to size the viewBox. It then emits the crop, obstacles, targets and
 * placed tags in that order, so later items paint over earlier ones. Geometry stays in scene
 * coordinates with y up: a group flips y, and the viewBox is set to match. Conflicting placements
 * are drawn red and the rest green.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace LorroFen.Core.AutoTag;

public static class TagSceneSvg
{
    public static string Render(TagScene scene, TagLayoutResult? result = null)
    {
        // The bounds include tag rectangles and leader ends so that placed tags stay inside the
        // view.
        var all = new List<Vec2>();
        foreach (var o in scene.Obstacles) all.AddRange(o.Points);
        foreach (var t in scene.Targets)
        { all.Add(t.Start); all.Add(t.End); all.AddRange(t.Outline); }
        if (result != null)
            foreach (var p in result.Placements)
            {
                all.AddRange(ConvexShape.OrientedRect(p.Center, p.TagWidth / 2, p.TagHeight / 2, p.Angle).Points);
                if (p.LeaderEnd.HasValue) all.Add(p.LeaderEnd.Value);
            }
        if (scene.Crop.HasValue) { all.Add(new Vec2(scene.Crop.Value.MinX, scene.Crop.Value.MinY)); all.Add(new Vec2(scene.Crop.Value.MaxX, scene.Crop.Value.MaxY)); }
        // A 5-unit margin pads the view; with no points at all, a fixed 100 by 100 box is used.
        var box = all.Count > 0 ? Box2.FromPoints(all.ToArray()).Inflate(5) : new Box2(0, 0, 100, 100);

        var sb = new StringBuilder();
        // The group below scales y by -1, so visible y runs from -MaxY to -MinY; that is why the
        // viewBox starts at -box.MaxY.
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" ")
          .Append($"viewBox=\"{F(box.MinX)} {F(-box.MaxY)} {F(box.Width)} {F(box.Height)}\" ")
          .Append("width=\"100%\" style=\"background:#fff\">\n");
        sb.Append("<g transform=\"scale(1,-1)\" stroke-linejoin=\"round\">\n");

        if (scene.Crop.HasValue)
            Polygon(sb, ConvexShape.Rect(scene.Crop.Value).Points, "none", "#bbb", 0.3, "stroke-dasharray=\"2 1\"");

        foreach (var o in scene.Obstacles)
        {
            // Colours depend on the obstacle kind; any other kind gets a green outline and no
            // fill.
            var (fill, stroke) = o.Kind switch
            {
                ObstacleKind.ModelLinear => ("#cfe0f5", "#5b8bc9"),
                ObstacleKind.ModelSolid => ("#e3e3e3", "#888"),
                ObstacleKind.Annotation => ("#f6e7c8", "#c49a3c"),
                ObstacleKind.TagText => ("#d9f0d9", "#4a9a4a"),
                _ => ("none", "#4a9a4a"),
            };
            Polygon(sb, o.Points.ToArray(), fill, stroke, 0.2, null);
        }

        foreach (var t in scene.Targets)
        {
            if (t.Kind == TargetKind.Linear)
                Line(sb, t.Start, t.End, "#1f4f8f", 0.25, "stroke-dasharray=\"1.5 0.8\"");
            else if (t.Outline.Count > 0)
                Polygon(sb, t.Outline.ToArray(), "none", "#1f4f8f", 0.25, "stroke-dasharray=\"1.5 0.8\"");
        }

        if (result != null)
        {
            // Maps element id to text, turning line breaks into spaces because an SVG text element
            // draws a single line. A later target with the same id overwrites an earlier one.
            var texts = new Dictionary<long, string>();
            foreach (var t in scene.Targets)
                if (!string.IsNullOrWhiteSpace(t.Text))
                    texts[t.ElementId] = t.Text.Replace("\r", " ").Replace("\n", " ");

            foreach (var p in result.Placements)
            {
                bool conflict = p.Collisions > 0;
                string col = conflict ? "#d0342c" : "#1a7f37";
                if (p.LeaderEnd.HasValue)
                {
                    // The leader is drawn as leader end to elbow, then elbow to attach point when
                    // present, with a dot marking the leader end.
                    if (p.Elbow.HasValue)
                    {
                        Line(sb, p.LeaderEnd.Value, p.Elbow.Value, col, 0.2, null);
                        if (p.Attach.HasValue) Line(sb, p.Elbow.Value, p.Attach.Value, col, 0.2, null);
                        Circle(sb, p.LeaderEnd.Value, 0.4, col);
                    }
                }
                var rect = ConvexShape.OrientedRect(p.Center, p.TagWidth / 2, p.TagHeight / 2, p.Angle).Points;
                Polygon(sb, rect, conflict ? "#fbe0de" : "#e2f4e6", col, 0.25, null);
                Circle(sb, p.Head, 0.3, "#000");
                // Falls back to the element id when the target has no text.
                string text = texts.TryGetValue(p.ElementId, out var tv) ? tv : p.ElementId.ToString();
                // Placement angles are radians measured in y-up space. The text is drawn back in
                // y-down space, so the angle is negated: an angle of π/2 becomes -90°.
                double deg = -p.Angle * 180 / Math.PI;
                // The text is flipped again with scale(1,-1) so it reads upright, which is why y
                // is written as -Center.Y. The font size is 60% of the tag height, capped at 2.5,
                // so a height of 2 gives 1.2. The text is escaped so that characters such as < and
                // & keep the markup well-formed.
                sb.Append($"<text x=\"{F(p.Center.X)}\" y=\"{F(-p.Center.Y)}\" ")
                  .Append($"transform=\"scale(1,-1) rotate({F(deg)} {F(p.Center.X)} {F(-p.Center.Y)})\" ")
                  .Append($"font-size=\"{F(Math.Min(p.TagHeight * 0.6, 2.5))}\" font-family=\"sans-serif\" ")
                  .Append($"text-anchor=\"middle\" dominant-baseline=\"central\" fill=\"{col}\">")
                  .Append(System.Security.SecurityElement.Escape(text))
                  .Append("</text>\n");
            }
        }
        sb.Append("</g>\n</svg>\n");
        return sb.ToString();
    }

    private static void Polygon(StringBuilder sb, Vec2[] pts, string fill, string stroke, double width, string? extra)
    {
        if (pts.Length == 0) return;
        // One or two points are drawn as a line from the first to the last, so a single point
        // gives a zero-length line.
        if (pts.Length <= 2) { Line(sb, pts[0], pts[pts.Length - 1], stroke, width, extra); return; }
        string d = string.Join(" ", pts.Select(p => F(p.X) + "," + F(p.Y)));
        sb.Append("<polygon points=\"" + d + "\" fill=\"" + fill + "\" stroke=\"" + stroke + "\" stroke-width=\"" + F(width) + "\" " + extra + "/>\n");
    }

    private static void Line(StringBuilder sb, Vec2 a, Vec2 b, string stroke, double width, string? extra)
    {
        sb.Append("<line x1=\"" + F(a.X) + "\" y1=\"" + F(a.Y) + "\" x2=\"" + F(b.X) + "\" y2=\"" + F(b.Y) + "\" ")
          .Append("stroke=\"" + stroke + "\" stroke-width=\"" + F(width) + "\" " + extra + "/>\n");
    }

    private static void Circle(StringBuilder sb, Vec2 c, double r, string fill)
    {
        sb.Append("<circle cx=\"" + F(c.X) + "\" cy=\"" + F(c.Y) + "\" r=\"" + F(r) + "\" fill=\"" + fill + "\"/>\n");
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator in any locale; the format keeps at
    /// most three decimals and drops trailing zeros, so 1.2500 becomes 1.25.
    /// </summary>
    private static string F(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
