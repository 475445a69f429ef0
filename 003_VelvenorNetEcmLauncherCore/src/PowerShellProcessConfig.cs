/*
 * Immutable settings for PowerShell runs: the program that PowerShellProcess starts, whether its
 * window is hidden, and the success exit codes that apply to every script before task codes are
 * added.
 */
using System;
using System.Collections.Generic;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class PowerShellProcessConfig
    {
        public string Program { get; private set; }
        public bool RunInHiddenMode { get; private set; }
        public IEnumerable<int> SuccessExitCodes { get; private set; }

        public PowerShellProcessConfig(string program, bool runInHiddenMode, IEnumerable<int> successExitCodes)
        {
            // An empty program is rejected as well as null; an empty code list is allowed but a
            // null one is not.
            if (string.IsNullOrEmpty(program))
            {
                throw new ArgumentException("program");
            }
            if (successExitCodes == null)
            {
                throw new ArgumentNullException(@"successExitCodes");
            }

            this.Program = program;
            this.RunInHiddenMode = runInHiddenMode;
            this.SuccessExitCodes = successExitCodes;
        }
    }
}
