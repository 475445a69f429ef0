/*
 * Pairs a process name with the close method to use for it; the constructor rejects a null or
 * empty name with an ArgumentException, and both values are fixed after construction.
 */
using System;

namespace OpenProcessHandler
{
    internal class CloseProcessConfig
    {
        #region public properties

        public string ProcessName { get; private set; }

        public CloseMethodType CloseMethodType { get; private set; }

        #endregion

        public CloseProcessConfig(string processName, CloseMethodType closeMethodType)
        {
            if (string.IsNullOrEmpty(processName))
            {
                throw new ArgumentException("processName is null or empty");
            }

            this.ProcessName = processName;
            this.CloseMethodType = closeMethodType;
        }
    }
}
