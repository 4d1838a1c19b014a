/*
 * Runs the last action passed to SetAction when Revit raises the external event. Both methods use
 * the same lock, and Execute clears the slot as it takes the action. Each action therefore runs at
 * most once, and an action that has not run yet is replaced by a newer one.
 */
using LorroFen.Views.Common;

namespace LorroFen.Commands.BIM;

public class ClashResolverEventHandler : IExternalEventHandler
{
    private readonly object _lock = new();
    private Action<UIApplication>? _pendingAction;

    public void SetAction(Action<UIApplication> action)
    {
        lock (_lock) { _pendingAction = action; }
    }

    public void Execute(UIApplication app)
    {
        Action<UIApplication>? action;
        lock (_lock)
        {
            action = _pendingAction;
            _pendingAction = null;
        }

        // A raise with no action set does nothing.
        if (action is null) return;

        try
        {
            action(app);
        }
        catch (Exception ex)
        {
            // Errors in the action are shown in a dialog instead of being thrown back into Revit.
            MessageDialog.Error("Решатель коллизий",
                "Произошла ошибка при выполнении команды",
                ex.Message, ex.ToString());
        }
    }

    public string GetName() => "LorroFen.ClashResolverEventHandler";
}
