/*
 * Asks each running process whose name matches a requested name, ignoring case, to close its main
 * window, which leaves the process free to save state or refuse. Results go only to the log: a
 * false return is a warning and an exception is an error. In either case the loop moves on to the
 * next process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace OpenProcessHandler
{
    internal class CloseMainWindowMethod: AbstractCloseMethod
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CloseMainWindowMethod()
            : base(CloseMethodType.CloseMainWindow)
        {
        }

        protected override void DoClose(IEnumerable<string> processNames)
        {
            Process[] processes = Process.GetProcesses();
            foreach (string processName in processNames)
            {
                foreach (Process process in processes.Where(x => x.ProcessName.Equals(processName, System.StringComparison.InvariantCultureIgnoreCase)))
                {
                    try
                    {
                        // CloseMainWindow returns false when the process has no main window or
                        // that window is disabled, and throws when the process has already exited.
                        if (process.CloseMainWindow())
                        {
                            log.DebugFormat("Close process '{0}' with id '{1}' successfully done", process.ProcessName, process.Id);
                        }
                        else
                        {
                            log.WarnFormat("Could not send close main window command to process '{0}' with id '{1}'", process.ProcessName, process.Id);
                        }
                    }
                    catch (Exception ex)
                    {
                        var message = string.Format("Close process '{0}' with id '{1}' failed", process.ProcessName, process.Id);
                        log.Error(message, ex);
                    }
                }
            }
        }
    }
}
