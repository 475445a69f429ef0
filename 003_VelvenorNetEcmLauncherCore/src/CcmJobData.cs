using System.Collections.Generic;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// The applications and deployment types of the management client's running jobs.
    /// </summary>
    public class CcmJobData
    {
        public List<CcmApplication> Applications { get; private set; }

        public List<CcmDeploymentType> DeploymentTypes { get; private set; }

        public CcmJobData()
        {
            Applications = new List<CcmApplication>();
            DeploymentTypes = new List<CcmDeploymentType>();
        }
    }
}
