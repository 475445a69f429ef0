/*
 * Contract called with package metadata and the disallowed process names when a process condition
 * fails.
 */
using System.Collections.Generic;

namespace Velvenor.NetEcm.Launcher.Core
{
    public interface IOpenProcessHandler
    {
        void ManageProcesses(MetadataInfo metadataInfo, IEnumerable<string> processNames);
    }
}
