// Stand-in for the Revit API (RevitAPI.dll): the project units (a format per spec: display unit and
// rounding) that a document keeps, and the unit labels the host shows.
namespace Autodesk.Revit.DB
{
    public partial class FormatOptions
    {
        public FormatOptions(ForgeTypeId unitTypeId) => _unit = unitTypeId;

        internal FormatOptions(FormatOptions other)
        {
            _unit = other._unit;
            Accuracy = other.Accuracy;
        }

        private readonly ForgeTypeId _unit;

        public ForgeTypeId GetUnitTypeId() => _unit;

        /// <summary>The rounding step of the displayed value.</summary>
        public double Accuracy { get; set; } = 0.01;
    }

    public partial class Units
    {
        private readonly Dictionary<ForgeTypeId, FormatOptions> _formats = new();

        internal Units() { }

        internal Units(Units other)
        {
            foreach (var kv in other._formats) _formats[kv.Key] = new FormatOptions(kv.Value);
        }

        /// <summary>A spec the project has not set yet shows in its metric default.</summary>
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) =>
            new(_formats.TryGetValue(specTypeId, out var fo) ? fo : Default(specTypeId));

        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _formats[specTypeId] = new FormatOptions(options);

        private static FormatOptions Default(ForgeTypeId spec)
        {
            var unit = spec == SpecTypeId.Length ? UnitTypeId.Millimeters
                : spec == SpecTypeId.Area ? UnitTypeId.SquareMeters
                : spec == SpecTypeId.Volume ? UnitTypeId.CubicMeters
                : spec == SpecTypeId.Angle ? UnitTypeId.Degrees
                : spec == SpecTypeId.AirFlow ? UnitTypeId.CubicMetersPerHour
                : spec == SpecTypeId.Flow ? UnitTypeId.LitersPerSecond
                : spec == SpecTypeId.HvacPower || spec == SpecTypeId.ElectricalPower ? UnitTypeId.Watts
                : spec == SpecTypeId.HvacTemperature ? UnitTypeId.Celsius
                : spec == SpecTypeId.HvacPressure || spec == SpecTypeId.PipingPressure ? UnitTypeId.Pascals
                : spec == SpecTypeId.HvacVelocity ? UnitTypeId.MetersPerSecond
                : spec == SpecTypeId.Mass ? UnitTypeId.Kilograms
                : new ForgeTypeId();
            return new FormatOptions(unit) { Accuracy = spec == SpecTypeId.Length ? 1 : 0.01 };
        }
    }

    public partial class Document
    {
        private Units _units = new();

        /// <summary>A copy: changes reach the document through SetUnits.</summary>
        public Units GetUnits() => new(_units);

        public void SetUnits(Units units)
        {
            EnsureModifiable();
            var old = _units;
            _units = new Units(units);
            Changed(() => _units = old);
        }
    }

    public static partial class LabelUtils
    {
        /// <summary>The unit's name as the host shows it (English UI).</summary>
        public static string GetLabelForUnit(ForgeTypeId unitTypeId)
        {
            var name = unitTypeId?.TypeId.Split(':').Last() ?? string.Empty;
            var words = System.Text.RegularExpressions.Regex.Replace(name, "([a-z])([A-Z])", "$1 $2");
            return words.Length == 0 ? string.Empty : char.ToUpperInvariant(words[0]) + words.Substring(1);
        }
    }
}
