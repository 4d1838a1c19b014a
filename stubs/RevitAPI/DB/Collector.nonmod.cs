// Stand-in for the Revit API (RevitAPI.dll): filters are disposable and the workset collector is
// enumerable, as in the host.
using System.Collections;

namespace Autodesk.Revit.DB;

public abstract partial class ElementFilter : IDisposable
{
    public void Dispose() { }
}

public partial class FilteredWorksetCollector : IEnumerable<Workset>
{
    public IEnumerator<Workset> GetEnumerator() => ToWorksets().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
