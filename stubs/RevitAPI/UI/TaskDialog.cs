// Stand-in for the Revit API (RevitAPIUI.dll): the host's message box. Nobody answers here: it
// returns its default result (the default button, or Cancel).
namespace Autodesk.Revit.UI;

public enum TaskDialogResult
{
    None = 0,
    Ok = 1,
    Cancel = 2,
    Retry = 4,
    Yes = 6,
    No = 7,
    Close = 8,
    CommandLink1 = 1001,
    CommandLink2 = 1002,
    CommandLink3 = 1003,
    CommandLink4 = 1004,
}

[Flags]
public enum TaskDialogCommonButtons
{
    None = 0,
    Ok = 1,
    Yes = 2,
    No = 4,
    Cancel = 8,
    Retry = 16,
    Close = 32,
}

public enum TaskDialogCommandLinkId
{
    CommandLink1 = 1001,
    CommandLink2 = 1002,
    CommandLink3 = 1003,
    CommandLink4 = 1004,
}

public partial class TaskDialog
{
    public TaskDialog(string title) => Title = title;

    public string Title { get; }

    public string MainInstruction { get; set; }

    public string MainContent { get; set; }

    public string ExpandedContent { get; set; }

    public TaskDialogCommonButtons CommonButtons { get; set; }

    public TaskDialogResult DefaultButton { get; set; } = TaskDialogResult.None;

    internal List<(TaskDialogCommandLinkId Id, string Text)> CommandLinks { get; } = new();

    /// <summary>Every dialog shown, for a test to read.</summary>
    internal static List<TaskDialog> Shown { get; } = new();

    public void AddCommandLink(TaskDialogCommandLinkId id, string mainInstruction) => CommandLinks.Add((id, mainInstruction));

    public TaskDialogResult Show()
    {
        Shown.Add(this);
        if (UIApplication.RaiseDialogBoxShowing(new Events.TaskDialogShowingEventArgs(Title, MainInstruction)) is var answer and not 0) return (TaskDialogResult)answer;
        return DefaultButton != TaskDialogResult.None ? DefaultButton : TaskDialogResult.Cancel;
    }

    public static TaskDialogResult Show(string title, string mainInstruction) =>
        new TaskDialog(title) { MainInstruction = mainInstruction, DefaultButton = TaskDialogResult.Close }.Show();

    public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
        new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
}
