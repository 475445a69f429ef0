/*
 * Installs a package as a resumable sequence. Restore state read from the registry decides where
 * to pick up, conditions on running processes gate a fresh start, and application execution is
 * locked around the work. An optional local copy becomes the working directory, and the pre-run,
 * install and post-run processes run in that order, each skipped when the stored status shows it
 * already done. The resulting action, status and install exit code are written back to the
 * registry, so a failed run can resume at the failed stage. Afterwards an optional hardware
 * inventory runs and a summary line goes to the shared launcher log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Represents the install task.
    /// </summary>
    public class InstallTask : AbstractTask
    {
        #region Private Fields
        private InstallTaskInfo installTaskInfo;
        #endregion

        #region Constructors
        public InstallTask(TaskAction taskAction, string packageDirectory,
            LauncherAppConfig launcherAppConfig, MetadataInfo metadataInfo, InstallTaskInfo installTaskInfo, IRegistryHelper registryHelper,
            IApplicationExecutionHandler applicationExecutionHandler, IOpenProcessHandler openProcessHandler)
            : base(taskAction, packageDirectory, launcherAppConfig, metadataInfo, registryHelper,
                applicationExecutionHandler, openProcessHandler)
        {
            if (installTaskInfo == null)
            {
                throw new ArgumentNullException("installTaskInfo");
            }

            this.installTaskInfo = installTaskInfo;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Copies files before subfolders, recreating the tree under destDir; File.Copy without
        /// overwrite throws when a target file already exists.
        /// </summary>
        private static void CopyDirectoryRecursive(string sourceDir, string destDir)
        {
            Directory.CreateDirectory(destDir);

            // Copy all the files
            foreach (string sourceFile in Directory.GetFiles(sourceDir))
            {
                string file = Path.GetFileName(sourceFile);
                string destFile = Path.Combine(destDir, file);
                File.Copy(sourceFile, destFile);
            }
            foreach (string sourceSubDir in Directory.GetDirectories(sourceDir))
            {
                string subDir = Path.GetFileName(sourceSubDir);
                string destSubDir = Path.Combine(destDir, subDir);
                CopyDirectoryRecursive(sourceSubDir, destSubDir);
            }
        }

        /// <summary>
        /// Turns any copy exception into a logged error and false, leaving whatever was already
        /// copied in place.
        /// </summary>
        private bool CopyDirectory(string sourceDir, string destDir)
        {
            try
            {
                CopyDirectoryRecursive(sourceDir, destDir);
                return true;
            }
            catch (Exception ex)
            {
                taskLogger.Error("copy directory failed", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Clears the destination first so the copy starts empty; if that delete failed and left
        /// files, the non-overwriting copy throws and this returns false. Without the option it
        /// succeeds without touching anything.
        /// </summary>
        private bool CreateLocalCopy(string sourceDir, string destDir)
        {
            if (installTaskInfo.CreateLocalCopy)
            {
                taskLogger.Info("create local copy", string.Format("source='{0}' dest='{1}'", sourceDir, destDir));

                DeleteDirectory(destDir);
                return this.CopyDirectory(sourceDir, destDir);
            }
            else
            {
                taskLogger.Info("option 'createLocalCopy' not defined, skip create local copy");
                return true;
            }
        }
        #endregion

        #region AbstractTask
        /// <summary>
        /// Returns the install process's exit code when every stage succeeds or when the install
        /// itself fails. It returns the failing pre- or post-run process's code when one of those
        /// fails, or a launcher error code from ExitCode otherwise.
        /// </summary>
        public override int Exec()
        {
            taskLogger.Info("Start install task");

            // These defaults are passed by ref, so ReadRegistryValues can overwrite them with the
            // stored action, status and install exit code.
            TaskAction lastAction = TaskAction.Install;
            TaskStatus lastTaskStatus = TaskStatus.None;
            int lastInstallExitCode = 0;

            // currTaskStatus tracks the stage reached in this run; errorExitCode is the value
            // finally returned.
            TaskStatus currTaskStatus = TaskStatus.None;
            int errorExitCode = 0;

            // read restore informations from registry:
            bool success = registryManager.ReadRegistryValues(
                ref lastAction, ref lastTaskStatus, ref lastInstallExitCode);
            if (success)
            {
                // validate restore informations:
                success = lastAction == TaskAction.Install ||
                          lastAction == TaskAction.Uninstall &&
                            (lastTaskStatus == TaskStatus.PostRunCompleted || lastTaskStatus == TaskStatus.RunCompleted);
                // Install with any stored status is resumable; Uninstall passes only after its run
                // or post-run finished. Any other pair, such as Uninstall with status None, is
                // rejected and the registry is left unwritten.
                if (success)
                {
                    // A finished uninstall restarts as a fresh install from status None.
                    if (lastAction == TaskAction.Uninstall)
                    {
                        if (lastTaskStatus == TaskStatus.PostRunCompleted ||
                            lastTaskStatus == TaskStatus.RunCompleted)
                        {
                            // start installation:
                            lastAction = TaskAction.Install;
                            lastTaskStatus = TaskStatus.None;
                        }
                    }

                    // check conditions:
                    bool isOpenProcess = false;
                    // Resources of disallowed process conditions form the blacklist handed to the
                    // lock, unlock and open-process handlers.
                    IEnumerable<string> blacklist = installTaskInfo.Conditions
                        .Where(x => x.ConditionType == ConditionType.Process && !x.Allowed)
                        .Select(x => x.Resource);
                    // Conditions are checked only when the install isn't fully done; after a
                    // completed post-run they are skipped, as are the lock and the local copy.
                    if (lastAction == TaskAction.Install && lastTaskStatus != TaskStatus.PostRunCompleted)
                    {
                        IEnumerable<ConditionCheckResult> checkResults = this.CheckConditions(installTaskInfo.Conditions);
                        // isOpenProcess is true when a process that must not run is running.
                        isOpenProcess = checkResults.Where(
                            x => x.Condition.ConditionType == ConditionType.Process && !x.Condition.Allowed && !x.Complied).Count() > 0;
                        // Every result must have complied; with no conditions this holds
                        // trivially.
                        success = checkResults.Count() == 0 ||
                            checkResults.Where(x => x.Complied).Count() == checkResults.Count();
                    }
                    else
                    {
                        this.taskLogger.Info("checking conditions will be ignored, because the install process has already been performed successfully");
                    }

                    if (success)
                    {
                        // lock application execution:
                        bool isLockApplicationExecution = lastAction == TaskAction.Install && lastTaskStatus != TaskStatus.PostRunCompleted;
                        // Held from here until the unlock after the stages, on both the success
                        // and failure paths of this block.
                        if (isLockApplicationExecution)
                        {
                            applicationExecutionHandler.LockApplicationExecution(blacklist);
                        }

                        // get working directory:
                        string workDir = GetWorkingDirectory(installTaskInfo.CreateLocalCopy);
                        launcherEnvironment.SetEnvironmentVariable(LauncherEnvVarName.WorkDir, workDir);

                        // create local copy:
                        if (lastAction == TaskAction.Install && lastTaskStatus != TaskStatus.PostRunCompleted)
                        {
                            // When resuming an unfinished install, the copy is rebuilt; only a
                            // completed post-run keeps the existing working directory as it is.
                            success = CreateLocalCopy(packageDirectory, workDir);
                        }
                        if (success)
                        {
                            // change current directory to local copy dir if option 'createLocalCopy=true':
                            Environment.CurrentDirectory = workDir;

                            //
                            // processing pre-run:
                            //
                            if (currTaskStatus >= lastTaskStatus)
                            {
                                // The stage checks rely on TaskStatus values rising in stage order
                                // (None, PreRunCompleted, RunCompleted, PostRunCompleted). Given
                                // that order, the pre-run is reached only when the stored status
                                // is None, and a null PreRunProcess simply passes.
                                if (installTaskInfo.PreRunProcess != null)
                                {
                                    taskLogger.Info("exec pre-run process");
                                    // The pre-run's exit code stays the return value only if the
                                    // pre-run fails.
                                    errorExitCode = installTaskInfo.PreRunProcess.Exec(launcherEnvironment, taskLogger);
                                    success = installTaskInfo.PreRunProcess.ValidateExitCode(errorExitCode, taskLogger);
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
                                currTaskStatus = TaskStatus.PreRunCompleted;

                                //
                                // processing install:
                                //
                                if (currTaskStatus >= lastTaskStatus)
                                {
                                    // Example: a previous run that failed in the install stored
                                    // PreRunCompleted, so now the pre-run is skipped and the
                                    // install runs again.
                                    taskLogger.Info("exec install process");
                                    // Replaces the stored install exit code; when the install
                                    // stage is skipped, the value read from the registry stands
                                    // and is returned on success.
                                    lastInstallExitCode = installTaskInfo.InstallProcess.Exec(launcherEnvironment, taskLogger);
                                    success = installTaskInfo.InstallProcess.ValidateExitCode(lastInstallExitCode, taskLogger);
                                    // Recorded as PreRunCompleted even if the install failed, so
                                    // the next run repeats the install but not the pre-run.
                                    lastTaskStatus = currTaskStatus;
                                }
                                else
                                {
                                    taskLogger.Info("install process already processed, skip install process");
                                }

                                if (success)
                                {
                                    currTaskStatus = TaskStatus.RunCompleted;

                                    //
                                    // processing post-run:
                                    //
                                    if (currTaskStatus >= lastTaskStatus)
                                    {
                                        // Reached when the stored status is at most RunCompleted,
                                        // so a run that failed in the post-run resumes here with
                                        // pre-run and install skipped.
                                        if (installTaskInfo.PostRunProcess != null)
                                        {
                                            taskLogger.Info("exec post-run process");
                                            errorExitCode = installTaskInfo.PostRunProcess.Exec(launcherEnvironment, taskLogger);
                                            success = installTaskInfo.PostRunProcess.ValidateExitCode(errorExitCode, taskLogger);
                                        }
                                        else
                                        {
                                            taskLogger.Info("no post-run process defined");
                                        }
                                        // Set to RunCompleted whether or not the post-run
                                        // succeeded, so a failed post-run is the only stage
                                        // retried next time.
                                        lastTaskStatus = currTaskStatus;
                                    }
                                    else
                                    {
                                        taskLogger.Info("post-run process already processed, skip post-run process");
                                    }

                                    if (success)
                                    {
                                        currTaskStatus = TaskStatus.PostRunCompleted;
                                        lastTaskStatus = currTaskStatus;
                                        // On success the install's exit code replaces any pre- or
                                        // post-run exit code.
                                        errorExitCode = lastInstallExitCode;
                                    }
                                    else
                                    {
                                        this.taskLogger.Error("exec post-run processs failed");
                                    }
                                }
                                else
                                {
                                    this.taskLogger.Error("exec install process failed");
                                    errorExitCode = lastInstallExitCode;
                                }
                            }
                            else
                            {
                                this.taskLogger.Error("exec pre-run process failed");
                            }
                        }
                        else
                        {
                            this.taskLogger.Error("create local copy failed");
                            errorExitCode = ExitCode.ERROR_WHILE_CREATING_LOCAL_COPY;
                        }

                        // Released only if it was taken above.
                        if (isLockApplicationExecution)
                        {
                            applicationExecutionHandler.UnlockApplicationExecution(blacklist);
                        }
                    }
                    else
                    {
                        this.taskLogger.Error("check conditions failed");
                        errorExitCode = ExitCode.ERROR_WHILE_CHECKING_CONDITIONS;
                        // ManageProcesses is called with the metadata and blacklist only when a
                        // forbidden process is running.
                        if (isOpenProcess)
                        {
                            this.openProcessHandler.ManageProcesses(metadataInfo, blacklist);
                        }
                    }

                    // write restore informations to registry:
                    this.registryManager.WriteRegistryValues(
                        success, installTaskInfo.CreateLocalCopy, lastAction, lastTaskStatus, lastInstallExitCode);
                }
                else
                {
                    // Logs the rejected action and status pair; nothing is written back to the
                    // registry.
                    string args = string.Format("{0}='{1}' {2}='{3}'",
                        "LastAction", lastAction,
                        "LastTaskStatus", lastTaskStatus);
                    this.taskLogger.Error("invalid restore informations", args);
                    errorExitCode = ExitCode.ERROR_INVALID_RESTORE_INFORMATIONS;
                }
            }
            else
            {
                taskLogger.Error("read data from registry failed");
                errorExitCode = ExitCode.ERROR_READING_DATA_FROM_REGISTRY;
            }

            // Runs regardless of the task's outcome, including when the registry could not be
            // read.
            if (launcherAppConfig.PerformHWInv)
            {
                this.taskLogger.Info("exec HW-Inv process");
                ExecHWInvCommand();
            }
            else
            {
                this.taskLogger.Info("perform HW-Inv not enabled");
            }

            // success here reflects the last check or stage evaluated; after a registry read
            // failure it is false.
            WriteCommonLog(success);

            this.taskLogger.Info("end install task", string.Format("exitCode='{0}'", errorExitCode));

            return errorExitCode;
        }
        #endregion
    }
}
