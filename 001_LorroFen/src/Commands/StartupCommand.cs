/*
 * Command whose Execute body is empty, so running it changes nothing.
 */
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands;

[Transaction(TransactionMode.Manual)]
public class StartupCommand : ExternalCommand
{
    public override void Execute()
    {
    }
}
