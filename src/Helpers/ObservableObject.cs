/*
 * Base class for bindable objects. It raises PropertyChanged when a property value actually
 * changes, or for every public property at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CellReport.Editor.Helpers
{
    public class ObservableObject : INotifyPropertyChanged
    {
        /// <summary>
        /// Returns false and raises nothing when the new value equals the stored one under the
        /// default comparer. Otherwise it stores the value, runs onChanged before notifying, and
        /// returns true. The property name defaults to the calling member.
        /// </summary>
        protected bool SetProperty<T>(ref T backingStore, T value, [CallerMemberName]string propertyName = "", Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            backingStore = value;
            onChanged?.Invoke();
            OnPropertyChanged(propertyName);
            return true;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName]string propertyName = "")
        {
            // Copied to a local so a handler removed between the null check and the call cannot
            // cause a null reference.
            var changed = PropertyChanged;
            if (changed == null)
                return;
            changed(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void ResetAllProperties()
        {
            var changed = PropertyChanged;
            if (changed == null)
                return;
            // Includes inherited public instance properties, so bound views refresh every one of
            // them.
            System.Reflection.PropertyInfo[] props = this.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            foreach (var prop in props)
                 changed(this, new PropertyChangedEventArgs(prop.Name));                
        }
    }
}
