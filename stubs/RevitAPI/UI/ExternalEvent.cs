// Stand-in for the Revit API (RevitAPIUI.dll): external events. The host runs a raised event's
// handler when it is free; this stand-in runs it at once with the session's UIApplication, and an
// event raised while its handler runs is run again right after it.
namespace Autodesk.Revit.UI;

public interface IExternalEventHandler
{
    void Execute(UIApplication app);

    string GetName();
}

public enum ExternalEventRequest
{
    Accepted,
    Pending,
    Denied,
    TimedOut,
}

public class ExternalEvent : IDisposable
{
    private readonly IExternalEventHandler _handler;
    private bool _running;
    private bool _pending;
    private bool _disposed;

    private ExternalEvent(IExternalEventHandler handler) => _handler = handler;

    public static ExternalEvent Create(IExternalEventHandler handler) =>
        new(handler ?? throw new ArgumentNullException(nameof(handler)));

    public ExternalEventRequest Raise()
    {
        if (_disposed) return ExternalEventRequest.Denied;
        if (_running)
        {
            _pending = true;
            return ExternalEventRequest.Pending;
        }

        _running = true;
        try
        {
            do
            {
                _pending = false;
                _handler.Execute(UIApplication.Session);
            }
            while (_pending && !_disposed);
        }
        finally
        {
            _running = false;
        }
        return ExternalEventRequest.Accepted;
    }

    public void Dispose() => _disposed = true;
}
