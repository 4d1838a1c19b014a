// Stand-in for the Revit API (RevitAPI.dll): a model held in memory. It keeps its elements by id,
// hands out new ids and refuses changes outside an open transaction, as the host does.
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

public class Document
{
    private readonly Dictionary<long, Element> _elements = new();
    private readonly List<Action> _undo = new();
    private long _nextId = 1000;

    public Document()
    {
        ProjectInformation = Add(new ProjectInfo());
    }

    public bool IsWorkshared { get; private set; }

    /// <summary>True while a transaction is open: only then may the model change.</summary>
    public bool IsModifiable => OpenTransaction != null;

    public bool IsReadOnly { get; internal set; }

    public ProjectInfo ProjectInformation { get; }

    public Element GetElement(ElementId id) =>
        id != null && _elements.TryGetValue(id.Value, out var e) ? e : null;

    public void EnableWorksharing(string worksetNameGridLevel, string worksetName)
    {
        if (IsWorkshared) throw new Exceptions.InvalidOperationException("The document is already workshared.");
        IsWorkshared = true;
        Worksets.Add(new Workset(new WorksetId(Worksets.Count + 1), worksetNameGridLevel, WorksetKind.UserWorkset));
        Worksets.Add(new Workset(new WorksetId(Worksets.Count + 1), worksetName, WorksetKind.UserWorkset));
    }

    internal Transaction OpenTransaction { get; set; }

    internal List<Workset> Worksets { get; } = new();

    /// <summary>The user this session runs as (worksharing ownership).</summary>
    internal string UserName { get; set; } = "user";

    /// <summary>Element ownership in a workshared model: element id → user name.</summary>
    internal Dictionary<long, string> Owners { get; } = new();

    /// <summary>Elements changed in the central model since this copy last synchronised.</summary>
    internal HashSet<long> UpdatedInCentral { get; } = new();

    /// <summary>Refuses a change outside an open transaction, as the host does.</summary>
    internal void EnsureModifiable()
    {
        if (!IsModifiable)
            throw new ModificationOutsideTransactionException("Attempt to modify the model outside of transaction.");
    }

    /// <summary>Records how to take back a change, for a rollback of the open transaction.</summary>
    internal void Changed(Action undo) => _undo.Add(undo);

    internal int UndoMark => _undo.Count;

    internal void UndoTo(int mark)
    {
        for (var i = _undo.Count - 1; i >= mark; i--) _undo[i]();
        _undo.RemoveRange(mark, _undo.Count - mark);
    }

    internal void Accept() => _undo.Clear();

    private T Add<T>(T element) where T : Element
    {
        element.Id = new ElementId(_nextId++);
        element.Document = this;
        _elements.Add(element.Id.Value, element);
        return element;
    }
}
