/*
 * Describes a program to run: a required file name, plus a hidden-mode flag that is optional and
 * reads true when the attribute is omitted.
 */
using System.Configuration;

namespace Velvenor.NetEcm.Launcher.Config
{
    public class FileNameConfigElement : ConfigurationElement
    {
        [ConfigurationProperty("fileName", IsRequired = true)]
        public string FileName
        {
            get { return (string)this["fileName"]; }
        }

        [ConfigurationProperty("runInHiddenMode", IsRequired = false, DefaultValue = true)]
        public bool RunInHiddenMode
        {
            get { return (bool)this["runInHiddenMode"]; }
        }
    }
}
