// Stand-in for the Revit API (RevitAPI.dll): unit and spec ids, and conversion between the host's
// internal units (feet, square and cubic feet, radians, ...) and display units. Real factors.
namespace Autodesk.Revit.DB;

public partial class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId() : this(string.Empty) { }

    public ForgeTypeId(string typeId) => TypeId = typeId ?? string.Empty;

    public string TypeId { get; }

    public bool Empty() => TypeId.Length == 0;

    public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;

    public override bool Equals(object obj) => Equals(obj as ForgeTypeId);

    public override int GetHashCode() => TypeId.GetHashCode();

    public override string ToString() => TypeId;

    public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
}

public static partial class SpecTypeId
{
    private static ForgeTypeId Spec(string name) => new("autodesk.spec.aec:" + name);

    /// <summary>
    /// These ids are bare names, while the host's ids carry a version suffix, so comparing TypeId
    /// text against host ids would not match.
    /// </summary>
    public static ForgeTypeId Length { get; } = Spec("length");
    public static ForgeTypeId Area { get; } = Spec("area");
    public static ForgeTypeId Volume { get; } = Spec("volume");
    public static ForgeTypeId Angle { get; } = Spec("angle");
    public static ForgeTypeId Mass { get; } = Spec("mass");
    public static ForgeTypeId AirFlow { get; } = Spec("hvac:airFlow");
    public static ForgeTypeId Flow { get; } = Spec("piping:flow");
    public static ForgeTypeId HvacPower { get; } = Spec("hvac:power");
    public static ForgeTypeId ElectricalPower { get; } = Spec("electrical:power");
    public static ForgeTypeId HvacTemperature { get; } = Spec("hvac:temperature");
    public static ForgeTypeId HvacPressure { get; } = Spec("hvac:pressure");
    public static ForgeTypeId PipingPressure { get; } = Spec("piping:pressure");
    public static ForgeTypeId HvacVelocity { get; } = Spec("hvac:velocity");

    public static class Boolean
    {
        public static ForgeTypeId YesNo { get; } = Spec("bool");
    }
}

public static partial class UnitTypeId
{
    private static ForgeTypeId Unit(string name) => new("autodesk.unit.unit:" + name);

    public static ForgeTypeId Millimeters { get; } = Unit("millimeters");
    public static ForgeTypeId Meters { get; } = Unit("meters");
    public static ForgeTypeId SquareMeters { get; } = Unit("squareMeters");
    public static ForgeTypeId CubicMeters { get; } = Unit("cubicMeters");
    public static ForgeTypeId Degrees { get; } = Unit("degrees");
    public static ForgeTypeId Kilograms { get; } = Unit("kilograms");
    public static ForgeTypeId CubicMetersPerHour { get; } = Unit("cubicMetersPerHour");
    public static ForgeTypeId LitersPerSecond { get; } = Unit("litersPerSecond");
    public static ForgeTypeId Watts { get; } = Unit("watts");
    public static ForgeTypeId Kilowatts { get; } = Unit("kilowatts");
    public static ForgeTypeId Celsius { get; } = Unit("celsius");
    public static ForgeTypeId Pascals { get; } = Unit("pascals");
    public static ForgeTypeId Kilopascals { get; } = Unit("kilopascals");
    public static ForgeTypeId MetersPerSecond { get; } = Unit("metersPerSecond");
}

public static partial class GroupTypeId
{
    private static ForgeTypeId Group(string name) => new("autodesk.parameter.group:" + name);

    public static ForgeTypeId Data { get; } = Group("data");
    public static ForgeTypeId General { get; } = Group("general");
    public static ForgeTypeId Geometry { get; } = Group("geometry");
    public static ForgeTypeId IdentityData { get; } = Group("identityData");
}

public static partial class UnitUtils
{
    private const double Foot = 0.3048;

    /// <summary>(scale, offset): display = internal * scale + offset.</summary>
    private static (double Scale, double Offset) Factor(ForgeTypeId unit) => unit.TypeId.Split(':').Last() switch
    {
        "millimeters" => (Foot * 1000, 0),
        "meters" => (Foot, 0),
        "squareMeters" => (Foot * Foot, 0),
        "cubicMeters" => (Foot * Foot * Foot, 0),
        "degrees" => (180 / Math.PI, 0),
        "kilograms" => (1, 0),
        "cubicMetersPerHour" => (Foot * Foot * Foot * 3600, 0),
        "litersPerSecond" => (Foot * Foot * Foot * 1000, 0),
        // Power in the host is kg·ft²/s³; pressure kg/(ft·s²); velocity ft/s; temperature kelvin.
        "watts" => (Foot * Foot, 0),
        "kilowatts" => (Foot * Foot / 1000, 0),
        "pascals" => (1 / Foot, 0),
        "kilopascals" => (1 / Foot / 1000, 0),
        "metersPerSecond" => (Foot, 0),
        "celsius" => (1, -273.15),
        _ => throw new Exceptions.ArgumentException($"The unit '{unit.TypeId}' is not known."),
    };

    /// <summary>
    /// Only the fourteen units in the Factor table convert here, matched by the text after the id's
    /// last colon, and any other unit throws; the host converts every unit it defines.
    /// </summary>
    public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId)
    {
        var (scale, offset) = Factor(unitTypeId);
        return value * scale + offset;
    }

    public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId)
    {
        var (scale, offset) = Factor(unitTypeId);
        return (value - offset) / scale;
    }
}
