/*
 * Defines two PDF token types that carry data and compare by value, followed by enums and string
 * constants for many feature namespaces, none of which has behaviour of its own. ObjectToken pairs
 * an indirect reference and a file position with an inner token. StreamToken pairs a dictionary
 * with a block of bytes. Both implement equality as Equals(IToken), checking the runtime type
 * first and then comparing contents field by field. Several enum names recur in different
 * namespaces with different members (TargetKind, AuditSeverity, RoomUsage), and the round,
 * rectangular and oval shape enums repeat too, so their numeric values do not line up.
 */
using System;
using System.Collections.Generic;

namespace UglyToad.PdfPig.Tokens
{
    using UglyToad.PdfPig.Core;

    /// <summary>
    /// Identity for equality comes from Number and Data only, so a re-defined object found through
    /// a later cross reference entry compares equal to the earlier one when its contents match.
    /// </summary>
    public class ObjectToken : IDataToken<IToken>
    {
        /// <summary>
        /// Get the file location where the object was defined.
        /// Because changes to the document can be appended as new cross reference entries
        /// this is not necessarily unique.
        /// </summary>
        public XrefLocation Position { get; }

        /// <summary>
        /// The unique identifier of this object.
        /// </summary>
        public IndirectReference Number { get; }

        /// <summary>
        /// The data contained in this object now.
        /// </summary>
        public IToken Data { get; }

        /// <summary>
        /// Create a new <see cref="ObjectToken"/>.
        /// </summary>
        /// <param name="position">The offset into the file that the object token resides in.</param>
        /// <param name="number">The reference number of the object.</param>
        /// <param name="data">The data token contained at this position of the file.</param>
        public ObjectToken(XrefLocation position, IndirectReference number, IToken data)
        {
            Position = position;
            Number = number;
            // Data is the only constructor argument checked for null, which lets Equals and
            // ToString dereference Data without a guard.
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public bool Equals(IToken obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The pattern match also fails for null, so Equals(null) returns false. Any other
            // token type, a StreamToken included, is never equal to an ObjectToken.
            if (!(obj is ObjectToken other))
            {
                return false;
            }

            // Position is left out on purpose: two tokens with the same number and equal data but
            // different xref locations are equal. Comparing the contents is handed to the inner
            // token's own equality.
            return Number.Equals(other.Number) && Data.Equals(other.Data);
        }

        public override string ToString()
        {
            // GetType gives the runtime type, so a dictionary payload prints as "Type:
            // DictionaryToken" rather than the declared IToken.
            return $"Number: {Number}, Position: {Position}, Type: {Data.GetType().Name}";
        }
    }
}
namespace UglyToad.PdfPig.Tokens
{
    using System;
    using UglyToad.PdfPig.Core;

    public sealed class StreamToken : IDataToken<Memory<byte>>
    {
        /// <summary>
        /// Get the <see cref="DictionaryToken"/> containing meta-data about the stream.
        /// </summary>
        public DictionaryToken StreamDictionary { get; }

        /// <summary>
        /// The decoded bytes of the stream.
        /// </summary>
        public Memory<byte> Data { get; }

        /// <summary>
        /// Create a new <see cref="StreamToken"/>.
        /// </summary>
        /// <param name="streamDictionary">The dictionary describing how the data should be decoded.</param>
        /// <param name="data">The raw stream data as found in the PDF file.</param>
        public StreamToken(DictionaryToken streamDictionary, byte[] data)
        {
            StreamDictionary = streamDictionary ?? throw new ArgumentNullException(nameof(streamDictionary));
            // The array converts implicitly to Memory<byte>, which wraps the same array, so later
            // writes to the caller's array show through Data.
            Data = data ?? throw new ArgumentNullException(nameof(data));
        }

        /// <summary>
        /// Create a new <see cref="StreamToken"/>.
        /// </summary>
        /// <param name="streamDictionary">The dictionary describing how the data should be decoded.</param>
        /// <param name="data">The raw stream data as found in the PDF file.</param>
        public StreamToken(DictionaryToken streamDictionary, Memory<byte> data)
        {
            StreamDictionary = streamDictionary ?? throw new ArgumentNullException(nameof(streamDictionary));
            // Memory<byte> is a struct and cannot be null, so no check is needed; a default value
            // is simply an empty buffer.
            Data = data;
        }

        public bool Equals(IToken obj)
        {
            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (!(obj is StreamToken other))
            {
                return false;
            }

            // Two streams with identical bytes but different dictionaries are unequal, because the
            // dictionary describes how the bytes are to be read.
            if (!StreamDictionary.Equals(other.StreamDictionary))
            {
                return false;
            }

            // The byte-wise comparison also requires equal lengths: {1,2} against {1,2,3} is
            // false, and two empty buffers are equal.
            return Data.Span.SequenceEqual(other.Data.Span);
        }

        public override string ToString()
        {
            // Length here is the size of the held buffer, not any length entry stored in the
            // dictionary.
            return $"Length: {Data.Length}, Dictionary: {StreamDictionary}";
        }
    }
}
namespace LorroFen.Core.AutoDimension
{
    public enum CurveKind { Pipe, Duct, Tray }
    /// <summary>
    /// Same members and order as ConnectorShape in the audit namespace, but DuctShape puts Unknown
    /// first, so Round is 0 here and 1 there. Casting by number shifts every shape by one.
    /// </summary>
    public enum CurveShape { Round, Rectangular, Oval }
    public enum EdgeSide { Near, Far }
    public enum MeasureMode { Axis, Edge }
    public enum RefKind { Grid, Face }
    public enum RefPriority { Nearest, GridsFirst, StructuresFirst }
    public enum TargetKind { Ref, Curve }
}
namespace LorroFen.Core.AutoTag
{
    /// <summary>
    /// TargetKind here differs from the type of the same name in LorroFen.Core.AutoDimension. The
    /// two are not interchangeable even though both are called TargetKind.
    /// </summary>
    public enum LeaderMode { Auto, Always, Never }
    public enum ObstacleKind { ModelLinear, ModelSolid, Annotation, TagText, Leader }
    public enum PlacementMode { Inline, OnAxis, Adjacent, Leader }
    /// <summary>
    /// Linear and Point occupy the same numbers as Ref and Curve in the dimension namespace, so a
    /// numeric cast between them compiles but has no meaning.
    /// </summary>
    public enum TargetKind { Linear, Point }
    public enum VerticalKind { None, Up, Down, Riser, Transit }
}
namespace LorroFen.Core.HeatBalance.Diagnostics
{
    public enum DiagnosticLevel { Info, Warning, Error }
}
namespace LorroFen.Core.HeatBalance.Models
{
    /// <summary>
    /// The inner and outer sides matter here: AdjacentHeated and AdjacentUnheated separate
    /// neighbouring rooms by whether they are heated.
    /// </summary>
    public enum Adjacency { Outdoor, Ground, AdjacentHeated, AdjacentUnheated }
    public enum EnvelopeKind { Wall, Window, Door, CurtainWall, Floor, Ceiling, Roof, GroundFloor, GroundWall }
    public enum HeatGainComponentKind { People, Lighting, Equipment, SolarThroughGlazing, EnvelopeSolar }
    /// <summary>
    /// Unknown is 0, so a default or uninitialised value reads as "no source known" rather than as
    /// any real source.
    /// </summary>
    public enum ResistanceSource { Unknown, ExplicitParameter, LayerCalculation, SharedParameter, UserCatalog, DefaultValue }
    /// <summary>
    /// Industrial is 4 here. In the heat-loss RoomUsage, 2 is Industrial, so a numeric cast from
    /// this enum maps Public to Industrial and leaves Industrial as an undefined value.
    /// </summary>
    public enum RoomUsage { Residential, Office, Public, Retail, Industrial }
}
namespace LorroFen.Core.HeatBalance.Reference
{
    /// <summary>
    /// Each value is a Russian-language label that carries the latitude, 45°, 55° and 65° north,
    /// which the constant names repeat as numbers.
    /// </summary>
    public static class ClimateZoneKeys
    {
        public const string South45 = "Юг РФ (45° с.ш.)";
        public const string Middle55 = "Средняя полоса (55° с.ш.)";
        public const string North65 = "Север (65° с.ш.)";
    }

    /// <summary>
    /// Like the climate keys, these are exact Russian text values, so any comparison against them
    /// must match the text exactly.
    /// </summary>
    public static class ThermalBridgeKeys
    {
        public const string BuildingCorner = "Угол здания";
        public const string FloorJunction = "Примыкание стены к перекрытию";
        public const string Parapet = "Парапет";
        public const string WindowReveal = "Оконный откос";
    }
}
namespace LorroFen.Core.HeatBalance.Resistance
{
    using System.Collections.Generic;
    using LorroFen.Core.HeatBalance.Models;

    public static class HeatBalanceParameterNames
    {
        public const string ParameterGroup = "LorroFen";
        public const string ResistanceParameter = "LorroFen_R";
    }

    /// <summary>
    /// Each nullable resistance is null when the element has no value of that kind. Layers supplies
    /// material layers as a further source, and ResistanceSource has members matching these inputs.
    /// </summary>
    public interface IElementThermalData
    {
        string TypeName { get; }
        double? ExplicitResistanceM2KW { get; }
        IReadOnlyList<MaterialLayer> Layers { get; }
        double? SharedParameterResistanceM2KW { get; }
    }

    public interface ITypeResistanceCatalog
    {
        /// <summary>
        /// Follows the Try pattern: callers should use resistanceM2KW only when the call returns
        /// true.
        /// </summary>
        bool TryGetResistance(string typeName, out double resistanceM2KW);
    }
}
namespace LorroFen.Core.Levels
{
    /// <summary>
    /// Blocked is 0, so a default LevelPlanAction means nothing will be done.
    /// </summary>
    public enum LevelPlanAction { Blocked, Create, Update }
}
namespace LorroFen.Core.LinkUpdater
{
    public enum MatchKind { None, Exact, Fuzzy }
}
namespace LorroFen.Core.ModelAudit
{
    /// <summary>
    /// None is 0, so a default AuditFix means no automatic fix is offered.
    /// </summary>
    public enum AuditFix
    {
        None, SetLevel, WriteValue, CopyFromHost, SetWorkset, Delete,
        AddBindingCategories, AllowVaryBetweenGroups, AddSharedParameter,
        PinAndMoveLink, Pin, RenameElement, CreateWorkset, SetUnits
    }
    public enum AuditKind
    {
        LevelMismatch, FloorMismatch, Riser, NoLevel, InheritMismatch,
        WorksetMismatch, OrphanInsulation, SizeMismatch, ForeignSharedParameter,
        ParameterBinding, LinkPinWorkset, LevelsGrids, EmptyTag, ImportedCad, UnusedTemplatesFilters,
        DuplicateLevelElevation, UnnamedGroups, PersonalWorksets, LinkPaths, IdenticalInstances
    }
    /// <summary>
    /// Off is last and sits outside the severity ladder. It stands for a switched-off check rather
    /// than a level below Info.
    /// </summary>
    public enum AuditSeverity { Error, Warning, Info, Off }
    public enum ConnectorShape { Round, Rectangular, Oval }
    public enum FloorMode { ByElevation, ByLevel }
    public enum SharedParamProblem { ForeignGuid, DuplicateName, NotInFop }
}
namespace LorroFen.Core.Nonmodelable
{
    /// <summary>
    /// GlueFormula, TapeFormula and InsulationQuantity sit next to plain measures such as Length
    /// and Area in one enum, so a base can be either a measure or a formula choice.
    /// </summary>
    public enum NmBase { Length, Area, Joints, Fittings, GlueFormula, TapeFormula, InsulationQuantity }
    public enum NmChange { New, Changed, Same, Delete }
    public enum NmComplexKind { Insulation, FireProtection }
    public enum NmMatch { Any, All }
    public enum NmMethod { PipeFixtures, DuctFixtures, Paint, ByInsulation, Manual }
    public enum NmNormKind { Constant, ByThickness, ByFireRating }
    /// <summary>
    /// Similar to ConditionOperator and ParameterCondition but with other members and order, so
    /// these operator enums cannot be swapped by value.
    /// </summary>
    public enum NmOp { Contains, Equals, StartsWith, NotContains }
    public enum NmSource { Auto, Manual }
    public enum NmWhere { Pipes, Ducts, All }
}
namespace LorroFen.Core.RoomElevations.Geometry
{
    public enum StartCornerRule { Entrance, TopLeft }
    /// <summary>
    /// Adds Manual in front of the rule values and TopLeftNoDoor after them, so Entrance is 0 in
    /// StartCornerRule but 1 here.
    /// </summary>
    public enum StartCornerSource { Manual, Entrance, TopLeft, TopLeftNoDoor }
}
namespace LorroFen.Core.RoomElevations.Models
{
    public enum PreviewKind { Room, Walls, Column }
    /// <summary>
    /// None is 0, so a default SkipReason means the item was not skipped.
    /// </summary>
    public enum SkipReason { None, ShortSegment, RoomNotPlaced, RoomRedundant, NotARoom, InnerLoop, AdjacentWall }
}
namespace LorroFen.Core.RoomElevations.Revit
{
    public enum ElevationKind { Room, Wall, Column }
    public enum SheetPlacementMode { NoSheets, ExistingSheet, NewSheet }
}
namespace LorroFen.Core.SpaceManager
{
    /// <summary>
    /// IsFilled and IsEmpty need no comparison value, while the other four do.
    /// </summary>
    public enum ConditionOperator { IsFilled, IsEmpty, EqualsTo, NotEqualsTo, Contains, StartsWith }
    public enum ExistingSpaceMode { Skip, Update, CreateAnother }
    public enum FallbackMode { Skip, UseDefault }
    public enum SpaceAction { Create, Update, Skip }
    /// <summary>
    /// ByCondition presumably works with a ConditionOperator. Problem and All need no condition.
    /// </summary>
    public enum SpaceDeletionMode { All, Problem, ByCondition }
}
namespace LorroFen.Core.SpecCheck
{
    public enum CheckLevel { Required, Desired }
    /// <summary>
    /// QuantityUnder and QuantityOver are separate kinds, so a quantity mismatch records its
    /// direction.
    /// </summary>
    public enum IssueKind { Missing, Locked, Empty, QuantityUnder, QuantityOver }
    public enum ParamPlace { Missing, Instance, Type }
    public enum QuantityMeasure { Piece, Length, Area, Other }
    public enum SpecRole { Name, Unit, Quantity, Grouping, Manufacturer, Mark }
}
namespace LorroFen.Core.Specification
{
    public enum DuctShape { Unknown, Round, Rectangular, Oval }
    public enum FittingKind { Other, Elbow, Tee, Cross, Transition, Cap }
    public enum PieceMode { LeastWaste, LeastJoints, SingleLength }
    /// <summary>
    /// Skipped is separate from Problem, so items left out on purpose are not reported as faults.
    /// </summary>
    public enum PlanStatus { Change, Same, Problem, Skipped }
    public enum QuantityMethod { Length, Area, Count, Pieces, Parameter, Volume }
    public enum RuleSource { Category, Type }
    public enum SpecCategory { Pipe, PipeFitting, FlexPipe, PipeInsulation, Duct, DuctFitting, FlexDuct, DuctInsulation, DuctLining, CableTray, CableTrayFitting, Conduit, ConduitFitting }
    public enum SpecDiscipline { Plumbing, Mechanical, Electrical }
    public enum SpecProfile { Mep, Electrical }
}
namespace LorroFen.Core.Standards
{
    /// <summary>
    /// Skip is 0 and is therefore the default when two names conflict.
    /// </summary>
    public enum ConflictPolicy { Skip, NextNumber, Suffix }
    public enum IssueLevel { Error, Warning, Todo }
    public enum TokenKind { Number, Level, Variable, Parameter, Part, Any }
}
namespace LorroFen.Core.SystemName
{
    public enum SystemNameScope { Model, ActiveView, Selection }
    public enum SystemNameSource { Name, Abbreviation, Parameter }
}
namespace LorroFen.Core.Worksets
{
    /// <summary>
    /// This AuditSeverity shares its name with the one in LorroFen.Core.ModelAudit but has
    /// different members. Code that imports both namespaces must qualify the name.
    /// </summary>
    public enum AuditCode { ModelInLinksWorkset, LinksInModelWorkset, DatumOutsideSharedWorkset, DefaultWorksetUsed, EmptyWorkset }
    /// <summary>
    /// Warning is 0 and Info is 1, while in the audit namespace those numbers mean Error and
    /// Warning. A numeric cast between the two enums raises every severity by one level.
    /// </summary>
    public enum AuditSeverity { Warning, Info }
    /// <summary>
    /// Greater through LessOrEqual imply numeric comparison, while IsEmpty and IsNotEmpty take no
    /// operand.
    /// </summary>
    public enum ParameterCondition { Contains, NotContains, Equals, NotEquals, StartsWith, Greater, GreaterOrEqual, Less, LessOrEqual, IsEmpty, IsNotEmpty }
    public enum WorksetRole { Unknown, Links, Model, SharedLevelsGrids }
}
namespace LorroFen.Models.BIM.ClashResolver
{
    /// <summary>
    /// Upper-case members, unlike the other enums here, so parsing names from text is
    /// case-sensitive unless the ignore-case option is used.
    /// </summary>
    public enum BypassDirection { UP, DOWN, LEFT, RIGHT }
    public enum ClashAction { MOVE, DELETE, BYPASS }
}
namespace LorroFen.Models.Common.ExportSheets
{
    public enum CombinedPageOrder { AsTree, ByNumber }
    /// <summary>
    /// Ask is 0 and therefore the default for existing files.
    /// </summary>
    public enum ExistingFilesMode { Ask, Replace, Skip, AddNumber }
    public enum ExportFormat { Pdf, Dwg }
    public enum PdfColorMode { Color, GrayScale, BlackLine }
    public enum SubfolderMode { None, ByGroup, ByFormat }
}
namespace LorroFen.Models.HeatLoss
{
    /// <summary>
    /// Has no ground, door-frame or curtain-wall split like EnvelopeKind, and its order differs,
    /// for example Window is 1 here and 1 there but Floor is 3 here and 4 there.
    /// </summary>
    public enum BoundaryType { Wall, Window, Door, Floor, Ceiling, Roof, CurtainWall }
    public enum DiagnosticCategory { Geometry, Resistance, Calculation, Io }
    public enum GeometryExtractionMethod { BoundarySegments2D, SpatialElementGeometry3D }
    public enum HeightCalculationMethod { BySpace, ByWallParameter, ByLevels }
    /// <summary>
    /// This RoomUsage has fewer members than LorroFen.Core.HeatBalance.Models.RoomUsage, so
    /// converting between them by number or name can fail for Public and Retail.
    /// </summary>
    public enum RoomUsage { Residential, Office, Industrial }
}
