/*
 * Recovers a rotated tag's own width and height from its axis-aligned bounds, by solving W =
 * w·|cos| + h·|sin| and H = w·|sin| + h·|cos| for w and h.
 */
using System;

namespace LorroFen.Core.AutoTag;

public static class TagMetrics
{
    public static (double local_width, double local_height) LocalSize(
        double boundsW, double boundsH, double angle, double knownHeight)
    {
        double a = Math.Abs(Math.Cos(angle));
        double b = Math.Abs(Math.Sin(angle));

        if (b < 1e-6)
            return (boundsW, boundsH);
        if (a < 1e-6)
            return (boundsH, boundsW);

        // d is the determinant of that system, and it nears zero around 45°. When |d| ≤ 0.3, or
        // the solve gives a size that is not positive, the code falls back to a known height, or
        // 30% of the smaller bound. It then solves width from each equation and keeps the larger.
        double d = a * a - b * b;

        if (Math.Abs(d) > 0.3)
        {
            double width = (boundsW * a - boundsH * b) / d;
            double height = (boundsH * a - boundsW * b) / d;
            if (width > 0 && height > 0)
                return (width, height);
        }

        double knownH = knownHeight > 0 ? knownHeight : Math.Min(boundsW, boundsH) * 0.3;
        double widthFromK = (boundsW - knownH * b) / a;
        double heightFromK = (boundsH - knownH * a) / b;
        return (Math.Max(Math.Max(widthFromK, heightFromK), knownH), knownH);
    }
}
