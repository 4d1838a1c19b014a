using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Services;
using LorroFen.Services.Common;

namespace LorroFen.ViewModels.BIM;

/// <summary>Отзеркаленный экземпляр в списке окна.</summary>
public sealed record MirroredElementRow(ElementId Id, string Category, string Family, string Type);

/// <summary>
/// Окно «Поиск зеркал». Окно немодальное и переживает смену документа, поэтому поиск и показ
/// идут через собственную очередь в контексте Revit API и всегда по активному документу.
/// </summary>
public sealed partial class MirrorFinderViewModel : ObservableObject
{
    private readonly IMirrorFinderService _service;
    private readonly RevitTaskQueue _queue;

    public MirrorFinderViewModel(UIApplication uiApp, IMirrorFinderService service)
    {
        _service = service;
        // Created here, while the command still runs in Revit's API context.
        _queue = RevitTaskQueue.Create("MirrorFinderQueue");
    }

    public ObservableCollection<MirroredElementRow> Items { get; } = new();

    /// <summary>Искать только на активном виде.</summary>
    [ObservableProperty]
    private bool _activeViewOnly;

    [ObservableProperty]
    private string _statusText = "Нажмите «Найти»";

    [RelayCommand]
    private async Task Search()
    {
        var rows = await _queue.RunAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null) return new List<MirroredElementRow>();
            // The service's result is lazy: it is read here, inside the API context.
            return _service.GetMirroredElements(doc, ActiveViewOnly && doc.ActiveView != null)
                .Select(i => new MirroredElementRow(i.Id, i.Category?.Name ?? "", i.Symbol?.FamilyName ?? "", i.Name))
                .ToList();
        });

        Items.Clear();
        foreach (var row in rows) Items.Add(row);
        StatusText = rows.Count == 0 ? "Отзеркаленных экземпляров нет" : $"Найдено: {rows.Count}";
    }

    /// <summary>Выделить экземпляр в модели и показать его.</summary>
    [RelayCommand]
    private Task Show(MirroredElementRow row) => _queue.RunAsync(app =>
    {
        var uidoc = app.ActiveUIDocument;
        // A row of another document, or of an element deleted since the search, is left alone.
        if (row == null || uidoc?.Document.GetElement(row.Id) is not FamilyInstance) return false;
        uidoc.Selection.SetElementIds(new List<ElementId> { row.Id });
        uidoc.ShowElements(row.Id);
        return true;
    });
}
