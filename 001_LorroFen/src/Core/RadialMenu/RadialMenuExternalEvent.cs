using System;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using LorroFen.Services.Common.Logging;

namespace LorroFen.Core.RadialMenu;

/// <summary>
/// Runs the command chosen in the radial menu. The menu stores the ribbon item's id before raising
/// the event; when the host runs the event, the id is posted to the host as a command.
/// </summary>
public class RadialMenuExternalEvent : IExternalEventHandler
{
    private string? _commandId;

    public void SetCommandToExecute(string commandId)
    {
        _commandId = commandId;
    }

    public void Execute(UIApplication app)
    {
        // The id is taken and cleared first, so a failed post is not retried on the next raise.
        var commandId = _commandId;
        _commandId = null;
        if (string.IsNullOrEmpty(commandId)) return;

        try
        {
            var revitCommandId = RevitCommandId.LookupCommandId(commandId);
            if (revitCommandId == null || !app.CanPostCommand(revitCommandId))
            {
                Log.For<RadialMenuExternalEvent>().LogWarning("Круговое меню: команду {Id} нельзя запустить", commandId);
                return;
            }
            app.PostCommand(revitCommandId);
        }
        catch (Exception ex)
        {
            Log.For<RadialMenuExternalEvent>().LogError(ex, "Круговое меню: ошибка запуска команды {Id}", commandId);
        }
    }

    public string GetName() => "LorroFen: круговое меню";
}
