/*
 * Maps a ProcessType and TaskAction to a concrete AbstractProcess and hands it the matching
 * per-type configuration from LauncherAppConfig. MSI supports install and uninstall, MSP supports
 * only install, and the script, command, PowerShell and VBS types ignore the task action.
 * Unsupported combinations and unknown types are logged through log4net and return null, so
 * callers must check for null.
 */
using log4net;
using System.Collections.Generic;
using System.Reflection;

namespace Velvenor.NetEcm.Launcher.Core
{
    public static class ProcessFactory
    {
        /// <summary>
        /// One log4net logger for the class, named after its declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// arguments, transforms and patches default to null, and each type takes only some inputs.
        /// Command gets no fileName, MSP gets only patches and the UI level, and only the MSI
        /// classes receive transforms.
        /// </summary>
        public static AbstractProcess Create(LauncherAppConfig launcherAppConfig, ProcessType processType, TaskAction taskAction, string fileName, IEnumerable<int> successExitCodes, UserInterfaceLevel userInterfaceLevel, string arguments = null, IEnumerable<string> transforms = null, IEnumerable<string> patches = null)
        {
            switch (processType)
            {
                case ProcessType.Msi:
                    if (taskAction == TaskAction.Install)
                    {
                        return new MsiInstallProcess(launcherAppConfig.MsiProcessConfig, successExitCodes, fileName, arguments, transforms, patches, userInterfaceLevel);
                    }
                    if (taskAction == TaskAction.Uninstall)
                    {
                        return new MsiUninstallProcess(launcherAppConfig.MsiProcessConfig, successExitCodes, fileName, arguments, transforms, patches, userInterfaceLevel);
                    }
                    // An unsupported action is logged and returns null rather than throwing,
                    // unlike TaskFactory.
                    log.ErrorFormat("Invalid taskAction '{0}' for processType '{1}'", taskAction, processType);
                    return null;
                case ProcessType.Msp:
                    if (taskAction == TaskAction.Install)
                    {
                        // MSP reuses MsiProcessConfig, so patches start through the same
                        // configured MSI program.
                        return new MspProcess(launcherAppConfig.MsiProcessConfig, successExitCodes, patches, userInterfaceLevel);
                    }
                    log.ErrorFormat("Invalid taskAction '{0}' for processType '{1}'", taskAction, processType);
                    return null;
                case ProcessType.Script:
                    return new ScriptProcess(launcherAppConfig.ScriptProcessConfig, fileName, arguments, successExitCodes);
                case ProcessType.Command:
                    return new CmdProcess(launcherAppConfig.CmdProcessConfig, arguments, successExitCodes);
                case ProcessType.PowerShell:
                    return new PowerShellProcess(launcherAppConfig.PowerShellProcessConfig, fileName, arguments, successExitCodes);
                case ProcessType.Vbs:
                    return new VbsProcess(launcherAppConfig.VbsProcessConfig, fileName, arguments, successExitCodes);
                default:
                    log.ErrorFormat("Unknwon processType '{0}'", processType);
                    return null;
            }
        }
    }
}
