/*
 * Collection of exitCode entries under a successExitCodes element, each parsed into an
 * ExitCodeConfigElement. Enumeration goes through SuccessExitCodesConfigElementEnum, which walks
 * positions using the int indexer. The reader casts the items and projects their Value into an
 * integer sequence.
 */
using System.Configuration;
using System.Collections;

namespace Velvenor.NetEcm.Launcher.Config
{
    [ConfigurationCollection(typeof (SuccessExitCodesConfigElementCollection), AddItemName = "exitCode", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class SuccessExitCodesConfigElementCollection : ConfigurationElementCollection, IEnumerable
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ExitCodeConfigElement();
        }

        /// <summary>
        /// The key for each entry is the element's own hash code, not the exit code value.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            var configElement = element as ExitCodeConfigElement;

            // An element of any other type is rejected, with the type name as the exception
            // message.
            if (configElement == null)
            {
                throw new System.InvalidCastException("ExitCodeConfigElement");
            }

            return configElement.GetHashCode();
        }

        /// <summary>
        /// Position-based access; the enumerator reads every item through this indexer.
        /// </summary>
        public new ExitCodeConfigElement this[int index]
        {
            get { return (ExitCodeConfigElement)BaseGet(index); }
        }

        public new ExitCodeConfigElement this[string name]
        {
            get
            {
                var exitCodeConfigElement = (ExitCodeConfigElement) BaseGet(name);
                if (exitCodeConfigElement == null)
                {
                    throw new ConfigurationErrorsException(string.Format("entry '{0}' not found", name));
                }
                return exitCodeConfigElement;
            }
        }

        #region IEnumerable Members
        /// <summary>
        /// Because the class re-lists IEnumerable, interface calls such as LINQ Cast also reach
        /// this method instead of the base enumerator.
        /// </summary>
        public new IEnumerator GetEnumerator()
        {
            return new SuccessExitCodesConfigElementEnum(this);
        }
        #endregion
    }
}
