/*
 * Holds the default close method and the per-process overrides read from configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace OpenProcessHandler
{
    internal class CloseProcessHandlerConfig
    {
        #region public properties

        /// <summary>
        /// Built fresh on each read: the default comes first, then each override's type, and
        /// duplicates are removed. For example, a Kill default with overrides Kill and
        /// CloseMainWindow gives Kill, CloseMainWindow.
        /// </summary>
        public IEnumerable<CloseMethodType> CloseMethodTypes 
        { 
            get 
            {
                List<CloseMethodType> closeMethodTypes = new List<CloseMethodType>();
                closeMethodTypes.Add(this.DefaultCloseMethodType);
                closeMethodTypes.AddRange(this.CloseProcessConfigs.Select(x => x.CloseMethodType));
                return closeMethodTypes.Distinct();
            }
        }

        public CloseMethodType DefaultCloseMethodType { get; private set; }

        public IEnumerable<CloseProcessConfig> CloseProcessConfigs { get; private set; }

        #endregion

        /// <summary>
        /// Only the override list is checked for null, and it is stored as the reference passed in.
        /// </summary>
        public CloseProcessHandlerConfig(CloseMethodType defaultCloseMethodType, IEnumerable<CloseProcessConfig> closeProcessConfigs)
        {
            if (closeProcessConfigs == null)
            {
                throw new ArgumentNullException("closeProcessConfigs");
            }

            this.DefaultCloseMethodType = defaultCloseMethodType;
            this.CloseProcessConfigs = closeProcessConfigs;
        }
    }
}
