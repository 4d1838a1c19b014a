// Stand-in for the Revit API (RevitAPI.dll): the attributes a command class carries for the host.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode
{
    Manual,
    ReadOnly,
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class TransactionAttribute(TransactionMode mode) : Attribute
{
    public TransactionMode Mode { get; } = mode;
}
