using OpenProcessHandler.Models;
using log4net;
using OpenProcessHandler.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace OpenProcessHandler
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        /// <param name="applicationConfig"><see cref="ApplicationConfig"/> object.</param>
        /// <param name="timeoutEnabled">Specifies if a timeout should be visible and the window should be closable.</param>
        public MainWindow(ApplicationConfig applicationConfig, bool timeoutEnabled)
        {
            // The XAML elements must exist before the icon and bindings below are applied to them.
            InitializeComponent();

            // Set application data (application icon)
            SetApplicationData(applicationConfig);

            // Get message from other OpenProcessHandler starts via IPC
            this.ipcHandler = new IpcHandler();

            // Receive key down events
            this.KeyDown += new KeyEventHandler(MainWindow_KeyDown);

            // Fill model
            this.viewModel = new ViewModel();
            // The view model only raises the request; this window shows the confirmation before
            // passing it on through its own CloseProcessesInvoked event.
            this.viewModel.CloseProcessesInvoked += new ViewModel.CloseProcessesInvokedEventHandler(viewModel_CloseProcessesInvoked);
            // A height of 0 hides the countdown row entirely; 105 is the height used when a
            // timeout is shown.
            this.viewModel.TimeoutRowHeight = timeoutEnabled ? 105 : 0;

            // Bind model with UI
            this.DataContext = this.viewModel;

            // The window is closable only if no timeout is enabled.
            this.closeButtonEnabled = !timeoutEnabled;
        }

        /// <summary>
        /// Sets the application data (application icon).
        /// </summary>
        private void SetApplicationData(ApplicationConfig applicationConfig)
        {
            // config is empty->there is no different application icon, so skip it.
            if (applicationConfig == null)
            {
                // A missing config keeps the icon defined in XAML.
                return;
            }

            // Get the application icon from config
            string pathIcon = applicationConfig.PathIcon;

            // PathIcon property is empty or not exists -> no diffrent icon, so skip it.
            if (string.IsNullOrEmpty(pathIcon))
            {
                return;
            }

            // Try to assign the different application icon..
            try
            {
                // The path is passed to Uri as is, so a relative path throws here and is only
                // logged; the window still opens with its default icon.
                this.Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(pathIcon));
            }
            catch (Exception ex)
            {
                log.Error("SetApplicationData failed", ex);
            }
        }

        /// <summary>
        /// Handles the OnActivated event.
        /// Disable the close button if the window should not be closable. If the window is restored from taskbar the close button
        /// is visible again (SC_CLOSE) and has to be removed every time the window is restored.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> instance that contains the event data.</param>
        protected override void OnActivated(EventArgs e)
        {
            // Base handling runs first so the Activated event still reaches other listeners.
            base.OnActivated(e);

            // Disable the close button if it should not be closable.
            if (!this.closeButtonEnabled)
            {
                // This runs on every activation because restoring the window from the taskbar
                // brings the close menu item back.
                WindowHandler.RemoveMenuItem(this, WindowHandler.MenuCommand.Close);
            }
        }

        /// <summary>
        /// Handles the KeyDown event of the <see cref="MainWindow"/> control.
        /// Disable closing the window via ALT-F4 if it should not be closable.
        /// </summary>
        /// <param name="sender">The <see cref="object"/> instance containing the event data.</param>
        /// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Alt+F4 arrives as Key.System with the real key in SystemKey, so checking e.Key alone
            // would never match F4.
            if (!this.closeButtonEnabled &&
                e.Key == Key.System &&
                e.SystemKey == Key.F4)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles the CloseProcessesInvoked event of the viewModel control.
        /// </summary>
        private void viewModel_CloseProcessesInvoked(object sender)
        {
            // The confirmation dialog is shown here, on the UI thread, before any process is
            // closed.
            OnCloseProcessesInvoked();
        }

        /// <summary>
        /// Handles the OnSourceInitialized event. This occurs, when the <see cref="Window.SourceInitialized"/> event is raised.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> instance that contains the event data.</param>
        protected override void OnSourceInitialized(EventArgs e)
        {
            // Add WndProc event hook to WPF (to get messages from other OpenProcessHandler startups)
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(new HwndSourceHook(WndProc));
        }

        /// <summary>
        /// Handles the WndProc event of the <see cref="MainWindow"/> control.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Check for message from other OpenProcesHandler startup
            if (msg == IpcHandler.WM_COPYDATA)
            {
                // A failure while reading the copied data is only logged, so one bad message from
                // a second start cannot end the window procedure.
                try
                {
                    // Copy message in a new string and deletes the original message
                    string message = string.Empty;
                    // The copied data is only valid during this message, so it is read before the
                    // handler returns.
                    message = this.ipcHandler.GetMessageFromCopyData(lParam);

                    // Invoke 'MessageReceived' only when a message was received
                    if (!string.IsNullOrEmpty(message))
                    {
                        OnMessageReceived(message);
                    }

                    // Stop WM_COPYDATA message propagation
                    handled = true;
                }
                catch (Exception ex)
                {
                    log.Error("Failed to get message from received CopyData", ex);
                }
            }

            // Returning hwnd as the result does not stop other hooks; only "handled" decides
            // whether WPF keeps processing the message.
            return hwnd;
        }

        /// <summary>
        /// Refreshes the forbidden process info.
        /// </summary>
        /// <param name="forbiddenProcessInfo">New information about forbidden running processes.</param>
        public void RefreshForbiddenProcessInfo(ForbiddenProcessesInfo forbiddenProcessInfo)
        {
            // Check if this thread has access to this ViewModel
            if (this.Dispatcher.CheckAccess())
            {
                // This runs on the UI thread; calls from other threads are sent back through the
                // Dispatcher below.
                viewModel.OtherUsers = forbiddenProcessInfo.DoOtherUsersHaveForbiddenRunningProcesses;

                // Get current list and new lists, which running processes has to be added and
                // all processes which processes has to be removed again
                List<ProcessInfo> newProcessList = viewModel.Processes.ToList();
                // Contains uses ProcessInfo.Equals, so processes that compare equal count as
                // unchanged and keep their existing instance.
                List<ProcessInfo> removed =
                    newProcessList.Where(p => !forbiddenProcessInfo.RunningProcessesInCurrentSession.Contains(p)).ToList();
                // Example: old list {A, B} and new snapshot {B, C} gives removed {A} and added
                // {C}.
                List<ProcessInfo> added =
                    forbiddenProcessInfo.RunningProcessesInCurrentSession.Where(p => !newProcessList.Contains(p)).ToList();

                // Check if any changes occurd
                if ((removed.Count > 0) || (added.Count > 0))
                {
                    // Remove all processes which should be removed from old process list
                    foreach (ProcessInfo p in removed)
                    {
                        // Nothing is rebuilt when there are no changes, so the bound list and its
                        // selection stay as they are.
                        newProcessList.Remove(p);
                    }

                    // Add all processes which has to be added to the new process list
                    foreach (ProcessInfo p in added)
                    {
                        // Items are only appended here; the sort below sets the order.
                        newProcessList.Add(p);
                    }

                    // Sort new list by displayname
                    viewModel.Processes = new System.Collections.ObjectModel.ObservableCollection<ProcessInfo>(
                        newProcessList.OrderBy((p) => { return p.DisplayName; }));
                }
            }
            else
            {
                // Invoke this function from correct thread
                this.Dispatcher.Invoke(new RefreshForbiddenProcessInfoDelegate(RefreshForbiddenProcessInfo), forbiddenProcessInfo);
            }
        }

        /// <summary>
        /// Adds new application Infos.
        /// </summary>
        /// <param name="applicationInfos">New application info.</param>
        public void AddApplicationInfos(IEnumerable<ApplicationInfoBase> applicationInfos)
        {
            // Check if this thread has access to this ViewModel
            if (this.Dispatcher.CheckAccess())
            {
                // IDs are compared ignoring case, so "abc" and "ABC" are treated as the same
                // application.
                foreach (ApplicationInfoBase appInfo in applicationInfos)
                {
                    // Has any application the same id
                    if (!viewModel.Applications.Any(x => x.ID.Equals(appInfo.ID, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // No application has the save ID, just add it.
                        log.DebugFormat("Adding new application info. Name: '{0}', ID: '{1}'", appInfo.DisplayName, appInfo.ID);
                        // Applications added before the sort below are reordered by display name
                        // in the same pass.
                        viewModel.Applications.Add(appInfo);
                    }
                    else if (appInfo.GetType().Equals(typeof(CcmApplicationInfo)))
                    {
                        // For a duplicate CCM application only the triggering deployment type is
                        // refreshed; other fields keep the first values received.
                        log.DebugFormat("Application info already exists. Name: '{0}', ID: '{1}'. Overwriting triggering deployment type.", appInfo.DisplayName, appInfo.ID);
                        // The stored entry has to be a CcmApplicationInfo as well; an entry of
                        // another type with the same ID is left unchanged.
                        CcmApplicationInfo oldApp = viewModel.Applications.
                            Where(x => x.ID.Equals(appInfo.ID, StringComparison.InvariantCultureIgnoreCase) && x.GetType().Equals(typeof(CcmApplicationInfo))).
                            Select(x => (CcmApplicationInfo)x).FirstOrDefault();
                        // This is null when the matching ID belongs to a non-CCM entry.
                        if (oldApp != null)
                        {
                            // The new value replaces the old one even when it is null.
                            oldApp.TriggeringDeploymentType = ((CcmApplicationInfo)appInfo).TriggeringDeploymentType;
                        }
                    }
                    else
                    {
                        // The application has the same ID and is no CCM application (which could have the triggering
                        // deployment type (properties) changed). So just skip adding it.
                        log.DebugFormat("Application info already exists. Name: '{0}', ID: '{1}'", appInfo.DisplayName, appInfo.ID);
                    }
                }

                // Sort application list by DisplayName
                viewModel.Applications = new System.Collections.ObjectModel.ObservableCollection<ApplicationInfoBase>(
                    viewModel.Applications.OrderBy((p) => { return p.DisplayName; }));

                // Check if there is any CCM application (at leaste one)
                bool canAutostart = false;
                // Autostart is offered only if at least one CCM application is listed, counting
                // applications from earlier calls too.
                foreach (ApplicationInfoBase appInfo in viewModel.Applications)
                {
                    if (!canAutostart)
                    {
                        canAutostart = appInfo.GetType().Equals(typeof(CcmApplicationInfo));
                    }
                }

                // Enable or disable autostart install process checkbox.
                viewModel.CanAutostartInstallProcess = canAutostart;
            }
            else
            {
                // Invoke this function from correct thread
                this.Dispatcher.Invoke(new AddApplicationInfosDelegate(AddApplicationInfos), applicationInfos);
            }
        }

        /// <summary>
        /// Get all <see cref="CcmApplicationInfo"/> objects
        /// </summary>
        public IEnumerable<CcmApplicationInfo> GetCcmApplicationInfos()
        {
            // The query is deferred, so it reads the Applications collection as it is when
            // enumerated, not when this method is called.
            var qry = viewModel.Applications.
                Where(x => x.GetType().Equals(typeof(CcmApplicationInfo))).
                Select(x => (CcmApplicationInfo)x);
            return qry;
        }

        /// <summary>
        /// Refreshes the timeout.
        /// </summary>
        /// <param name="remainingSeconds">Remaining time in seconds.</param>
        public void RefreshTimeout(int remainingSeconds)
        {
            // Check if this thread has access to this ViewModel
            if (this.Dispatcher.CheckAccess())
            {
                // Calculate remaining time and assign it
                TimeSpan remainingTime = TimeSpan.FromSeconds(remainingSeconds);
                // The view model also raises RemainingTime, so the formatted text updates along
                // with the value.
                viewModel.Timeout = remainingTime;
            }
            else
            {
                // Invoke this function from correct thread
                this.Dispatcher.Invoke(new RefreshTimeoutDelegate(RefreshTimeout), remainingSeconds);
            }
        }

        /// <summary>
        /// Delegate used to add applications infos.
        /// Used to set it from other thread.
        /// </summary>
        /// <param name="applicationInfos"><see cref="ApplicationInfoBase"/> objects.</param>
        private delegate void AddApplicationInfosDelegate(IEnumerable<ApplicationInfoBase> applicationInfos);

        /// <summary>
        /// Delegate used to refresh the forbidden process info binding (included in viewmodel).
        /// Used to refresh it from other thread.
        /// </summary>
        /// <param name="forbiddenProcessInfo"></param>
        private delegate void RefreshForbiddenProcessInfoDelegate(ForbiddenProcessesInfo forbiddenProcessInfo);

        /// <summary>
        /// Delegate used to refresh the timeout binding (included in viewmodel).
        /// Used to refresh it from other thread.
        /// </summary>
        /// <param name="remainingSeconds">The remaining seconds.</param>
        private delegate void RefreshTimeoutDelegate(int remainingSeconds);

        /// <summary>
        /// Event handler for a received OpenProcessHandler startup message.
        /// </summary>
        public delegate void MessageReceivedEventHandler(object sender, string message);

        /// <summary>
        /// Event handler to call a close all processes action.
        /// </summary>
        public delegate void CloseProcessesInvokedEventHandler(object sender);

        /// <summary>
        /// Event occurs, when a new OpenProcessHandler startup message is available.
        /// </summary>
        public event MessageReceivedEventHandler MessageReceived;

        /// <summary>
        /// Event to call a close all processes action.
        /// </summary>
        public event CloseProcessesInvokedEventHandler CloseProcessesInvoked;

        /// <summary> 
        /// Raises the <see cref="MessageReceived"/> event.
        /// </summary>
        protected void OnMessageReceived(string message)
        {
            // The event is null when nothing has subscribed, and raising it then would throw.
            if (this.MessageReceived != null)
            {
                this.MessageReceived(this, message);
            }
        }

        /// <summary> 
        /// Raises the <see cref="CloseProcessesInvoked"/> event.
        /// </summary>
        protected void OnCloseProcessesInvoked()
        {
            // These English texts are used when the resource lookup below fails.
            string confirmationText = "Do you want to close all processes?";
            string confirmationCaption = "Confirmation";

            try
            {
                // FindResource throws when the key is missing, so each lookup is wrapped and falls
                // back to its default text.
                confirmationText = (string)Application.Current.FindResource("TextCloseProcessConfirmation");
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }

            try
            {
                confirmationCaption = (string)Application.Current.FindResource("CaptionCloseProcessConfirmation");
            }
            catch (Exception ex)
            {
                log.Error(ex.Message);
            }

            // No is the default button, so pressing Enter by accident does not close any process.
            MessageBoxResult closeProcessesResult = MessageBox.Show(this, confirmationText, confirmationCaption,
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);

            if (closeProcessesResult == MessageBoxResult.Yes)
            {
                if (this.CloseProcessesInvoked != null)
                {
                    // Handlers run only after the user confirms with Yes.
                    this.CloseProcessesInvoked(this);
                }
            }
        }

        /// <summary>
        /// Get logger for logging.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// <see cref="IpcHandler"/> object to send messages to other OpenProcessHandler processes.
        /// </summary>
        private IpcHandler ipcHandler;

        /// <summary>
        /// ViewModel to bind data to UI.
        /// </summary>
        private ViewModel viewModel;

        /// <summary>
        /// Specifies the close button is enabled and the window is closable or not.
        /// </summary>
        private bool closeButtonEnabled;
    }
}
