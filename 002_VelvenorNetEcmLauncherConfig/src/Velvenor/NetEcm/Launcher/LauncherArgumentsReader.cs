/*
 * Turns the two command-line arguments into a LauncherArguments value. The first picks a
 * TaskAction by its enum name, and the second becomes an absolute path whose folder is the package
 * directory. Any failure is logged and returned as null rather than thrown, and the caller turns
 * that null into an exit code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using log4net;
using Velvenor.NetEcm.Launcher.Core;

namespace Velvenor.NetEcm.Launcher
{
    /// <summary>
    /// Reads the arguments "&lt;Install|Uninstall&gt; &lt;package config file&gt;".
    /// </summary>
    public class LauncherArgumentsReader : ILauncherArgumentsReader
    {
        #region Constants and Fields

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

        #region ILauncherArgumentsReader

        /// <summary>
        /// The action is matched by name, ignoring case; Unknown, another word or a wrong count of
        /// arguments gives null.
        /// </summary>
        public LauncherArguments Read(string[] args)
        {
            try
            {
                // A null array and a wrong argument count both land in the catch below, so the
                // caller only ever sees null.
                if (args == null || args.Length != 2)
                {
                    throw new ArgumentException("usage: <Install|Uninstall> <package config file>");
                }

                // The text is matched against the enum's own names rather than passed straight to
                // Enum.Parse, so numeric text such as "1" finds no name and is refused, while
                // "install" finds "Install".
                string actionName = Enum.GetNames(typeof(TaskAction))
                    .FirstOrDefault(x => x.Equals(args[0], StringComparison.OrdinalIgnoreCase));
                if (actionName == null || actionName == TaskAction.Unknown.ToString())
                {
                    throw new ArgumentException(string.Format("invalid action '{0}'", args[0]));
                }
                TaskAction taskAction = (TaskAction)Enum.Parse(typeof(TaskAction), actionName);

                // A relative file is resolved against the current directory: "pkg\a.xml" run from
                // C:\x gives C:\x\pkg\a.xml, and the package directory C:\x\pkg.
                string packageConfigFile = Path.GetFullPath(args[1]);
                string packageDirectory = Path.GetDirectoryName(packageConfigFile);

                return new LauncherArguments(taskAction, packageConfigFile, packageDirectory);
            }
            catch (Exception ex)
            {
                log.Error("Read launcher arguments failed", ex);
                return null;
            }
        }

        #endregion
    }
}
