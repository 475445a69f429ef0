/*
 * Common base for launched processes. Each concrete subclass supplies Exec, which returns an exit
 * code, and the list of exit codes that count as success. ValidateExitCode compares an exit code
 * against that list and writes the outcome to the task log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    public abstract class AbstractProcess
    {
        protected abstract IEnumerable<int> ListSuccessExitCodes();

        public abstract int Exec(ILauncherEnvironment launcherEnvironment, TaskLogger taskLogger);

        public ProcessType ProcessType { get; private set; }

        /// <summary>
        /// Read-only view; every access calls the subclass's ListSuccessExitCodes again.
        /// </summary>
        public IEnumerable<int> SuccessExitCodes { get { return ListSuccessExitCodes(); } }

        protected AbstractProcess(ProcessType processType)
        {
            this.ProcessType = processType;
        }

        public bool ValidateExitCode(int exitCode, TaskLogger taskLogger)
        {
            // The list is sorted only so the logged text reads in order, such as [0, 1641, 3010].
            // An empty list logs [] and rejects every exit code.
            List<int> successExitCodes = ListSuccessExitCodes().OrderBy(x => x).ToList();
            bool containsExitCode = successExitCodes.Contains(exitCode);

            StringBuilder sb = new StringBuilder();
            sb.Append("[");
            for (int i = 0; i < successExitCodes.Count(); i++)
            {
                sb.Append(successExitCodes.ElementAt(i));
                if (i != successExitCodes.Count() - 1)
                {
                    sb.Append(", ");
                }
            }
            sb.Append("]");


            // A match is logged as Info and a miss as Error; in both cases the caller acts on the
            // returned flag.
            if (containsExitCode)
            {
                taskLogger.Info("validate exitCode completed successfully",
                    string.Format("exitCode='{0}' successExitCodes='{1}'", exitCode, sb.ToString()));
            }
            else
            {
                taskLogger.Error("invalid exitCode",
                    string.Format("exitCode='{0}' successExitCodes='{1}'", exitCode, sb.ToString()));
            }

            return containsExitCode;
        }
    }
}
