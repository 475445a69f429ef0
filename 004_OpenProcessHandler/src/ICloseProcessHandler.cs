using System.Collections.Generic;

namespace OpenProcessHandler
{
    /// <summary>
    /// Takes the names of the processes to close and does not return a result.
    /// </summary>
    interface ICloseProcessHandler
    {
        /// <summary>
        /// Closes the processes.
        /// </summary>
        /// <param name="processNames">The processes to be closed.</param>
        void Close(IEnumerable<string> processNames);
    }
}
