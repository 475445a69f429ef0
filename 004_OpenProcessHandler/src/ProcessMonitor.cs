/*
 * Polls once a second for running processes whose names are on a forbidden list and reports them
 * through the Finished event. The report splits them into those in the current session and a flag
 * for other sessions. Each scan stops the timer, reads the list under its lock, raises Finished
 * and restarts the timer; scans from the timer, StartMonitor, AddForbiddenProcessNames and
 * CloseForbiddenProcesses all take this path. CloseForbiddenProcesses runs on the WPF dispatcher
 * thread, marks current entries as waiting for closing and hands the distinct forbidden names in
 * this session to the close handler.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using OpenProcessHandler.Models;
using System.Timers;
using log4net;

namespace OpenProcessHandler
{
    /// <summary>
    /// Carries one scan's result to Finished subscribers.
    /// </summary>
    internal class ProcessMonitorEventArgs: EventArgs
    {
        public ForbiddenProcessesInfo ForbiddenProcessesInfo { get; set; }
    }

    internal class ProcessMonitor
    {
        #region private members

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Timer timer;
        private List<string> forbiddenProcessNames;
        /// <summary>
        /// The previous scan's results, used to carry WaitingForClosing and file details over to
        /// the next scan by process name.
        /// </summary>
        private List<ProcessInfo> runningProcesses;
        private ICloseProcessHandler closeProcessHandler;

        #endregion

        #region public members

        public ProcessMonitor(IEnumerable<string> forbiddenProcessNames, ICloseProcessHandler closeProcessHandler)
        {
            this.forbiddenProcessNames = forbiddenProcessNames.ToList();
            this.runningProcesses = new List<ProcessInfo>();
            this.closeProcessHandler = closeProcessHandler;
            // The timer is only started by Execute, so nothing is polled until StartMonitor or
            // another public call runs the first scan.
            this.timer = new Timer(1000);
            this.timer.Elapsed += new ElapsedEventHandler(this.timer_Elapsed);
        }

        public void StartMonitor()
        {
            this.Execute();
        }

        public void AddForbiddenProcessNames(List<string> processNames)
        {
            this.timer.Stop();
            // Stopping the timer does not wait for a running tick, so the list is locked while
            // it changes and while a scan reads it.
            lock (this.forbiddenProcessNames)
            {
                foreach (string processName in processNames)
                {
                    // Names already present under a case-insensitive comparison are not added
                    // again, so the list holds each name once.
                    if (!this.forbiddenProcessNames.Contains(processName, StringComparer.CurrentCultureIgnoreCase))
                    {
                        this.forbiddenProcessNames.Add(processName);
                    }
                }
            }
            this.Execute();
        }

        public void CloseForbiddenProcesses()
        {
            // Off the dispatcher thread the method re-enters itself through a synchronous Invoke,
            // so the body below always runs on the UI thread, even when called from a timer
            // thread.
            if (Application.Current.Dispatcher.CheckAccess())
            {
                this.timer.Stop();
                // due to closing processes inform all processes about it, so that the ui could show it
                this.runningProcesses.ForEach(p => p.WaitingForClosing = true);
                int currentSessionID = Process.GetCurrentProcess().SessionId;
                Process[] processes = Process.GetProcesses();
                // Only processes in this process's own session are closed. Distinct keeps each
                // name once, so the handler gets one entry per name even with several instances.
                var forbiddenProcessNamesInCurrentSession = processes
                    .Where(p => this.forbiddenProcessNames.Contains(p.ProcessName, StringComparer.InvariantCultureIgnoreCase) && p.SessionId == currentSessionID)
                    .Select(x => x.ProcessName).Distinct();
                this.closeProcessHandler.Close(forbiddenProcessNamesInCurrentSession);
                foreach (Process process in processes)
                {
                    process.Dispose();
                }
                // The rescan right after closing keeps WaitingForClosing true for processes still
                // shutting down, since it copies the flags set above.
                this.Execute();
            }
            else
            {
                Application.Current.Dispatcher.Invoke(new CloseForbiddenProcessesDelegate(this.CloseForbiddenProcesses));
            }
        }

        #endregion

        #region private helper members

        private delegate void CloseForbiddenProcessesDelegate();

        /// <summary>
        /// Stopping first keeps ticks from piling up while a scan runs. The timer restarts only
        /// after Finished handlers return, so a slow handler delays the next scan.
        /// </summary>
        private void Execute()
        {
            this.timer.Stop();
            ForbiddenProcessesInfo forbiddenProcessesInfo;
            lock (this.forbiddenProcessNames)
            {
                forbiddenProcessesInfo = this.GetForbiddenRunningProcesses(this.forbiddenProcessNames);
            }
            this.OnFinished(forbiddenProcessesInfo);
            this.timer.Start();
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            this.Execute();
        }

        private ForbiddenProcessesInfo GetForbiddenRunningProcesses(IEnumerable<string> processNames)
        {
            ForbiddenProcessesInfo finishedEventArgs = new ForbiddenProcessesInfo();

            int currentSessionID = Process.GetCurrentProcess().SessionId;
            Process[] processes = Process.GetProcesses();
            var forbiddenProcessesByName = processes
                .Where(p => processNames.Contains(p.ProcessName, StringComparer.InvariantCultureIgnoreCase));
            var forbiddenProcessesInCurrentSession = forbiddenProcessesByName.Where(p => p.SessionId == currentSessionID);
            var forbiddenProcessesInOtherSessions = forbiddenProcessesByName.Where(p => p.SessionId != currentSessionID);

            List<ProcessInfo> runningProcesses = new List<ProcessInfo>();
            foreach (Process process in forbiddenProcessesInCurrentSession)
            {
                // Lookup is by name only, so all instances of one program share the previous
                // entry's flag and details.
                ProcessInfo existingProcessInfo = this.runningProcesses.Where(p => 
                    string.Equals(process.ProcessName, p.Name, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                ProcessInfo processInfo = new ProcessInfo
                {
                    Name = process.ProcessName,
                    WaitingForClosing = existingProcessInfo != null && existingProcessInfo.WaitingForClosing
                };
                // MainModule can throw for some processes; the previous scan's values for that
                // name are then reused, or empty strings when there were none.
                try
                {
                    processInfo.ManufacturerName = process.MainModule.FileVersionInfo.CompanyName != null ? process.MainModule.FileVersionInfo.CompanyName : string.Empty;
                    processInfo.ProductName = process.MainModule.FileVersionInfo.ProductName != null ? process.MainModule.FileVersionInfo.ProductName : string.Empty;
                    processInfo.Description = process.MainModule.FileVersionInfo.FileDescription != null ? process.MainModule.FileVersionInfo.FileDescription : string.Empty;
                }
                catch
                {
                    // if the process is terminating
                    processInfo.ManufacturerName = existingProcessInfo != null ? existingProcessInfo.ManufacturerName : string.Empty;
                    processInfo.ProductName = existingProcessInfo != null ? existingProcessInfo.ProductName : string.Empty;
                    processInfo.Description = existingProcessInfo != null ? existingProcessInfo.Description : string.Empty;
                }

                runningProcesses.Add(processInfo);
            }

            // Distinct relies on ProcessInfo equality, so several instances with the same details
            // are listed once.
            this.runningProcesses = runningProcesses.Distinct().ToList();
            finishedEventArgs.RunningProcessesInCurrentSession = this.runningProcesses;
            // True when any forbidden process runs under another session; such processes are
            // reported here but never closed by this class.
            finishedEventArgs.DoOtherUsersHaveForbiddenRunningProcesses = forbiddenProcessesInOtherSessions.Count() > 0;

            foreach (Process process in processes)
            {
                process.Dispose();
            }

            return finishedEventArgs;
        }

        #endregion

        public event FinishedEventHandler Finished;

        /// <summary>
        /// The handler is copied to a local first so a subscriber removed on another thread between
        /// the check and the call cannot cause a null invocation.
        /// </summary>
        protected void OnFinished(ForbiddenProcessesInfo forbiddenProcessesInfo)
        {
            FinishedEventHandler finished = this.Finished;
            if (finished != null)
            {
                ProcessMonitorEventArgs args = new ProcessMonitorEventArgs();
                args.ForbiddenProcessesInfo = forbiddenProcessesInfo;

                finished(this, args);
            }
        }

        public delegate void FinishedEventHandler(object sender, ProcessMonitorEventArgs e);
    }
}
