using System.Collections.Generic;

namespace LorroFen.Models.GALVODOR.Nonmodelable;

/// <summary>
/// Настройки прежнего «Расчёта немоделируемых» (NonmodelableConfig.json): параметр системы,
/// общие исключения и типы с методом расчёта. Сегодня — только вход для миграции в каталог.
/// </summary>
public class NonmodelableConfig
{
    public string SystemNameParameter { get; set; } = string.Empty;
    public List<NonmodelableExceptionRule> Exceptions { get; set; } = new();
    public List<NonmodelableType> Types { get; set; } = new();
}

/// <summary>Тип прежнего расчёта: метод и его таблицы.</summary>
public class NonmodelableType
{
    public string Name { get; set; } = string.Empty;
    public string Mark { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public double? Mass { get; set; }
    public string Note { get; set; } = string.Empty;
    public CalculationMethodKind Method { get; set; }
    public bool IsEnabled { get; set; } = true;
    public double? PaintCoefficient { get; set; }
    public List<PipeFixtureRule> PipeFixtures { get; set; } = new();
    public List<DuctFixtureRule> CircularDuctFixtures { get; set; } = new();
    public List<DuctFixtureRule> RectangularDuctFixtures { get; set; } = new();
    public string EqualInsulationFamily { get; set; } = string.Empty;
    public string EqualInsulationType { get; set; } = string.Empty;
    public string DuctInsulationDescription { get; set; } = string.Empty;
}

/// <summary>Общее исключение: элемент с таким значением параметра не считается.</summary>
public class NonmodelableExceptionRule
{
    public string Parameter { get; set; } = string.Empty;
    public ExceptionComparisonKind Comparison { get; set; }
    public string Value { get; set; } = string.Empty;
}

/// <summary>Ступень креплений труб: диаметр до, масса на 1 м с изоляцией и без.</summary>
public class PipeFixtureRule
{
    public double DiameterUpTo { get; set; }
    public double MassInsulated { get; set; }
    public double MassUninsulated { get; set; }
}

/// <summary>Ступень креплений воздуховодов: размер до, масса на 1 м.</summary>
public class DuctFixtureRule
{
    public double SizeUpTo { get; set; }
    public double MassPerMeter { get; set; }
}
