// Stand-in for the Revit API (RevitAPI.dll): the application's document events. A committed
// transaction raises DocumentChanged with its name; no document closes here, so DocumentClosing is
// not raised.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.ApplicationServices;

public partial class Application
{
    public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

    public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

    internal void OnDocumentChanged(Document document, string transactionName, UndoOperation operation) =>
        DocumentChanged?.Invoke(this, new DocumentChangedEventArgs(document, [transactionName], operation));
}
