/*
 * Base class for MSI-type processes. Its constructor checks the config and file name, then stores
 * the shared installer settings: arguments, transforms, patches and user interface level. It
 * answers the success exit code list that AbstractProcess.ValidateExitCode checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    public abstract class AbstractMsiProcess : AbstractProcess
    {
        protected MsiProcessConfig config;

        protected string fileName;
        protected string arguments;
        protected IEnumerable<string> transforms { get; private set; }
        protected IEnumerable<string> patches;
        /// <summary>
        /// Private, so subclasses reach the merged codes only through ListSuccessExitCodes.
        /// </summary>
        private IEnumerable<int> successExitCodes;

        protected UserInterfaceLevel userInterfaceLevel;

        public AbstractMsiProcess(MsiProcessConfig config, string fileName, string arguments,
            IEnumerable<string> transforms, IEnumerable<string> patches, IEnumerable<int> successExitCodes,
            UserInterfaceLevel userInterfaceLevel)
            : base(ProcessType.Msi)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            if (string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("fileName is null or empty");
            }

            this.config = config;

            this.fileName = fileName;
            this.arguments = arguments;
            this.transforms = transforms;
            this.patches = patches;
            // Union drops duplicates and lists the config codes first: config {0, 3010} with task
            // {0, 1641} gives {0, 3010, 1641}. A null successExitCodes makes Union throw
            // ArgumentNullException here. The union is deferred, so it is re-enumerated on every
            // use.
            this.successExitCodes = config.SuccessExitCodes.Union(successExitCodes);

            this.userInterfaceLevel = userInterfaceLevel;
        }

        protected override IEnumerable<int> ListSuccessExitCodes()
        {
            return successExitCodes;
        }
    }
}
