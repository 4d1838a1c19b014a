using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.Models.GALVODOR.Specification
{
    /// <summary>
    /// One block of a naming formula: Prefix + value of ParamName + Suffix. ExampleValue stands in
    /// for the value in the window's preview.
    /// </summary>
    public partial class NamingFormulaEntry : ObservableObject
    {
        [ObservableProperty] private string _paramName;
        [ObservableProperty] private string _exampleValue;
        [ObservableProperty] private string _prefix;
        [ObservableProperty] private string _suffix;
    }

    /// <summary>
    /// One term of a quantity formula: the parameter converted to UnitTypeId, times Factor when
    /// set. The last term's Rounding rounds the sum.
    /// </summary>
    public partial class QuantityFormulaEntry : ObservableObject
    {
        [ObservableProperty] private string _paramName;
        [ObservableProperty] private bool _isArea;
        [ObservableProperty] private string _unitTypeId;
        [ObservableProperty] private double? _factor;
        [ObservableProperty] private double _rounding = 0.01;
    }
}
