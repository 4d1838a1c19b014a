// Stand-in for the Revit API (RevitAPI.dll): the arguments of the document events an add-in's
// modeless window listens to (a model changed, a model is closing).
namespace Autodesk.Revit.DB.Events;

public enum UndoOperation
{
    TransactionCommitted,
    TransactionUndone,
    TransactionRedone,
    TransactionRolledBack,
    TransactionGroupRolledBack,
    OperationUndone,
    OperationRedone,
}

public partial class DocumentChangedEventArgs : EventArgs
{
    private readonly Document _document;
    private readonly List<string> _names;

    internal DocumentChangedEventArgs(Document document, IEnumerable<string> transactionNames, UndoOperation operation)
    {
        _document = document;
        _names = transactionNames.ToList();
        Operation = operation;
    }

    public UndoOperation Operation { get; }

    public Document GetDocument() => _document;

    public IList<string> GetTransactionNames() => _names.ToList();
}

public partial class DocumentClosingEventArgs : EventArgs
{
    public Document Document { get; internal set; }
}
