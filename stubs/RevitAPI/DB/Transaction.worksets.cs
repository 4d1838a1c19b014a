// Stand-in for the Revit API (RevitAPI.dll): a transaction's name, which the document's change event
// reports.
namespace Autodesk.Revit.DB;

public partial class Transaction
{
    private string _name = string.Empty;

    public string GetName() => _name;
}
