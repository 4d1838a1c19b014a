/*
 * Wraps a single string or double in an observable object so that bound views are notified when
 * the value changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.GALVODOR.Specification2
{
  public partial class StringItem : ObservableObject
  {
    public StringItem()
    {
      // Constructors write the backing field rather than the generated property, so no change
      // notification fires during construction.
      _value = string.Empty;
    }
    public StringItem(string v)
    {
      _value = string.Empty;
      _value = v;
    }
    [ObservableProperty] private string _value;
  }
  public partial class DoubleItem : ObservableObject
  {
    public DoubleItem()
    {
    }
    public DoubleItem(double v)
    {
      _value = v;
    }
    [ObservableProperty] private double _value;
  }
}
