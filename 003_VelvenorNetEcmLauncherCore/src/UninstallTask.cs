/*
 * Runs a package uninstall as a resumable sequence of pre-run, uninstall and post-run processes.
 * The reached TaskStatus is recorded in the registry so a later run can skip finished steps. Exec
 * first reads the last action, status, exit code and local-copy flag, and accepts only an earlier
 * uninstall or an install that finished its run. It then checks conditions and locks disallowed
 * processes around the steps. Afterwards it writes the state back, optionally runs hardware
 * inventory and always writes the common log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class UninstallTask : AbstractTask
    {
        /// <summary>
        /// Supplies the conditions and the three processes; UninstallProcess is non-null by
        /// construction, while PreRunProcess and PostRunProcess may be null.
        /// </summary>
        private UninstallTaskInfo uninstallTaskInfo;

        public UninstallTask(TaskAction taskAction, string packageDirectory, LauncherAppConfig launcherAppConfig, MetadataInfo metadataInfo, UninstallTaskInfo uninstallTaskInfo, IRegistryHelper registryHelper, IApplicationExecutionHandler applicationExecutionHandler, IOpenProcessHandler openProcessHandler)
            : base(taskAction, packageDirectory, launcherAppConfig, metadataInfo, registryHelper, applicationExecutionHandler, openProcessHandler)
        {
            this.uninstallTaskInfo = uninstallTaskInfo;
        }

        /// <summary>
        /// taskStatus is the stage this run has reached and lastTaskStatus the stage recorded. A
        /// step runs only while taskStatus &gt;= lastTaskStatus. Example: a recorded RunCompleted
        /// skips pre-run (None) and uninstall (PreRunCompleted) and runs only post-run. Returns the
        /// exit code of the uninstall or of the failing step, or an ExitCode constant for setup
        /// failures.
        /// </summary>
        public override int Exec()
        {
            taskLogger.Info("start uninstall task");
            TaskAction lastTaskAction = TaskAction.Unknown;
            TaskStatus lastTaskStatus = TaskStatus.None;
            int lastExitCode = 0;
            bool createLocalCopy = false;
            TaskStatus taskStatus = TaskStatus.None;
            int errorExitCode = 0;
            // On a read failure nothing runs and ERROR_READING_DATA_FROM_REGISTRY is returned,
            // though hardware inventory and the common log still happen.
            bool success = this.registryManager.ReadRegistryValues(ref lastTaskAction, ref lastTaskStatus, ref lastExitCode, ref createLocalCopy);
            if (success)
            {
                // Accepted starting points are any earlier uninstall state, or an install at
                // RunCompleted or PostRunCompleted. Unknown, or an install stopped at None or
                // PreRunCompleted, is rejected as invalid restore information.
                success = (lastTaskAction == TaskAction.Uninstall || (lastTaskAction == TaskAction.Install && (lastTaskStatus == TaskStatus.RunCompleted || lastTaskStatus == TaskStatus.PostRunCompleted)));
                if (success)
                {
                    // A finished install starts a fresh uninstall, so the state is reset to
                    // Uninstall and None and every step will run.
                    if (lastTaskAction == TaskAction.Install && (lastTaskStatus == TaskStatus.RunCompleted || lastTaskStatus == TaskStatus.PostRunCompleted))
                    {
                        lastTaskAction = TaskAction.Uninstall;
                        lastTaskStatus = TaskStatus.None;
                    }
                    bool isOpenProcess = false;
                    // Names of processes that must not run. The query is lazy and is evaluated
                    // again at each lock, unlock or ManageProcesses call.
                    IEnumerable<string> blacklist = from x in this.uninstallTaskInfo.Conditions
                                                     where x.ConditionType == ConditionType.Process && !x.Allowed
                                                     select x.Resource;
                    // An uninstall already at PostRunCompleted skips the check. All steps are then
                    // skipped, the recorded exit code is returned, and only the local copy is
                    // deleted.
                    if (lastTaskAction == TaskAction.Uninstall && (lastTaskStatus != TaskStatus.PostRunCompleted))
                    {
                        IEnumerable<ConditionCheckResult> checkResults = base.CheckConditions(this.uninstallTaskInfo.Conditions);
                        // True when at least one disallowed process condition failed; it only
                        // decides whether openProcessHandler is called later.
                        isOpenProcess = ((from x in checkResults
                                  where x.Condition.ConditionType == ConditionType.Process && !x.Condition.Allowed && !x.Complied
                                  select x).Count() > 0);
                        // Every result must comply; an empty result counts as success.
                        success = (checkResults.Count() == 0 || checkResults.Where(x => x.Complied).Count() == checkResults.Count());
                    }
                    else
                    {
                        this.taskLogger.Info("checking conditions will be ignored, because the install process has already been performed successfully");
                    }
                    if (success)
                    {
                        // Uses the same test as the condition check, so a run already at
                        // PostRunCompleted neither locks nor unlocks.
                        bool isLockApplicationExecution = lastTaskAction == TaskAction.Uninstall && (lastTaskStatus != TaskStatus.PostRunCompleted);
                        if (isLockApplicationExecution)
                        {
                            this.applicationExecutionHandler.LockApplicationExecution(blacklist);
                        }
                        // The local copy is used only when the registry flag is set and the
                        // directory exists; otherwise the package directory is used, with a
                        // warning when the copy is missing.
                        string workDir = this.packageDirectory;
                        if (createLocalCopy)
                        {
                            string workingDirectory = GetWorkingDirectory(createLocalCopy);
                            if (Directory.Exists(workingDirectory))
                            {
                                workDir = workingDirectory;
                            }
                            else
                            {
                                taskLogger.Warn("local copy directory not found, use package directory as default", string.Format("localCopyDirectory='{0}' packageDirectory='{1}'", workingDirectory, packageDirectory));
                            }
                        }
                        // Sets WorkDir and the current directory together before any step, so
                        // relative paths resolve against the same directory.
                        launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.WorkDir, workDir);
                        Environment.CurrentDirectory = workDir;

                        if (taskStatus >= lastTaskStatus)
                        {
                            if (uninstallTaskInfo.PreRunProcess != null)
                            {
                                taskLogger.Info("exec pre-run process");
                                errorExitCode = uninstallTaskInfo.PreRunProcess.Exec(launcherEnvironment, taskLogger);
                                // Success uses the pre-run process's own success codes; with no
                                // pre-run process, success stays true.
                                success = uninstallTaskInfo.PreRunProcess.ValidateExitCode(errorExitCode, taskLogger);
                            }
                            else
                            {
                                taskLogger.Info("no pre-run process defined");
                            }
                        }
                        else
                        {
                            taskLogger.Info("pre-run process already processed, skip pre-run process");
                        }
                        if (success)
                        {
                            taskStatus = TaskStatus.PreRunCompleted;

                            if (taskStatus >= lastTaskStatus)
                            {
                                taskLogger.Info("exec uninstall process");

                                // Replaces the recorded exit code with the fresh one; when this
                                // step is skipped, the recorded code is kept and later returned.
                                lastExitCode = uninstallTaskInfo.UninstallProcess.Exec(launcherEnvironment, taskLogger);

                                success = uninstallTaskInfo.UninstallProcess.ValidateExitCode(lastExitCode, taskLogger);

                                // Records PreRunCompleted even if the uninstall fails, so a retry
                                // skips pre-run and runs the uninstall again.
                                lastTaskStatus = taskStatus;
                            }
                            else
                            {
                                taskLogger.Info("uninstall process already processed, skip uninstall process");
                            }

                            if (success)
                            {
                                taskStatus = TaskStatus.RunCompleted;

                                if (taskStatus >= lastTaskStatus)
                                {
                                    if (uninstallTaskInfo.PostRunProcess != null)
                                    {
                                        taskLogger.Info("exec post-run process");
                                        errorExitCode = uninstallTaskInfo.PostRunProcess.Exec(launcherEnvironment, taskLogger);
                                        success = uninstallTaskInfo.PostRunProcess.ValidateExitCode(errorExitCode, taskLogger);
                                    }
                                    else
                                    {
                                        taskLogger.Info("no post-run process defined");
                                    }
                                    // Records RunCompleted before the post-run result is known, so
                                    // a failed post-run is retried on its own next time.
                                    lastTaskStatus = taskStatus;
                                }
                                else
                                {
                                    taskLogger.Info("post-run process already processed, skip post-run process");
                                }

                                if (success)
                                {
                                    taskStatus = TaskStatus.PostRunCompleted;
                                    lastTaskStatus = taskStatus;
                                    // On full success the returned code is the uninstall exit
                                    // code, whether fresh or recorded.
                                    errorExitCode = lastExitCode;
                                    if (createLocalCopy)
                                    {
                                        string localCopyDirectory = GetWorkingDirectory(createLocalCopy);
                                        taskLogger.Info("delete local copy", string.Format("path='{0}'", localCopyDirectory));
                                        DeleteDirectory(localCopyDirectory);
                                        // Clearing the flag lets the registry write below record
                                        // that no local copy remains.
                                        createLocalCopy = false;
                                    }
                                    else
                                    {
                                        taskLogger.Info("option create local copy not defined, skip delete local copy");
                                    }
                                }
                                else
                                {
                                    taskLogger.Error("perform postRun process failed");
                                }
                            }
                            else
                            {
                                taskLogger.Error("perform uninstall process failed");
                                // Returns the failing uninstall code. A pre-run or post-run
                                // failure instead returns that step's code held in errorExitCode.
                                errorExitCode = lastExitCode;
                            }
                        }
                        else
                        {
                            taskLogger.Error("perform preRun process failed");
                        }
                        // Unlocks the same blacklist whichever step succeeded or failed.
                        if (isLockApplicationExecution)
                        {
                            this.applicationExecutionHandler.UnlockApplicationExecution(blacklist);
                        }
                    }
                    else
                    {
                        taskLogger.Error("check conditions failed");
                        // Condition failure returns a fixed code; if a disallowed process caused
                        // it, the handler gets the metadata and the blacklist.
                        errorExitCode = ExitCode.ERROR_WHILE_CHECKING_CONDITIONS;
                        if (isOpenProcess)
                        {
                            openProcessHandler.ManageProcesses(metadataInfo, blacklist);
                        }
                    }

                    // Runs for every path past the restore check, condition failure included, so
                    // even a reset Uninstall/None state is stored together with the success flag.
                    registryManager.WriteRegistryValues(success, createLocalCopy, lastTaskAction, lastTaskStatus, lastExitCode);
                }
                else
                {
                    // The error line names the rejected state, e.g. LastAction='Install'
                    // LastTaskStatus='PreRunCompleted'.
                    string args = string.Format("{0}='{1}' {2}='{3}'",
                        "LastAction", lastTaskAction,
                        "LastTaskStatus", lastTaskStatus);
                    taskLogger.Error("invalid restore informations", args);
                    errorExitCode = ExitCode.ERROR_INVALID_RESTORE_INFORMATIONS;
                }
            }
            else
            {
                taskLogger.Error("read data from registry failed");
                errorExitCode = ExitCode.ERROR_READING_DATA_FROM_REGISTRY;
            }
            // Hardware inventory follows every outcome, including registry and restore failures.
            if (launcherAppConfig.PerformHWInv)
            {
                taskLogger.Info("exec HW-Inv process");
                ExecHWInvCommand();
            }
            else
            {
                taskLogger.Info("perform HW-Inv not enabled");
            }

            // success is false on every failure path above, so the common log reflects the
            // outcome.
            WriteCommonLog(success);

            taskLogger.Info("end uninstall task", string.Format("exitCode='{0}'", errorExitCode));
            return errorExitCode;
        }
    }
}
