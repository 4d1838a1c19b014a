/*
 * Describes the planner's input as plain data and round-trips it through JSON. A scene gathers a
 * view's curves, with kind, shape, endpoints, width, riser flag and neighbours at each end, along
 * with two-point references, existing dimensions given as a direction and curve ids, annotation
 * boxes, and the text style used to size values. DimTextStyle.WidthOf sums per-character widths.
 * DimSceneJson writes enums as their names in indented output, and reading JSON that yields null
 * gives an empty scene.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorroFen.Core.AutoDimension
{
    /// <summary>
    /// A self-contained, serializable picture of one view: its curves, their connectivity,
    /// references, existing dimensions and annotation boxes.
    /// </summary>
    public sealed class DimScene
    {
        public string ViewName { get; set; } = "";
        public int Scale { get; set; } = 100;
        public Vec2 Origin { get; set; }
        public List<SceneCurve> Curves { get; set; } = new List<SceneCurve>();
        public List<SceneRef> Refs { get; set; } = new List<SceneRef>();
        public List<ExistingDimension> Existing { get; set; } = new List<ExistingDimension>();
        public List<SceneBox> Annotations { get; set; } = new List<SceneBox>();
        public DimTextStyle Text { get; set; } = new DimTextStyle();
    }

    public sealed class SceneCurve
    {
        public long Id { get; set; }
        public CurveKind Kind { get; set; }
        public CurveShape Shape { get; set; }
        public string TypeName { get; set; } = "";
        /// <summary>
        /// In-scope endpoints set the SVG extents, and curves outside scope are drawn grey.
        /// </summary>
        public bool InScope { get; set; } = true;
        public Vec2 A { get; set; }
        public Vec2 B { get; set; }
        public double Width { get; set; }
        /// <summary>
        /// The renderer draws a riser as a circle at A only, sized from Width, and ignores B.
        /// </summary>
        public bool IsRiser { get; set; }
        /// <summary>Element ids of neighbours at endpoint A / B.</summary>
        public List<long> NeighborsA { get; set; } = new List<long>();
        public List<long> NeighborsB { get; set; } = new List<long>();
    }

    public sealed class SceneRef
    {
        public RefKind Kind { get; set; }
        public string Key { get; set; } = "";
        public string Model { get; set; } = "";
        public string Label { get; set; } = "";
        public Vec2 A { get; set; }
        public Vec2 B { get; set; }
    }

    public sealed class ExistingDimension
    {
        public Vec2 Direction { get; set; }
        public List<long> CurveIds { get; set; } = new List<long>();
    }

    public sealed class SceneBox
    {
        public Vec2 Min { get; set; }
        public Vec2 Max { get; set; }
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// Text metrics used to measure dimension values.
    /// </summary>
    public sealed class DimTextStyle
    {
        public double Height { get; set; }
        public double CharWidth { get; set; }
        /// <summary>Widths of the digits 0 to 9, so a value is measured digit by digit.</summary>
        public List<double> DigitWidths { get; set; } = new List<double>();
        /// <summary>Number of extra characters of <see cref="CharWidth"/> added to every value.</summary>
        public int ExtraChars { get; set; }
        public double Gap { get; set; }
        public double WitnessExtension { get; set; }

        public double WidthOf(string value)
        {
            double w = 0;
            foreach (var ch in value)
            {
                // Digits use the table only when it has exactly ten entries, otherwise CharWidth;
                // dots and commas count half. With CharWidth 2, no digit table and ExtraChars 1,
                // "1.5" measures 2 + 1 + 2 + 2 = 7.
                w += ch >= '0' && ch <= '9' && DigitWidths.Count == 10
                    ? DigitWidths[ch - '0']
                    : ch == '.' || ch == ',' ? CharWidth * 0.5 : CharWidth;
            }
            return w + ExtraChars * CharWidth;
        }
    }

    public static class DimSceneJson
    {
        /// <summary>
        /// Named float literals let NaN and infinities be written and read back, and
        /// case-insensitive names accept differently cased property keys.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            Converters = { new JsonStringEnumConverter() }
        };

        public static string Serialize(DimScene scene)
        {
            return JsonSerializer.Serialize(scene, Options);
        }

        public static DimScene Deserialize(string json)
        {
            // JSON text "null" gives an empty scene instead of null; malformed text still throws a
            // JsonException.
            return JsonSerializer.Deserialize<DimScene>(json, Options) ?? new DimScene();
        }
    }
}
