namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// The launcher's command-line arguments: the action and the package config file.
    /// </summary>
    public class LauncherArguments
    {
        public TaskAction TaskAction { get; private set; }

        public string PackageConfigFile { get; private set; }

        /// <summary>
        /// Gets the directory of the package config file.
        /// </summary>
        public string PackageDirectory { get; private set; }

        public LauncherArguments(TaskAction taskAction, string packageConfigFile, string packageDirectory)
        {
            this.TaskAction = taskAction;
            this.PackageConfigFile = packageConfigFile;
            this.PackageDirectory = packageDirectory;
        }
    }
}
