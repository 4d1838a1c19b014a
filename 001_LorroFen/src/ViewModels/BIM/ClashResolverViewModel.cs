/*
 * Loads a clash export file into a list of commands and runs them, one at a time or all at once,
 * against the active document; it can also show one command in 3D. No command touches the model
 * directly. Run stores the work in the handler and raises the external event, and Revit later runs
 * it in its API context, where the lambda updates Commands and Summary. Summary first reports how
 * many commands the file held and how many of their elements were found in the model. After each
 * execution it reports how many commands are done.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LorroFen.Commands.BIM;
using LorroFen.Models.BIM.ClashResolver;
using LorroFen.Services.BIM;
using Microsoft.Win32;

namespace LorroFen.ViewModels.BIM
{
    /// <summary>
    /// Решатель коллизий: загрузка выгрузки Navisworks и выполнение её команд. Всё, что трогает модель,
    /// идёт через обработчик ExternalEvent — окно немодальное.
    /// </summary>
    public sealed partial class ClashResolverViewModel : ObservableObject
    {
        readonly IClashResolverService _service;
        readonly ExternalEvent _externalEvent;
        readonly ClashResolverEventHandler _handler;

        public ClashResolverViewModel(IClashResolverService service, ExternalEvent externalEvent, ClashResolverEventHandler handler)
        {
            _service = service;
            _externalEvent = externalEvent;
            _handler = handler;
        }

        public ObservableCollection<ClashCommand> Commands { get; } = new ObservableCollection<ClashCommand>();

        [ObservableProperty]
        private ClashCommand _selectedCommand;

        [ObservableProperty]
        private string _filePath = "";

        [ObservableProperty]
        private string _summary = "";

        [RelayCommand]
        private void Browse()
        {
            var dialog = new OpenFileDialog { Filter = "Выгрузка коллизий (*.json)|*.json|Все файлы|*.*" };
            // ShowDialog returns bool?, so comparing with true treats both cancel and null as no
            // choice made.
            if (dialog.ShowDialog() == true) LoadFile(dialog.FileName);
        }

        [RelayCommand]
        private void LoadFile(string path)
        {
            // FilePath changes at once, but the list is refilled only when Revit runs the queued
            // lambda.
            FilePath = path;
            Run(app =>
            {
                var (commands, found) = _service.LoadCommands(path, app.ActiveUIDocument.Document);
                Commands.Clear();
                foreach (ClashCommand c in commands) Commands.Add(c);
                Summary = $"Команд: {commands.Count}, элементов найдено в модели: {found}";
            });
        }

        [RelayCommand]
        private void Execute(ClashCommand command)
        {
            if (command == null) return;
            Run(app =>
            {
                _service.ExecuteCommand(command, app.ActiveUIDocument.Document);
                Recount();
            });
        }

        [RelayCommand]
        private void ExecuteAll()
        {
            Run(app =>
            {
                // Only commands whose elements were found and that are not yet done are run.
                // ToList fixes that set before the first execution changes any flag.
                foreach (ClashCommand c in Commands.Where(c => c.Found && !c.IsDone).ToList())
                    _service.ExecuteCommand(c, app.ActiveUIDocument.Document);
                Recount();
            });
        }

        [RelayCommand]
        private void ShowIn3D(ClashCommand command)
        {
            if (command == null) return;
            Run(app => _service.ShowIn3D(command, app.ActiveUIDocument));
        }

        /// <summary>
        /// Counts IsDone over the whole list; for example, 3 done out of 8 loaded gives «Выполнено:
        /// 3 из 8».
        /// </summary>
        void Recount() => Summary = $"Выполнено: {Commands.Count(c => c.IsDone)} из {Commands.Count}";

        /// <summary>
        /// ExternalEvent.Raise returns without waiting, so code after a call to Run cannot assume
        /// the work has been done.
        /// </summary>
        void Run(System.Action<UIApplication> action)
        {
            _handler.SetAction(action);
            _externalEvent.Raise();
        }
    }
}
