// Stand-in for the Revit API (RevitAPI.dll): the host's exception types.
namespace Autodesk.Revit.Exceptions;

/// <summary>
/// ArgumentException here derives from System.ArgumentException; in Revit it derives from the Revit
/// ApplicationException.
/// </summary>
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

public class ArgumentsInconsistentException : ArgumentException
{
    public ArgumentsInconsistentException(string message) : base(message) { }
}

/// <summary>The user cancelled a pick (Esc).</summary>
public class OperationCanceledException : ApplicationException
{
    public OperationCanceledException(string message) : base(message) { }
}
