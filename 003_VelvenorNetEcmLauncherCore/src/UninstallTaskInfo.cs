/*
 * Describes an uninstall: a required uninstall process, a required condition list, and optional
 * pre-run and post-run processes. The constructor rejects a null uninstall process or condition
 * list. The processes are fixed after construction, while Conditions keeps a public setter.
 */
using System;
using System.Collections.Generic;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class UninstallTaskInfo
    {
        public AbstractProcess UninstallProcess
        {
            get;
            private set;
        }

        public IEnumerable<Condition> Conditions { get; set; }

        public AbstractProcess PreRunProcess
        {
            get;
            private set;
        }

        public AbstractProcess PostRunProcess
        {
            get;
            private set;
        }

        /// <summary>
        /// preRunProcess and postRunProcess may be null; UninstallTask then logs that no such step
        /// is defined.
        /// </summary>
        public UninstallTaskInfo(AbstractProcess uninstallProcess, IEnumerable<Condition> conditions, AbstractProcess preRunProcess, AbstractProcess postRunProcess)
        {
            if (uninstallProcess == null)
            {
                throw new ArgumentNullException("uninstallProcess");
            }
            if (conditions == null)
            {
                throw new ArgumentNullException("conditions");
            }
            UninstallProcess = uninstallProcess;
            Conditions = conditions;
            PreRunProcess = preRunProcess;
            PostRunProcess = postRunProcess;
        }
    }
}
