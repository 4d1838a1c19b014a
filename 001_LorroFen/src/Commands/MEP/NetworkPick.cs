using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using LorroFen.Views.Common;

namespace LorroFen.Commands.MEP;

/// <summary>
/// Ошибка, понятная пользователю: по ней не нужен стек вызовов,
/// а нужно подсказать, что сделать.
/// </summary>
internal sealed class NetworkStepException : Exception
{
    /// <summary>
    /// The instruction is the dialog headline and the base message is its detail text, which may be
    /// empty.
    /// </summary>
    public NetworkStepException(string instruction, string message = "") : base(message)
    {
        Instruction = instruction;
    }

    public string Instruction { get; }
}

/// <summary>
/// Общий выбор пары элементов и цикл сетевых команд.
/// </summary>
internal static class NetworkPick
{
    public const string EscHint = " (Esc — завершить)";

    /// <summary>
    /// Выбирает два элемента MEP в порядке, заданном настройкой
    /// «Сначала выбирать целевой элемент». Возвращает (целевой, перемещаемый).
    /// </summary>
    public static (Autodesk.Revit.DB.Element target, Autodesk.Revit.DB.Element moving) PickPair(
        UIDocument uiDoc,
        bool targetFirst,
        string targetPrompt,
        string movingPrompt)
    {
        var doc = uiDoc.Document;
        var filter = new MepElementSelectionFilter();

        // The prompt order follows targetFirst, but the result is always returned as (target,
        // moving).
        var first = doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, filter,
            (targetFirst ? targetPrompt : movingPrompt) + EscHint));
        filter.PreviousId = first.Id;
        var second = doc.GetElement(uiDoc.Selection.PickObject(ObjectType.Element, filter,
            (targetFirst ? movingPrompt : targetPrompt) + EscHint));

        // Swaps back so that callers always get (target, moving), whatever order the picks were
        // made in.
        return targetFirst ? (first, second) : (second, first);
    }

    /// <summary>
    /// Выполняет шаг, а при включённом повторе — снова, пока пользователь не нажмёт Esc.
    /// Понятные ошибки показывает диалогом; действие, выполненное до ошибки, сохраняется.
    /// Возвращает <see cref="Result.Succeeded"/>, если шаг хотя бы раз выполнен.
    /// </summary>
    public static Result Loop(string commandTitle, bool repeat, Action step)
    {
        var done = false;
        do
        {
            try
            {
                // done is set only after step returns, so a step that throws never counts as
                // success.
                step();
                done = true;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Esc during a pick ends the loop, even when repeat is on.
                break;
            }
            catch (NetworkStepException e)
            {
                MessageDialog.Warning(commandTitle, e.Instruction, e.Message);
            }
            catch (Exception e) when (e is Autodesk.Revit.Exceptions.ArgumentException
                                          or Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // Revit argument and operation errors are shown and the loop continues; any other
                // exception propagates out of Loop.
                MessageDialog.Warning(commandTitle, "Не удалось выполнить для этих элементов", e.Message);
            }
        } while (repeat);

        // A later Esc does not undo an earlier success; the command reports Succeeded if any step
        // completed.
        return done ? Result.Succeeded : Result.Cancelled;
    }
}
