/*
 * Immutable settings for script runs, holding only the base success exit codes and the
 * hidden-window flag; unlike the other configs it has no program path, and it rejects null codes.
 */
using System;
using System.Collections.Generic;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class ScriptProcessConfig
    {
        public IEnumerable<int> SuccessExitCodes { get; private set; }
        public bool RunInHiddenMode { get; private set; }

        public ScriptProcessConfig(IEnumerable<int> successExitCodes, bool runInHiddenMode)
        {
            if (successExitCodes == null)
            {
                throw new ArgumentNullException("successExitCodes");
            }

            this.SuccessExitCodes = successExitCodes;
            this.RunInHiddenMode = runInHiddenMode;
        }
    }
}
