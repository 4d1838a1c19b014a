// Stand-in for the Revit API (RevitAPI.dll): the status checks of a transaction. (Failure handling
// and transaction groups are in Marking/Transactions.marking.cs.)
namespace Autodesk.Revit.DB;

public partial class Transaction
{
    public bool HasStarted() => GetStatus() != TransactionStatus.Uninitialized;

    public bool HasEnded() => GetStatus() is TransactionStatus.Committed or TransactionStatus.RolledBack;

    public TransactionStatus GetStatus() => _status;
}
