/*
 * Immutable installer settings shared by MSI and MSP processes: the program to start, the
 * hidden-window flag, and the exit codes that succeed for any package. AbstractMsiProcess and
 * MspProcess union these codes with each task's own codes.
 */
using System;
using System.Collections.Generic;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class MsiProcessConfig
    {
        public string Program { get; private set; }
        public bool RunInHiddenMode { get; private set; }
        public IEnumerable<int> SuccessExitCodes { get; private set; }

        public MsiProcessConfig(string program, bool runInHiddenMode, IEnumerable<int> successExitCodes)
        {
            // MspProcess copies Program into ProcessStartInfo.FileName, so it must not be empty;
            // an empty code list is allowed.
            if (string.IsNullOrEmpty(program))
            {
                throw new ArgumentException("program");
            }
            if (successExitCodes == null)
            {
                throw new ArgumentNullException("successExitCodes");
            }

            this.Program = program;
            this.RunInHiddenMode = runInHiddenMode;
            this.SuccessExitCodes = successExitCodes;
        }
    }
}
