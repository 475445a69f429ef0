using System.Collections.Generic;

namespace OpenProcessHandler.Models
{
    /// <summary>
    /// Class for storing information about the lsit of forbidden processes and their current statues
    /// </summary>
    class ForbiddenProcessesInfo
    {
        /// <summary>
        /// Gets or sets the list of forbidden processes which are running in the current session
        /// </summary>
        public List<ProcessInfo> RunningProcessesInCurrentSession { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether there are forbidden processes running under other user sessions.
        /// </summary>
        public bool DoOtherUsersHaveForbiddenRunningProcesses { get; set; }

        /// <summary>
        /// Gets a valie indicating whether there is any forbidden processes running in the current sesssion
        /// </summary>
        public bool IsAnyForbiddenProcessRunningInCurrentSession
        {
            get
            {
                // Throws if the list was set to null; a new instance starts with an empty list, so
                // this is false until processes are added.
                return this.RunningProcessesInCurrentSession.Count > 0;
            }
        }

        /// <summary>
        /// Gets a value indicating whether there is any forbidden process running in any session
        /// </summary>
        public bool IsAnyForbiddenProccessRunning
        {
            get
            {
                // True when only other sessions have blocked processes, even if the
                // current-session list is empty.
                return IsAnyForbiddenProcessRunningInCurrentSession || DoOtherUsersHaveForbiddenRunningProcesses;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ForbiddenProcessesInfo"/> class.
        /// </summary>
        public ForbiddenProcessesInfo()
        {
            // Starts empty rather than null so the count checks above work on a fresh instance.
            RunningProcessesInCurrentSession = new List<ProcessInfo>();
            DoOtherUsersHaveForbiddenRunningProcesses = false;
        }
    }
}
