// Stand-in for the Revit API (RevitAPI.dll): failure handling of a transaction and transaction groups.
// The stand-in posts no failures, so a preprocessor sees an empty list; a group merges the transactions
// started inside it into one (here: it records its status).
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

public class FailureMessageAccessor
{
    private readonly FailureSeverity _severity;

    internal FailureMessageAccessor(FailureSeverity severity, string description)
    {
        _severity = severity;
        Description = description;
    }

    internal string Description { get; }

    public FailureSeverity GetSeverity() => _severity;

    public string GetDescriptionText() => Description;
}

public class FailuresAccessor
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

public class FailureHandlingOptions
{
    internal IFailuresPreprocessor Preprocessor { get; private set; }

    public FailureHandlingOptions SetFailuresPreprocessor(IFailuresPreprocessor failuresPreprocessor)
    {
        Preprocessor = failuresPreprocessor;
        return this;
    }
}

public partial class Transaction
{
    private FailureHandlingOptions _failureOptions = new();

    public FailureHandlingOptions GetFailureHandlingOptions() => _failureOptions;

    public void SetFailureHandlingOptions(FailureHandlingOptions options) => _failureOptions = options;

    public bool HasStarted() => GetStatus() != TransactionStatus.Uninitialized;

    public bool HasEnded() => GetStatus() is TransactionStatus.Committed or TransactionStatus.RolledBack;

    public TransactionStatus GetStatus() => _status;
}

public class TransactionGroup : IDisposable
{
    private readonly Document _document;
    private TransactionStatus _status = TransactionStatus.Uninitialized;

    public TransactionGroup(Document document) : this(document, string.Empty) { }

    public TransactionGroup(Document document, string name)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public TransactionStatus Start()
    {
        if (_status != TransactionStatus.Uninitialized) throw new Exceptions.InvalidOperationException("The group has already been started.");
        if (_document.OpenTransaction != null) throw new Exceptions.InvalidOperationException("A transaction is open in this document.");
        return _status = TransactionStatus.Started;
    }

    public TransactionStatus Assimilate()
    {
        if (_status != TransactionStatus.Started) throw new Exceptions.InvalidOperationException("The group has not been started.");
        if (_document.OpenTransaction != null) throw new Exceptions.InvalidOperationException("A transaction inside the group is still open.");
        return _status = TransactionStatus.Committed;
    }

    public TransactionStatus GetStatus() => _status;

    public void Dispose() { }
}
