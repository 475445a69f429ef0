/*
 * Blocks and unblocks programs by image name under the Image File Execution Options key, using the
 * injected IRegistryHelper. Lock writes a Debugger value for each given name, and Unlock deletes
 * it for the same names. Cleanup sweeps every image entry for a Debugger value equal to
 * DebugApplication. All three return at once when the config is disabled. Each logs failures
 * instead of throwing, so Lock and Unlock go on past a failing name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using Microsoft.Win32;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Blocks programs while steps run: the Image File Execution Options entry of each program gets
    /// the value Debugger = DebugApplication, so Windows starts that application instead.
    /// </summary>
    public class ApplicationExecutionHandler : IApplicationExecutionHandler
    {
        #region Constants and Fields

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The path is relative, because the helper opens it below HKEY_LOCAL_MACHINE.
        /// </summary>
        private const string IMAGE_FILE_EXECUTION_OPTIONS = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

        private const string VALUE_NAME_DEBUGGER = "Debugger";

        private ApplicationExecutionHandlerConfig config;

        private IRegistryHelper registryHelper;

        #endregion

        #region Constructors

        /// <summary>
        /// Both dependencies are required even when the config is disabled.
        /// </summary>
        public ApplicationExecutionHandler(ApplicationExecutionHandlerConfig config, IRegistryHelper registryHelper)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
            if (registryHelper == null)
            {
                throw new ArgumentNullException("registryHelper");
            }
            this.config = config;
            this.registryHelper = registryHelper;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The entry is named after the image: "C:\app\foo.exe" and "foo" both give "foo.exe".
        /// </summary>
        private static string GetImageKeyPath(string processName)
        {
            // The folder and extension are both dropped before ".exe" is added, so "tool.bat" and
            // "setup.EXE" give "tool.exe" and "setup.exe".
            string imageName = Path.GetFileNameWithoutExtension(processName) + ".exe";
            return string.Format(@"{0}\{1}", IMAGE_FILE_EXECUTION_OPTIONS, imageName);
        }

        #endregion

        #region IApplicationExecutionHandler

        public void LockApplicationExecution(IEnumerable<string> processNames)
        {
            // DebugApplication may be null when the config is disabled, because the config only
            // demands it when enabled. Returning here keeps SetValue and Equals below from ever
            // getting a null.
            if (!config.Enabled)
            {
                return;
            }
            foreach (string processName in processNames)
            {
                string keyPath = GetImageKeyPath(processName);
                try
                {
                    // CreateSubKey also opens an entry that already exists, so locking an image
                    // that is already listed overwrites its Debugger value. The using closes the
                    // handle even when SetValue throws.
                    using (RegistryKey key = registryHelper.CreateSubKey(keyPath))
                    {
                        key.SetValue(VALUE_NAME_DEBUGGER, config.DebugApplication);
                    }
                    log.InfoFormat("Locked application execution of '{0}'", processName);
                }
                catch (Exception ex)
                {
                    // The catch sits inside the loop, so a name that cannot be locked is logged
                    // and the remaining names are still locked.
                    log.Error(string.Format("Lock application execution of '{0}' failed", processName), ex);
                }
            }
        }

        public void UnlockApplicationExecution(IEnumerable<string> processNames)
        {
            if (!config.Enabled)
            {
                return;
            }
            foreach (string processName in processNames)
            {
                string keyPath = GetImageKeyPath(processName);
                try
                {
                    // OpenSubKey gives null for an image that was never locked, and that image is
                    // skipped. Only the Debugger value is deleted; the image's key and any other
                    // values in it remain.
                    using (RegistryKey key = registryHelper.OpenSubKey(keyPath))
                    {
                        if (key != null)
                        {
                            // Passing false keeps DeleteValue quiet when the value is already
                            // gone, so unlocking twice does no harm.
                            key.DeleteValue(VALUE_NAME_DEBUGGER, false);
                        }
                    }
                    log.InfoFormat("Unlocked application execution of '{0}'", processName);
                }
                catch (Exception ex)
                {
                    log.Error(string.Format("Unlock application execution of '{0}' failed", processName), ex);
                }
            }
        }

        /// <summary>
        /// Removes every Debugger value that points to DebugApplication, so nothing stays blocked
        /// after an interrupted task.
        /// </summary>
        public void Cleanup()
        {
            if (!config.Enabled)
            {
                return;
            }
            try
            {
                using (RegistryKey root = registryHelper.OpenSubKey(IMAGE_FILE_EXECUTION_OPTIONS))
                {
                    if (root == null)
                    {
                        return;
                    }
                    // Every image entry is opened for writing from the already open root. The null
                    // check covers an entry that vanishes between listing and opening.
                    foreach (string imageName in root.GetSubKeyNames())
                    {
                        using (RegistryKey key = root.OpenSubKey(imageName, true))
                        {
                            // Only values equal to DebugApplication, ignoring case, are removed,
                            // so Debugger entries pointing elsewhere stay. A missing or non-string
                            // value gives null from "as" and never matches.
                            if (key != null && config.DebugApplication.Equals(key.GetValue(VALUE_NAME_DEBUGGER) as string, StringComparison.OrdinalIgnoreCase))
                            {
                                key.DeleteValue(VALUE_NAME_DEBUGGER, false);
                                log.InfoFormat("Removed lock of application execution of '{0}'", imageName);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Unlike Lock and Unlock, one failure here ends the whole sweep.
                log.Error("Cleanup of application execution locks failed", ex);
            }
        }

        #endregion
    }
}
