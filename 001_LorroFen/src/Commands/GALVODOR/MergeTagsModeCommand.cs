using Autodesk.Revit.Attributes;
using LorroFen.Services.Common;
using Nice3point.Revit.Toolkit.External;

namespace LorroFen.Commands.GALVODOR;

/// <summary>
/// Переключает режим «Совместить марки» (по одной / несколько) и перерисовывает кнопку режима.
/// </summary>
[Transaction(TransactionMode.Manual)]
public class MergeTagsModeCommand : ExternalCommand
{
    public override void Execute()
    {
        bool multiple = !MergeTagsMode.Multiple;
        MergeTagsMode.Multiple = multiple;

        var button = MergeTagsMode.Button;
        if (button == null) return;
        try
        {
            button.ItemText = MergeTagsMode.Text(multiple);
            button.SetIcon(MergeTagsMode.Icon(multiple));
            button.ToolTip = MergeTagsMode.ToolTip(multiple);
        }
        catch
        {
            // без новой подписи кнопки режим всё равно переключён
        }
    }
}
