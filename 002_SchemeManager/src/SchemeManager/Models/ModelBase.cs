/*
 * Base for models with an integer Id and change notification. Property setters call Set, which
 * stores the value and raises PropertyChanged with the caller's name only when default equality
 * finds a change. Notify raises the event directly for derived values. Id itself raises no
 * notification.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SchemeManager.Models
{
    public abstract class ModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public int Id { get; set; }

        public void Notify(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                Notify(propertyName);
            }
        }
    }
}
