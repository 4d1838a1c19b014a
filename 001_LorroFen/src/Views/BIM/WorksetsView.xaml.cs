using System.ComponentModel;
using System.Windows;
using LorroFen.Themes;
using LorroFen.ViewModels.BIM.Worksets;
using LorroFen.Views.Common;

namespace LorroFen.Views.BIM
{
    /// <summary>
    /// Немодальное окно «Рабочие наборы». Обычное закрытие можно отменить (идёт операция или
    /// переносы не применены); когда закрывается сам проект, окно закрывается через <see cref="ForceClose"/>.
    /// </summary>
    public partial class WorksetsView : Window
    {
        private bool _force;

        public WorksetsView()
        {
            LorrofenTheme.Apply(this);
            InitializeComponent();
            Closing += OnClosing;
        }

        /// <summary>Показывает окно поверх остальных, разворачивая его, если оно свёрнуто.</summary>
        public void BringToFront()
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>Закрывает окно без вопросов: проект закрывается.</summary>
        public void ForceClose()
        {
            _force = true;
            Close();
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (_force || DataContext is not WorksetsViewModel viewModel) return;
            if (viewModel.IsBusy)
            {
                e.Cancel = true;
                return;
            }
            if (viewModel.HasPlan
                && !MessageDialog.Ask("Рабочие наборы", "Закрыть окно без применения переносов?",
                    "Подготовленные переносы (" + viewModel.PlanCount + ") будут потеряны.", "Закрыть", "Отмена"))
            {
                e.Cancel = true;
            }
        }

        private void ContentTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (DataContext is WorksetsViewModel viewModel) viewModel.SelectedContent = e.NewValue;
        }
    }
}
