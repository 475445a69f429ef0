/*
 * Holds a required directory path whose text must match the regex below: a drive letter or a
 * leading backslash, then backslash-separated segments. The declared default is c:\temp.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class DirectoryConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("value", DefaultValue = @"c:\temp", IsRequired = true)]
        [RegexStringValidator(@"^(([a-zA-Z]\:)|(\\))(\\{1}|((\\{1})[^\\]([^/:*?<>""|]*))+)$")]
        public string Value
        {
            get { return (string) this["value"]; }
        }
    }
}
