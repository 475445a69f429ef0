/*
 * Converts InstallationType to and from a one-letter form. ToString writes P or V, and Parse reads
 * back those letters or the full names, so Parse(ToString(t)) returns t for Physical and Virtual.
 */
using System;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class InstallationCharacterFormatter
    {
        public static string ToString(InstallationType installationType)
        {
            switch (installationType)
            {
                case InstallationType.Physical:
                    {
                        return @"P";
                    }
                case InstallationType.Virtual:
                    {
                        return @"V";
                    }
                // Any other enum value gives an empty string, which Parse rejects with
                // ArgumentException.
                default:
                    {
                        return string.Empty;
                    }
            }
        }

        public static InstallationType Parse(string value)
        {
            // Calling ToUpperInvariant on null throws NullReferenceException rather than
            // ArgumentException. The lookup ignores case in every culture, so "p" and "physical"
            // are also accepted.
            switch (value.ToUpperInvariant())
            {
                case @"P":
                case @"PHYSICAL":
                    {
                        return InstallationType.Physical;
                    }
                case @"V":
                case @"VIRTUAL":
                    {
                        return InstallationType.Virtual;
                    }
                default:
                    {
                        // Empty or unknown text such as "X" or "phys" ends here, and the message
                        // shows the text as given, not upper-cased.
                        throw new ArgumentException(string.Format("invalid value '{0}'", value));
                    }
            }
        }
    }
}
