namespace LorroFen.Core.ModelAudit;

/// <summary>Уровень модели, отметка в миллиметрах.</summary>
public sealed class AuditLevel
{
    public AuditLevel(long id, string name, double elevationMm, string? floor)
    {
        Id = id;
        Name = name;
        ElevationMm = elevationMm;
        // A null floor is stored as empty, so IsFloor is false for it.
        Floor = floor ?? "";
    }

    public long Id { get; }
    public string Name { get; }
    public double ElevationMm { get; }

    /// <summary>Значение параметра этажа для уровня; пустое — уровень не считается этажом.</summary>
    public string Floor { get; }

    /// <summary>
    /// A whitespace-only value also means the level is not a floor.
    /// </summary>
    public bool IsFloor => !string.IsNullOrWhiteSpace(Floor);
}
