// Stand-in for the Revit API (RevitAPI.dll): the host's exception types.
namespace Autodesk.Revit.Exceptions;

public class ApplicationException : System.ApplicationException
{
    public ApplicationException(string message) : base(message) { }
}

public class InvalidOperationException : ApplicationException
{
    public InvalidOperationException(string message) : base(message) { }
}

public class ModificationOutsideTransactionException : InvalidOperationException
{
    public ModificationOutsideTransactionException(string message) : base(message) { }
}

public class ArgumentException : System.ArgumentException
{
    public ArgumentException(string message) : base(message) { }
}
