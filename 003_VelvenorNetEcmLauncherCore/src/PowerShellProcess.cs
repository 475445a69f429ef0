/*
 * Runs a PowerShell script file with the program from PowerShellProcessConfig, non-interactively
 * and with the execution policy bypassed for that run. It waits for the script and returns its
 * exit code. The script path is expanded and made absolute against WorkDir, and extra arguments
 * follow the -File path. Success codes are the config's base codes joined with the task's own.
 * Exceptions during start are logged and mapped to ExitCode.ERROR_WHILE_RUNNING_PROCESS.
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
    public class PowerShellProcess : AbstractProcess
    {
        private PowerShellProcessConfig config;
        private string fileName;
        private string arguments;
        private IEnumerable<int> successExitCodes;

        public PowerShellProcess(PowerShellProcessConfig config, string fileName, string arguments, IEnumerable<int> successExitCodes)
            : base(ProcessType.PowerShell)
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
            // Config codes come first and duplicates are dropped; null task codes make Union throw
            // ArgumentNullException here.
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
                // A relative path is joined to WorkDir, so "setup.ps1" with WorkDir "C:\pkg"
                // becomes "C:\pkg\setup.ps1"; a rooted path is used as it is.
                if (!Path.IsPathRooted(filePath))
                {
                    filePath = Path.Combine(launcherEnvironment[LauncherEnvVarName.WorkDir], filePath);
                }

                // -File comes last among PowerShell's own switches because everything after the
                // script path is passed to the script as its arguments.
                string arguments = string.Format(@"-NonInteractive -ExecutionPolicy Bypass -File ""{0}""", filePath);
                if (!string.IsNullOrEmpty(this.arguments))
                {
                    // The local arguments hides the field, so this.arguments is the configured
                    // extra text. With "-Mode Full" the line ends in -File "C:\pkg\setup.ps1"
                    // -Mode Full.
                    arguments = string.Format(@"{0} {1}", arguments, launcherEnvironment.Expand(this.arguments));
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = config.Program;
                psi.Arguments = arguments;
                psi.WindowStyle = config.RunInHiddenMode ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;

                taskLogger.Info("start powerShell process",
                    string.Format("fileName='{0}' arguments='{1}'", psi.FileName, psi.Arguments));

                // Waits with no timeout, and the exit code is read before the using block disposes
                // the Process object.
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    ret = p.ExitCode;
                }

                taskLogger.Info("powerShell process completed successfully", string.Format("exitCode='{0}'", ret));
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
