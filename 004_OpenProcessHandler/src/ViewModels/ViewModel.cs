using OpenProcessHandler.Models;
using System;
using System.Linq.Expressions;
using System.Windows.Input;

namespace OpenProcessHandler.ViewModels
{
    /// <summary>
    /// ViewModel class used to bind data to MainWindow's UI
    /// </summary>
    internal class ViewModel : ViewModelBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ViewModel"/> class.
        /// </summary>
        public ViewModel()
        {
            // Both collections start empty rather than null, so bindings and LINQ calls on them
            // work before any data arrives.
            this.applications = new System.Collections.ObjectModel.ObservableCollection<ApplicationInfoBase>();
            this.processes = new System.Collections.ObjectModel.ObservableCollection<ProcessInfo>();
            this.otherUsers = false;
            this.canCloseProcesses = false;
            this.canAutostartInstallProcess = false;
        }

        /// <summary>
        /// Delegate used to fire event when CloseProcess is called.
        /// </summary>
        public delegate void CloseProcessesInvokedEventHandler(object sender);

        /// <summary>
        /// Declare event for CloseProcess calls.
        /// </summary>
        public event CloseProcessesInvokedEventHandler CloseProcessesInvoked;

        /// <summary>
        /// Gets or sets a value indicating whether autostart is allowed because any CCM application is in list of detected processes.
        /// </summary>
        public bool CanAutostartInstallProcess
        {
            get
            {
                return this.canAutostartInstallProcess;
            }

            set
            {
                this.canAutostartInstallProcess = value;
                // The name is taken from the lambda, so renaming the property keeps the
                // notification in step.
                base.OnPropertyChanged(() => this.CanAutostartInstallProcess);
            }
        }

        /// <summary>
        /// Gets or sets the height of timeout table row (used for binding to model).
        /// </summary>
        public int TimeoutRowHeight
        {
            get
            {
                return this.timeoutRowHeight;
            }

            set
            {
                this.timeoutRowHeight = value;
                // The countdown row height comes only from the constructor.
                this.OnPropertyChanged(() => this.TimeoutRowHeight);
            }
        }

        /// <summary>
        /// Gets or sets the timeout (used for binding to model).
        /// </summary>
        public TimeSpan Timeout
        {
            get
            {
                return timeout;
            }

            set
            {
                timeout = value;
                // RemainingTime is computed from Timeout, so it must be raised here as well or its
                // bound text would never update.
                this.OnPropertyChanged(() => this.Timeout);
                this.OnPropertyChanged(() => this.RemainingTime);
            }
        }

        /// <summary>
        /// Gets the remaining time (used for binding to model).
        /// </summary>
        public string RemainingTime
        {
            get
            {
                // Days are dropped: 90000 s is 1 day 01:00:00 and would show as 01:00:00.
                return string.Format("{0:00}:{1:00}:{2:00}", this.timeout.Hours, this.timeout.Minutes, this.timeout.Seconds);
            }
        }

        /// <summary>
        /// Gets or sets all application information (used for binding to model).
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ApplicationInfoBase> Applications
        {
            get
            {
                return this.applications;
            }

            set
            {
                // Replacing the collection raises a single change notification; callers here build
                // and sort a new list and assign it in one step.
                this.applications = value;
                this.OnPropertyChanged(() => this.Applications);
            }
        }

        /// <summary>
        /// Gets or sets all process informations (used for binding to model).
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ProcessInfo> Processes
        {
            get
            {
                return this.processes;
            }

            set
            {
                this.processes = value;
                // The flag is set only here, and no change event is raised for it, so the
                // command's CanExecute is the only thing that reads it.
                this.canCloseProcesses = this.processes.Count > 0;
                this.OnPropertyChanged(() => this.Processes);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether there are other users who have the same forbidden processes running
        /// (used for binding to model).
        /// </summary>
        public bool OtherUsers
        {
            get
            {
                return this.otherUsers;
            }

            set
            {
                this.otherUsers = value;
                this.OnPropertyChanged(() => this.OtherUsers);
            }
        }

        /// <summary>
        /// Gets a value indicating whether processes can be closed or not. As long as there are processes this is allowed. (Used for Binding to View)
        /// </summary>
        public bool CanCloseProcesses
        {
            get
            {
                return canCloseProcesses;
            }

            set
            {
                // This setter raises no change notification.
                canCloseProcesses = value;
            }
        }

        /// <summary>
        /// <see cref="RelayCommand"/> responsible for closing processes from other sessions. (Used for Binding to View)
        /// </summary>
        public ICommand CloseProcessesCommand
        {
            get
            {
                if (this.closeProcessesCommand == null)
                {
                    // The command is created on first use and cached, so every binding shares the
                    // same instance.
                    this.closeProcessesCommand = new RelayCommand((c) =>
                    {
                        this.CloseProcesses();
                    },
                    (c) =>
                    {
                        // CanExecute follows the process list, so the command is disabled while no
                        // process is listed.
                        return this.CanCloseProcesses;
                    });
                }

                return this.closeProcessesCommand;
            }
        }

        /// <summary>
        /// Raise event for closing processes from other sessions
        /// </summary>
        public void CloseProcesses()
        {
            // The view model only raises the event; confirming and closing the processes is left
            // to subscribers.
            this.OnCloseProcessesInvoked();
        }

        /// <summary> 
        /// Raises the <see cref="CloseProcessesInvoked"/> event.
        /// </summary>
        protected void OnCloseProcessesInvoked()
        {
            // A local copy is raised so the delegate cannot change to null between the check and
            // the call.
            CloseProcessesInvokedEventHandler handler = this.CloseProcessesInvoked;
            if (handler != null)
            {
                handler(this);
            }
        }

        /// <summary>
        /// Private backing field for autostart flag.
        /// </summary>
        private bool canAutostartInstallProcess;

        /// <summary>
        /// Private backing field for timeout row height.
        /// </summary>
        private int timeoutRowHeight;

        /// <summary>
        /// Private backing field for timeout.
        /// </summary>
        private TimeSpan timeout;

        /// <summary>
        /// Private backing field for application information.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ApplicationInfoBase> applications;

        /// <summary>
        /// Private backing field for process information.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<ProcessInfo> processes;

        /// <summary>
        /// Private backing field for other user flag.
        /// </summary>
        private bool otherUsers;

        /// <summary>
        /// Private backing field for flag to close processes.
        /// </summary>
        private bool canCloseProcesses;

        /// <summary>
        /// Private backing field for <see cref="RelayCommand"/> to close processes.
        /// </summary>
        private RelayCommand closeProcessesCommand;
    }
}
