using System.Linq;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Wrapper class for exit codes.
    /// </summary>
    public class ExitCode
    {
        #region SUCCESS, ERROR
        /// <summary>
        /// Success.
        /// </summary>
        public const int SUCCESS = 0;

        /// <summary>
        /// Error while reading launch arguments.
        /// </summary>
        public const int ERROR_READING_ARGUMENTS = 99900;

        /// <summary>
        /// Error while reading the application configuration.
        /// </summary>
        public const int ERROR_READING_APPLICATION_CONFIG = 99901;

        /// <summary>
        /// Error while reading the package configuration.
        /// </summary>
        public const int ERROR_READING_PACKAGE_CONFIG = 99902;

        /// <summary>
        /// Error while because the log directory does not exist.
        /// </summary>
        public const int ERROR_LOG_DIRECTORY_NOT_EXISTS = 99903;

        /// <summary>
        /// Error processing the task.
        /// </summary>
        public const int UNEXPECTED_ERROR_WHILE_PROCESSING_TASK = 99904;

        /// <summary>
        /// Invalid restore information.
        /// </summary>
        public const int ERROR_INVALID_RESTORE_INFORMATIONS = 99905;

        /// <summary>
        /// Error while checking conditions.
        /// </summary>
        public const int ERROR_WHILE_CHECKING_CONDITIONS = 99906;

        /// <summary>
        /// Error while creating the local copy.
        /// </summary>
        public const int ERROR_WHILE_CREATING_LOCAL_COPY = 99907;

        /// <summary>
        /// Error while running the process.
        /// </summary>
        public const int ERROR_WHILE_RUNNING_PROCESS = 99908;

        /// <summary>
        /// Error while reading data from registry.
        /// </summary>
        public const int ERROR_READING_DATA_FROM_REGISTRY = 99909;

        /// <summary>
        /// Error while reading the license key.
        /// </summary>
        public const int ERROR_READING_LICENSE_KEY = 99910;

        /// <summary>
        /// Error because another instance is already running.
        /// </summary>
        public const int ERROR_ANOTHER_INSTANCE_ALREADY_RUNNING = 99911;

        /// <summary>
        /// Unexpected error.
        /// </summary>
        public const int UNEXPECTED_ERROR = 99912;
        #endregion
    }
}
