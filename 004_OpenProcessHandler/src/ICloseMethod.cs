using System;
using System.Collections.Generic;

namespace OpenProcessHandler
{
    /// <summary>
    /// Each implementation names its CloseMethodType, so callers can pick a way of closing
    /// processes by that value.
    /// </summary>
    interface ICloseMethod
    {
        /// <summary>
        /// Gets the kind of closing method
        /// </summary>
        CloseMethodType Type { get; }

        /// <summary>
        /// Closes the processes
        /// </summary>
        /// <param name="processNames">The processes to be closed.</param>
        void Close(IEnumerable<string> processNames);
    }
}
