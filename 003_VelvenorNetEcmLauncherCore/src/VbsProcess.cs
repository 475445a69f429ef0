/*
 * Runs a VBScript file through the program in VbsProcessConfig, passing the quoted script path and
 * optional extra arguments, then waits and returns the exit code. The path is expanded and made
 * absolute against WorkDir first. Success codes are the config's base codes joined with the task's
 * own. Any exception during start is logged and turned into ExitCode.ERROR_WHILE_RUNNING_PROCESS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class VbsProcess : AbstractProcess
    {
        private VbsProcessConfig config;
        private string fileName;
        private string arguments;

        private IEnumerable<int> successExitCodes;

        public VbsProcess(VbsProcessConfig config, string fileName, string arguments, IEnumerable<int> successExitCodes)
            : base(ProcessType.Vbs)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("fileName is null or empty");
            }

            this.config = config;

            this.fileName = fileName;
            this.arguments = arguments;

            // Union lists config codes first and drops duplicates. A null successExitCodes throws
            // ArgumentNullException here, and the result is re-enumerated on each
            // ListSuccessExitCodes call.
            this.successExitCodes = config.SuccessExitCodes.Union(successExitCodes);
        }

        protected override IEnumerable<int> ListSuccessExitCodes()
        {
            return successExitCodes;
        }

        public override int Exec(ILauncherEnvironment launcherEnvironment, TaskLogger taskLogger)
        {
            int ret = 0;

            try
            {
                string filePath = launcherEnvironment.Expand(fileName);
                // A relative name such as "install.vbs" with WorkDir "C:\pkg" becomes
                // "C:\pkg\install.vbs"; rooted paths are kept as they are.
                if (!Path.IsPathRooted(filePath))
                {
                    filePath = Path.Combine(launcherEnvironment[LauncherEnvVarName.WorkDir], filePath);
                }

                // The path is quoted, so a path containing spaces stays one argument.
                string arguments = string.Format(@"""{0}""", filePath);
                if (!string.IsNullOrEmpty(this.arguments))
                {
                    // Extra arguments are expanded and appended after the quoted path, so "/q"
                    // gives "C:\pkg\install.vbs" /q. this.arguments is the field, since the local
                    // of the same name holds the built line.
                    arguments = string.Format(@"{0} {1}", arguments, launcherEnvironment.Expand(this.arguments));
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = config.Program;
                psi.Arguments = arguments;
                psi.WindowStyle = config.RunInHiddenMode ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;

                taskLogger.Info("start vbs process",
                    string.Format("fileName='{0}' arguments='{1}'", psi.FileName, psi.Arguments));

                using (Process p = Process.Start(psi))
                {
                    // There is no timeout, so Exec blocks until the script host exits.
                    p.WaitForExit();
                    ret = p.ExitCode;
                }

                // This is logged for any exit code; comparing it with the success list is left to
                // ValidateExitCode.
                taskLogger.Info("script process completed successfully", string.Format("exitCode='{0}'", ret));
            }
            catch (Exception ex)
            {
                taskLogger.Error("script process failed", ex.Message);
                ret = ExitCode.ERROR_WHILE_RUNNING_PROCESS;
            }

            return ret;
        }
    }
}
