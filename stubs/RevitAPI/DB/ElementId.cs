// Stand-in for the Revit API (RevitAPI.dll): element and workset ids.
namespace Autodesk.Revit.DB;

public class ElementId : IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1L);

    public ElementId(long id) => Value = id;

    public ElementId(BuiltInCategory id) => Value = (long)id;

    public int IntegerValue => (int)Value;

    public long Value { get; }

    public bool Equals(ElementId other) => other is not null && other.Value == Value;

    public override bool Equals(object obj) => Equals(obj as ElementId);

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
}

public class WorksetId : IEquatable<WorksetId>
{
    public static readonly WorksetId InvalidWorksetId = new(-1);

    public WorksetId(int id) => IntegerValue = id;

    public int IntegerValue { get; }

    public bool Equals(WorksetId other) => other is not null && other.IntegerValue == IntegerValue;

    public override bool Equals(object obj) => Equals(obj as WorksetId);

    public override int GetHashCode() => IntegerValue;

    public override string ToString() => IntegerValue.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static bool operator ==(WorksetId a, WorksetId b) => a is null ? b is null : a.Equals(b);

    public static bool operator !=(WorksetId a, WorksetId b) => !(a == b);
}
