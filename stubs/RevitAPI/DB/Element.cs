// Stand-in for the Revit API (RevitAPI.dll): the element base class and the element kinds the add-in
// names. Plain objects: what a model would hold. Every change goes through the document, which
// refuses it outside a transaction and can take it back.
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

public partial class Element
{
    private readonly Dictionary<Guid, Entity> _entities = new();
    private readonly List<Parameter> _parameters = new();
    private string _name = string.Empty;
    private bool _pinned;
    private ElementId _typeId = ElementId.InvalidElementId;
    private Location _location;

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

    public Document Document { get; internal set; }

    /// <summary>In the host's form: the model's GUID, a dash and the id as 8 hex digits.</summary>
    public string UniqueId => $"{Document?.Guid}-{Id.Value:x8}";

    public bool IsValidObject => Document != null && Document.GetElement(Id) == this;

    public virtual string Name
    {
        get => _name;
        set => Change(_name, value, v => _name = v);
    }

    public Category Category { get; internal set; }

    public virtual ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;

    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;

    public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;

    private WorksetId _worksetId = WorksetId.InvalidWorksetId;

    public WorksetId WorksetId
    {
        get => _worksetId;
        internal set
        {
            _worksetId = value;
            if (get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM) != null) return;
            // In a workshared model every element has the workset parameter; setting it moves the element.
            var p = AddParameter("Workset", StorageType.Integer, null, false, BuiltInParameter.ELEM_PARTITION_PARAM);
            p.Computed = () => _worksetId.IntegerValue;
            p.Apply = v =>
            {
                var id = new WorksetId((int)v);
                if (Document?.GetWorksetTable().GetWorkset(id) == null) throw new Exceptions.ArgumentException("The workset is not in the document.");
                _worksetId = id;
            };
        }
    }

    public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;

    public bool Pinned
    {
        get => _pinned;
        set => Change(_pinned, value, v => _pinned = v);
    }

    public virtual Location Location
    {
        get => _location;
        internal set { _location = value; if (value != null) value.Owner = this; }
    }

    public ElementId GetTypeId() => _typeId;

    public ElementId ChangeTypeId(ElementId typeId)
    {
        if (Document.GetElement(typeId) is not ElementType)
            throw new Exceptions.ArgumentException("The type id is not an element type of this document.");
        Change(_typeId, typeId, v => _typeId = v);
        return Id;
    }

    internal void SetTypeId(ElementId typeId) => _typeId = typeId;

    public ParameterSet Parameters => new(_parameters);

    public Parameter LookupParameter(string name) => _parameters.FirstOrDefault(p => p.Definition.Name == name);

    public Parameter get_Parameter(BuiltInParameter parameterId) =>
        _parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId);

    public virtual BoundingBoxXYZ get_BoundingBox(View view) => Extent == null ? null : new BoundingBoxXYZ { Min = Extent.Min, Max = Extent.Max };

    /// <summary>Gives the element a parameter, as a family or a project binding would.</summary>
    internal Parameter AddParameter(string name, StorageType storageType, object value = null, bool readOnly = false,
        BuiltInParameter builtIn = BuiltInParameter.INVALID)
    {
        var parameter = new Parameter(this, new InternalDefinition(name, builtIn), storageType, readOnly);
        parameter.Store(value);
        _parameters.Add(parameter);
        return parameter;
    }

    /// <summary>The stored entity of the schema, or an invalid one when the element has none.</summary>
    public Entity GetEntity(Schema schema) =>
        _entities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();

    public void SetEntity(Entity entity)
    {
        Document.EnsureModifiable();
        var guid = entity.Schema.GUID;
        var had = _entities.TryGetValue(guid, out var old);
        _entities[guid] = entity.Copy();
        Document.Changed(() => { if (had) _entities[guid] = old; else _entities.Remove(guid); });
    }

    public bool DeleteEntity(Schema schema)
    {
        Document.EnsureModifiable();
        if (!_entities.Remove(schema.GUID, out var old)) return false;
        Document.Changed(() => _entities[schema.GUID] = old);
        return true;
    }

    /// <summary>True when the element goes with the given one when that is deleted.</summary>
    internal virtual bool DependsOn(Element element) => false;

    internal virtual void OnDeleted() { }

    internal virtual void OnRestored() { }

    internal IEnumerable<Guid> EntitySchemas => _entities.Keys;

    /// <summary>Makes a change through the document: refused outside a transaction, taken back on rollback.</summary>
    internal void Change<T>(T old, T value, Action<T> set)
    {
        if (Document != null)
        {
            Document.EnsureModifiable();
            Document.Changed(() => set(old));
        }
        set(value);
    }
}
