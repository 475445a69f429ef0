/*
 * Builds a CloseProcessHandlerConfig from the closeConfiguration element of the executable's
 * config file. The element's defaultCloseMethod attribute sets the default, which is Kill when
 * absent. Each child of its processes element gives a name and an optional closeMethod that falls
 * back to that default. Any problem, from a missing file to a bad value, is logged and turns the
 * whole result into null, so callers must check for null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Configuration;
using System.Xml.Linq;
using log4net;

namespace OpenProcessHandler
{
    internal class CloseProcessHandlerConfigReader
    {
        #region private

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Parses case-insensitively, so "closemainwindow" reads as CloseMainWindow. On failure it
        /// returns false and sets Kill only to fill the out parameter; callers here throw instead
        /// of using it.
        /// </summary>
        private static bool ReadCloseMethodType(string value, out CloseMethodType closeMethodType)
        {
            try
            {
                closeMethodType = (CloseMethodType)Enum.Parse(typeof(CloseMethodType), value, true);
                return true;
            }
            catch (Exception)
            {
                closeMethodType = CloseMethodType.Kill;
                return false;
            }
        }

        #endregion

        #region public

        public CloseProcessHandlerConfigReader()
        {
        }

        public static CloseProcessHandlerConfig Read()
        {
            try
            {
                string configFilePath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
                XDocument doc = XDocument.Load(configFilePath);

                List<CloseProcessConfig> closeProcessConfigs = new List<CloseProcessConfig>();
                // Stays Kill when the element or attribute is missing, and is also the fallback
                // for processes without their own closeMethod.
                CloseMethodType closeMethodType = CloseMethodType.Kill;

                XElement closeConfiguration = doc.Root.Element("closeConfiguration");
                if (closeConfiguration != null)
                {
                    XAttribute defaultCloseMethodAttribute = closeConfiguration.Attribute("defaultCloseMethod");
                    if (defaultCloseMethodAttribute != null)
                    {
                        if (!ReadCloseMethodType(defaultCloseMethodAttribute.Value, out closeMethodType))
                        {
                            throw new ArgumentException(string.Format("Invalid closeMethodType '{0}'", defaultCloseMethodAttribute.Value));
                        }
                    }

                    XElement processesElement = closeConfiguration.Element("processes");
                    if (processesElement != null)
                    {
                        // Every child element is taken as a process entry, whatever its element
                        // name.
                        foreach (XElement processElement in processesElement.Elements())
                        {
                            string processName;
                            CloseMethodType processCloseMethodType = CloseMethodType.Kill;

                            XAttribute nameAttribute = processElement.Attribute("name");
                            if (nameAttribute != null)
                            {
                                processName = nameAttribute.Value;
                            }
                            else
                            {
                                // A missing name aborts the whole read through the catch below,
                                // rather than skipping the entry.
                                throw new Exception();
                            }

                            XAttribute closeMethodAttribute = processElement.Attribute("closeMethod");
                            if (closeMethodAttribute != null)
                            {
                                if (!ReadCloseMethodType(closeMethodAttribute.Value, out processCloseMethodType))
                                {
                                    throw new ArgumentException(string.Format("Invalid closeMethodType '{0}'", closeMethodAttribute.Value));
                                }
                            }
                            else
                            {
                                // The default is read before the loop, so entries inherit the
                                // configured default, not Kill.
                                processCloseMethodType = closeMethodType;
                            }

                            // An empty name attribute makes this constructor throw, which also
                            // ends in a null result.
                            CloseProcessConfig closeProcessConfig = new CloseProcessConfig(processName, processCloseMethodType);
                            closeProcessConfigs.Add(closeProcessConfig);
                        }
                    }
                }

                // Without a closeConfiguration element this yields Kill as default and no
                // overrides.
                return new CloseProcessHandlerConfig(closeMethodType, closeProcessConfigs);
            }
            catch(Exception ex)
            {
                log.Error("Read CloseProcessHandlerConfig failed", ex);
                return null;
            }
        }

        #endregion
    }
}
