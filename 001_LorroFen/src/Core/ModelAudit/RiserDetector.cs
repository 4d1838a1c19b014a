using System;

namespace LorroFen.Core.ModelAudit;

/// <summary>Определение стояка по его кривой.</summary>
public static class RiserDetector
{
    /// <summary>Почти вертикальная в плане и не ниже заданной высоты.</summary>
    public static bool IsVertical(double x1, double y1, double z1, double x2, double y2, double z2,
        double xyToleranceMm = 10, double minHeightMm = 300)
        => Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) <= xyToleranceMm
        && Math.Abs(z2 - z1) >= minHeightMm;
}
