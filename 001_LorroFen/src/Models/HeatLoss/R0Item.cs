using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.Models.HeatLoss
{
    /// <summary>
    /// Строка таблицы R0: тип конструкции, его R0 и признак «учитывать в расчёте».
    /// Сохраняется в JSON настроек модели (<see cref="Core.HeatLoss.R0Manager"/>).
    /// </summary>
    public partial class R0Item : ObservableObject
    {
        [ObservableProperty] private string _category = string.Empty;
        [ObservableProperty] private string _typeName = string.Empty;
        [ObservableProperty] private double _r0Value;
        [ObservableProperty] private bool _isIncluded = true;
    }
}
