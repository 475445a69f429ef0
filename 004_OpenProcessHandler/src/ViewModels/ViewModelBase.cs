using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;

namespace OpenProcessHandler.ViewModels
{
    /// <summary>
    /// Basic ViewModel class respresent a MVVM source.
    /// Provides events and methods to notify a binded UI element which values are changed.
    /// </summary>
    internal class ViewModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Event occurs when a property is changed while using this viewmodel
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Method to notify any changes while using an element of this viewmodel
        /// </summary>
        protected virtual void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            // Every property setter in the view models goes through this method to raise its
            // change notification.
            if (propertyExpression == null)
            {
                throw new ArgumentException("\"propertyExpression\" must look like: \"() => Class.Property\" or \"() => object.Property\"");
            }

            // Get property name
            var propertyName = this.GetPropertyName(propertyExpression);

            // Raise property changed event with property name
            PropertyChangedEventHandler handler = PropertyChanged;
            // The handler is copied first so unsubscribing on another thread cannot leave a null
            // delegate between the check and the call.
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// Method to get property name if any element changed while using this viewmodel
        /// </summary>
        private string GetPropertyName<T>(Expression<Func<T>> propertyExpression)
        {
            // The cast throws InvalidCastException when the body is not a member access, so the
            // null check below does not cover that case.
            var body = (MemberExpression)propertyExpression.Body;
            if (body == null)
            {
                throw new ArgumentException("\"propertyExpression\" must look like: \"() => Class.Property\" or \"() => object.Property\"");
            }

            return body.Member.Name;
        }
    }
}
