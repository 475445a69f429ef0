/*
 * Removes an MSI package by starting the configured MSI program once with /x, verbose logging to a
 * ${GetLogFileName('MSI')} token and /norestart. It waits for the program to exit and returns its
 * exit code. The package path is expanded and rooted at WorkDir when relative, and the whole
 * argument string is expanded again before launch. Exit codes are not validated here;
 * UninstallTask calls ValidateExitCode on the result. Exceptions are logged and turned into
 * ExitCode.ERROR_WHILE_RUNNING_PROCESS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class MsiUninstallProcess : AbstractMsiProcess
    {
        public MsiUninstallProcess(MsiProcessConfig config, IEnumerable<int> successExitCodes, string fileName, string arguments, IEnumerable<string> transforms, IEnumerable<string> patches, UserInterfaceLevel userInterfaceLevel)
            : base(config, fileName, arguments, transforms, patches, successExitCodes, userInterfaceLevel)
        {
        }

        /// <summary>
        /// Returns the raw exit code whether or not it is a success code; the completion message is
        /// logged for any code.
        /// </summary>
        public override int Exec(ILauncherEnvironment launcherEnvironment, TaskLogger taskLogger)
        {
            int result = 0;
            try
            {
                string packageMsiFullName = launcherEnvironment.Expand(fileName);
                if (!Path.IsPathRooted(packageMsiFullName))
                {
                    packageMsiFullName = Path.Combine(launcherEnvironment[LauncherEnvVarName.WorkDir], packageMsiFullName);
                }
                // With UI level QR and path C:\pkg\app.msi this gives /x "C:\pkg\app.msi" /qr /l*v
                // "${GetLogFileName('MSI')}" /norestart before expansion, with any extra arguments
                // appended after it.
                string argument = string.Format("/x \"{0}\" {2} /l*v \"{1}\" /norestart", packageMsiFullName, "${GetLogFileName('MSI')}", UserInterfaceLevelFormatter.ToString(this.userInterfaceLevel));

                if (!string.IsNullOrEmpty(this.arguments))
                {
                    argument = string.Format("{0} {1}", argument, this.arguments);
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = this.config.Program;
                psi.Arguments = launcherEnvironment.Expand(argument);
                psi.WindowStyle = this.config.RunInHiddenMode ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;

                taskLogger.Info("start msi-uninstall process", string.Format("fileName='{0}' arguments='{1}'", psi.FileName, psi.Arguments));
                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();
                    result = process.ExitCode;
                }

                taskLogger.Info("msi-uninstall process completed successfully", string.Format("exitCode='{0}'", result));
            }
            catch (Exception e)
            {
                taskLogger.Error("msi-uninstall process failed", e.Message);
                result = ExitCode.ERROR_WHILE_RUNNING_PROCESS;
            }
            return result;
        }
    }
}
