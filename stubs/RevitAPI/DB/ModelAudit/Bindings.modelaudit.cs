// Stand-in for the Revit API (RevitAPI.dll): project parameters. A document binds definitions to
// categories (instance or type binding); binding gives the elements of those categories the parameter.
// Shared parameters come from the shared parameter file (the host's tab-separated text file) and keep
// their GUID in a SharedParameterElement.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public abstract partial class Binding
    {
    }

    public abstract partial class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) => Categories = categories ?? new CategorySet();

        public CategorySet Categories { get; set; }
    }

    public partial class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categorySet) : base(categorySet) { }
    }

    public partial class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categorySet) : base(categorySet) { }
    }

    public partial class InternalDefinition
    {
        public bool VariesAcrossGroups { get; private set; }

        public ICollection<ElementId> SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
        {
            document.EnsureModifiable();
            var old = VariesAcrossGroups;
            VariesAcrossGroups = allowVaryBetweenGroups;
            document.Changed(() => VariesAcrossGroups = old);
            return new List<ElementId>();
        }
    }

    public partial class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid, ForgeTypeId dataType) : base(name)
        {
            GUID = guid;
            DataType = dataType;
        }

        public Guid GUID { get; }
    }

    public partial class ParameterElement : Element
    {
        internal ParameterElement() { }

        internal InternalDefinition Definition { get; set; }

        public InternalDefinition GetDefinition() => Definition;
    }

    public partial class SharedParameterElement : ParameterElement
    {
        internal SharedParameterElement() { }

        public Guid GuidValue { get; internal set; }

        public static SharedParameterElement Lookup(Document document, Guid guid) =>
            document.Elements.OfType<SharedParameterElement>().FirstOrDefault(e => e.GuidValue == guid);
    }

    public partial class DefinitionBindingMapIterator
    {
        private readonly List<KeyValuePair<Definition, Binding>> _items;
        private int _index = -1;

        internal DefinitionBindingMapIterator(IEnumerable<KeyValuePair<Definition, Binding>> items) => _items = items.ToList();

        public bool MoveNext() => ++_index < _items.Count;

        public void Reset() => _index = -1;

        public Definition Key => _index >= 0 && _index < _items.Count ? _items[_index].Key : null;

        public object Current => _index >= 0 && _index < _items.Count ? _items[_index].Value : null;
    }

    public partial class BindingMap
    {
        private readonly Document _document;
        /// <summary>
        /// Has no Remove, unlike Revit's BindingMap, so a binding inserted here cannot be taken out
        /// through the map.
        /// </summary>
        private readonly List<KeyValuePair<Definition, Binding>> _items = new();

        internal BindingMap(Document document) => _document = document;

        public int Size => _items.Count;

        public DefinitionBindingMapIterator ForwardIterator() => new(_items);

        public bool Contains(Definition key) => Find(key) >= 0;

        public Binding get_Item(Definition key) => Find(key) is var i and >= 0 ? _items[i].Value : null;

        public bool Insert(Definition key, Binding item) => Insert(key, item, GroupTypeId.Data);

        /// <summary>An external (shared) definition becomes a project parameter with its GUID.</summary>
        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            // The groupTypeId argument is ignored in this stub, while Revit puts the new parameter
            // under that group.
            _document.EnsureModifiable();
            if (Contains(key) || item is not ElementBinding binding) return false;
            var definition = key as InternalDefinition;
            if (definition == null)
            {
                definition = new InternalDefinition(key.Name, BuiltInParameter.INVALID) { DataType = key.GetDataType() };
                var element = key is ExternalDefinition external ? new SharedParameterElement { GuidValue = external.GUID } : new ParameterElement();
                element.Definition = definition;
                _document.AddElement(element, BuiltInCategory.INVALID);
                element.Name = key.Name;
            }
            var entry = new KeyValuePair<Definition, Binding>(definition, binding);
            _items.Add(entry);
            _document.Changed(() => _items.Remove(entry));
            Spread(definition, binding);
            return true;
        }

        /// <summary>Replaces the binding of a bound definition (more categories, say).</summary>
        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, GroupTypeId.Data);

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            _document.EnsureModifiable();
            var i = Find(key);
            if (i < 0) return Insert(key, item, groupTypeId);
            if (item is not ElementBinding binding) return false;
            var old = _items[i];
            _items[i] = new KeyValuePair<Definition, Binding>(old.Key, binding);
            _document.Changed(() => _items[_items.FindIndex(x => x.Key == old.Key)] = old);
            Spread((InternalDefinition)old.Key, binding);
            return true;
        }

        private int Find(Definition key) =>
            _items.FindIndex(x => x.Key == key || (key is not InternalDefinition && x.Key.Name == key?.Name));

        /// <summary>The elements (instance binding) or types (type binding) of the bound categories get the parameter.</summary>
        private void Spread(InternalDefinition definition, ElementBinding binding)
        {
            var type = definition.GetDataType();
            var storage = type.TypeId.Length == 0 ? StorageType.String
                : type == SpecTypeId.Int.Integer || definition.DataType == SpecTypeId.Boolean.YesNo ? StorageType.Integer
                : StorageType.Double;
            // Only elements already in the document get the parameter in this stub, so an element
            // made later in a bound category gets none; Revit gives it to such new elements too.
            foreach (var e in _document.Elements)
            {
                if (e.Category == null || !binding.Categories.Contains(e.Category) || (e is ElementType) != (binding is TypeBinding)) continue;
                if (e.Parameters.Any(p => p.Definition == definition)) continue;
                e.Bind(definition, storage);
            }
        }
    }

    public partial class Element
    {
        internal void Bind(InternalDefinition definition, StorageType storageType)
        {
            var parameter = new Parameter(this, definition, storageType, false);
            _parameters.Add(parameter);
            Document?.Changed(() => _parameters.Remove(parameter));
        }
    }

    public partial class Document
    {
        private BindingMap _bindings;

        public BindingMap ParameterBindings => _bindings ??= new BindingMap(this);
    }

    public static partial class SpecTypeId
    {
        public static partial class Int
        {
            public static ForgeTypeId Integer { get; } = new("autodesk.spec:spec.int64-2.0.0");
        }

        public static ForgeTypeId Number { get; } = new("autodesk.spec.aec:number-2.0.0");
    }

    /// <summary>The shared parameter file: groups of definitions, each with its GUID.</summary>
    public partial class DefinitionFile
    {
        internal DefinitionFile(string filename, DefinitionGroups groups)
        {
            Filename = filename;
            Groups = groups;
        }

        public string Filename { get; }

        public DefinitionGroups Groups { get; }

        /// <summary>Reads the host's format: *META/*GROUP/*PARAM headers and tab-separated rows.</summary>
        internal static DefinitionFile Read(string path)
        {
            var groups = new Dictionary<string, DefinitionGroup>();
            foreach (var line in System.IO.File.ReadAllLines(path))
            {
                var cells = line.Split('\t');
                // Types other than those named in the switch below, such as VOLUME or ANGLE, all
                // map to a plain number, and the text kinds map to no spec at all; Revit gives
                // each of these its own spec, text included.
                if (cells[0] == "GROUP" && cells.Length >= 3) groups[cells[1]] = new DefinitionGroup(cells[2]);
                else if (cells[0] == "PARAM" && cells.Length >= 6 && Guid.TryParse(cells[1], out var guid)
                         && groups.TryGetValue(cells[5], out var group))
                    group.Definitions.Add(new ExternalDefinition(cells[2], guid, cells[3] switch
                    {
                        "TEXT" or "URL" or "MULTILINETEXT" => null,
                        "INTEGER" => SpecTypeId.Int.Integer,
                        "YESNO" => SpecTypeId.Boolean.YesNo,
                        "LENGTH" => SpecTypeId.Length,
                        "AREA" => SpecTypeId.Area,
                        _ => SpecTypeId.Number,
                    }));
            }
            return new DefinitionFile(path, new DefinitionGroups(groups.Values));
        }
    }

    public partial class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly List<DefinitionGroup> _items;

        internal DefinitionGroups(IEnumerable<DefinitionGroup> items) => _items = items.ToList();

        public DefinitionGroup get_Item(string name) => _items.FirstOrDefault(g => g.Name == name);

        public IEnumerator<DefinitionGroup> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class DefinitionGroup
    {
        internal DefinitionGroup(string name) => Name = name;

        public string Name { get; }

        public Definitions Definitions { get; } = new();
    }

    public partial class Definitions : IEnumerable<Definition>
    {
        private readonly List<Definition> _items = new();

        internal Definitions() { }

        internal void Add(Definition definition) => _items.Add(definition);

        public int Size => _items.Count;

        public Definition get_Item(string name) => _items.FirstOrDefault(d => d.Name == name);

        public IEnumerator<Definition> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Path of the shared parameter file (ФОП).</summary>
        public string SharedParametersFilename { get; set; } = string.Empty;

        /// <summary>null when no file is set or it is missing, as the host does.</summary>
        public DB.DefinitionFile OpenSharedParameterFile() =>
            string.IsNullOrEmpty(SharedParametersFilename) || !System.IO.File.Exists(SharedParametersFilename)
                ? null : DB.DefinitionFile.Read(SharedParametersFilename);
    }
}
