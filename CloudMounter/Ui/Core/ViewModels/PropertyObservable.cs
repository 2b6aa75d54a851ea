using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CloudMounter.Ui.Core.ViewModels
{
    /// <summary>
    /// Base of the view models: raises PropertyChanged for the property that sets a field.
    /// </summary>
    public class PropertyObservable : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        protected void SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            OnPropertyChanged(name);
        }

        /// <summary>
        /// For a property kept outside a field: the setter's work runs, then the change is raised.
        /// </summary>
        protected void SetField(Action set, [CallerMemberName] string name = null)
        {
            set();
            OnPropertyChanged(name);
        }
    }
}
