using System;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Settings for blocking programs while steps run; when enabled, the program that Windows
    /// starts instead of a blocked one is required.
    /// </summary>
    public class ApplicationExecutionHandlerConfig
    {
        public bool Enabled { get; private set; }

        public string DebugApplication { get; private set; }

        public ApplicationExecutionHandlerConfig(bool enabled, string debugApplication)
        {
            if (enabled && string.IsNullOrEmpty(debugApplication))
            {
                throw new ArgumentException("debugApplication required");
            }
            Enabled = enabled;
            DebugApplication = debugApplication;
        }
    }
}
