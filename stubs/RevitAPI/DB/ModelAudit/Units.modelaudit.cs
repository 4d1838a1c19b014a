// Stand-in for the Revit API (RevitAPI.dll): changing the project units (a format per spec: display
// unit and rounding) beside the display units of Units.spec.cs, and the unit labels the host shows.
namespace Autodesk.Revit.DB
{
    public partial class FormatOptions
    {
        /// <summary>A format in the unit, with the unit's own symbol.</summary>
        public FormatOptions(ForgeTypeId unitTypeId) : this(unitTypeId, unitTypeId?.TypeId.Split(':').Last() ?? string.Empty) { }

        /// <summary>The rounding step of the displayed value.</summary>
        public double Accuracy { get; set; } = 0.01;
    }

    public partial class Units
    {
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _options[specTypeId] = options;
    }

    public partial class Document
    {
        public void SetUnits(Units units)
        {
            EnsureModifiable();
            var old = _units;
            _units = units;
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
