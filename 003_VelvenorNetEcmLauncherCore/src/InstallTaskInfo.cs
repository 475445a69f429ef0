/*
 * Holds what InstallTask needs: the required install process, the process conditions, the
 * local-copy flag and optional pre- and post-run processes. The constructor throws
 * ArgumentNullException for a null install process or condition list.
 */
using System;
using System.Collections.Generic;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// Represents the install task information.
    /// </summary>
    public class InstallTaskInfo
    {
        public AbstractProcess InstallProcess { get; private set; }

        public IEnumerable<Condition> Conditions { get; set; }

        public bool CreateLocalCopy { get; set; }

        /// <summary>
        /// Pre- and post-run may be null; InstallTask then logs that none is defined and treats the
        /// stage as passed.
        /// </summary>
        public AbstractProcess PreRunProcess { get; private set; }

        public AbstractProcess PostRunProcess { get; private set; }

        public InstallTaskInfo(AbstractProcess installProcess, IEnumerable<Condition> conditions, bool createLocalCopy,
            AbstractProcess preRunProcess, AbstractProcess postRunProcess)
        {
            if (installProcess == null)
            {
                throw new ArgumentNullException("installProcess");
            }
            if (conditions == null)
            {
                throw new ArgumentNullException("conditions");
            }

            this.InstallProcess = installProcess;
            this.Conditions = conditions;
            this.CreateLocalCopy = createLocalCopy;
            this.PreRunProcess = preRunProcess;
            this.PostRunProcess = postRunProcess;
        }
    }
}
