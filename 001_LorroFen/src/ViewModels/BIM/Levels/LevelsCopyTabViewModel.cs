/*
 * Backs the copy tab. The constructor lists the loaded links, picks the one whose title matches
 * the remembered title (ignoring case) or else the first, and fills Rows from that link's levels.
 * Each load refreshes model state, matches link levels to existing levels by elevation and builds
 * one row per source level, preselecting the matched level. Stretch and FixNames send only
 * qualifying rows to the service and write the results back to those rows, while CopyMonitor only
 * sets a flag and closes the window. Every command returns early while IsBusy is set.
 */
using System;
using System.Linq;
using System.Windows;
using LorroFen.Core.Extensions;
using LorroFen.Core.Levels;
using LorroFen.Services.BIM.Levels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace LorroFen.ViewModels.BIM.Levels
{
    /// <summary>
    /// Вкладка «Копировать»: уровни из выбранной связи, растяжение существующих уровней,
    /// исправление имён и копирование с мониторингом в интерактивном режиме.
    /// </summary>
    public partial class LevelsCopyTabViewModel : LevelsTabViewModelBase
    {
        /// <summary>
        /// Backing field for the generated SelectedLink property. The constructor writes the field
        /// directly, so OnSelectedLinkChanged does not run at startup and the settings are not
        /// saved then.
        /// </summary>
        [ObservableProperty]
        private LinkedModelInfo _selectedLink;

        /// <summary>
        /// Загруженные связи модели, выбираемые из выпадающего списка.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LinkedModelInfo> Links { get; }

        /// <summary>
        /// Запрошено копирование с мониторингом: команда запоминает это и закрывает окно.
        /// </summary>
        public bool CopyMonitorRequested { get; private set; }

        public LevelsCopyTabViewModel(Autodesk.Revit.DB.Document doc, ILevelsService service,
            ILevelsSettingsService settingsService, LevelsSettings settings)
            : base(doc, service, settingsService, settings)
        {
            // The link list is read once here. Reload rereads a link's levels but never refreshes
            // this list.
            Links = new System.Collections.ObjectModel.ObservableCollection<LinkedModelInfo>(service.GetLinkedModels(doc));

            // Выбирается связь, выбранная в прошлый раз, если она ещё загружена,
            // иначе — первая из имеющихся.
            _selectedLink = Links.FirstOrDefault(l =>
                                string.Equals(l.DocumentTitle, settings.LastLinkTitle, StringComparison.OrdinalIgnoreCase)) ??
                            Links.FirstOrDefault();

            // With no links, Rows stay as the base class created them and only the status explains
            // why.
            if (_selectedLink is null)
            {
                StatusText = "В модели нет загруженных связей — уровни брать неоткуда";
                return;
            }

            LoadFromLink(_selectedLink);
        }

        public override string ColumnsKey => "copy";

        /// <summary>Запоминает выбранную связь и перечитывает уровни из неё.</summary>
        partial void OnSelectedLinkChanged(LinkedModelInfo value)
        {
            // A null selection is ignored, so the remembered link title is kept.
            if (value is null)
            {
                return;
            }

            // The title is saved before loading, so it is remembered even if reading the link's
            // levels fails.
            Settings.LastLinkTitle = value.DocumentTitle;
            SaveSettings();
            LoadFromLink(value);
        }

        [RelayCommand]
        private void Reload()
        {
            if (IsBusy || SelectedLink is null)
            {
                return;
            }

            LoadFromLink(SelectedLink);
        }

        /// <summary>
        /// Растягивает существующие уровни модели по протяжённости из связи.
        /// Создаваемые строки и строки без прочитанной протяжённости пропускаются.
        /// </summary>
        [RelayCommand]
        private void Stretch(Window owner)
        {
            if (IsBusy)
            {
                return;
            }

            // Rows that would create a new level, or whose extent was not read from the link, have
            // nothing to stretch.
            var eligible = Rows.Where(r => r.UsesExistingLevel && r.HasExtent).ToList();

            if (eligible.Count == 0)
            {
                StatusText = "Растягивать нечего: нет строк с существующим уровнем и прочитанной протяжённостью";
                return;
            }

            // Busy is set only after the empty check, so an empty run never toggles it.
            IsBusy = true;

            try
            {
                var changes = eligible.Select(r => new LevelStretchChange
                {
                    LevelId = r.SelectedExisting.LevelId,
                    Name = r.SelectedExisting.Name,
                    Start = r.ExtentStart,
                    End = r.ExtentEnd
                }).ToList();

                var results = Service.StretchExisting(Doc, changes);

                // Results are applied together with the same eligible list from which the changes
                // were built, in that order.
                ApplyResults(eligible, results);

                // Example: with 5 eligible rows, 4 Updated and 1 Error, the status reads
                // "Растянуто уровней: 4, не удалось: 1". Results of any other kind are counted in
                // neither total.
                int stretched = results.Count(r => r.Kind == LevelResultKind.Updated);
                int failed = results.Count(r => r.Kind == LevelResultKind.Error);

                StatusText = $"Растянуто уровней: {stretched}" + (failed > 0 ? $", не удалось: {failed}" : string.Empty);
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Сбой при растяжении уровней");
                StatusText = $"Не удалось растянуть уровни: {ex.Message}";
            }
            finally
            {
                // Runs on failure too, so a thrown exception cannot leave the tab locked as busy.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Переименовывает существующие уровни под имена из связи — только у строк,
        /// чьё имя расходится с выбранным уровнем.
        /// </summary>
        [RelayCommand]
        private void FixNames(Window owner)
        {
            if (IsBusy)
            {
                return;
            }

            var mismatched = Rows.Where(r => r.NameMismatch).ToList();

            if (mismatched.Count == 0)
            {
                StatusText = "Имена уровней уже совпадают со связью";
                return;
            }

            IsBusy = true;

            try
            {
                // An empty SourceName falls back to the row's Name, so a row with SourceName ""
                // and Name "L2" is renamed to "L2".
                var changes = mismatched.Select(r => new LevelApplyChange
                {
                    ExistingLevelId = r.SelectedExisting.LevelId,
                    Name = r.SourceName.Length > 0 ? r.SourceName : r.Name
                }).ToList();

                var results = Service.RenameLevels(Doc, changes);

                ApplyResults(mismatched, results);
                // Model state is reloaded before selections are restored and rows revalidated, so
                // both steps see the levels under their new names.
                ReloadModelState();
                RestoreSelections();
                Revalidate();

                int renamedCount = results.Count(r => r.Kind == LevelResultKind.Updated);

                // The denominator is the number of rows sent, so a rename that did not come back
                // as Updated shows as a shortfall, e.g. "3 из 4".
                StatusText = $"Имён исправлено: {renamedCount} из {mismatched.Count}";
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

        /// <summary>
        /// Запрашивает копирование с мониторингом в интерактивном режиме: окно закрывается,
        /// и выбор выполняется уже вне него.
        /// </summary>
        [RelayCommand]
        private void CopyMonitor(Window owner)
        {
            if (IsBusy)
            {
                return;
            }

            // The caller reads this flag after the window closes. With a null owner the flag is
            // still set but nothing closes.
            CopyMonitorRequested = true;
            owner?.Close();
        }

        private void LoadFromLink(LinkedModelInfo link)
        {
            try
            {
                // Done first, so that ExistingSnapshots and ExistingOptions below reflect the
                // current model.
                ReloadModelState();

                var source = Service.GetLinkedLevels(Doc, link.InstanceId);

                // Существующие уровни сопоставляются с уровнями связи по отметке.
                var matches = LevelPlanner.MatchByElevation(
                    source.Select(s => new LevelSnapshot(s.LinkLevelId.ToInt(), s.Name, s.ElevationMeters)).ToList(),
                    ExistingSnapshots());

                var rows = new System.Collections.ObjectModel.ObservableCollection<LevelRowViewModel>();

                for (int i = 0; i < source.Count; i++)
                {
                    var info = source[i];
                    var row = new LevelRowViewModel(info, ChooseWorkset(info), Settings.PinLevels);

                    // matches runs parallel to source by index, and an entry is null when no
                    // existing level shares that elevation. A matched id missing from the options
                    // falls back to CreateNew.
                    var matchedId = matches[i];
                    if (matchedId is not null)
                    {
                        row.SelectedExisting = ExistingOptions.FirstOrDefault(o => !o.IsCreateNew && o.LevelId.ToInt() == matchedId) ??
                                               ExistingLevelOption.CreateNew;
                    }

                    rows.Add(row);
                }

                // The collection is replaced as a whole rather than cleared and refilled.
                Rows = rows;
                Revalidate();

                // Counted after Revalidate so IsBlocked is current. Example: 10 link levels, 6
                // matched, 1 blocked unmatched row gives "будет создано: 3".
                int creatable = Rows.Count(r => !r.IsBlocked && !r.UsesExistingLevel);
                int usingExisting = Rows.Count(r => r.UsesExistingLevel);
                int noExtent = Rows.Count(r => !r.HasExtent);

                StatusText = $"Уровней в связи: {Rows.Count}, будет создано: {creatable}, уже есть в модели: {usingExisting}"
                    + (noExtent > 0 ? $". Протяжённость не прочитана у {noExtent} — в связи нет подходящего разреза или фасада" : string.Empty);
            }
            catch (Exception ex)
            {
                // On failure the previous Rows stay in place, though the model state has already
                // been reloaded.
                Logger.LogError(ex, "Не удалось прочитать уровни связи '{Link}'", link.Display);
                StatusText = $"Не удалось прочитать уровни связи: {ex.Message}";
            }
        }

        /// <summary>
        /// Example: with no default workset in settings, a source workset "shared" is kept only if
        /// the model has a workset named "shared" in any letter case. Otherwise the row gets an
        /// empty workset.
        /// </summary>
        private string ChooseWorkset(LinkedLevelInfo source)
        {
            // Рабочий набор из настроек важнее исходного.
            if (!string.IsNullOrWhiteSpace(Settings.DefaultWorkset))
            {
                return Settings.DefaultWorkset;
            }

            // Исходный набор берётся, только если он есть в модели.
            return WorksetNames.Any(n => string.Equals(n, source.WorksetName, StringComparison.OrdinalIgnoreCase))
                ? source.WorksetName
                : string.Empty;
        }
    }
}
