/*
 * Starts a process-management application in the desktop sessions of users who run certain
 * processes, passing it package metadata and, when it can be found, Configuration Manager job data
 * read from WMI. ManageProcesses does nothing when the config is disabled or a task sequence
 * environment object can be created. StartOpenProcessHandling first builds the job data: the
 * triggering deployment type from CCM_AppEnforceStatus and its name, the job XML documents from
 * the XML store, the applications and sibling deployment types found in them, and install actions
 * from CITask records. CreateCommandLine turns all of it into one quoted command line, built once
 * and reused for every session. In system context one process is started per distinct session
 * running a matching process, using a primary token from WTSQueryUserToken; otherwise the current
 * user's own token is duplicated and used. No exception leaves ManageProcesses; failures are
 * logged.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml;
using System.Management;

namespace Velvenor.NetEcm.Launcher.Core
{

	public class OpenProcessHandler : IOpenProcessHandler
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Set once by the constructor and never null, because the constructor rejects null.
		/// </summary>
		private OpenProcessHandlerConfig config;

		#region ExternalDlls

		#region ConstantsFromDlls

		private const short SW_SHOW = 5;

		private const uint TOKEN_QUERY = 0x0008;
		private const uint TOKEN_DUPLICATE = 0x0002;
		private const uint TOKEN_ASSIGN_PRIMARY = 0x0001;

		/// <summary>
		/// Together with SW_SHOW these make the new window visible and force the feedback cursor
		/// while it starts.
		/// </summary>
		private const int STARTF_USESHOWWINDOW = 0x00000001;
		private const int STARTF_FORCEONFEEDBACK = 0x00000040;

		/// <summary>
		/// Needed because CreateEnvironmentBlock builds a Unicode environment block.
		/// </summary>
		private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
		/// <summary>
		/// Starts the child outside any job object of the calling process, so it is not ended with
		/// that job; if the job does not allow breakaway, CreateProcessAsUser fails.
		/// </summary>
		private const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;

		#endregion ConstantsFromDlls

		#region StructuresFromDlls

		/// <summary>
		/// The order gives the Win32 SECURITY_IMPERSONATION_LEVEL values 0 to 3, which are passed
		/// to DuplicateTokenEx as int.
		/// </summary>
		internal enum SecurityImpersonationLevel
		{
			SecurityAnonymous,
			SecurityIdentification,
			SecurityImpersonation,
			SecurityDelegation
		}

		/// <summary>
		/// TokenPrimary is 1 as in the Win32 TOKEN_TYPE; CreateProcessAsUser needs a primary token.
		/// </summary>
		internal enum TokenType
		{
			TokenPrimary = 1,
			TokenImpersonation
		}

		/// <summary>
		/// Field order and types follow the Win32 STARTUPINFO layout; cb must hold its marshaled
		/// size before the call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct StartupInformation
		{
			public uint cb;
			public string lpReserved;
			public string lpDesktop;
			public string lpTitle;
			public uint dwX;
			public uint dwY;
			public uint dwXSize;
			public uint dwYSize;
			public uint dwXCountChars;
			public uint dwYCountChars;
			public uint dwFillAttribute;
			public uint dwFlags;
			public short wShowWindow;
			public short cbReserved2;
			public IntPtr lpReserved2;
			public IntPtr hStdInput;
			public IntPtr hStdOutput;
			public IntPtr hStdError;
		}

		/// <summary>
		/// Receives the new process and thread handles, which the caller has to close.
		/// </summary>
		internal struct ProcessInformation
		{
			public IntPtr hProcess;
			public IntPtr hThread;
			public uint dwProcessId;
			public uint dwThreadId;
		}

		/// <summary>
		/// Used with only nLength set, so the default security descriptor is used and handles are
		/// not inheritable.
		/// </summary>
		internal struct SecurityAttributes
		{
			public uint nLength;
			public IntPtr lpSecurityDescriptor;
			public bool bInheritHandle;
		}

		#endregion StructuresFromDlls

		#region FunctionsFromDlls

		/// <summary>
		/// With no CharSet given, the strings are marshaled as ANSI and the call binds to the ANSI
		/// entry point.
		/// </summary>
		[DllImport("advapi32.dll", EntryPoint = "CreateProcessAsUser", SetLastError = true)]
		private static extern bool CreateProcessAsUser(
			IntPtr hToken,
			string lpApplicationName,
			string lpCommandLine,
			ref SecurityAttributes lpProcessAttributes,
			ref SecurityAttributes lpThreadAttributes,
			bool bInheritHandles,
			uint dwCreationFlags,
			IntPtr lpEnvironment,
			string lpCurrentDirectory,
			ref StartupInformation lpStartupInfo,
			out ProcessInformation lpProcessInformation);

		/// <summary>
		/// Returns the token of the user logged on to the given session; this only works when the
		/// caller runs as LocalSystem.
		/// </summary>
		[DllImport("wtsapi32.dll", EntryPoint = "WTSQueryUserToken", SetLastError = true)]
		private static extern bool WTSQueryUserToken(
			int sessionId,
			out IntPtr phToken);

		[DllImport("advapi32.dll", EntryPoint = "DuplicateTokenEx", SetLastError = true)]
		private static extern bool DuplicateTokenEx(
			IntPtr hExistingToken,
			uint dwDesiredAccess,
			ref SecurityAttributes lpThreadAttributes,
			int ImpersonationLevel,
			int dwTokenType,
			ref IntPtr phNewToken);

		[DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
		private static extern bool CloseHandle(
			IntPtr hObject);

		/// <summary>
		/// The block it creates must be freed with DestroyEnvironmentBlock.
		/// </summary>
		[DllImport("userenv.dll", EntryPoint = "CreateEnvironmentBlock", SetLastError = true)]
		private static extern bool CreateEnvironmentBlock(
			ref IntPtr lpEnvironment,
			IntPtr hToken,
			bool bInherit);

		[DllImport("userenv.dll", EntryPoint = "DestroyEnvironmentBlock", SetLastError = true)]
		private static extern bool DestroyEnvironmentBlock(
			IntPtr lpEnvironment);

		#endregion FunctionsFromDlls

		#endregion ExternalDlls

		public OpenProcessHandler(OpenProcessHandlerConfig config)
		{
			if (config == null) throw new ArgumentNullException("config");
			this.config = config;
		}

		#region PUBLIC

		/// <summary>
		/// Entry point. When the config is disabled the call returns at once; otherwise every
		/// exception is caught and logged, so a caller never sees a failure.
		/// </summary>
		public void ManageProcesses(MetadataInfo metadataInfo, IEnumerable<string> processNames)
		{
			if (config.Enabled)
			{
				try
				{
					if (!IsTaskSequenceRunning())
					{
						StartOpenProcessHandling(config.ProcessManagementApplication, metadataInfo, processNames, config.Timeout);
					}
					else
					{
						log.Debug("Running task sequence detected. Open process handling will not be started.");
					}
				}
				catch (Exception ex)
				{
					log.Error("ManageProcesses failed", ex);
				}
			}
		}

		#endregion


		/// <summary>
		/// Returns a primary token for the session's user, or IntPtr.Zero if either step fails. The
		/// caller owns the returned handle. The queried token is closed right after duplication,
		/// whether or not duplication succeeded.
		/// </summary>
		private IntPtr GetUserToken(int sessionID)
		{
			IntPtr primaryToken = IntPtr.Zero;
			IntPtr userToken = IntPtr.Zero;

			bool bResult = WTSQueryUserToken(sessionID, out userToken);
			if (bResult)
			{
				SecurityAttributes sa = new SecurityAttributes();
				sa.nLength = (uint)Marshal.SizeOf(sa);

				bool bDuplicated = DuplicateTokenEx(userToken, TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY, ref sa, (int)SecurityImpersonationLevel.SecurityIdentification, (int)TokenType.TokenPrimary, ref primaryToken);
			  CloseHandle(userToken);
			  if (!bDuplicated)
			  {
				  log.ErrorFormat("Get user token failed: Converting impersonation token into primary token failed with error code {0}", Marshal.GetLastWin32Error());
			  }
			}
			else
			{
				log.ErrorFormat("Get user token failed: Query user token failed with error code {0}", Marshal.GetLastWin32Error());
			}

			return primaryToken;
		}

		/// <summary>
		/// Returns IntPtr.Zero on failure. bInherit false keeps the calling process's own variables
		/// out of the user's block.
		/// </summary>
		private IntPtr GetEnvironmentBlock(IntPtr userToken)
		{
			IntPtr envBlock = IntPtr.Zero;

			if (!CreateEnvironmentBlock(ref envBlock, userToken, false))
			{
				log.ErrorFormat("Creating environment block failed with error code {0}", Marshal.GetLastWin32Error());
			}

			return envBlock;
		}

		/// <summary>
		/// lpApplicationName is null, so the executable is taken from the first token of the
		/// command line, the quoted application path. WinSta0\Default is the interactive desktop,
		/// so the window appears to the logged-on user. With a zero environment block the child
		/// inherits the caller's environment. The call does not wait for the child; a failure is
		/// only logged.
		/// </summary>
		private void StartProcessAsUser(string commandLine, IntPtr userToken, IntPtr environmentBlock)
		{
			ProcessInformation procInfo = new ProcessInformation();

			SecurityAttributes processAttributes = new SecurityAttributes();
			processAttributes.nLength = (uint)Marshal.SizeOf(processAttributes);

			SecurityAttributes threadAttributes = new SecurityAttributes();
			threadAttributes.nLength = (uint)Marshal.SizeOf(threadAttributes);

			StartupInformation startupInfo = new StartupInformation();
			startupInfo.cb = (uint)Marshal.SizeOf(startupInfo);
			startupInfo.lpDesktop = @"WinSta0\Default";
			startupInfo.dwFlags = STARTF_USESHOWWINDOW | STARTF_FORCEONFEEDBACK;
			startupInfo.wShowWindow = SW_SHOW;

			if (!CreateProcessAsUser(userToken, null, commandLine, ref processAttributes, ref threadAttributes, false, CREATE_UNICODE_ENVIRONMENT | CREATE_BREAKAWAY_FROM_JOB, environmentBlock, null, ref startupInfo, out procInfo))
			{
				log.ErrorFormat("Start process as user failed with error code {0}", Marshal.GetLastWin32Error());
			}
			else
			{
				// Closing these handles does not end the child; it only releases this process's
				// references.
				CloseHandle(procInfo.hThread);
				CloseHandle(procInfo.hProcess);
			}
		}

		/// <summary>
		/// Takes ownership of userToken: the token is always closed after the launch attempt, and
		/// the environment block is freed if one was created, so callers must not use the token
		/// afterwards.
		/// </summary>
		private void StartProcessAsUser(string commandLine, IntPtr userToken)
		{
			IntPtr envBlock = GetEnvironmentBlock(userToken);

			StartProcessAsUser(commandLine, userToken, envBlock);

			if (envBlock != IntPtr.Zero)
			{
				DestroyEnvironmentBlock(envBlock);
			}

			CloseHandle(userToken);
		}

		/// <summary>
		/// GetProcessesByName expects a name without path or extension, so "C:\Apps\tool.exe" is
		/// looked up as "tool". Matches come from every session, and Distinct yields each session
		/// once, so one launch happens per session; no names gives no sessions.
		/// </summary>
		private IEnumerable<int> GetSessionIDsByProcessNames(IEnumerable<string> processNames)
		{
			List<Process> processes = new List<Process>();
			foreach(string processName in processNames)
			{
				string name = Path.GetFileNameWithoutExtension(processName);
				processes.AddRange(Process.GetProcessesByName(name).ToList());
			}
			return processes.Select(p => p.SessionId).Distinct();
		}

		#region OPEN PROCESS HANDLING

		/// <summary>
		/// Job data and command line are built before the context check, so every session gets the
		/// same arguments.
		/// </summary>
		private void StartOpenProcessHandling(string applicationPath, MetadataInfo metadata, IEnumerable<string> processNames, int timeout)
		{
			CcmJobData ccmJobData = GetAndPrepareCcmJobData();

			string arguments = CreateCommandLine(applicationPath, metadata, ccmJobData, processNames, timeout);
			log.DebugFormat("Open process handling command line: {0}", arguments);
			
			WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
			if (currentIdentity.IsSystem)
			{
				log.Debug("Running in system context. Starting process for each logged on user that runs a forbidden process.");
				// A session is skipped when no token can be obtained for it; GetUserToken has
				// already logged why.
				foreach (int sessionID in GetSessionIDsByProcessNames(processNames))
				{
					IntPtr userToken = GetUserToken(sessionID);
					if (userToken != IntPtr.Zero)
					{
						log.DebugFormat("Starting process in session {0}.", sessionID);
						StartProcessAsUser(arguments, userToken);
					}
				}
			}
			else
			{
				log.Debug("Running in user context. Starting process for current user only.");
				int sessionID = Process.GetCurrentProcess().SessionId;
				// The identity owns its token handle, and StartProcessAsUser closes the handle it is
				// given, so it gets a primary duplicate of the token.
				IntPtr userToken = IntPtr.Zero;
				SecurityAttributes sa = new SecurityAttributes();
				sa.nLength = (uint)Marshal.SizeOf(sa);
				// The return value is not read; success is judged by userToken staying IntPtr.Zero
				// on failure.
				DuplicateTokenEx(currentIdentity.Token, TOKEN_ASSIGN_PRIMARY | TOKEN_DUPLICATE | TOKEN_QUERY, ref sa, (int)SecurityImpersonationLevel.SecurityIdentification, (int)TokenType.TokenPrimary, ref userToken);
				if (userToken != IntPtr.Zero)
				{
					log.DebugFormat("Starting process in session {0}.", sessionID);
					StartProcessAsUser(arguments, userToken);
				}
			}
		}

		/// <summary>
		/// Null gives an empty string through Convert.ToString, and an empty value is returned
		/// unchanged. The result is meant to sit between double quotes, as CreateCommandLine places
		/// it.
		/// </summary>
		private static string EscapeArgument(object value)
		{
			string text = Convert.ToString(value);
			// Double quotes are escaped and the backslashes before them or at the end doubled, so
			// the value stays inside its quoted argument. Example: a\"b\ becomes a\\\"b\\.
			return string.IsNullOrEmpty(text) ? text : Regex.Replace(Regex.Replace(text, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1");
		}

		/// <summary>
		/// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
		/// not doubled again: a'b\c becomes a\'b\\c. Used for values placed in single-quoted WQL
		/// string literals.
		/// </summary>
		private static string EscapeWql(string value)
		{
			return string.IsNullOrEmpty(value) ? value : value.Replace("\\", "\\\\").Replace("'", "\\'");
		}

		/// <summary>
		/// Lists are joined with quote-space-quote, so inside the outer quotes each item becomes
		/// its own quoted argument: names a.exe and b.exe give -f "a.exe" "b.exe", and applications
		/// A with group 1 and B with group 2 give -j "A;1" "B;2". The timeout is written unquoted.
		/// An empty process list still produces -f "".
		/// </summary>
		private string CreateCommandLine(string applicationPath, MetadataInfo metadata, CcmJobData ccmJobData, IEnumerable<string> processNames, int timeout)
		{
			string appsToEnforceParam = null;
			string deploymentTypesParam = null;
			if (ccmJobData != null)
			{
				appsToEnforceParam = string.Join("\" \"", ccmJobData.Applications.Select(x => string.Format("{0};{1}", EscapeArgument(x.ID), x.GroupID)).ToArray());
				// Only deployment types with a resolved install action are sent, as
				// ID;Name;WasTrigger;InstallAction;group IDs, with the flag and action written by
				// name and the group IDs joined with commas.
				deploymentTypesParam = string.Join("\" \"", ccmJobData.DeploymentTypes
														.Where(x => x.InstallAction != CcmInstallAction.Unknown)
														.Select(x => string.Format("{0};{1};{2};{3};{4}"
															, EscapeArgument(x.ID)
															, EscapeArgument(x.Name)
															, x.WasTrigger
															, x.InstallAction
															, string.Join(",", x.ApplicationGroupIDs.Select(y => y.ToString()).ToArray()))).ToArray());
			}

			string processNamesParam = string.Join("\" \"", processNames.Select(x => EscapeArgument(x)).ToArray());

			string arguments = string.Format("\"{0}\" -m \"{1}\" -p \"{2}\" -v \"{3}\" -r \"{4}\" -f \"{5}\" -t {6}", applicationPath, EscapeArgument(metadata.Manufacturer), EscapeArgument(metadata.ProductName), EscapeArgument(metadata.Version), EscapeArgument(metadata.PackageVersion), processNamesParam, timeout);
			// Both lists must be non-empty; if no deployment type got an install action, only the
			// metadata and process arguments are sent.
			if (!string.IsNullOrEmpty(appsToEnforceParam) && !string.IsNullOrEmpty(deploymentTypesParam))
			{
				arguments += string.Format(" -j \"{0}\" -k \"{1}\"", appsToEnforceParam, deploymentTypesParam);
			}
			else
			{
				log.DebugFormat("Incomplete CCM data, only sending metadata to OpenProcessHandler.");
				log.DebugFormat("appsToEnforceParam: \"{0}\"", appsToEnforceParam);
				log.DebugFormat("deploymentTypesParam: \"{0}\"", deploymentTypesParam);
			}
			return arguments;
		}

		/// <summary>
		/// GetTypeFromProgID returns null when the ProgID is not registered, and CreateInstance
		/// then throws, so this gives false. Any failure to create the object counts as no running
		/// task sequence.
		/// </summary>
		private bool IsTaskSequenceRunning()
		{
			bool retVal = false;
			Type tsEnvironmentType = Type.GetTypeFromProgID("Microsoft.SMS.TSEnvironment");
			try
			{
				Activator.CreateInstance(tsEnvironmentType);
				retVal = true;
			}
			catch (Exception)
			{
			}

			return retVal;
		}

		/// <summary>
		/// Returns null only when no triggering deployment type is found; otherwise the job data
		/// holds at least that deployment type, even when no job documents are read.
		/// </summary>
		private CcmJobData GetAndPrepareCcmJobData()
		{
			CcmJobData ccmJobData = null;
			CcmDeploymentType triggeringDeploymentType = GetTriggeringDeploymentType();
			if (triggeringDeploymentType != null)
			{
				IEnumerable<XmlDocument> jobDocuments = GetCIJobDocuments();
				ccmJobData = GetCcmJobData(jobDocuments, triggeringDeploymentType);
				if (ccmJobData != null)
				{
					GetDeploymentTypeInstallActions(ref ccmJobData);
				}
			}
			if (ccmJobData == null)
			{
				log.DebugFormat("Found no job data.");
			}
			else
			{
				log.DebugFormat("Found job data. Found {0} application IDs and {1} deployment types", ccmJobData.Applications.Count, ccmJobData.DeploymentTypes.Count);
			}
			return ccmJobData;
		}

		/// <summary>
		/// If several enforcement status instances exist, the ReconnectData of the last one wins. A
		/// missing value or a Revision of another type leaves the result null, so no job data is
		/// built.
		/// </summary>
		private CcmDeploymentType GetTriggeringDeploymentType()
		{
			CcmDeploymentType currentDeploymentType = null;
			ManagementBaseObject managementObject = null;
			try
			{
				ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\ccm\\CIModels", string.Format("SELECT * FROM {0}", "CCM_AppEnforceStatus"));
				ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
				foreach (ManagementObject managementObj in managementObjectCollection)
				{
					managementObject = (ManagementBaseObject)managementObj.Properties["ReconnectData"].Value;
					managementObj.Dispose();
				}
				managementObjectCollection.Dispose();
				managementObjectSearcher.Dispose();
			}
			catch (Exception ex)
			{
				log.Error("Failed to get value 'ReconnectData' from WMI class 'CCM_AppEnforceStatus' in namespace 'root\\ccm\\CIModels'.", ex);
			}
			if (managementObject == null)
			{
				log.Debug("No running deployment type enforcement found in WMI.");
			}
			else
			{
				try
				{
					string deploymentTypeID = (string)managementObject.Properties["AppDeliveryTypeId"].Value;
					uint revision = (uint)managementObject.Properties["Revision"].Value;

					currentDeploymentType = new CcmDeploymentType
					{
						ID = deploymentTypeID,
						Name = string.Empty,
						Revision = revision,
						WasTrigger = true,
						InstallAction = CcmInstallAction.Unknown
					};
					log.DebugFormat("Deployment type of currently running enforcement is ID: '{0}', Revision: '{1}'", deploymentTypeID, revision);
				}
				catch (Exception ex2)
				{
					log.Error("Failed to get deployment type of the current enforcement.", ex2);
				}
			}
			if (currentDeploymentType != null)
			{
				currentDeploymentType.Name = GetDeploymentTypeName(currentDeploymentType);
			}
			return currentDeploymentType;
		}

		/// <summary>
		/// Matches both ID and revision; if several rows match, the last name wins, and an empty
		/// string is returned when none match or the query fails.
		/// </summary>
		private string GetDeploymentTypeName(CcmDeploymentType deploymentType)
		{
			string name = string.Empty;
			try
			{
				log.DebugFormat("Searching name for deployment type ID: '{0}', Revision: '{1}'", deploymentType.ID, deploymentType.Revision);
				ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\ccm\\CIModels", string.Format("SELECT * FROM CCM_AppDeliveryTypeSynclet WHERE AppDeliveryTypeId = '{0}' AND Revision = {1}", EscapeWql(deploymentType.ID), deploymentType.Revision));
				ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
				foreach (ManagementObject managementObj in managementObjectCollection)
				{
					name = (string)managementObj.Properties["AppDeliveryTypeName"].Value;
					log.DebugFormat("Found name '{0}' for DeploymentTypeID '{1}', Revision: '{2}'", name, deploymentType.ID, deploymentType.Revision);
					managementObj.Dispose();
				}
				managementObjectCollection.Dispose();
				managementObjectSearcher.Dispose();
			}
			catch (Exception ex)
			{
				log.Error(string.Format("Failed to get name for DeploymentTypeID: '{0}', Revision: '{1}'.", deploymentType.ID, deploymentType.Revision), ex);
			}
			if (string.IsNullOrEmpty(name))
			{
				log.DebugFormat("Could not find name for DeploymentTypeID: '{0}', Revision: '{1}'", deploymentType.ID, deploymentType.Revision);
			}
			return name;
		}

		/// <summary>
		/// Documents with empty text are skipped. The try covers the whole loop, so an error such
		/// as malformed XML ends the scan and returns the documents read up to then.
		/// </summary>
		private IEnumerable<XmlDocument> GetCIJobDocuments()
		{
			List<XmlDocument> jobDocuments = new List<XmlDocument>();
			try
			{
				ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\ccm\\XmlStore", string.Format("SELECT * FROM {0} WHERE StoreId='Configuration Item Agent State Store'", "XmlDocument"));
				ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
				foreach (ManagementObject managementObj in managementObjectCollection)
				{
					string jobID = (string)managementObj.Properties["Id"].Value;
					string xmlDocument = (string)managementObj.Properties["Text"].Value;
					log.DebugFormat("Getting job document for job '{0}'", jobID);
					if (string.IsNullOrEmpty(xmlDocument))
					{
						log.DebugFormat("No job document found for job '{0}'", jobID);
					}
					else
					{
						log.DebugFormat("Found job document for job '{0}'", jobID);
						XmlDocument jobDocument = new XmlDocument();
						jobDocument.LoadXml(xmlDocument);
						jobDocuments.Add(jobDocument);
					}
					managementObj.Dispose();
				}
				managementObjectCollection.Dispose();
				managementObjectSearcher.Dispose();
			}
			catch (Exception ex)
			{
				log.Error("Failed to get job documents from WMI class 'XmlDocument' in namespace 'root\\ccm\\XmlStore'.", ex);
			}
			return jobDocuments;
		}
		
		/// <summary>
		/// In each document the entries whose Name and Version equal the trigger's ID and revision
		/// are found; within their parent, the application entry and every deployment type entry
		/// are read. The trigger is among those siblings, so it also receives job and group IDs. An
		/// error ends work on that document only; later documents are still read.
		/// </summary>
		private CcmJobData GetCcmJobData(IEnumerable<XmlDocument> jobDocuments, CcmDeploymentType triggeringDeploymentType)
		{
			CcmJobData jobData = new CcmJobData();
			jobData.DeploymentTypes.Add(triggeringDeploymentType);
			int applicationGroupID = 0;
			foreach (XmlDocument jobDocument in jobDocuments)
			{
				try
				{
					XmlNamespaceManager namespaceManager = new XmlNamespaceManager(jobDocument.NameTable);
					namespaceManager.AddNamespace("ci", "http://schemas.microsoft.com/SystemsManagementServer/2005/05/CIAgent");
					string jobID = jobDocument.DocumentElement.Attributes["Id"].Value;
					string selectString = string.Format("//ci:ConfigurationItems/ci:ConfigurationItem/ci:ChildrenEntries/ci:ChildEntry[@Name=\"{0}\"][@Version=\"{1}\"]", triggeringDeploymentType.ID, triggeringDeploymentType.Revision);
					XmlNodeList deploymentTypeNodes = jobDocument.SelectNodes(selectString, namespaceManager);
					foreach (XmlNode deploymentTypeNode in deploymentTypeNodes)
					{
						XmlNode applicationNode = deploymentTypeNode.ParentNode.SelectSingleNode("ci:ChildEntry[contains(@Name, \"/Application_\")]", namespaceManager);
						string applicationID = applicationNode.Attributes["Name"].Value;
						CcmApplication application = jobData.Applications.Where(x => x.ID.Equals(applicationID, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
						if (application == null)
						{
							// Group IDs start at 1 and follow first-seen order, with application
							// IDs compared case-insensitively: the first new application gets 1,
							// the next 2.
							applicationGroupID++;
							application = new CcmApplication
							{
								ID = applicationID,
								GroupID = applicationGroupID
							};
							jobData.Applications.Add(application);
						}
						log.DebugFormat("Found application ID '{0}'", applicationID);
						IEnumerable<XmlNode> dtNodes = deploymentTypeNode.ParentNode.SelectNodes("ci:ChildEntry[contains(@Name, \"/DeploymentType_\")]", namespaceManager).OfType<XmlNode>().ToList();
						foreach (XmlNode dtNode in dtNodes)
						{
							string deploymentTypeID = dtNode.Attributes["Name"].Value;
							uint revision = 0u;
							// A missing or non-numeric version parses as 0, and such entries are
							// not added as new deployment types, nor recorded.
							uint.TryParse(dtNode.Attributes["Version"].Value, out revision);
							log.DebugFormat("Found deployment type ID: '{0}', Revision: '{1}'", deploymentTypeID, revision);
							CcmDeploymentType deploymentType = jobData.DeploymentTypes
								.Where(x => x.ID.Equals(deploymentTypeID, StringComparison.InvariantCultureIgnoreCase)
									&& x.Revision.Equals(revision))
								.FirstOrDefault();
							if (deploymentType == null && revision != 0u)
							{
								deploymentType = new CcmDeploymentType
								{
									ID = deploymentTypeID,
									Name = string.Empty,
									Revision = revision,
									WasTrigger = false,
									InstallAction = CcmInstallAction.Unknown
								};
								jobData.DeploymentTypes.Add(deploymentType);
							}
							if (deploymentType != null)
							{
								// The job ID and the application's group ID are added each time
								// the deployment type is seen, so a deployment type shared by
								// several applications carries several group IDs.
								deploymentType.JobIDs.Add(jobID);
								deploymentType.ApplicationGroupIDs.Add(application.GroupID);
							}
						}
					}
				}
				catch (Exception ex)
				{
					log.Error("Failed to parse current job document", ex);
				}
			}
			return jobData;
		}

		/// <summary>
		/// For each deployment type, CITask rows with the same CI ID and version are read. The
		/// first row whose RefJobs shares a job ID, compared case-insensitively, and whose
		/// TaskAction is Install or Uninstall sets the action; later rows are skipped once it is
		/// set. Other actions leave Unknown, and such types are left out of the command line. A
		/// failure for one type is logged and the rest continue.
		/// </summary>
		private void GetDeploymentTypeInstallActions(ref CcmJobData ccmJobData)
		{
			foreach (CcmDeploymentType dt in ccmJobData.DeploymentTypes)
			{
				try
				{
					ManagementObjectSearcher managementObjectSearcher = new ManagementObjectSearcher("root\\ccm\\CITasks", string.Format("SELECT * FROM CCM_CITask WHERE CIId = '{0}' AND CIVersion = {1}", EscapeWql(dt.ID), dt.Revision));
					ManagementObjectCollection managementObjectCollection = managementObjectSearcher.Get();
					foreach (ManagementObject managementObj in managementObjectCollection)
					{
						if (dt.InstallAction == CcmInstallAction.Unknown)
						{
							string			taskAction	= (string)managementObj.Properties["TaskAction"].Value;
							string			taskType	= (string)managementObj.Properties["TaskType"].Value;
							string			userSID		= (string)managementObj.Properties["UserSid"].Value;
							string[]		refJobs		= (string[])managementObj.Properties["RefJobs"].Value;
							if (refJobs != null && dt.JobIDs.Intersect(refJobs, StringComparer.InvariantCultureIgnoreCase).Count() > 0)
							{
								log.DebugFormat("Found matching job IDs in CITask ID: '{0}', Revision: '{1}', TaskAction: '{2}', TaskType: '{3}', UserSid: '{4}'", dt.ID, dt.Revision, taskAction, taskType, userSID);
								if ("Install".Equals(taskAction, StringComparison.InvariantCultureIgnoreCase))
								{
									dt.InstallAction = CcmInstallAction.Install;
								}
								else if ("Uninstall".Equals(taskAction, StringComparison.InvariantCultureIgnoreCase))
								{
									dt.InstallAction = CcmInstallAction.Uninstall;
								}
								if (dt.InstallAction != CcmInstallAction.Unknown)
								{
									log.DebugFormat("DeploymentType '{0}', InstallAction is set to '{1}'", dt.ID, dt.InstallAction);
								}
							}
							else
							{
								log.DebugFormat("CITask ID '{0}', Revision: '{1}', TaskAction: '{2}', TaskType: '{3}', UserSid: '{4}' does not contain any matching job IDs", dt.ID, dt.Revision, taskAction, taskType, userSID);
							}
						}
						managementObj.Dispose();
					}
					managementObjectCollection.Dispose();
					managementObjectSearcher.Dispose();
				}
				catch (Exception ex)
				{
					log.Error(string.Format("Failed to get install action for deployment type ID: '{0}', Revision: '{1}'", dt.ID, dt.Revision), ex);
				}
			}
		}

		#endregion OPEN PROCESS HANDLING
	}
}
