/*
 * Loads a package XML file into a PackageConfig. Read requires metadata and installTask under the
 * root and accepts an optional uninstallTask. Each task element becomes a process through
 * ProcessFactory.Create, together with its conditions and optional preRun and postRun processes.
 * Every type attribute is checked against a fixed list of allowed ProcessType values. The helpers
 * report problems as exceptions, and Read catches them all, logs them and returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

using log4net;

namespace Velvenor.NetEcm.Launcher.Core
{
    public class PackageConfigReader : IPackageConfigReader
    {
        /// <summary>
        /// These are the element and attribute names the reader matches. LINQ to XML compares names
        /// case-sensitively, so "InstallTask" would not be found.
        /// </summary>
        private const string ELEMENT_NAME_METADATA = "metadata";
        private const string ELEMENT_NAME_INSTALLTASK = "installTask";
        private const string ELEMENT_NAME_UNINSTALLTASK = "uninstallTask";
        private const string ELEMENT_NAME_MANUFACTURER = "manufacturer";
        private const string ELEMENT_NAME_PRODUCTNAME = "productName";
        private const string ELEMENT_NAME_VERSION = "version";
        private const string ELEMENT_NAME_PACKAGEVERSION = "packageVersion";
        private const string ELEMENT_NAME_INSTALLATION_TYPE = "installationType";
        private const string ELEMENT_NAME_CONFIGURATION_NAME = "configurationName";
        private const string ELEMENT_NAME_LANGUAGE = "language";
        private const string ELEMENT_NAME_ARCHITECTURE = "architecture";
        private const string ELEMENT_NAME_ARGUMENTS = "arguments";
        private const string ELEMENT_NAME_TRANSFORMS = "transforms";
        private const string ELEMENT_NAME_PATCHES = "patches";
        private const string ELEMENT_NAME_CONDITIONS = "conditions";
        private const string ELEMENT_NAME_PRERUN = "preRun";
        private const string ELEMENT_NAME_POSTRUN = "postRun";
        private const string ELEMENT_NAME_SUCCESSEXITCODES = "successExitCodes";
        private const string ELEMENT_NAME_USERINTERFACELEVEL = "userInterfaceLevel";
        private const string ATTRIBUTE_NAME_VALUE = "value";
        private const string ATTRIBUTE_NAME_FILENAME = "fileName";
        private const string ATTRIBUTE_NAME_TYPE = "type";
        private const string ATTRIBUTE_NAME_RESOURCE = "resource";
        private const string ATTRIBUTE_NAME_ALLOWED = "allowed";
        private const string ATTRIBUTE_NAME_COMMAND = "command";
        private const string ATTRIBUTE_NAME_CREATELOCALCOPY = "createLocalCopy";

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Types accepted for installTask. Msp is listed only here, so an Msp uninstallTask is
        /// rejected.
        /// </summary>
        private static IEnumerable<ProcessType> allowedInstallTaskTypes = new List<ProcessType>()
        {
          ProcessType.Msi,
          ProcessType.Script,
          ProcessType.PowerShell,
          ProcessType.Vbs,
          ProcessType.Msp
        };
        private static IEnumerable<ProcessType> allowedUninstallTaskTypes = new List<ProcessType>()
        {
          ProcessType.Msi,
          ProcessType.Script,
          ProcessType.PowerShell,
          ProcessType.Vbs
        };
        /// <summary>
        /// Types accepted for preRun and postRun. Command appears only in this list, and installer
        /// types are excluded.
        /// </summary>
        private static IEnumerable<ProcessType> allowedProcessTypes = new List<ProcessType>()
        {
          ProcessType.Script,
          ProcessType.Command,
          ProcessType.PowerShell,
          ProcessType.Vbs
        };

        /// <summary>
        /// A missing attribute throws ArgumentException naming both the attribute and the element;
        /// an attribute that is present but empty returns an empty string.
        /// </summary>
        private static string ReadAttributeFromElement(XElement element, string attributeName)
        {
            XAttribute attribute = element.Attribute(attributeName);
            if (attribute == null)
            {
                throw new ArgumentException(
                    string.Format("no attribute '{0}' found in element '{1}'", attributeName, element.Name));
            }

            return attribute.Value;
        }

        /// <summary>
        /// Reads the value attribute of a named child, so &lt;version value="1.2" /&gt; gives
        /// "1.2". When the child is absent, required decides between throwing and returning an
        /// empty string. When the child exists without a value attribute, the call throws even if
        /// required is false.
        /// </summary>
        private static string ReadMetadataInfoElement(XElement element, string elementName, bool required = true)
        {
            XElement valueElement = element.Element(elementName);
            if (valueElement == null)
            {
                if (required)
                {
                    throw new ArgumentException(string.Format("element '{0}' not found", elementName));
                }
                else
                {
                    return string.Empty;
                }
            }


            return ReadAttributeFromElement(valueElement, ATTRIBUTE_NAME_VALUE);
        }

        /// <summary>
        /// Only configurationName may be missing. The reads run in the order shown, so the first
        /// missing element in that order is the one reported. installationType goes through
        /// InstallationCharacterFormatter.Parse, which accepts P, V, Physical or Virtual in any
        /// case.
        /// </summary>
        private static MetadataInfo ReadMetadataInfo(XElement element)
        {
            string manufacturer = ReadMetadataInfoElement(element, ELEMENT_NAME_MANUFACTURER, true);
            string productName = ReadMetadataInfoElement(element, ELEMENT_NAME_PRODUCTNAME, true);
            string version = ReadMetadataInfoElement(element, ELEMENT_NAME_VERSION, true);
            string packageVersion = ReadMetadataInfoElement(element, ELEMENT_NAME_PACKAGEVERSION, true);
            string configurationName = ReadMetadataInfoElement(element, ELEMENT_NAME_CONFIGURATION_NAME, false);
            InstallationType installationType = InstallationCharacterFormatter.Parse(ReadMetadataInfoElement(element, ELEMENT_NAME_INSTALLATION_TYPE, true));
            string language = ReadMetadataInfoElement(element, ELEMENT_NAME_LANGUAGE, true);
            string architecture = ReadMetadataInfoElement(element, ELEMENT_NAME_ARCHITECTURE, true);

            MetadataInfo ret = new MetadataInfo(manufacturer, productName, version, packageVersion,
                configurationName, installationType, language, architecture);

            return ret;
        }

        /// <summary>
        /// Every child of transforms is taken whatever its name, and each must carry fileName.
        /// Names keep document order and duplicates are kept. A missing transforms element gives an
        /// empty list.
        /// </summary>
        private static List<string> ReadTransforms(XElement element)
        {
            List<string> ret = new List<string>();
            XElement transformsElement = element.Element(ELEMENT_NAME_TRANSFORMS);
            if (transformsElement != null)
            {
                foreach (XElement transformElement in transformsElement.Elements())
                {
                    string fileName = ReadAttributeFromElement(transformElement, ATTRIBUTE_NAME_FILENAME);
                    ret.Add(fileName);
                }
            }

            return ret;
        }

        /// <summary>
        /// Same shape as ReadTransforms but for patches: any child name, fileName required, and an
        /// empty list when the element is absent.
        /// </summary>
        private static List<string> ReadPatches(XElement element)
        {
            List<string> ret = new List<string>();
            XElement root = element.Element(ELEMENT_NAME_PATCHES);
            if (root != null)
            {
                foreach (XElement e in root.Elements())
                {
                    string fileName = ReadAttributeFromElement(e, ATTRIBUTE_NAME_FILENAME);
                    ret.Add(fileName);
                }
            }

            return ret;
        }

        /// <summary>
        /// Each child's value is parsed with Convert.ToInt32. "3010" gives 3010, "" or "abc" throws
        /// FormatException, and a number beyond Int32 throws OverflowException. Without the element
        /// the list is empty.
        /// </summary>
        private static IEnumerable<int> ReadSuccessExitCodes(XElement element)
        {
            List<int> ret = new List<int>();
            XElement root = element.Element(ELEMENT_NAME_SUCCESSEXITCODES);
            if (root != null)
            {
                foreach (XElement e in root.Elements())
                {
                    int exitCode = Convert.ToInt32(ReadAttributeFromElement(e, ATTRIBUTE_NAME_VALUE));
                    ret.Add(exitCode);
                }
            }

            return ret;
        }

        /// <summary>
        /// An absent element returns the caller's default and an empty value returns None. Anything
        /// else is parsed by name ignoring case, so "qn" and "QN" both give QN. Enum.Parse also
        /// accepts a numeric string and throws ArgumentException for an unknown name.
        /// </summary>
        private static UserInterfaceLevel ReadUserInterfaceLevel(XElement element,
            UserInterfaceLevel defaultUserInterfaceLevel)
        {
            // <userInterfaceLevel value="" />
            XElement userInterfaceLevelElement = element.Element(ELEMENT_NAME_USERINTERFACELEVEL);
            if (userInterfaceLevelElement != null)
            {
                string level = ReadAttributeFromElement(userInterfaceLevelElement, ATTRIBUTE_NAME_VALUE);
                if (string.IsNullOrEmpty(level))
                {
                    return UserInterfaceLevel.None;
                }
                else
                {
                    return (UserInterfaceLevel)Enum.Parse(typeof(UserInterfaceLevel), level, true);
                }
            }
            else
            {
                return defaultUserInterfaceLevel;
            }
        }

        /// <summary>
        /// Each child needs type, resource and allowed; all three are read before any parsing, so a
        /// missing attribute is reported first. type is parsed as ConditionType ignoring case.
        /// allowed uses Convert.ToBoolean, which takes "true" or "False" but throws FormatException
        /// for "1" or "yes".
        /// </summary>
        private static List<Condition> ReadConditions(XElement element)
        {
            List<Condition> ret = new List<Condition>();
            XElement root = element.Element(ELEMENT_NAME_CONDITIONS);
            if (root != null)
            {
                foreach (XElement e in root.Elements())
                {
                    string sConditionType = ReadAttributeFromElement(e, ATTRIBUTE_NAME_TYPE);
                    string sResource = ReadAttributeFromElement(e, ATTRIBUTE_NAME_RESOURCE);
                    string sAllowed = ReadAttributeFromElement(e, ATTRIBUTE_NAME_ALLOWED);

                    ConditionType conditionType = (ConditionType)Enum.Parse(typeof(ConditionType), sConditionType, true);
                    bool allowed = Convert.ToBoolean(sAllowed);

                    Condition condition = new Condition(conditionType, sResource, allowed);
                    ret.Add(condition);
                }
            }

            return ret;
        }

        /// <summary>
        /// The arguments element is optional and gives an empty string when absent, but a present
        /// one must carry a value attribute.
        /// </summary>
        private static string ReadArguments(XElement element)
        {
            string ret = string.Empty;
            XElement argumentsElement = element.Element(ELEMENT_NAME_ARGUMENTS);
            if (argumentsElement != null)
            {
                ret = ReadAttributeFromElement(argumentsElement, ATTRIBUTE_NAME_VALUE);
            }

            return ret;
        }

        /// <summary>
        /// Builds a pre- or post-run process from the given element's own attributes and children.
        /// Script, PowerShell and Vbs need fileName and may add arguments. Command needs a command
        /// attribute, passed in the arguments slot with a null fileName. None of these get
        /// transforms, patches or a user interface level.
        /// </summary>
        private static AbstractProcess ReadProcess(ProcessType processType, TaskAction taskAction, XElement element,
            LauncherAppConfig launcherAppConfig)
        {
            switch (processType)
            {
                case ProcessType.Script:
                case ProcessType.PowerShell:
                case ProcessType.Vbs:
                    {
                        // <processName fileName="" arguments="" >
                        //   <successExitCodes>
                        //     <add value="0" />
                        //   </successExitCodes>
                        // </processName>
                        string fileName = ReadAttributeFromElement(element, ATTRIBUTE_NAME_FILENAME);
                        string arguments = ReadArguments(element);
                        IEnumerable<int> successExitCodes = ReadSuccessExitCodes(element);

                        AbstractProcess ret = ProcessFactory.Create(launcherAppConfig, processType, taskAction, fileName, successExitCodes, UserInterfaceLevel.None, arguments, null, null);

                        return ret;
                    }
                case ProcessType.Command:
                    {
                        // <cmd command="netstat -n">
                        //   <successExitCodes>
                        //     <add value="0" />
                        //   </successExitCodes>
                        // </cmd>
                        string command = ReadAttributeFromElement(element, ATTRIBUTE_NAME_COMMAND);
                        IEnumerable<int> successExitCodes = ReadSuccessExitCodes(element);

                        AbstractProcess ret = ProcessFactory.Create(launcherAppConfig, processType, taskAction, null, successExitCodes, UserInterfaceLevel.None, command, null, null);

                        return ret;
                    }
                // The pre- and post-run readers filter by allowedProcessTypes first, so from them
                // only a type in that list without a case above would arrive here.
                default:
                    {
                        throw new ArgumentException(string.Format("invalid type '{0}' in element '{1}'", processType,
                            element.Name));
                    }
            }
        }

        /// <summary>
        /// Returns null when there is no preRun child. The type attribute is parsed ignoring case.
        /// An unknown name throws from Enum.Parse, and a known but disallowed type such as Msi
        /// throws with preRun in the message.
        /// </summary>
        private static AbstractProcess ReadPreRunProcess(TaskAction taskAction, XElement element,
            LauncherAppConfig launcherAppConfig)
        {
            XElement preRunElement = element.Element(ELEMENT_NAME_PRERUN);
            if (preRunElement != null)
            {
                string type = ReadAttributeFromElement(preRunElement, ATTRIBUTE_NAME_TYPE);
                ProcessType processType = (ProcessType)Enum.Parse(typeof(ProcessType), type, true);
                if (allowedProcessTypes.Contains(processType))
                {
                    // preRunElement itself is passed on, so fileName, command, arguments and
                    // successExitCodes are read from preRun's own attributes and children, not
                    // from a nested element.
                    AbstractProcess ret = ReadProcess(processType, taskAction, preRunElement, launcherAppConfig);

                    return ret;
                }
                else
                {
                    throw new ArgumentException(string.Format("invalid type '{0}' in element '{1}'", processType,
                        ELEMENT_NAME_PRERUN));
                }
            }

            return null;
        }

        /// <summary>
        /// Mirrors ReadPreRunProcess for postRun, with the same rules for null, parsing and allowed
        /// types.
        /// </summary>
        private static AbstractProcess ReadPostRunProcess(TaskAction taskAction, XElement element,
            LauncherAppConfig launcherAppConfig)
        {
            XElement postRunElement = element.Element(ELEMENT_NAME_POSTRUN);
            if (postRunElement != null)
            {
                string type = ReadAttributeFromElement(postRunElement, ATTRIBUTE_NAME_TYPE);
                ProcessType processType = (ProcessType)Enum.Parse(typeof(ProcessType), type, true);
                if (allowedProcessTypes.Contains(processType))
                {
                    AbstractProcess ret = ReadProcess(processType, taskAction, postRunElement, launcherAppConfig);

                    return ret;
                }
                else
                {
                    throw new ArgumentException(string.Format("invalid type '{0}' in element '{1}'", processType,
                        ELEMENT_NAME_POSTRUN));
                }
            }

            return null;
        }

        /// <summary>
        /// Reads installTask. type must be in allowedInstallTaskTypes and fileName is required;
        /// transforms, patches, success codes, conditions and pre/post-run processes are optional.
        /// Anything invalid throws ArgumentException or a parsing exception, which Read catches.
        /// </summary>
        private static InstallTaskInfo ReadInstallTaskSettings(XElement element, LauncherAppConfig launcherAppConfig)
        {
            string type = ReadAttributeFromElement(element, ATTRIBUTE_NAME_TYPE);
            ProcessType processType = (ProcessType)Enum.Parse(typeof(ProcessType), type, true);
            if (allowedInstallTaskTypes.Contains(processType))
            {
                string fileName = ReadAttributeFromElement(element, ATTRIBUTE_NAME_FILENAME);
                string arguments = ReadArguments(element);
                // createLocalCopy is false when the attribute is absent; when present it must be
                // "true" or "false" in any case, or Convert.ToBoolean throws.
                XAttribute createLocalCopyAttribute = element.Attribute(ATTRIBUTE_NAME_CREATELOCALCOPY);
                bool createLocalCopy = (createLocalCopyAttribute != null) &&
                                       Convert.ToBoolean(createLocalCopyAttribute.Value);

                List<string> transforms = ReadTransforms(element);
                List<string> patches = ReadPatches(element);
                IEnumerable<int> successExitCodes = ReadSuccessExitCodes(element);

                TaskAction taskAction = TaskAction.Install;

                UserInterfaceLevel msiUserInterfaceLevel = UserInterfaceLevel.None;
                // Only installer types read userInterfaceLevel, with QN as the default when the
                // element is absent; script types get None.
                if ((processType == ProcessType.Msi) || (processType == ProcessType.Msp))
                {
                    msiUserInterfaceLevel = ReadUserInterfaceLevel(element, UserInterfaceLevel.QN);
                }

                // The main process is created before conditions and pre/post-run are read, so an
                // exception from ProcessFactory.Create is the one logged even if later parts are
                // also invalid.
                AbstractProcess installProcess = ProcessFactory.Create(launcherAppConfig, processType, taskAction, fileName,
                    successExitCodes, msiUserInterfaceLevel, arguments, transforms, patches);

                //<conditions>
                //  <add type="file" resource="C:\Patches\Core2K7FR\SPUCU_003\files\Notepad_control.txt" allowed="true" />
                //  <add type="file" resource="C:\Patches\Core2K7FR\SPUCU_004\files\Notepad_calc.txt" allowed="false" />
                //</conditions>
                List<Condition> conditions = ReadConditions(element);

                // <preRun type="cmd">
                //   <cmd command="netstat -n">
                //     <successExitCodes>
                //       <add value="0" />
                //     </successExitCodes>
                //   </cmd>
                // </preRun>
                AbstractProcess preRunProcess = ReadPreRunProcess(taskAction, element, launcherAppConfig);

                // <postRun type="cmd">
                //   <cmd command="netstat -n">
                //     <successExitCodes>
                //       <add value="0" />
                //     </successExitCodes>
                //   </cmd>
                // </postRun>
                AbstractProcess postRunProcess = ReadPostRunProcess(taskAction, element, launcherAppConfig);

                InstallTaskInfo ret = new InstallTaskInfo(installProcess, conditions, createLocalCopy, preRunProcess, postRunProcess);

                return ret;
            }

            // Reached when type parses to a value outside allowedInstallTaskTypes, such as
            // Command.
            throw new ArgumentException(string.Format("invalid type '{0}' in element '{1}'", processType,
                element.Name));
        }

        /// <summary>
        /// Works like ReadInstallTaskSettings but for uninstallTask. No createLocalCopy, transforms
        /// or patches are read, so null is passed for both lists.
        /// </summary>
        private static UninstallTaskInfo ReadUninstallTask(XElement element, LauncherAppConfig launcherAppConfig)
        {
            string type = ReadAttributeFromElement(element, ATTRIBUTE_NAME_TYPE);
            ProcessType processType = (ProcessType)Enum.Parse(typeof(ProcessType), type, true);
            if (allowedUninstallTaskTypes.Contains(processType))
            {
                string fileName = ReadAttributeFromElement(element, ATTRIBUTE_NAME_FILENAME);
                string arguments = ReadArguments(element);
                IEnumerable<int> successExitCodes = ReadSuccessExitCodes(element);

                TaskAction taskAction = TaskAction.Uninstall;

                // An Msi uninstall reads userInterfaceLevel with QN as the default; other types
                // keep None.
                UserInterfaceLevel msiUserInterfaceLevel = UserInterfaceLevel.None;
                if ((processType == ProcessType.Msi) || (processType == ProcessType.Msp))
                {
                    msiUserInterfaceLevel = ReadUserInterfaceLevel(element, UserInterfaceLevel.QN);
                }

                AbstractProcess uninstallProcess = ProcessFactory.Create(launcherAppConfig, processType, taskAction, fileName,
                    successExitCodes, msiUserInterfaceLevel, arguments, null, null);

                //<conditions>
                //  <add type="file" resource="C:\Patches\Core2K7FR\SPUCU_003\files\Notepad_control.txt" allowed="true" />
                //  <add type="file" resource="C:\Patches\Core2K7FR\SPUCU_004\files\Notepad_calc.txt" allowed="false" />
                //</conditions>
                List<Condition> conditions = ReadConditions(element);

                // <preRun type="cmd">
                //   <cmd command="netstat -n">
                //     <successExitCodes>
                //       <add value="0" />
                //     </successExitCodes>
                //   </cmd>
                // </preRun>
                AbstractProcess preRunProcess = ReadPreRunProcess(taskAction, element, launcherAppConfig);

                // <postRun type="cmd">
                //   <cmd command="netstat -n">
                //     <successExitCodes>
                //       <add value="0" />
                //     </successExitCodes>
                //   </cmd>
                // </postRun>
                AbstractProcess postRunProcess = ReadPostRunProcess(taskAction, element, launcherAppConfig);

                UninstallTaskInfo ret = new UninstallTaskInfo(uninstallProcess, conditions, preRunProcess, postRunProcess);

                return ret;
            }

            throw new ArgumentException(string.Format("invalid type '{0}' in element '{1}'", processType,
                element.Name));
        }

        /// <summary>
        /// Returns null for any failure instead of throwing. A missing or locked file, malformed
        /// XML, a missing required element or a bad value is each logged through log4net with its
        /// exception.
        /// </summary>
        public PackageConfig Read(string path, LauncherAppConfig launcherAppConfig)
        {
            try
            {
                // The stream and the reader are disposed when their using blocks end, including on
                // the exception path.
                using (Stream fs = File.Open(path, FileMode.Open, FileAccess.Read))
                {

                    using (XmlReader reader = XmlReader.Create(fs))
                    {
                        XDocument document = XDocument.Load(reader);

                        MetadataInfo metadata = null;
                        // Only children of the root are searched; the root element's own name is
                        // never checked.
                        XElement metadataElement = document.Root.Element(ELEMENT_NAME_METADATA);
                        if (metadataElement != null)
                        {
                            metadata = ReadMetadataInfo(metadataElement);

                        }
                        else
                        {
                            throw new ArgumentException(string.Format("element '{0}' not found",
                                ELEMENT_NAME_METADATA));
                        }

                        InstallTaskInfo installTask = null;
                        XElement installtaskElement = document.Root.Element(ELEMENT_NAME_INSTALLTASK);
                        if (installtaskElement != null)
                        {
                            installTask = ReadInstallTaskSettings(installtaskElement, launcherAppConfig);
                        }
                        else
                        {
                            throw new ArgumentException(string.Format("element '{0}' not found",
                                ELEMENT_NAME_INSTALLTASK));
                        }

                        UninstallTaskInfo uninstallTask = null;
                        // uninstallTask is optional; without it PackageConfig receives null for
                        // that part.
                        XElement uninstalltaskElement = document.Root.Element(ELEMENT_NAME_UNINSTALLTASK);
                        if (uninstalltaskElement != null)
                        {
                            uninstallTask = ReadUninstallTask(uninstalltaskElement, launcherAppConfig);
                        }

                        PackageConfig ret = new PackageConfig(metadata, installTask, uninstallTask);

                        return ret;

                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Read package config failed", ex);

                return null;
            }
        }
    }
}
