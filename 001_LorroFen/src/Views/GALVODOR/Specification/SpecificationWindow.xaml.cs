/*
 * Window for specification settings. It binds SpecificationViewModel and turns double-clicks on
 * four list views into that view model's matching add-parameter commands: naming and quantity
 * lists for a general group and for ducts. Apart from the Cancel button, the window holds no logic
 * of its own; all changes go through the view model's commands.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorroFen.ViewModels.GALVODOR.Specification;

namespace LorroFen.Views.GALVODOR.Specification
{
    public partial class SpecificationWindow : Window
    {
        private readonly SpecificationViewModel _viewModel;

        public SpecificationWindow(SpecificationViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
        }

        #region Обработчики двойных кликов

        /// <summary>
        /// Acts only when the sender is a ListView with a selected item and the command's
        /// CanExecute allows it, so a double-click on empty space does nothing. The command
        /// receives null, so it works from view model state.
        /// </summary>
        private void OnNamingListViewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListView listView && listView.SelectedItem != null)
            {
                if (_viewModel.AddNamingParamCommand.CanExecute(null))
                {
                    _viewModel.AddNamingParamCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Same guards as the naming handler, routed to AddQuantityParamCommand.
        /// </summary>
        private void OnQuantityListViewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListView listView && listView.SelectedItem != null)
            {
                if (_viewModel.AddQuantityParamCommand.CanExecute(null))
                {
                    _viewModel.AddQuantityParamCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Same guards, routed to the duct naming command.
        /// </summary>
        private void OnDuctNamingListViewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListView listView && listView.SelectedItem != null)
            {
                if (_viewModel.AddDuctNamingParamCommand.CanExecute(null))
                {
                    _viewModel.AddDuctNamingParamCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Same guards, routed to the duct quantity command.
        /// </summary>
        private void OnDuctQuantityListViewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListView listView && listView.SelectedItem != null)
            {
                if (_viewModel.AddDuctQuantityParamCommand.CanExecute(null))
                {
                    _viewModel.AddDuctQuantityParamCommand.Execute(null);
                }
            }
        }


        #endregion

        #region Обработчики кнопок

        /// <summary>
        /// Closes without setting DialogResult, so a caller using ShowDialog gets false.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        #endregion
    }
}
