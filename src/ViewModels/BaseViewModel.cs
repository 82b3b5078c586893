using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace FolderRegistryScanner.ViewModels
{
    /// <summary>
    /// Base for bindable view models.
    ///
    /// WPF bindings only see live updates when a property raises
    /// PropertyChanged, so properties that have to refresh after construction
    /// go through SetField in here rather than being plain auto properties.
    /// </summary>
    public abstract class BaseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// With no subscribers this is null, and OnPropertyChanged then skips the call.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        // [CallerMemberName] means callers can write OnPropertyChanged() with
        // no argument and the raised name still matches the property they are
        // raising it for — far less error-prone than retyping the name.
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Stores the value and only raises PropertyChanged when the value
        /// actually changed, returning whether it did — the return value lets
        /// a caller cascade the change to children without raising twice.
        /// </summary>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // The static Equals also copes with null on either side.
            if (Equals(field, value)) return false;
            field = value;
            // The field is stored before the event fires, so handlers that read the property see
            // the new value.
            OnPropertyChanged(name);
            return true;
        }
    }
}
