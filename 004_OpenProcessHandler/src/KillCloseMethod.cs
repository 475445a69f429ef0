/*
 * Force-closes processes by name. For each name it picks the instances that are not children of
 * another instance with the same name. It then kills each of those together with all descendants
 * found through WMI. The process snapshot taken at the start is disposed after all names are
 * handled.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Diagnostics;
using System.Management;
using log4net;

namespace OpenProcessHandler
{
    internal class KillCloseMethod: AbstractCloseMethod
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public KillCloseMethod()
            : base(CloseMethodType.Kill)
        {
        }

        private static int GetParentProcessID(int pid)
        {
            int id = 0;
            // Queries WMI for the process's parent ID; a process that has already exited has none
            // and gives 0.
            try
            {
                // The query text is built from the integer id, e.g. 4321 gives
                // win32_process.handle='4321'.
                using (ManagementObject obj = new ManagementObject("win32_process.handle='" + pid + "'"))
                {
                    obj.Get();
                    id = Convert.ToInt32(obj["ParentProcessId"]);
                }
            }
            catch (ManagementException)
            {
                // Process already exited.
            }
            return id;
        }

        /// <summary>
        /// Recurses depth first through WMI's parent-child links, so descendants are killed before
        /// the process itself. For 100 with child 200 and grandchild 300 the order is 300, 200,
        /// 100.
        /// </summary>
        private static void KillProcessTree(int pid)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid))
            using (ManagementObjectCollection moc = searcher.Get())
            {
                foreach (ManagementObject mo in moc)
                {
                    using (mo)
                    {
                        KillProcessTree(Convert.ToInt32(mo["ProcessID"]));
                    }
                }
            }

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, and that is
                // caught below. A failing Kill is swallowed inside, so it does not stop the
                // caller's remaining work.
                using (Process proc = Process.GetProcessById(pid))
                {
                    try
                    {
                        proc.Kill(); // Stop process if frozen, but ignore exception if no activity
                        log.Debug(string.Format("Kill process '{0}' with id '{1}' successfully done", proc.ProcessName, proc.Id));
                    }
                    catch (Exception){}//ignore if no activity
                }
            }
            catch (ArgumentException)
            {
                // Process already exited.
            }
        }

        protected override void DoClose(IEnumerable<string> processNames)
        {
            Process[] processes = Process.GetProcesses();
            foreach (string processName in processNames)
            {
                var relatedProcesses = processes.Where(x => x.ProcessName.Equals(processName, System.StringComparison.InvariantCultureIgnoreCase));
                if (relatedProcesses.Any())
                {
                    List<int> processIDsToKill = new List<int>();
                    // With several instances, e.g. 100 whose parent is outside the set and 200 and
                    // 300 whose parent is 100, only 100 is listed, since killing its tree also
                    // ends 200 and 300.
                    if (relatedProcesses.Count() > 1)
                    {
                        List<ProcessItem<Process, int>> parentProcessIDs = relatedProcesses.Select(x => new ProcessItem<Process, int>(x, GetParentProcessID(x.Id))).ToList();
                        foreach (var processItem in parentProcessIDs)
                        {
                            // Parent ids come from WMI and are 0 for processes that already
                            // exited, so such an instance counts as a root.
                            if (parentProcessIDs.Exists(x => x.Process.Id == processItem.ParentID))
                            {
                                // process has a parent with the same process name and treated before
                                continue;
                            }

                            processIDsToKill.Add(processItem.Process.Id);
                        }
                    }
                    else
                    {
                        processIDsToKill.Add(relatedProcesses.First().Id);
                    }

                    processIDsToKill.ForEach(x => KillCloseMethod.KillProcessTree(x));
                }
            }

            foreach (Process process in processes)
            {
                process.Dispose();
            }
        }
    }
}
