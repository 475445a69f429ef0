/*
 * Base for launcher tasks: the constructor validates its inputs, fixes a start stamp, and builds
 * the task logger, a registry manager and a launcher environment filled with variables that
 * describe the package and this run. A subclass then implements Exec with the protected helpers.
 * Those helpers check process conditions against the running processes, choose the working
 * directory, delete a directory tree, append one summary line to a shared launcher log and run a
 * hardware-inventory command. The start stamp and the metadata's string form recur in log file
 * names, the local copy folder and the summary line, which ties them to one run.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Represents the abstract base task.
    /// </summary>
    public abstract class AbstractTask
    {
        #region Protected Fields

        /// <summary>
        /// The task action.
        /// </summary>
        protected TaskAction taskAction;

        /// <summary>
        /// The date/time of starting the task.
        /// </summary>
        protected string dateTimeStart;

        /// <summary>
        /// The task logger.
        /// </summary>
        protected TaskLogger taskLogger;

        /// <summary>
        /// The launcher environment.
        /// </summary>
        protected ILauncherEnvironment launcherEnvironment;

        /// <summary>
        /// The package directory.
        /// </summary>
        protected string packageDirectory;

        /// <summary>
        /// The launcher application config.
        /// </summary>
        protected LauncherAppConfig launcherAppConfig;

        /// <summary>
        /// The package information.
        /// </summary>
        protected MetadataInfo metadataInfo;

        /// <summary>
        /// The registry manager.
        /// </summary>
        protected IRegistryManager registryManager;

        /// <summary>
        /// The application execution handler.
        /// </summary>
        protected IApplicationExecutionHandler applicationExecutionHandler;

        /// <summary>
        /// The open process handler.
        /// </summary>
        protected IOpenProcessHandler openProcessHandler;
        #endregion

        /// <summary>
        /// Executes the current task.
        /// </summary>
        /// <returns></returns>
        public abstract int Exec();

        #region Constructors

        /// <summary>
        /// Rejects an empty or null packageDirectory with ArgumentException, and a null config,
        /// metadata or handler with ArgumentNullException, before anything is created.
        /// </summary>
        public AbstractTask(TaskAction taskAction, string packageDirectory,
            LauncherAppConfig launcherAppConfig, MetadataInfo metadataInfo, IRegistryHelper registryHelper,
            IApplicationExecutionHandler applicationExecutionHandler, IOpenProcessHandler openProcessHandler)
        {
            if (string.IsNullOrEmpty(packageDirectory))
            {
                throw new ArgumentException("packageDirectory is null or empty");
            }
            if (launcherAppConfig == null)
            {
                throw new ArgumentNullException("launcherAppConfig");
            }
            if (metadataInfo == null)
            {
                throw new ArgumentNullException("metadataInfo");
            }
            if (applicationExecutionHandler == null)
            {
                throw new ArgumentNullException("applicationExecutionHandler");
            }
            if (openProcessHandler == null)
            {
                throw new ArgumentNullException("openProcessHandler");
            }

            this.taskAction = taskAction;
            // Taken once, so every log name and environment variable built from it in this task
            // carries the same stamp; the yyyyMMdd-HHmmss form sorts by time as plain text.
            this.dateTimeStart = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            this.packageDirectory = packageDirectory;
            this.launcherAppConfig = launcherAppConfig;
            this.metadataInfo = metadataInfo;
            this.applicationExecutionHandler = applicationExecutionHandler;
            this.openProcessHandler = openProcessHandler;

            // Must follow the field assignments above, because OnGetLogFileName reads
            // metadataInfo, dateTimeStart, taskAction and launcherAppConfig; the empty args give
            // the plain name without a suffix.
            string logFileName = OnGetLogFileName(LauncherEnvFuncName.GetLogFileName, string.Empty);
            this.taskLogger = new TaskLogger(logFileName);
            this.registryManager = new RegistryManager(registryHelper,
                metadataInfo,
                launcherAppConfig.PathRegistry,
                taskAction,
                dateTimeStart,
                taskLogger);

            // initialize launcher environment:
            this.launcherEnvironment = new LauncherEnvironment();
            // Registers OnGetLogFileName as the environment's function handler, so the environment
            // gets log file names and new GUIDs from the same logic the constructor uses.
            this.launcherEnvironment.OnFunc += new FuncEventHandler(OnGetLogFileName);

            // Publishes the configured paths, then the action and start stamp, then the package
            // metadata, as named variables of the launcher environment.
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.LogDir, launcherAppConfig.PathLog);
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.LocalCopyDir, launcherAppConfig.PathLocalCopy);
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.PackageDir, packageDirectory);

            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.TaskAction, taskAction.ToString());
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.TaskStart, dateTimeStart);

            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.Manufacturer, metadataInfo.Manufacturer);
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.ProductName, metadataInfo.ProductName);
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.Version, metadataInfo.Version);
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.PackageVersion, metadataInfo.PackageVersion);
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.ConfigurationName, metadataInfo.ConfigurationName);
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.InstallationType, metadataInfo.InstallationType.ToString());
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.Language, metadataInfo.Language);
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.Architecture, metadataInfo.Architecture);
            // ProductKey holds the metadata's string form, the same value that prefixes log file
            // names and names the local copy folder.
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.ProductKey, metadataInfo.ToString());

            // The quoted argument is trimmed to the suffix Custom, which gives
            // <key>_<stamp>_<action>_Custom.log in the log directory, published as
            // LogFileNameCustom.
            string logFileNameCustom = OnGetLogFileName(LauncherEnvFuncName.GetLogFileName, "'Custom'");
            this.launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.LogFileNameCustom, logFileNameCustom);

            return;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Serves both the constructor and the environment's OnFunc event. GetLogFileName builds a
        /// path in PathLog from the metadata string, start stamp and action, CreateGUID returns a
        /// fresh GUID, and any other function yields an empty string.
        /// </summary>
        private string OnGetLogFileName(LauncherEnvFuncName funcName, string args)
        {
            switch (funcName)
            {
                case LauncherEnvFuncName.GetLogFileName:
                    // Only single quotes at either end are removed, so "'Custom'" becomes Custom
                    // and adds a fourth name part, while an empty or "''" argument falls through
                    // to the three-part name.
                    string subFix = args.Trim(new char[] { '\'' });
                    if (!string.IsNullOrEmpty(subFix))
                    {
                        string fileNameCustom = string.Format("{0}_{1}_{2}_{3}.log", metadataInfo.ToString(), dateTimeStart, taskAction.ToString(), subFix);
                        return Path.Combine(launcherAppConfig.PathLog, fileNameCustom);
                    }
                    else
                    {
                        string fileName = string.Format("{0}_{1}_{2}.log", metadataInfo.ToString(), dateTimeStart, taskAction.ToString());
                        return Path.Combine(launcherAppConfig.PathLog, fileName);
                    }
                case LauncherEnvFuncName.CreateGUID:
                    return Guid.NewGuid().ToString();
                default:
                    return string.Empty;
            };
        }

        /// <summary>
        /// Only Process conditions are evaluated; each outcome is logged as Info when the condition
        /// holds and as Error when it doesn't, and the return value says whether it holds.
        /// </summary>
        private bool CheckCondition(Condition condition)
        {
            switch (condition.ConditionType)
            {
                case ConditionType.Process:
                    // Strips folder and extension because Process.ProcessName carries neither, so
                    // a resource like tool.exe matches a running process named tool, ignoring
                    // case.
                    string processName = Path.GetFileNameWithoutExtension(condition.Resource);
                    // GetProcesses runs once here; the Where filter is lazy, so each Count() below
                    // re-filters that same snapshot rather than taking a new one.
                    IEnumerable<Process> processes =
                        Process.GetProcesses().Where(x => x.ProcessName.Equals(processName,
                            StringComparison.CurrentCultureIgnoreCase));
                    if (condition.Allowed)
                    {
                        if (processes.Count() > 0)
                        {
                            this.taskLogger.Info("check condition completed successfully",
                                string.Format("resource='{0}' allowed='{1}'", condition.Resource, condition.Allowed));
                        }
                        else
                        {
                            this.taskLogger.Error("check condition failed",
                                string.Format("resource='{0}' allowed='{1}'", condition.Resource, condition.Allowed));
                        }
                    }
                    else
                    {
                        if (processes.Count() > 0)
                        {
                            this.taskLogger.Error("check condition failed",
                                string.Format("resource='{0}' allowed='{1}'", condition.Resource, condition.Allowed));
                        }
                        else
                        {
                            this.taskLogger.Info("check condition completed successfully",
                                string.Format("resource='{0}' allowed='{1}'", condition.Resource, condition.Allowed));
                        }
                    }
                    // Allowed means the process must be running (at least one match); not allowed
                    // means it must be absent (zero matches).
                    return condition.Allowed == false && processes.Count() == 0 ||
                           condition.Allowed == true && processes.Count() > 0;
                // Any other condition type is logged and counted as not complied.
                default:
                    this.taskLogger.Error("unknown conditionType found", condition.ConditionType.ToString());
                    return false;
            }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Evaluates every condition in order, even after one fails, and returns one result per
        /// condition; an empty input logs a note and returns an empty list, which InstallTask
        /// treats as passing.
        /// </summary>
        protected IEnumerable<ConditionCheckResult> CheckConditions(IEnumerable<Condition> conditions)
        {
            var results = new List<ConditionCheckResult>();

            if (conditions.Count() > 0)
            {
                this.taskLogger.Info("check conditions");
                foreach (var condition in conditions)
                {
                    var result = new ConditionCheckResult()
                    {
                        Condition = condition,
                        Complied = this.CheckCondition(condition)
                    };
                    results.Add(result);
                }
            }
            else
            {
                this.taskLogger.Info("no conditions defined");
            }

            return results;
        }

        /// <summary>
        /// With a local copy, the work happens in PathLocalCopy under a folder named by the
        /// metadata string; otherwise it happens directly in the package directory.
        /// </summary>
        protected string GetWorkingDirectory(bool createLocalCopy)
        {
            if (createLocalCopy)
            {
                return Path.Combine(launcherAppConfig.PathLocalCopy, metadataInfo.ToString());
            }
            else
            {
                return packageDirectory;
            }
        }

        /// <summary>
        /// Subdirectories are handled first, each removing itself through its own call, so by the
        /// final Delete only this directory's files remain.
        /// </summary>
        private static void DeleteDirectoryRecursive(string path)
        {
            DirectoryInfo di = new DirectoryInfo(path);

            // Remove attributes of existing 'read-only' files and directories:
            di.Attributes = FileAttributes.Normal;

            foreach (DirectoryInfo diSubDir in di.GetDirectories())
            {
                DeleteDirectoryRecursive(diSubDir.FullName);
            }
            // Read-only files would make the recursive Delete fail, so the flag is cleared on
            // every file first.
            foreach (FileInfo fiFile in di.GetFiles())
            {
                fiFile.IsReadOnly = false;
            }

            string currentDir = Directory.GetCurrentDirectory();
            // If the process's current directory is the one being removed, it moves to the parent
            // first, so the deleted directory is not the working directory.
            if (di.FullName.Equals(currentDir, StringComparison.InvariantCultureIgnoreCase))
            {
                Environment.CurrentDirectory = di.Parent.FullName;
            }

            di.Delete(true);
        }

        /// <summary>
        /// A missing path is a no-op. A failure is logged as an error and not rethrown, so callers
        /// carry on and may meet leftover files.
        /// </summary>
        protected void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                return;
            }

            try
            {
                DeleteDirectoryRecursive(path);
            }
            catch (Exception ex)
            {
                this.taskLogger.Error("delete directory failed", ex.Message);
            }
        }

        /// <summary>
        /// Appends one '; '-separated line to _Launcher.log in the log directory: stamp, metadata
        /// fields, action and Success or Error, plus the logger's last message on error.
        /// </summary>
        protected void WriteCommonLog(bool success)
        {
            string sep = "; ";
            StringBuilder sb = new StringBuilder();
            sb.Append(dateTimeStart);
            sb.Append(sep);
            sb.Append(metadataInfo.Manufacturer);
            sb.Append(sep);
            sb.Append(metadataInfo.ProductName);
            sb.Append(sep);
            sb.Append(metadataInfo.Version);
            sb.Append(sep);
            sb.Append(metadataInfo.PackageVersion);
            sb.Append(sep);
            sb.Append(metadataInfo.ConfigurationName);
            sb.Append(sep);
            sb.Append(metadataInfo.InstallationType);
            sb.Append(sep);
            sb.Append(metadataInfo.Language);
            sb.Append(sep);
            sb.Append(metadataInfo.Architecture);
            sb.Append(sep);
            sb.Append(taskAction);
            sb.Append(sep);
            sb.Append(success ? "Success" : "Error");
            if (!success)
            {
                sb.Append(sep);
                // With a previous text the detail reads "last (previous)", so last A and previous
                // B give "A (B)"; without one it is the last text alone.
                string msg = !string.IsNullOrEmpty(taskLogger.PreviousText)
                    ? string.Format("{0} ({1})", taskLogger.LastText, taskLogger.PreviousText)
                    : taskLogger.LastText;
                sb.Append(msg);
            }

            string logFileName = Path.Combine(launcherAppConfig.PathLog, "_Launcher.log");
            try
            {
                // Append mode adds to the file and creates it when absent; the using block closes
                // it after the line.
                using (TextWriter tw = new StreamWriter(logFileName, true))
                {
                    string line = sb.ToString();
                    tw.WriteLine(line);
                }
            }
            catch (Exception ex)
            {
                // A failed write is only warned about; the task's outcome and exit code are
                // unaffected.
                this.taskLogger.Warn("write log failed", ex.Message);
            }
        }

        /// <summary>
        /// Runs wmic.exe with fixed arguments, hidden and without the shell, and waits for it. The
        /// exit code is only logged, and any exception is logged as an error instead of
        /// propagating, so the task result does not depend on it.
        /// </summary>
        protected void ExecHWInvCommand()
        {
            int exitCode = 0;

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo("wmic.exe",
                    "/namespace:\\\\root\\ccm path sms_client CALL TriggerSchedule \"{00000000-0000-0000-0000-000000000001}\" /NOINTERACTIVE");
                psi.RedirectStandardOutput = true;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                this.taskLogger.Info("start HW-Inv process",
                    string.Format("fileName='{0}' arguments='{1}'", psi.FileName, psi.Arguments));
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                }

                this.taskLogger.Info("HW-Inv process completed successfully",
                    string.Format("exitCode='{0}'", exitCode));
            }
            catch (Exception ex)
            {
                this.taskLogger.Error("HW-Inv process failed", ex.Message);
            }
        }

        #endregion
    }
}
