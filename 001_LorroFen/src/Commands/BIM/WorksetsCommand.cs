using System;
using System.Diagnostics;
using System.Windows.Input;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using LorroFen.Core.Worksets;
using LorroFen.Services.BIM.Worksets;
using LorroFen.Services.Common;
using LorroFen.Services.Common.Logging;
using LorroFen.ViewModels.BIM.Worksets;
using LorroFen.Views.BIM;
using LorroFen.Views.Common;
using Microsoft.Extensions.Logging;

namespace LorroFen.Commands.BIM
{
    /// <summary>
    /// «Рабочие наборы» — перенос элементов между рабочими наборами в отдельном немодальном окне.
    ///
    /// Команда работает только в проекте с совместной работой. Окно привязано к открытому документу
    /// и закрывается, если этот проект закрывается; по активации вида окно обновляется,
    /// изменения модели передаются в окно.
    ///
    /// Доступ к Revit API из окна идёт через <see cref="RevitTaskQueue"/>.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class WorksetsCommand : IExternalCommand
    {
        private const string CommandTitle = "Рабочие наборы";

        /// <summary>
        /// Текущее окно рабочих наборов — не больше одного за раз.
        /// </summary>
        private static WorksetsView? _window;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var log = Log.For<WorksetsCommand>();
            log.LogInformation($"Команда «{CommandTitle}» запущена");

            if (!LicenseGuard.CheckAccess("BIM", commandData.Application.MainWindowHandle))
                return Result.Cancelled;

            try
            {
                var uiApp = commandData.Application;
                var document = uiApp.ActiveUIDocument.Document;

                if (!document.IsWorkshared)
                {
                    MessageDialog.Info(
                        CommandTitle,
                        "В этом проекте не включена совместная работа",
                        "Поэтому рабочих наборов нет. Включить их можно на вкладке «Совместная работа» → «Рабочие наборы».");
                    return Result.Cancelled;
                }

                // Окно уже открыто: показываем поверх Revit и не создаём второе.
                var existing = _window;
                // Only a loaded window counts as open; a window that was closed but not yet
                // cleared from _window is replaced by a new one.
                if (existing is { IsLoaded: true })
                {
                    // If the DataContext is not a WorksetsViewModel, the old window is left as is
                    // and a new one is still created and stored in _window.
                    if (existing.DataContext is WorksetsViewModel current)
                    {
                        // Same document: focus the existing window and return Succeeded, so at
                        // most one window exists per project.
                        if (current.IsFor(document))
                        {
                            existing.BringToFront();
                            return Result.Succeeded;
                        }

                        // Окно ещё привязано к другому файлу — сперва освобождаем его (Closed отпишет события).
                        existing.Close();

                        // Закрытие отменено — оставляем прежнее окно.
                        if (_window is not null)
                            return Result.Cancelled;
                    }
                }

                var service = Host.GetService<IWorksetsService>();
                // The queue belongs to the window: Closed hands it the unsubscribe work through
                // Close, so it must outlive every handler below.
                var queue = RevitTaskQueue.Create("WorksetsQueue");
                var stopwatch = Stopwatch.StartNew();
                WorksetsViewModel viewModel;
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    try
                    {
                        viewModel = new WorksetsViewModel(uiApp, document, service, queue, Host.GetService<IWorksetTemplateStore>());
                    }
                    catch
                    {
                        // ViewModel не создался — окна и его Closed не будет, поэтому очередь освобождаем здесь.
                        queue.Dispose();
                        throw;
                    }
                }
                finally
                {
                    // Курсор не должен «залипнуть» над Revit, если чтение рабочих наборов упало.
                    Mouse.OverrideCursor = null;
                }
                // The elapsed time covers creating the view model, which reads the worksets
                // content.
                log.LogInformation("Содержимое рабочих наборов прочитано за {Ms} мс", stopwatch.ElapsedMilliseconds);

                var window = new WorksetsView { DataContext = viewModel };
                // Owner is set before Show, so dialogs raised by the view model have a parent
                // window.
                viewModel.Owner = window; // подтверждения (размер, ожидание) показываются по центру этого окна

                // Владелец — главное окно Revit, чтобы окно оставалось поверх него.
                var helper = new WindowInteropHelper(window);
                helper.Owner = uiApp.MainWindowHandle;

                // Handlers are attached before Show, so Revit events during the first render
                // already reach the window.
                Subscribe(uiApp, window, viewModel, queue, log);

                // _window is set only after setup succeeds; if anything above throws, the previous
                // value stays.
                _window = window;
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                log.LogError(ex, $"Сбой в команде «{CommandTitle}»");
                MessageDialog.Error(
                    CommandTitle,
                    "Не удалось выполнить команду",
                    ex.Message + "\n\nПодробности записаны в журнал: %AppData%\\LorroFen\\logs");
                message = ex.Message;
                return Result.Failed;
            }
        }

        private static void Subscribe(UIApplication uiApp, WorksetsView view, WorksetsViewModel viewModel, RevitTaskQueue queue, ILogger log)
        {
            var application = uiApp.Application;
            // The flag is shared by all three handlers and the Closed lambda, so a single
            // assignment turns them all off at once.
            var closed = false;

            // Активация вида в документе окна — обновляем окно.
            void OnViewActivated(object? sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
            {
                // Revit raises this for every open document; only the window's own document
                // matters.
                if (!closed && viewModel.IsFor(e.Document))
                    viewModel.OnViewActivated();
            }

            void OnDocumentChanged(object? sender, Autodesk.Revit.DB.Events.DocumentChangedEventArgs e)
            {
                // После закрытия окна изменения модели в него больше не передаются.
                if (closed)
                    return;

                // Every document's changes are passed on; the view model gets the document and
                // filters it. The flag is true only for a normal commit, not for undo or redo.
                viewModel.OnDocumentChanged(
                    e.GetDocument(),
                    e.GetTransactionNames(),
                    e.Operation == Autodesk.Revit.DB.Events.UndoOperation.TransactionCommitted);
            }

            void OnDocumentClosing(object? sender, Autodesk.Revit.DB.Events.DocumentClosingEventArgs e)
            {
                // ForceClose is used so the window closes even if a normal close would be
                // cancelled, because the document is going away.
                if (!closed && viewModel.IsFor(e.Document))
                    view.ForceClose();
            }

            uiApp.ViewActivated += OnViewActivated;
            application.DocumentChanged += OnDocumentChanged;
            application.DocumentClosing += OnDocumentClosing;

            view.Closed += (_, _) =>
            {
                // Отписка от событий Revit идёт через очередь, а флаг closed защищает
                // обработчики, которые ещё успеют сработать до неё.
                closed = true;
                // Unsubscribing runs inside the queue, in a Revit API context, rather than
                // directly in the WPF Closed callback.
                queue.Close(app =>
                {
                    uiApp.ViewActivated -= OnViewActivated;
                    application.DocumentChanged -= OnDocumentChanged;
                    application.DocumentClosing -= OnDocumentClosing;
                });

                // A newer window may already be stored in _window; only clear it when it is this
                // view.
                if (ReferenceEquals(_window, view))
                    _window = null;

                log.LogInformation($"Окно «{CommandTitle}» закрыто");
            };
        }
    }

}
