using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;

namespace Forward.Toolkit
{
    /// <summary>
    /// Base for objects that notify their property changes by a lambda naming the property.
    /// </summary>
    public abstract class NotifyableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged<T>(Expression<Func<T>> property)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(((MemberExpression)property.Body).Member.Name));
        }

        /// <summary>
        /// Stores and notifies only when the value differs, then runs <paramref name="onChanged"/>.
        /// </summary>
        protected void UpdateProperty<T>(Expression<Func<T>> property, ref T field, T value, Action onChanged = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(property);
            onChanged?.Invoke();
        }
    }
}
