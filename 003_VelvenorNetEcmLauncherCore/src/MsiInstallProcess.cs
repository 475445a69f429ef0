/*
 * Installs an MSI package by starting the configured MSI program with /i, verbose logging and
 * /norestart, then waits for it to exit. If the install exit code is valid and patches are given,
 * every patch is applied in one /update run. When that run fails, the package just installed is
 * removed again with /x. Package, transform and patch paths are expanded and rooted at WorkDir
 * when relative. Any exception becomes ExitCode.ERROR_WHILE_RUNNING_PROCESS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class MsiInstallProcess : AbstractMsiProcess
    {
        /// <summary>
        /// Only forwards to AbstractMsiProcess, moving successExitCodes after patches to match that
        /// constructor's order.
        /// </summary>
        public MsiInstallProcess(MsiProcessConfig config, IEnumerable<int> successExitCodes, string fileName, string arguments, IEnumerable<string> transforms, IEnumerable<string> patches, UserInterfaceLevel userInterfaceLevel)
            : base(config, fileName, arguments, transforms, patches, successExitCodes, userInterfaceLevel)
        {
        }

        /// <summary>
        /// Returns the install exit code, or the patch run's exit code when patches were applied;
        /// after a rollback it is still the failing patch code, because the rollback code is only
        /// logged.
        /// </summary>
        public override int Exec(ILauncherEnvironment launcherEnvironment, TaskLogger taskLogger)
        {
            int result = 0;
            try
            {
                string packageMsiFullName = launcherEnvironment.Expand(this.fileName);
                // A relative path is rooted at WorkDir: 'app.msi' with WorkDir C:\pkg becomes
                // C:\pkg\app.msi.
                if (!Path.IsPathRooted(packageMsiFullName))
                {
                    packageMsiFullName = Path.Combine(launcherEnvironment[LauncherEnvVarName.WorkDir], packageMsiFullName);
                }

                // The log file stays a ${GetLogFileName('MSI')} token until the Expand call on the
                // finished string. With UI level QN this gives /i "C:\pkg\app.msi" /qn /l*v
                // "${GetLogFileName('MSI')}" /norestart, and None leaves an empty slot between the
                // path and /l*v.
                string argument = string.Format("/i \"{0}\" {2} /l*v \"{1}\" /norestart", packageMsiFullName, "${GetLogFileName('MSI')}", UserInterfaceLevelFormatter.ToString(this.userInterfaceLevel));
                // Transforms are joined by ConvertToString into
                // TRANSFORMS="C:\pkg\a.mst;C:\pkg\b.mst".
                if (this.transforms.Count() > 0)
                {
                    string argumentTransforms = ConvertToString(launcherEnvironment, this.transforms);
                    argument = string.Format("{0} TRANSFORMS=\"{1}\"", argument, argumentTransforms);
                }
                // Extra arguments go last and are expanded together with the rest of the string.
                if (!string.IsNullOrEmpty(this.arguments))
                {
                    argument = string.Format("{0} {1}", argument, this.arguments);
                }
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = this.config.Program;
                psi.Arguments = launcherEnvironment.Expand(argument);
                psi.WindowStyle = this.config.RunInHiddenMode ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;

                taskLogger.Info("start msi-install process", string.Format("fileName='{0}' arguments='{1}'", psi.FileName, psi.Arguments));

                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();
                    result = process.ExitCode;
                }

                // Patches run only after a valid install exit code; an invalid install code is
                // returned as it is, with no rollback.
                if (this.ValidateExitCode(result, taskLogger))
                {
                    if (this.patches.Count() > 0)
                    {
                        string argumentPatches = ConvertToString(launcherEnvironment, this.patches);
                        // All patches go into a single /update argument as one semicolon list,
                        // logged under the MSP token.
                        string argument2 = string.Format("/update \"{0}\" {2} /l*v \"{1}\" /norestart", argumentPatches, "${GetLogFileName('MSP')}", UserInterfaceLevelFormatter.ToString(this.userInterfaceLevel));
                        ProcessStartInfo psi2 = new ProcessStartInfo();
                        psi2.FileName = this.config.Program;
                        psi2.Arguments = launcherEnvironment.Expand(argument2);
                        psi2.WindowStyle = this.config.RunInHiddenMode ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;

                        taskLogger.Info("start apply updates", string.Format("fileName='{0}' arguments='{1}'", psi2.FileName, psi2.Arguments));

                        using (Process process2 = Process.Start(psi2))
                        {
                            process2.WaitForExit();
                            result = process2.ExitCode;
                        }

                        if (this.ValidateExitCode(result, taskLogger))
                        {
                            taskLogger.Info("apply updates completed successfully", string.Format("exitCode='{0}'", result));
                        }
                        else
                        {
                            taskLogger.Warn("apply updates failed, rollback msi-install process");
                            // Rollback removes the same package path with /x and logs under the
                            // MSI_Rollback token.
                            string argument3 = string.Format("/x \"{0}\" {2} /l*v \"{1}\" /norestart", packageMsiFullName, "${GetLogFileName('MSI_Rollback')}", UserInterfaceLevelFormatter.ToString(this.userInterfaceLevel));
                            ProcessStartInfo psi3 = new ProcessStartInfo();
                            psi3.FileName = this.config.Program;
                            psi3.Arguments = launcherEnvironment.Expand(argument3);
                            psi3.WindowStyle = this.config.RunInHiddenMode ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;

                            taskLogger.Info("start msi-uninstall process", string.Format("fileName='{0}' arguments='{1}'", psi3.FileName, psi3.Arguments));

                            int exitCode = 0;
                            using (Process process3 = Process.Start(psi3))
                            {
                                process3.WaitForExit();
                                exitCode = process3.ExitCode;
                            }

                            taskLogger.Info("msi-uninstall process completed successfuly", string.Format("exitCode='{0}'", exitCode));
                        }
                    }
                }

                taskLogger.Info("msi-install process completed successfuly", string.Format("exitCode='{0}'", result));
            }
            catch (Exception e)
            {
                // Any exception, for example Process.Start failing to find the program, is logged
                // with its message and mapped to a fixed error code.
                taskLogger.Error("msi-install process failed", e.Message);
                result = ExitCode.ERROR_WHILE_RUNNING_PROCESS;
            }
            return result;
        }

        /// <summary>
        /// Expands each value, roots relative ones at WorkDir, joins them with ';' and drops the
        /// trailing separator. An empty sequence gives an empty string. Example: a.msp and D:\b.msp
        /// with WorkDir C:\pkg give C:\pkg\a.msp;D:\b.msp.
        /// </summary>
        private static string ConvertToString(ILauncherEnvironment launcherEnvironment, IEnumerable<string> values)
        {
            StringBuilder stringBuilder = new StringBuilder();
            if (values.Count() > 0)
            {
                for (int i = 0; i < values.Count(); i++)
                {
                    string value = values.ElementAt(i);
                    string fileName = launcherEnvironment.Expand(value);
                    if (!Path.IsPathRooted(fileName))
                    {
                        fileName = Path.Combine(launcherEnvironment[LauncherEnvVarName.WorkDir], fileName);
                    }
                    stringBuilder.Append(fileName);
                    stringBuilder.Append(";");
                }
            }
            string text = stringBuilder.ToString();
            if (text.EndsWith(";"))
            {
                text = text.Substring(0, text.Length - 1);
            }
            return text;
        }
    }
}
