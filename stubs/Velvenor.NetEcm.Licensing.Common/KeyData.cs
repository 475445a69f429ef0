// Stand-in for the maker's licensing library (Velvenor.NetEcm.Licensing.Common), which can't be
// had here. It refuses every licence key: no key, setting, date or flag makes it accept one.
using System;

namespace Velvenor.NetEcm.Licensing.Common
{
    /// <summary>
    /// The data that a licence key holds.
    /// </summary>
    public class KeyData
    {
        /// <summary>
        /// Gets the edition that the key unlocks.
        /// </summary>
        public EditionType EditionType { get; private set; }

        /// <summary>
        /// Only the tests construct key data directly; the launcher gets it from Parse.
        /// </summary>
        internal KeyData(EditionType editionType)
        {
            this.EditionType = editionType;
        }

        /// <summary>
        /// Turns a licence key into its data. The stand-in refuses every key.
        /// </summary>
        public static KeyData Parse(string licenseKey)
        {
            throw new ArgumentException("licence key refused: the licensing stand-in accepts no key");
        }
    }
}
