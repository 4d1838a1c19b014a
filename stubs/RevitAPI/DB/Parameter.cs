// Stand-in for the Revit API (RevitAPI.dll): element parameters with typed storage. A value is set
// only inside a transaction and only on a parameter that is not read-only, as in the host.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public enum StorageType
{
    None,
    Integer,
    Double,
    String,
    ElementId,
}

public abstract partial class Definition
{
    protected Definition(string name) => Name = name;

    public string Name { get; }
}

public partial class InternalDefinition : Definition
{
    internal InternalDefinition(string name, BuiltInParameter builtInParameter) : base(name) =>
        BuiltInParameter = builtInParameter;

    public BuiltInParameter BuiltInParameter { get; }
}

public partial class Parameter
{
    private object _stored;

    /// <summary>A value the host computes from the element (a length, say) instead of storing it.</summary>
    internal Func<object> Computed { get; set; }

    private object _value
    {
        get => Computed != null ? Computed() : _stored;
        set => _stored = value;
    }

    internal Parameter(Element element, Definition definition, StorageType storageType, bool isReadOnly)
    {
        Element = element;
        Definition = definition;
        StorageType = storageType;
        IsReadOnly = isReadOnly;
    }

    public Element Element { get; }

    public Definition Definition { get; }

    public StorageType StorageType { get; }

    public bool IsReadOnly { get; internal set; }

    public bool HasValue => _value != null;

    public string AsString() => StorageType == StorageType.String ? (string)_value : null;

    public double AsDouble() => StorageType == StorageType.Double && _value != null ? (double)_value : 0;

    public int AsInteger() => StorageType == StorageType.Integer && _value != null ? (int)_value : 0;

    public ElementId AsElementId() =>
        StorageType == StorageType.ElementId ? (ElementId)_value ?? ElementId.InvalidElementId : ElementId.InvalidElementId;

    /// <summary>The value as the host would show it (no unit formatting here).</summary>
    public string AsValueString() => _value switch
    {
        null => null,
        double d => d.ToString(CultureInfo.InvariantCulture),
        ElementId id => Element.Document?.GetElement(id)?.Name ?? id.ToString(),
        _ => Convert.ToString(_value, CultureInfo.InvariantCulture),
    };

    public bool Set(string value) => SetValue(StorageType.String, value);

    public bool Set(double value) => SetValue(StorageType.Double, value);

    public bool Set(int value) => SetValue(StorageType.Integer, value);

    public bool Set(ElementId value) => SetValue(StorageType.ElementId, value);

    public bool ClearValue() => SetValue(StorageType, null);

    private bool SetValue(StorageType type, object value)
    {
        if (type != StorageType) return false;
        if (IsReadOnly) throw new Exceptions.InvalidOperationException($"The parameter '{Definition.Name}' is read-only.");
        var doc = Element.Document;
        doc?.EnsureModifiable();
        var old = _value;
        if (Apply != null)
        {
            Apply(value);
            doc?.Changed(() => Apply(old));
            return true;
        }
        doc?.Changed(() => _value = old);
        _value = value;
        Changed?.Invoke(this);
        return true;
    }

    /// <summary>Puts a value in place as the host computes it (no transaction needed).</summary>
    internal void Store(object value) => _value = value;

    /// <summary>For a computed value: how a value set through the parameter reaches the element.</summary>
    internal Action<object> Apply { get; set; }

    /// <summary>Lets an element follow a value set through the parameter.</summary>
    internal Action<Parameter> Changed { get; set; }
}

public class ParameterSet : IEnumerable<Parameter>
{
    private readonly IReadOnlyList<Parameter> _items;

    internal ParameterSet(IEnumerable<Parameter> items) => _items = items.ToList();

    public int Size => _items.Count;

    public bool IsEmpty => _items.Count == 0;

    public IEnumerator<Parameter> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
