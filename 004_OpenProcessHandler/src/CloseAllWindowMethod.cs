/*
 * Closes processes by sending a close message to every captioned window the IpcHandler reports for
 * each matching process, instead of killing them. One snapshot of running processes is taken up
 * front and matched to the requested names ignoring case, and those names carry no extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace OpenProcessHandler
{
    internal class CloseAllWindowMethod: AbstractCloseMethod
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CloseAllWindowMethod()
            : base(CloseMethodType.CloseAllWindow)
        {
        }

        protected override void DoClose(IEnumerable<string> processNames)
        {
            IpcHandler handler = new IpcHandler();
            Process[] processes = Process.GetProcesses();
            foreach (string processName in processNames)
            {
                foreach (Process process in processes.Where(x => x.ProcessName.Equals(processName, System.StringComparison.InvariantCultureIgnoreCase)))
                {
                    foreach (IntPtr windowHandle in handler.EnumerateProcessWindowHandles(process.Id))
                    {
                        string caption = handler.GetWindowCaption(windowHandle);
                        // Windows with an empty caption are skipped, and the completion message
                        // below is logged for each matched process even when none of its windows
                        // got a close message.
                        if (!string.IsNullOrEmpty(caption))
                        {
                            handler.SendWMClose(windowHandle);
                            log.DebugFormat("Close window handle with caption '{0}' and id '{1}'", caption, windowHandle);
                        }
                    }
                    log.DebugFormat("Close process '{0}' with id '{1}' successfully done", process.ProcessName, process.Id);
                }
            }
        }
    }
}
