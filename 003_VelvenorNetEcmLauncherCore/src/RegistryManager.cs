/*
 * Stores and reads a package's last run as string values under pathRegistry\<metadata>, through
 * IRegistryHelper below HKEY_LOCAL_MACHINE. WriteRegistryValues records the action, status, exit
 * code, local-copy flag, success and start time. ReadRegistryValues turns the first four back into
 * typed values through ref parameters. Both log through the TaskLogger and report failure without
 * throwing: writing only logs it, while reading returns false.
 */
using System;
using Microsoft.Win32;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Keeps a package's restore state under PathRegistry\&lt;metadataInfo&gt;, so that a rerun
    /// resumes after the last completed step.
    /// </summary>
    public class RegistryManager : IRegistryManager
    {
        #region Constants and Fields

        /// <summary>
        /// These names tie writing and reading together; a value written under one name is read
        /// back only under the same name.
        /// </summary>
        private const string VALUE_NAME_LAST_ACTION = "LastAction";
        private const string VALUE_NAME_LAST_TASK_STATUS = "LastTaskStatus";
        private const string VALUE_NAME_LAST_EXIT_CODE = "LastExitCode";
        private const string VALUE_NAME_CREATE_LOCAL_COPY = "CreateLocalCopy";
        private const string VALUE_NAME_SUCCESS = "Success";
        private const string VALUE_NAME_TASK_START = "TaskStart";

        private IRegistryHelper registryHelper;
        private string keyPath;
        private TaskAction taskAction;
        private string dateTimeStart;
        private TaskLogger taskLogger;

        #endregion

        #region Constructors

        public RegistryManager(IRegistryHelper registryHelper, MetadataInfo metadataInfo, string pathRegistry,
            TaskAction taskAction, string dateTimeStart, TaskLogger taskLogger)
        {
            if (registryHelper == null)
            {
                throw new ArgumentNullException("registryHelper");
            }
            this.registryHelper = registryHelper;
            // string.Format uses metadataInfo's ToString, so each package's record is one subkey
            // directly below pathRegistry, named after that text.
            this.keyPath = string.Format(@"{0}\{1}", pathRegistry, metadataInfo);
            this.taskAction = taskAction;
            this.dateTimeStart = dateTimeStart;
            this.taskLogger = taskLogger;
        }

        #endregion

        #region IRegistryManager

        public void WriteRegistryValues(bool success, bool hasLocalCopy, TaskAction lastTaskAction, TaskStatus taskStatus, int exitCode)
        {
            // The log text is built before the try so that both the success line and the failure
            // line can show the key and the values.
            string args = string.Format("key='{0}' {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}' {9}='{10}'", keyPath,
                VALUE_NAME_LAST_ACTION, lastTaskAction, VALUE_NAME_LAST_TASK_STATUS, taskStatus,
                VALUE_NAME_LAST_EXIT_CODE, exitCode, VALUE_NAME_CREATE_LOCAL_COPY, hasLocalCopy, VALUE_NAME_SUCCESS, success);
            try
            {
                // CreateSubKey creates the key on the first write and opens it afterwards, so each
                // call overwrites all six values.
                using (RegistryKey key = registryHelper.CreateSubKey(keyPath))
                {
                    key.SetValue(VALUE_NAME_LAST_ACTION, lastTaskAction.ToString());
                    key.SetValue(VALUE_NAME_LAST_TASK_STATUS, taskStatus.ToString());
                    // Every value is stored as a string: exit code 3 becomes "3" and true becomes
                    // "True", the forms that the parsing in ReadRegistryValues expects.
                    key.SetValue(VALUE_NAME_LAST_EXIT_CODE, exitCode.ToString());
                    key.SetValue(VALUE_NAME_CREATE_LOCAL_COPY, hasLocalCopy.ToString());
                    key.SetValue(VALUE_NAME_SUCCESS, success.ToString());
                    // The start time is written as the text given to the constructor;
                    // ReadRegistryValues does not read it back.
                    key.SetValue(VALUE_NAME_TASK_START, dateTimeStart);
                }
                taskLogger.Info("write data to registry completed successfully", args);
            }
            catch (Exception ex)
            {
                taskLogger.Error("write data to registry failed", args, ex.Message);
            }
        }

        /// <summary>
        /// With no key yet (a first run) the ref values keep their defaults and the result is true.
        /// </summary>
        public bool ReadRegistryValues(ref TaskAction lastTaskAction, ref TaskStatus lastTaskStatus, ref int lastExitCode, ref bool createLocalCopy)
        {
            try
            {
                using (RegistryKey key = registryHelper.OpenSubKey(keyPath))
                {
                    // The log line names the current task action, so a first run of Install and
                    // one of Uninstall can be told apart.
                    if (key == null)
                    {
                        taskLogger.Info("no data found in registry", string.Format("key='{0}' taskAction='{1}'", keyPath, taskAction));
                        return true;
                    }
                    // Enum.Parse ignores case here. A missing value gives null, and Enum.Parse
                    // throws on null as it does on an unknown name, so a partly written key ends
                    // in the catch with false.
                    TaskAction action = (TaskAction)Enum.Parse(typeof(TaskAction), (string)key.GetValue(VALUE_NAME_LAST_ACTION), true);
                    TaskStatus status = (TaskStatus)Enum.Parse(typeof(TaskStatus), (string)key.GetValue(VALUE_NAME_LAST_TASK_STATUS), true);
                    // A missing value is converted without error: null gives 0 and false. Stored
                    // text such as "abc" throws a FormatException and lands in the catch.
                    int exitCode = Convert.ToInt32(key.GetValue(VALUE_NAME_LAST_EXIT_CODE));
                    bool localCopy = Convert.ToBoolean(key.GetValue(VALUE_NAME_CREATE_LOCAL_COPY));

                    // The ref parameters are assigned only after all four values have parsed, so
                    // on failure the caller's values stay as they were.
                    lastTaskAction = action;
                    lastTaskStatus = status;
                    lastExitCode = exitCode;
                    createLocalCopy = localCopy;
                    taskLogger.Info("read data from registry completed successfully",
                        string.Format("key='{0}' {1}='{2}' {3}='{4}' {5}='{6}' {7}='{8}'", keyPath,
                            VALUE_NAME_LAST_ACTION, action, VALUE_NAME_LAST_TASK_STATUS, status,
                            VALUE_NAME_LAST_EXIT_CODE, exitCode, VALUE_NAME_CREATE_LOCAL_COPY, localCopy));
                    return true;
                }
            }
            catch (Exception ex)
            {
                taskLogger.Error("invalid data in registry", string.Format("key='{0}'", keyPath), ex.Message);
                return false;
            }
        }

        /// <summary>
        /// This overload serves callers that do not need the local-copy flag. The flag is read into
        /// a local variable and then dropped.
        /// </summary>
        public bool ReadRegistryValues(ref TaskAction lastTaskAction, ref TaskStatus lastTaskStatus, ref int lastExitCode)
        {
            bool createLocalCopy = false;
            return ReadRegistryValues(ref lastTaskAction, ref lastTaskStatus, ref lastExitCode, ref createLocalCopy);
        }

        #endregion
    }
}
