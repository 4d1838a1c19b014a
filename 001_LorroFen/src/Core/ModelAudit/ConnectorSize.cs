/*
 * Immutable connector size in millimetres, built through Round or Rect, compared with a tolerance
 * by Matches and formatted for report columns by ToString.
 */
using System;
using System.Globalization;

namespace LorroFen.Core.ModelAudit;

/// <summary>Размер соединителя в миллиметрах.</summary>
public readonly struct ConnectorSize
{
    public ConnectorSize(ConnectorShape shape, double diameterMm, double widthMm, double heightMm)
    {
        Shape = shape;
        DiameterMm = diameterMm;
        WidthMm = widthMm;
        HeightMm = heightMm;
    }

    public static ConnectorSize Round(double diameterMm) => new(ConnectorShape.Round, diameterMm, 0, 0);
    public static ConnectorSize Rect(double widthMm, double heightMm) => new(ConnectorShape.Rectangular, 0, widthMm, heightMm);

    public ConnectorShape Shape { get; }
    public double DiameterMm { get; }
    public double WidthMm { get; }
    public double HeightMm { get; }

    /// <summary>Совпадают ли размеры в пределах допуска. Прямоугольное поворачивают на 90°.</summary>
    public bool Matches(ConnectorSize other, double toleranceMm = 0.5)
    {
        if (Shape != other.Shape) return false;
        if (Shape == ConnectorShape.Round)
            return Math.Abs(DiameterMm - other.DiameterMm) <= toleranceMm;

        var direct = Math.Abs(WidthMm - other.WidthMm) <= toleranceMm
                  && Math.Abs(HeightMm - other.HeightMm) <= toleranceMm;
        // Rotated comparison: 400×200 against 199.7×400.3 fails the direct check but passes
        // turned, with each difference 0.3, inside the default 0.5.
        var turned = Math.Abs(WidthMm - other.HeightMm) <= toleranceMm
                  && Math.Abs(HeightMm - other.WidthMm) <= toleranceMm;
        return direct || turned;
    }

    public override string ToString() => Shape == ConnectorShape.Round
        ? "ø" + Mm(DiameterMm)
        : Mm(WidthMm) + "×" + Mm(HeightMm);

    /// <summary>
    /// Rounds to one decimal and drops a zero fraction, using the current culture's separator:
    /// 12.34 gives "12,3" under a comma culture, and 110.0 gives "110".
    /// </summary>
    private static string Mm(double v) => Math.Round(v, 1).ToString("0.#", CultureInfo.CurrentCulture);
}
