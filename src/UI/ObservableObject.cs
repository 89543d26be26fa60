using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SolvaTro.UI
{
    /// <summary>
    /// Base class for bindable objects: raises PropertyChanged for the view.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged; false when the value did not change.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            Raise(name!);
            return true;
        }

        protected void Raise(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
