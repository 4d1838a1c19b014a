// Stand-in for the Revit API (RevitAPI.dll): extensible storage. Schemas live for the session, as in
// the host; each element keeps one entity per schema.
namespace Autodesk.Revit.DB.ExtensibleStorage;

public enum AccessLevel
{
    Public,
    Vendor,
    Application,
}

public class Field
{
    internal Field(string name, Type valueType)
    {
        FieldName = name;
        ValueType = valueType;
    }

    public string FieldName { get; }

    public Type ValueType { get; }
}

public class Schema
{
    private static readonly Dictionary<Guid, Schema> Registered = new();

    internal Schema(Guid guid, IReadOnlyList<Field> fields)
    {
        GUID = guid;
        Fields = fields;
    }

    public Guid GUID { get; }

    internal IReadOnlyList<Field> Fields { get; }

    public Field GetField(string name) => Fields.FirstOrDefault(f => f.FieldName == name);

    public static Schema Lookup(Guid guid)
    {
        lock (Registered) return Registered.TryGetValue(guid, out var s) ? s : null;
    }

    internal static Schema Register(Schema schema)
    {
        lock (Registered)
        {
            if (Registered.ContainsKey(schema.GUID))
                throw new Exceptions.InvalidOperationException("A schema with this GUID already exists.");
            Registered.Add(schema.GUID, schema);
            return schema;
        }
    }
}

public class FieldBuilder
{
}

public class SchemaBuilder
{
    private readonly Guid _guid;
    private readonly List<Field> _fields = new();

    public SchemaBuilder(Guid guid) => _guid = guid;

    /// <summary>
    /// The name, documentation and access levels are dropped here. Revit checks the schema name and
    /// refuses reads or writes that the access levels do not allow.
    /// </summary>
    public SchemaBuilder SetSchemaName(string name) => this;

    public SchemaBuilder SetDocumentation(string documentation) => this;

    public SchemaBuilder SetReadAccessLevel(AccessLevel level) => this;

    public SchemaBuilder SetWriteAccessLevel(AccessLevel level) => this;

    public FieldBuilder AddSimpleField(string name, Type type)
    {
        _fields.Add(new Field(name, type));
        return new FieldBuilder();
    }

    public Schema Finish() => Schema.Register(new Schema(_guid, _fields.ToList()));
}

public class Entity
{
    private readonly Dictionary<string, object> _values = new();

    public Entity() { }

    public Entity(Schema schema) => Schema = schema;

    public Schema Schema { get; }

    public bool IsValid() => Schema != null;

    public T Get<T>(string fieldName)
    {
        Check(fieldName, typeof(T));
        return _values.TryGetValue(fieldName, out var v) ? (T)v : default;
    }

    public void Set<T>(string fieldName, T value)
    {
        Check(fieldName, typeof(T));
        _values[fieldName] = value;
    }

    internal Entity Copy()
    {
        var copy = new Entity(Schema);
        foreach (var pair in _values) copy._values[pair.Key] = pair.Value;
        return copy;
    }

    private void Check(string fieldName, Type type)
    {
        var field = Schema?.GetField(fieldName)
            ?? throw new Exceptions.ArgumentException($"The schema has no field '{fieldName}'.");
        if (field.ValueType != type)
            throw new Exceptions.ArgumentException($"The field '{fieldName}' holds {field.ValueType.Name}, not {type.Name}.");
    }
}
