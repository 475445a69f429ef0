/*
 * Holds the settings for VBS processes: the program to start, whether its window is hidden, and
 * the default success exit codes. The constructor requires a non-empty program and a non-null code
 * list, and the values cannot change afterwards.
 */
using System;
using System.Collections.Generic;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class VbsProcessConfig
    {
        public string Program
        {
            get;
            private set;
        }

        public bool RunInHiddenMode
        {
            get;
            private set;
        }

        public IEnumerable<int> SuccessExitCodes
        {
            get;
            private set;
        }

        public VbsProcessConfig(string program, bool runInHiddenMode, IEnumerable<int> successExitCodes)
        {
            if (string.IsNullOrEmpty(program))
            {
                // The exception message is only the parameter name.
                throw new ArgumentException("program");
            }
            if (successExitCodes == null)
            {
                throw new ArgumentNullException("successExitCodes");
            }
            Program = program;
            RunInHiddenMode = runInHiddenMode;
            SuccessExitCodes = successExitCodes;
        }
    }
}
