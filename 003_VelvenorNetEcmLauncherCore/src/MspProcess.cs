/*
 * Applies one or more patch files with the installer program from MsiProcessConfig. The patch
 * paths are expanded and joined into one /update argument, then the process is started and waited
 * on. Its exit code is returned for ValidateExitCode to check against the merged success codes.
 * Exceptions during start are turned into ExitCode.ERROR_WHILE_RUNNING_PROCESS rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class MspProcess : AbstractProcess
    {
        private MsiProcessConfig config;
        private IEnumerable<int> successExitCodes;
        private IEnumerable<string> patches;
        private UserInterfaceLevel userInterfaceLevel;

        public MspProcess(MsiProcessConfig config, IEnumerable<int> successExitCodes, IEnumerable<string> patches, UserInterfaceLevel userInterfaceLevel)
            : base(ProcessType.Msp)
        {
            if (config == null)
            {
                throw new ArgumentNullException(@"config");
            }

            if (patches == null)
            {
                throw new ArgumentNullException("patches");
            }

            this.config = config;

            this.patches = patches;
            // Config codes come first and duplicates are dropped; a null successExitCodes makes
            // Union throw ArgumentNullException.
            this.successExitCodes = config.SuccessExitCodes.Union(successExitCodes);

            this.userInterfaceLevel = userInterfaceLevel;
        }

        protected override IEnumerable<int> ListSuccessExitCodes()
        {
            return successExitCodes;
        }

        /// <summary>
        /// Expands each path, roots relative ones under WorkDir and joins them with semicolons. For
        /// example, {"a.msp", "C:\p\b.msp"} with WorkDir "D:\w" gives "D:\w\a.msp;C:\p\b.msp". An
        /// empty list gives an empty string.
        /// </summary>
        private static string ConvertToString(ILauncherEnvironment launcherEnvironment, IEnumerable<string> values)
        {
            StringBuilder ret = new StringBuilder();

            if (values.Count() > 0)
            {
                for (int i = 0; i < values.Count(); i++)
                {
                    string filePath = values.ElementAt(i);
                    filePath = launcherEnvironment.Expand(filePath);
                    if (!Path.IsPathRooted(filePath))
                    {
                        filePath = Path.Combine(launcherEnvironment[LauncherEnvVarName.WorkDir], filePath);
                    }

                    ret.Append(filePath);
                    ret.Append(@";");
                }
            }

            // Every entry is followed by a semicolon, so the last one is cut off here.
            string text = ret.ToString();
            if (text.EndsWith(@";"))
            {
                text = text.Substring(0, text.Length - 1);
            }

            return text;
        }

        public override int Exec(ILauncherEnvironment launcherEnvironment, TaskLogger taskLogger)
        {
            int ret = 0;

            try
            {
                string argumentPatches = ConvertToString(launcherEnvironment, patches);

                // The format slots are filled out of order: {0} is the patch list, {2} the user
                // interface switch and {1} the log path expression. That expression is a literal
                // until the whole string goes through Expand below.
                string arguments = string.Format("/update \"{0}\" {2} /l*v \"{1}\" /norestart", argumentPatches,
                    @"${GetLogFileName('MSP')}", UserInterfaceLevelFormatter.ToString(userInterfaceLevel));

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = config.Program;
                psi.Arguments = launcherEnvironment.Expand(arguments);
                psi.WindowStyle = config.RunInHiddenMode ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal;

                taskLogger.Info("start apply updates",
                    string.Format("fileName='{0}' arguments='{1}'", psi.FileName, psi.Arguments));

                // WaitForExit has no timeout, so Exec returns only after the installer ends.
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    ret = p.ExitCode;
                }

                // This is logged for any exit code, failures included; Exec does not compare it
                // with the success list.
                taskLogger.Info("apply updates completed successfully", string.Format("exitCode='{0}'", ret));
            }
            catch (Exception ex)
            {
                taskLogger.Error("apply updates failed", ex.Message);
                // Any exception, such as a program file that cannot be started, is reduced to its
                // message in the log and to this fixed return code.
                ret = ExitCode.ERROR_WHILE_RUNNING_PROCESS;
            }

            return ret;
        }
    }
}
