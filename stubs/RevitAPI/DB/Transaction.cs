// Stand-in for the Revit API (RevitAPI.dll): transactions. One may be open per document at a time; a
// rollback, or disposing a transaction that was not committed, takes its changes back.
namespace Autodesk.Revit.DB;

/// <summary>
/// The host's TransactionStatus also has Pending, Error and Proceed, which this stub never returns.
/// </summary>
public enum TransactionStatus
{
    Uninitialized,
    Started,
    RolledBack,
    Committed,
}

public partial class Transaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private int _mark;

    public Transaction(Document document) : this(document, string.Empty) { }

    public Transaction(Document document, string name)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _name = name ?? string.Empty;
    }

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized)
            throw new Exceptions.InvalidOperationException("The transaction has already been started.");
        if (_document.OpenTransaction != null)
            throw new Exceptions.InvalidOperationException("Starting a new transaction is not permitted: another transaction is open in this document.");
        if (_document.IsReadOnly)
            throw new Exceptions.InvalidOperationException("The document is read-only.");
        _document.OpenTransaction = this;
        _mark = _document.UndoMark;
        return _status = TransactionStatus.Started;
    }

    /// <summary>
    /// This stub's Commit always ends Committed, while the host's can return RolledBack when
    /// failure handling discards the changes.
    /// </summary>
    public TransactionStatus Commit()
    {
        EnsureOpen();
        Preprocess();
        _document.Application.RaiseFailuresProcessing(_document);
        _document.OpenTransaction = null;
        _document.Accept();
        _document.Application.OnDocumentChanged(_document, _name, Events.UndoOperation.TransactionCommitted);
        return _status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        EnsureOpen();
        _document.OpenTransaction = null;
        _document.UndoTo(_mark);
        return _status = TransactionStatus.RolledBack;
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }

    private void EnsureOpen()
    {
        if (_status != TransactionStatus.Started)
            throw new Exceptions.InvalidOperationException("The transaction has not been started.");
    }
}
