/*
 * Base for view models that raise INotifyPropertyChanged: derived setters call SetProperty, which
 * raises PropertyChanged only when the value actually changes.
 */
#nullable enable

using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CyreTra.UI.ViewModels.Base
{
    /// <summary>
    /// Base class for all ViewModels with MVVM bindings.
    /// </summary>
    public abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Uses object.Equals, so equal values, or null replacing null, return false without an
        /// event; CallerMemberName fills in the calling property's name.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
