using System.Collections.Generic;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// A deployment type of a running job, with the jobs and application groups that refer to it.
    /// </summary>
    public class CcmDeploymentType
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public uint Revision { get; set; }

        public bool WasTrigger { get; set; }

        public CcmInstallAction InstallAction { get; set; }

        public List<string> JobIDs { get; private set; }

        public List<int> ApplicationGroupIDs { get; private set; }

        public CcmDeploymentType()
        {
            JobIDs = new List<string>();
            ApplicationGroupIDs = new List<int>();
        }
    }
}
