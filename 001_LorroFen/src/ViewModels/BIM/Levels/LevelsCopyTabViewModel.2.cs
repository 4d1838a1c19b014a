/*
 * Fills this tab's rows from the levels of one linked model and then acts on those rows. The
 * chosen link is remembered in settings, and choosing a link rebuilds all rows. Each link level is
 * matched to an existing model level by elevation. The reload, stretch, rename and copy-monitor
 * commands do nothing while IsBusy is set. Stretch and rename also hold IsBusy while their service
 * call runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using LorroFen.Core.Extensions;
using LorroFen.Core.Levels;
using LorroFen.Services.BIM.Levels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace LorroFen.ViewModels.BIM.Levels;

/// <summary>
/// Вкладка копирования уровней из выбранной связанной модели.
/// </summary>
public partial class LevelsCopyTabViewModel : LevelsTabViewModelBase
{
    /// <summary>
    /// Setting this through the generated SelectedLink property saves the link title and reloads
    /// the rows through OnSelectedLinkChanged.
    /// </summary>
    [ObservableProperty]
    private LinkedModelInfo? _selectedLink;

    public LevelsCopyTabViewModel(
        Document doc,
        ILevelsService service,
        ILevelsSettingsService settingsService,
        LevelsSettings settings)
        : base(doc, service, settingsService, settings)
    {
        Links = new ObservableCollection<LinkedModelInfo>(Service.GetLinkedModels(doc));
        // Assigning the backing field instead of SelectedLink skips the generated change hook.
        // That way construction neither rewrites settings nor loads twice, and the explicit load
        // below does the work. The remembered title is matched ignoring case, with the first link
        // as the fallback.
        _selectedLink = Links.FirstOrDefault(l =>
                            string.Equals(l.DocumentTitle, Settings.LastLinkTitle, StringComparison.OrdinalIgnoreCase))
                        ?? Links.FirstOrDefault();

        if (_selectedLink is not null)
            LoadFromLink(_selectedLink);
        else
            StatusText = "В модели нет загруженных связей — уровни брать неоткуда";
    }

    public override string ColumnsKey => "copy";

    /// <summary>
    /// Источники — связанные модели документа.
    /// </summary>
    public ObservableCollection<LinkedModelInfo> Links { get; }

    /// <summary>
    /// Читает уровни выбранной связи и раскладывает их по существующим уровням модели.
    /// </summary>
    private void LoadFromLink(LinkedModelInfo link)
    {
        try
        {
            ReloadModelState();

            var levels = Service.GetLinkedLevels(Doc, link.InstanceId);
            // Snapshots are built in the same order as levels, so matches[i] in the loop below
            // refers to levels[i].
            var snapshots = levels
                .Select(s => new LevelSnapshot(s.LinkLevelId.ToInt(), s.Name, s.ElevationMeters))
                .ToList();
            // Сопоставление уровней связи с существующими уровнями модели по отметке.
            var matches = LevelPlanner.MatchByElevation(snapshots, ExistingSnapshots());

            var rows = new ObservableCollection<LevelRowViewModel>();
            for (var i = 0; i < levels.Count; i++)
            {
                var source = levels[i];
                var row = new LevelRowViewModel(source, ChooseWorkset(source), Settings.PinLevels);
                // A match is the id of an existing level. It is looked up among the options that
                // are not the create-new entry, and if no option has that id the row falls back to
                // creating a new level. Rows without a match keep the selection set by their
                // constructor.
                if (matches[i] is { } matchedId)
                    row.SelectedExisting = ExistingOptions.FirstOrDefault(o =>
                                               !o.IsCreateNew && o.LevelId.ToInt() == matchedId)
                                           ?? ExistingLevelOption.CreateNew;
                rows.Add(row);
            }

            // Rows is replaced only after every row is built, so a failure while reading the link
            // leaves the previous rows in place.
            Rows = rows;
            Revalidate();

            // Example: 5 link levels with 2 matched and 1 blocked give created 2 and existing 2.
            // Rows whose extent could not be read are reported separately.
            var created = Rows.Count(r => !r.IsBlocked && !r.UsesExistingLevel);
            var existing = Rows.Count(r => r.UsesExistingLevel);
            var clamped = Rows.Count(r => !r.HasExtent);
            StatusText = $"Уровней в связи: {Rows.Count}, будет создано: {created}, уже есть в модели: {existing}"
                         + (clamped > 0
                             ? $". Протяжённость не прочитана у {clamped} — в связи нет подходящего разреза или фасада"
                             : string.Empty);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Не удалось прочитать уровни связи '{Link}'", link.Display);
            StatusText = $"Не удалось прочитать уровни связи: {ex.Message}";
        }
    }

    /// <summary>
    /// Рабочий набор для строки: из настроек, иначе набор уровня в связи, если такой есть в модели.
    /// </summary>
    private string ChooseWorkset(LinkedLevelInfo source)
    {
        // A configured default workset wins. Otherwise the link level's workset is kept only when
        // the model has a workset with the same name, ignoring case, and an empty string is
        // returned when it does not.
        if (!string.IsNullOrWhiteSpace(Settings.DefaultWorkset))
            return Settings.DefaultWorkset;

        return WorksetNames.Any(n => string.Equals(n, source.WorksetName, StringComparison.OrdinalIgnoreCase))
            ? source.WorksetName
            : string.Empty;
    }

    [RelayCommand]
    private void Reload()
    {
        if (IsBusy || SelectedLink is null)
            return;
        LoadFromLink(SelectedLink);
    }

    [RelayCommand]
    private void Stretch(System.Windows.Window? owner)
    {
        if (IsBusy)
            return;

        // Only rows mapped to an existing level with a read extent can be stretched. The ! below
        // relies on UsesExistingLevel meaning that SelectedExisting is set.
        var rows = Rows.Where(r => r.UsesExistingLevel && r.HasExtent).ToList();
        if (rows.Count == 0)
        {
            StatusText = "Растягивать нечего: нет строк с существующим уровнем и прочитанной протяжённостью";
            return;
        }

        // IsBusy is cleared in finally, so a service call that throws does not leave the commands
        // blocked.
        IsBusy = true;
        try
        {
            var changes = rows.Select(r => new LevelStretchChange
            {
                LevelId = r.SelectedExisting!.LevelId,
                Name = r.SelectedExisting.Name,
                Start = r.ExtentStart,
                End = r.ExtentEnd,
            }).ToList();

            var results = Service.StretchExisting(Doc, changes);
            ApplyResults(rows, results);

            // Result kinds other than Updated and Error are counted in neither total.
            var updated = results.Count(r => r.Kind == LevelResultKind.Updated);
            var failed = results.Count(r => r.Kind == LevelResultKind.Error);
            StatusText = $"Растянуто уровней: {updated}" + (failed > 0 ? $", не удалось: {failed}" : string.Empty);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Сбой при растяжении уровней");
            StatusText = $"Не удалось растянуть уровни: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void FixNames(System.Windows.Window? owner)
    {
        if (IsBusy)
            return;

        var rows = Rows.Where(r => r.NameMismatch).ToList();
        if (rows.Count == 0)
        {
            StatusText = "Имена уровней уже совпадают со связью";
            return;
        }

        IsBusy = true;
        try
        {
            // The link's level name is preferred, and an empty SourceName falls back to the row's
            // own name.
            var changes = rows.Select(r => new LevelApplyChange
            {
                ExistingLevelId = r.SelectedExisting!.LevelId,
                Name = r.SourceName.Length > 0 ? r.SourceName : r.Name,
            }).ToList();

            var results = Service.RenameLevels(Doc, changes);
            ApplyResults(rows, results);
            // The renames change the model's levels, so model state is reloaded first and only
            // then are selections restored and rows revalidated against it.
            ReloadModelState();
            RestoreSelections();
            Revalidate();

            var fixedCount = results.Count(r => r.Kind == LevelResultKind.Updated);
            StatusText = $"Имён исправлено: {fixedCount} из {rows.Count}";
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Сбой при исправлении имён уровней");
            StatusText = $"Не удалось исправить имена: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void CopyMonitor(System.Windows.Window? owner)
    {
        if (IsBusy)
            return;
        // With a null owner, only the flag is set.
        CopyMonitorRequested = true;
        owner?.Close();
    }

    /// <summary>
    /// Called by the generated SelectedLink setter. A null selection is ignored, so settings and
    /// rows stay as they were. The title is saved before loading, so it is remembered even when
    /// reading the link fails.
    /// </summary>
    partial void OnSelectedLinkChanged(LinkedModelInfo? value)
    {
        if (value is null)
            return;
        Settings.LastLinkTitle = value.DocumentTitle;
        SaveSettings();
        LoadFromLink(value);
    }
}
