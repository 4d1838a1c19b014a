/*
 * Lets derived classes raise PropertyChanged for bindings.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorroFen.Core.Views
{
    /// <summary>База строк таблиц: уведомление привязок об изменении свойства.</summary>
    public abstract class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Without an argument, the calling property's name is filled in; with no subscribers
        /// nothing is raised.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
