using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    /// <summary>
    /// The open-process handler of the FreeWare edition: it starts no helper program and only logs
    /// the programs that blocked the task.
    /// </summary>
    public class FreeOpenProcessHandler : IOpenProcessHandler
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public FreeOpenProcessHandler(OpenProcessHandlerConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }
        }

        public void ManageProcesses(MetadataInfo metadataInfo, IEnumerable<string> processNames)
        {
            log.InfoFormat("Open process handling is not part of this edition. Blocking processes of '{0}': {1}",
                metadataInfo, string.Join(", ", processNames));
        }
    }
}
