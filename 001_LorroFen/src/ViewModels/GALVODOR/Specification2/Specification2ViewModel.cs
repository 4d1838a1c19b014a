using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using LorroFen.Models.GALVODOR.Specification2;
using LorroFen.Services.GALVODOR.Specification2;

namespace LorroFen.ViewModels.GALVODOR.Specification2
{
    /// <summary>
    /// Settings window of the second specification command. The window edits Config in place;
    /// the command saves and runs what BuildConfig returns once the window is confirmed.
    /// </summary>
    public partial class Specification2ViewModel : ObservableObject
    {
        public Specification2Config Config { get; }

        [ObservableProperty]
        private bool _isProjectSpecific;

        public Specification2ViewModel(ISpecification2Service service, UIApplication app)
        {
            Config = service.LoadConfig(app.ActiveUIDocument.Document);
        }

        public Specification2Config BuildConfig() => Config;
    }
}
