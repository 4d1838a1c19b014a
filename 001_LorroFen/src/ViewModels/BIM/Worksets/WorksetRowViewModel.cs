/*
 * One row of the worksets table, keyed by a fixed workset Id and refilled in place through Update,
 * so bindings to an existing row stay valid across refreshes. Update copies the name, flags and
 * owner from WorksetInfo, turns the view setting into a label and takes Count from the tree node,
 * which already reflects prepared moves.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using LorroFen.Services.BIM.Worksets;

namespace LorroFen.ViewModels.BIM.Worksets
{
    /// <summary>
    /// Строка таблицы вкладки «Наборы»: один рабочий набор. Строка живёт между обновлениями
    /// (см. <see cref="WorksetSetsViewModel"/>.Sync), меняются только её значения.
    /// </summary>
    public partial class WorksetRowViewModel : ObservableObject
    {
        public WorksetRowViewModel(int id)
        {
            Id = id;
        }

        public int Id { get; }

        [ObservableProperty] private string _name = string.Empty;
        [ObservableProperty] private bool _isOpen;
        [ObservableProperty] private bool _isActive;
        [ObservableProperty] private string _owner = string.Empty;
        [ObservableProperty] private bool _visibleByDefault;
        [ObservableProperty] private string _viewSetting = string.Empty;
        [ObservableProperty] private bool _isVisibleInView;

        /// <summary>Элементов в наборе с учётом подготовленных переносов.</summary>
        [ObservableProperty] private int _count;

        public void Update(WorksetInfo info, WorksetNodeViewModel? node)
        {
            Name = info.Name;
            IsOpen = info.IsOpen;
            IsActive = info.IsActive;
            Owner = info.Owner;
            VisibleByDefault = info.VisibleByDefault;
            IsVisibleInView = info.IsVisibleInView;
            // Each known enum value maps to a fixed label; any other value shows a dash.
            ViewSetting = info.ViewSetting switch
            {
                WorksetViewVisibility.Visible => "Показан",
                WorksetViewVisibility.Hidden => "Скрыт",
                WorksetViewVisibility.UseGlobal => "По умолчанию",
                _ => "—"
            };
            // A workset without a tree node shows 0.
            Count = node?.Count ?? 0;
        }
    }
}
