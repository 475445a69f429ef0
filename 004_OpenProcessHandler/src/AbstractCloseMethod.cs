/*
 * Base for the close strategies: each subclass passes its fixed CloseMethodType to the
 * constructor. The public Close checks its argument and then hands the names to the subclass's
 * DoClose, and the handler uses Type as its lookup key.
 */
using System;
using System.Collections.Generic;

namespace OpenProcessHandler
{
    internal abstract class AbstractCloseMethod : ICloseMethod
    {
        #region private members

        private readonly CloseMethodType type;

        #endregion

        #region public members

        public AbstractCloseMethod(CloseMethodType type)
        {
            this.type = type;
        }

        public CloseMethodType Type
        {
            get
            {
                return this.type;
            }
        }

        public void Close(IEnumerable<string> processNames)
        {
            if (processNames == null)
            {
                throw new ArgumentNullException("processNames");
            }

            this.DoClose(processNames);
        }

        /// <summary>
        /// Called only after the null check in Close, so overrides may enumerate processNames
        /// directly.
        /// </summary>
        protected abstract void DoClose(IEnumerable<string> processNames);

        #endregion
    }
}
