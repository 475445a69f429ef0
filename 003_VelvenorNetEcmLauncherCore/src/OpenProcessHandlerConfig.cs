/*
 * Holds the settings for open process handling. When enabled, a negative timeout is raised to 0
 * and an application path is required; a disabled config keeps whatever values it is given.
 */
using System;

namespace Velvenor.NetEcm.Launcher.Core
{
	public class OpenProcessHandlerConfig
	{
		public bool Enabled
		{
			get;
			set;
		}

		public int Timeout
		{
			get;
			set;
		}

		public string ProcessManagementApplication
		{
			get;
			private set;
		}

		public OpenProcessHandlerConfig(bool enabled, int timeout, string processManagementApplication)
		{
			if (enabled)
			{
				if (timeout < 0) timeout = 0; 
				if (string.IsNullOrEmpty(processManagementApplication))
				{
					throw new ArgumentException("processManagmentApplication required");
				}
			}
			Enabled = enabled;
			Timeout = timeout;
			ProcessManagementApplication = processManagementApplication;
		}
	}
}
