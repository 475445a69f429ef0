/*
 * An ICommand that forwards Execute and CanExecute to delegates given at construction, for binding
 * WPF controls to actions. CanExecute is true when no predicate was given. Subscribers to
 * CanExecuteChanged are notified both when WPF's CommandManager suggests a requery and when
 * RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace OpenProcessHandler
{
    internal class RelayCommand : ICommand
    {
        #region private members

        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;
        private EventHandler internalCanExecuteChanged;

        #endregion

        #region constructors

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
            {
                // Only execute is required; a null canExecute means always executable.
                throw new ArgumentException("execute");
            }

            this.execute = execute;
            this.canExecute = canExecute;
        }

        #endregion

        #region public members

        public bool CanExecute(object parameter)
        {
            return canExecute == null || canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Each handler is kept in two places, and removal undoes both; the private delegate
            // serves RaiseCanExecuteChanged.
            add
            {
                internalCanExecuteChanged += value;
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                internalCanExecuteChanged -= value;
                CommandManager.RequerySuggested -= value;
            }
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }

        public void RaiseCanExecuteChanged()
        {
            // Without a predicate CanExecute cannot change, so no event is raised.
            if (canExecute != null)
            {
                this.OnCanExecuteChanged();
            }
        }

        protected virtual void OnCanExecuteChanged()
        {
            EventHandler executeChanged = this.internalCanExecuteChanged;
            if (executeChanged != null)
            {
                // Posted asynchronously on the dispatcher of the calling thread, so handlers run
                // after this returns and only if that thread's dispatcher processes its queue.
                Dispatcher.CurrentDispatcher.BeginInvoke(new EventHandler<EventArgs>(executeChanged), this, EventArgs.Empty);
            }
        }

        #endregion
    }
}
