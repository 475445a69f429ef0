/*
 * Reads the optional icon path from the applicationConfiguration element of the executable's
 * config file and wraps it in an ApplicationConfig. Any failure while locating, loading or reading
 * the file leaves the path empty instead of raising.
 */
using System;
using System.IO;
using System.Configuration;
using System.Xml.Linq;

namespace OpenProcessHandler
{
    internal class ApplicationConfig
    {
        public string PathIcon { get; private set; }

        public ApplicationConfig(string pathIcon)
        {
            this.PathIcon = pathIcon;
        }
    }

    internal static class ApplicationConfigReader
    {
        public static ApplicationConfig Read()
        {
            string pathIcon = string.Empty;

            try
            {
                string configFilePath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
                XDocument doc = XDocument.Load(configFilePath);
                XElement applicationConfiguration = doc.Root.Element("applicationConfiguration");
                if (applicationConfiguration != null)
                {
                    XAttribute iconAttribute = applicationConfiguration.Attribute("icon");
                    if (iconAttribute != null)
                    {
                        pathIcon = iconAttribute.Value;
                        // A bare file name such as "app.ico" has no directory part, so it is
                        // resolved against the config file's folder; a value with a folder part,
                        // absolute or relative, is kept as written.
                        if (string.IsNullOrEmpty(Path.GetDirectoryName(pathIcon)))
                        {
                            pathIcon = Path.Combine(Path.GetDirectoryName(configFilePath), pathIcon);
                        }
                    }
                }
            }
            catch (Exception) { }

            return new ApplicationConfig(pathIcon);
        }
    }
}
