/*
 * Runs a command line through the configured program with a /c prefix after the launcher
 * environment expands its variables, and reports the exit code; the accepted exit codes are the
 * config's list joined with the package's own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velvenor.NetEcm.Launcher.Core;
using System.Diagnostics;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Represents the process type "CMD".
    /// </summary>
    public class CmdProcess : AbstractProcess
    {
        #region Private Fields
        private CmdProcessConfig config;

        private string command;

        private IEnumerable<int> successExitCodes;
        #endregion

        #region Constructors
        public CmdProcess(CmdProcessConfig config, string command, IEnumerable<int> successExitCodes) : base(ProcessType.Command)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            if(string.IsNullOrEmpty(command))
            {
                throw new ArgumentException("command is null or empty");
            }

            this.config = config;
            this.command = command;
            // Union drops duplicates, so config codes {0, 1} and package codes {1, 5} give {0, 1,
            // 5}. It is lazy, so the two lists are combined each time the result is enumerated.
            this.successExitCodes = config.SuccessExitCodes.Union(successExitCodes);
        }
        #endregion

        #region AbstractProcess
        public override int Exec(ILauncherEnvironment launcherEnvironment, TaskLogger taskLogger)
        {
            int exitCode = 0;
            try
            {
                string args = launcherEnvironment.Expand(this.command);
                ProcessStartInfo psi = new ProcessStartInfo(config.Program, "/c " + args);
                // Without hidden mode the defaults stay, including shell execution, so nothing is
                // redirected.
                if (config.RunInHiddenMode)
                {
                    // Redirecting output requires UseShellExecute=false. The output is read and
                    // dropped below, so a child that writes a lot can't fill the pipe and block.
                    psi.RedirectStandardOutput = true;
                    psi.UseShellExecute = false;
                    psi.CreateNoWindow = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                }

                taskLogger.Info("start command process",
                    String.Format("fileName='{0}' arguments='{1}'", psi.FileName, psi.Arguments));
                using (Process p = Process.Start(psi))
                {
                    if (psi.RedirectStandardOutput)
                    {
                        p.BeginOutputReadLine();
                    }
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                }

                taskLogger.Info("command process completed successfully",
                    string.Format("exitCode='{0}'", exitCode));
            }
            catch (Exception ex)
            {
                // A failure to start or wait for the process is logged and mapped to
                // ERROR_WHILE_RUNNING_PROCESS (99908) instead of propagating.
                taskLogger.Error("command process failed", ex.Message);
                exitCode = ExitCode.ERROR_WHILE_RUNNING_PROCESS;
            }

            // On success this is the child's own exit code; InstallTask judges it against the
            // success list with ValidateExitCode.
            return exitCode;
        }

        /// <summary>
        /// Gives the base class the merged list built in the constructor.
        /// </summary>
        protected override IEnumerable<int> ListSuccessExitCodes()
        {
            return this.successExitCodes;
        }
        #endregion
    }
}
