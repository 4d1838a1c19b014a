/*
 * Observable item with one added flag, false by default, that notifies bindings when it changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace LorroFen.ViewModels.GALVODOR.Specification
{
  public partial class ParameterItem : ObservableObject
  {
    [ObservableProperty] private bool _isAdded = false;
  }
}
