// Stand-in for the Revit API (RevitAPI.dll): sub-transactions inside a transaction, transaction
// groups around several transactions, and the failures a commit reports to a preprocessor.
namespace Autodesk.Revit.DB;

public enum FailureSeverity
{
    None,
    Warning,
    Error,
    DocumentCorruption,
}

public enum FailureProcessingResult
{
    Continue,
    ProceedWithRollBack,
    ProceedWithCommit,
    WaitForUserInput,
}

public interface IFailuresPreprocessor
{
    FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor);
}

public partial class FailureMessageAccessor
{
    internal FailureMessageAccessor(FailureSeverity severity, string description)
    {
        Severity = severity;
        Description = description;
    }

    internal FailureSeverity Severity { get; }

    public string GetDescriptionText() => Description;

    internal string Description { get; }

    public FailureSeverity GetSeverity() => Severity;
}

public partial class FailuresAccessor
{
    private readonly List<FailureMessageAccessor> _messages;

    internal FailuresAccessor(List<FailureMessageAccessor> messages) => _messages = messages;

    public IList<FailureMessageAccessor> GetFailureMessages() => _messages.ToList();

    public void DeleteWarning(FailureMessageAccessor failure)
    {
        if (failure.GetSeverity() != FailureSeverity.Warning) throw new Exceptions.ArgumentException("The failure is not a warning.");
        _messages.Remove(failure);
    }
}

public partial class FailureHandlingOptions
{
    internal IFailuresPreprocessor Preprocessor { get; private set; }

    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor preprocessor)
    {
        Preprocessor = preprocessor;
        return this;
    }
}

public partial class Transaction
{
    private FailureHandlingOptions _failureOptions = new();

    public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions;

    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureOptions = options;

    /// <summary>Hands the failures posted during the transaction to the preprocessor; the rest stay with the document.</summary>
    private void Preprocess()
    {
        var posted = _document.PostedFailures;
        if (posted.Count == 0 || _failureOptions.Preprocessor == null) return;
        // The preprocessor's result is ignored here, so ProceedWithRollBack does not roll the
        // transaction back as it does in Revit; only the warnings it deletes change the posted
        // list.
        _failureOptions.Preprocessor.PreprocessFailures(new FailuresAccessor(posted));
    }
}

public partial class Document
{
    /// <summary>Failures posted by changes of the open transaction (warnings the user would see).</summary>
    internal List<FailureMessageAccessor> PostedFailures { get; } = new();

    internal int OpenGroups { get; set; }

    internal SubTransaction OpenSubTransaction { get; set; }
}

public partial class SubTransaction : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private int _mark;

    public SubTransaction(Document document) => _document = document ?? throw new ArgumentNullException(nameof(document));

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized) throw new Exceptions.InvalidOperationException("The sub-transaction has already been started.");
        if (!_document.IsModifiable) throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
        _mark = _document.UndoMark;
        _document.OpenSubTransaction = this;
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Commit()
    {
        EnsureOpen();
        _document.OpenSubTransaction = null;
        return _status = TransactionStatus.Committed;
    }

    public TransactionStatus RollBack()
    {
        EnsureOpen();
        _document.OpenSubTransaction = null;
        _document.UndoTo(_mark);
        return _status = TransactionStatus.RolledBack;
    }

    public TransactionStatus GetStatus() => _status;

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }

    private void EnsureOpen()
    {
        if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The sub-transaction has not been started.");
    }
}

/// <summary>Transactions committed inside a group stay undoable until the group ends.</summary>
public partial class TransactionGroup : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;
    private int _mark;

    public TransactionGroup(Document document) : this(document, string.Empty) { }

    /// <summary>
    /// The name is dropped here, while in Revit it names the group, and after Assimilate it names
    /// the one merged entry in the undo list.
    /// </summary>
    public TransactionGroup(Document document, string name)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized) throw new Exceptions.InvalidOperationException("The group has already been started.");
        if (_document.IsModifiable) throw new Exceptions.InvalidOperationException("A group cannot start inside an open transaction.");
        _mark = _document.UndoMark;
        _document.OpenGroups++;
        return _status = TransactionStatus.Started;
    }

    /// <summary>Merges the group's transactions into one.</summary>
    public TransactionStatus Assimilate() => Close(TransactionStatus.Committed);

    /// <summary>
    /// Assimilate and Commit close the group the same way here; in Revit, Assimilate merges the
    /// group's transactions into one undo entry, while Commit keeps them as separate entries.
    /// </summary>
    public TransactionStatus Commit() => Close(TransactionStatus.Committed);

    public TransactionStatus RollBack()
    {
        EnsureOpen();
        _document.UndoTo(_mark);
        return Close(TransactionStatus.RolledBack);
    }

    public void Dispose()
    {
        if (_status == TransactionStatus.Started) RollBack();
    }

    private TransactionStatus Close(TransactionStatus status)
    {
        EnsureOpen();
        if (_document.IsModifiable) throw new Exceptions.InvalidOperationException("A transaction of the group is still open.");
        _document.OpenGroups--;
        if (_document.OpenGroups == 0) _document.Accept();
        return _status = status;
    }

    private void EnsureOpen()
    {
        if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has not been started.");
    }
}

public partial class UpdaterInfo
{
    internal UpdaterInfo(string applicationName, string updaterName)
    {
        ApplicationName = applicationName;
        UpdaterName = updaterName;
    }

    public string ApplicationName { get; }

    public string UpdaterName { get; }
}

/// <summary>The updaters other add-ins registered in this session.</summary>
public static partial class UpdaterRegistry
{
    internal static List<UpdaterInfo> Registered { get; } = new();

    /// <summary>
    /// The document is ignored, so every updater in the list comes back; Revit returns the updaters
    /// registered for the given document.
    /// </summary>
    public static IList<UpdaterInfo> GetRegisteredUpdaterInfos(Document document) => Registered.ToList();
}

public partial class SpatialElementTag : Element
{
    internal SpatialElementTag() { }
}

public partial class AnnotationSymbol : FamilyInstance
{
    internal AnnotationSymbol() { }
}
