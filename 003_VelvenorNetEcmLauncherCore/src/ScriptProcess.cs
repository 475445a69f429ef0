/*
 * Runs a script file directly as the started program with expanded arguments, waits for it and
 * returns its exit code. The success exit codes are the union of the configured defaults and this
 * process's own list, and ListSuccessExitCodes hands them to the base class. Exceptions are logged
 * and become ExitCode.ERROR_WHILE_RUNNING_PROCESS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class ScriptProcess : AbstractProcess
    {
        private ScriptProcessConfig config;

        private string fileName;

        private string arguments;

        private IEnumerable<int> successExitCodes;

        /// <summary>
        /// config and fileName are required, while arguments is not checked.
        /// </summary>
        public ScriptProcess(ScriptProcessConfig config, string fileName, string arguments, IEnumerable<int> successExitCodes)
            : base(ProcessType.Script)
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
            // Union drops duplicates: config codes {0} and task codes {0, 3010} give {0, 3010}. A
            // null successExitCodes makes Union throw ArgumentNullException here.
            this.successExitCodes = config.SuccessExitCodes.Union(successExitCodes);
        }

        public override int Exec(ILauncherEnvironment launcherEnvironment, TaskLogger taskLogger)
        {
            int result = 0;
            try
            {
                // The expanded script path itself is started, rooted at WorkDir when relative.
                string filePath = launcherEnvironment.Expand(fileName);
                if (!Path.IsPathRooted(filePath))
                {
                    filePath = Path.Combine(launcherEnvironment[LauncherEnvVarName.WorkDir], filePath);
                }
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = filePath;
                psi.Arguments = launcherEnvironment.Expand(this.arguments);
                psi.WindowStyle = this.config.RunInHiddenMode ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;

                taskLogger.Info("start script process", string.Format("fileName='{0}' arguments='{1}'", psi.FileName, psi.Arguments));
                using (Process process = Process.Start(psi))
                {
                    process.WaitForExit();
                    result = process.ExitCode;
                }

                // Logged for any exit code; validation against the success codes is left to the
                // caller.
                taskLogger.Info("script process completed successfully", string.Format("exitCode='{0}'", result));
            }
            catch (Exception e)
            {
                taskLogger.Error("script process failed", e.Message);
                result = ExitCode.ERROR_WHILE_RUNNING_PROCESS;
            }
            return result;
        }

        /// <summary>
        /// Supplies the merged success codes to AbstractProcess.
        /// </summary>
        protected override IEnumerable<int> ListSuccessExitCodes()
        {
            return this.successExitCodes;
        }
    }
}
