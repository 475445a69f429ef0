/*
 * Contract for locking and unlocking execution of the named processes; UninstallTask locks a
 * blacklist before its run steps and unlocks it afterwards.
 */
using System.Collections.Generic;

namespace Velvenor.NetEcm.Launcher.Core
{
    public interface IApplicationExecutionHandler
    {
        void LockApplicationExecution(IEnumerable<string> processNames);
        void UnlockApplicationExecution(IEnumerable<string> processNames);

        void Cleanup();
    }
}
