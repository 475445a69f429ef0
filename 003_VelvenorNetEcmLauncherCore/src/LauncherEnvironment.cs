using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Velvenor.NetEcm.Launcher.Core
{
	/// <summary>
	/// Keeps named launch variables and expands %variable% placeholders and ${Func(args)} calls in
	/// launch settings; function results come from the OnFunc handler. Access to the variable list
	/// is serialized by locking on the list itself.
	/// </summary>
	public class LauncherEnvironment : ILauncherEnvironment
	{
		/// <summary>
		/// Supplies the result for each ${Func(args)} call; with no handler attached every function
		/// yields an empty string, which stops function expansion.
		/// </summary>
		public event FuncEventHandler OnFunc;

		/// <summary>
		/// Is used to mark variables ex. %variablename%
		/// </summary>
		private const string stringMarkVariable = "%";

		/// <summary>
		/// Is the start to functions ex: ${Prompt(message;defaultvalue)}
		/// </summary>
		private const string stringStartFunc = "${";

		/// <summary>
		/// Is used when start of function argument list ex ${Prompt(message;defaultvalue)}
		/// </summary>
		private const string stringStartFuncArg = "(";

		/// <summary>
		/// Is used when the end of a function is found ex: ${Prompt(message;defaultvalue)}
		/// </summary>
		private const string stringFuncEnd = ")}";

		/// <summary>
		/// Holds all declared variables
		/// </summary>
		private List<LauncherVariable> variables = new List<LauncherVariable>();

		/// <summary>
		/// Names of the supported functions ex ${func(arg1;arg2)}
		/// </summary>
		private List<string> functions;

		public LauncherEnvironment()
		{
			variables = new List<LauncherVariable>();
			// Only names in LauncherEnvFuncName are recognised as functions; any other name after
			// ${ ends expansion.
			functions = Enum.GetNames(typeof(LauncherEnvFuncName)).ToList();
		}

		/// <summary>
		/// Sets a variable
		/// </summary>
		/// <param name="name">Is the variable name</param>
		/// <param name="value">Is the value to set</param>
		public void SetEnvironmentVariable(LauncherEnvVarName name, string value = "")
		{
			lock (variables)
			{
				// Each name is stored at most once, so a second set overwrites the earlier value
				// instead of adding a duplicate.
				LauncherVariable var = variables.Find(x => x.Name == name);
				if (var != null)
				{
					var.Value = value;
				}
				else
				{
					variables.Add(new LauncherVariable(name, value));
				}
			}
		}

		/// <summary>
		/// Returns a str variable
		/// </summary>
		/// <param name="name">Is the variablename</param>
		/// <returns>The value of the variable</returns>
		public string this[LauncherEnvVarName name]
		{
			get
			{
				lock (variables)
				{
					LauncherVariable var = variables.Find(x => x.Name == name);
					if (var != null)
					{
						return var.Value;
					}
				}
				// An unset variable reads as an empty string, never null.
				return string.Empty;
			}
		}

		/// <summary>
		/// Returns a variable
		/// </summary>
		/// <param name="name">Is the variablename</param>
		/// <returns>The value of the variable</returns>
		public string GetEnvironmentVariable(LauncherEnvVarName name)
		{
			return this[name];
		}
		public string GetEnvironmentVariable(string name)
		{
			if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is null or empty");
			string value;

			// Names matching a LauncherEnvVarName member, ignoring case, are read from this
			// object; any other name goes to the process environment and may return null.
			if (Enum.GetNames(typeof(LauncherEnvVarName)).ToList().Contains(name, StringComparer.OrdinalIgnoreCase))
			{
				try
				{
					LauncherEnvVarName envVarName = (LauncherEnvVarName)Enum.Parse(typeof (LauncherEnvVarName), name, true);
					value = GetEnvironmentVariable(envVarName);
				}
				catch (Exception)
				{
					value = string.Empty;
				}
			}
			else
			{
				bool virtualProgramFilesX86 = CheckHandleEnvironmentVariableProgramFiles86();
				// In a 32-bit process where the system drive has no "Program Files (x86)" folder,
				// the x86 name is answered with the plain PROGRAMFILES value.
				if (name.Equals("PROGRAMFILES(X86)", StringComparison.InvariantCultureIgnoreCase) && virtualProgramFilesX86)
				{
					name = "PROGRAMFILES";
				}
				return Environment.GetEnvironmentVariable(name);
			}

			return value;
		}


		/// <summary>
		/// True only for a 32-bit process when "&lt;SYSTEMDRIVE&gt;\Program Files (x86)" does not
		/// exist.
		/// </summary>
		private static bool CheckHandleEnvironmentVariableProgramFiles86()
		{
			bool folderX86Exists =
				System.IO.Directory.Exists(Environment.GetEnvironmentVariable("SYSTEMDRIVE") + @"\Program Files (x86)");
			bool is32BitProcess = IntPtr.Size == 4;
			bool virtualProgramFilesX86 = !folderX86Exists && is32BitProcess;
			return virtualProgramFilesX86;
		}


		/// <summary>
		/// Returns a st containing all variables expanded
		/// </summary>
		/// <param name="value">Is the variable</param>
		/// <returns>All variables expanded</returns>
		private string ExpandVariables(string value)
		{
			string returnValue = value;

			lock (variables)
			{
				// Every occurrence of each declared variable is replaced, matching the marker
				// case-insensitively, before process environment variables are expanded. The search
				// goes on after the inserted value, so a value that itself contains %name% of the
				// same variable is inserted once.
				foreach (LauncherVariable variable in variables)
				{
					string varValue = string.Format("{0}{1}{0}", stringMarkVariable, variable.Name);
					int index = returnValue.IndexOf(varValue, StringComparison.OrdinalIgnoreCase);
					while (index >= 0)
					{
						returnValue = returnValue.Substring(0, index) + variable.Value + returnValue.Substring(index + varValue.Length);
						index = returnValue.IndexOf(varValue, index + variable.Value.Length, StringComparison.OrdinalIgnoreCase);
					}
				}
			}

		  //Handle 32 bit processes on 64 bit OS.
			if (CheckHandleEnvironmentVariableProgramFiles86())
			{
				// Rewrites the x86 placeholder only when the folder check holds, so
				// ExpandEnvironmentVariables then fills in the plain Program Files path.
				returnValue = Regex.Replace(returnValue, @"%PROGRAMFILES\(X86\)%", @"%PROGRAMFILES%", RegexOptions.IgnoreCase);
			}
			return Environment.ExpandEnvironmentVariables(returnValue);
			

		}

		/// <summary>
		/// Function types @See enum:LauncherEnvFuncName<br/>
		/// Returns a string containing all functions expanded
		/// </summary>
		/// <param name="value">Is the value that we whats to expand functions</param>
		/// <returns>A string with expanded functions</returns>
		private string ExpandFunctions(string value)
		{
			string returnValue = value;
			// Searches from the last ${ backwards, so the innermost or rightmost call is evaluated
			// first and its result can become an argument of an enclosing call. Example:
			// "${A(${B(x)})}" runs B(x) first, then A with B's result.
			int firstIndex = returnValue.LastIndexOf(stringStartFunc);
			while (firstIndex >= 0)
			{
				// The function name is the text between ${ and the next "("; an unknown name, a
				// missing ")}" or an empty result returns the string with the remaining calls left
				// unexpanded.
				int index = returnValue.IndexOf(stringStartFuncArg, firstIndex);
				if (index >= 0)
				{
					string func = returnValue.Substring(firstIndex + stringStartFunc.Length, index - (firstIndex + stringStartFunc.Length));
					if (functions.Contains(func, StringComparer.OrdinalIgnoreCase))
					{
						LauncherEnvFuncName funcEnum = (LauncherEnvFuncName)Enum.Parse(typeof(LauncherEnvFuncName), func, true);
						// Arguments run up to the first ")}" after "(", so an argument containing
						// ")}" is cut short there.
						int endIndex = returnValue.IndexOf(stringFuncEnd, index);
						if (endIndex >= 0)
						{
							string funcArguments = returnValue.Substring(index + stringStartFuncArg.Length, endIndex - (index + stringStartFuncArg.Length));
							string funcValue = ExecOnFunc(funcEnum, funcArguments);
							if (!string.IsNullOrEmpty(funcValue))
							{
								returnValue = returnValue.Substring(0, firstIndex) + funcValue + returnValue.Substring(endIndex + stringFuncEnd.Length);
								// The search restarts from the end after each replacement, so a
								// result that itself contains ${ is expanded in turn.
								firstIndex = returnValue.LastIndexOf(stringStartFunc);
							}
							else
							{
								return returnValue;
							}
						}
						else
						{
							return returnValue;
						}
					}
					else
					{
						return returnValue;
					}
				}
				else
				{
					return returnValue;
				}
			}
			return returnValue;
		}

		public string Expand(string value)
		{
			// Null and empty input both return an empty string.
			if (string.IsNullOrEmpty(value)) return string.Empty;
			// Variables are expanded before functions, so %name% placeholders inside function
			// arguments are already substituted when the handler runs.
			string funcs = ExpandVariables(value);
			return ExpandFunctions(funcs);

		}

		/// <summary>
		/// Invoke the OnFunc event
		/// </summary>
		/// <param name="funcName">Is the function name</param>
		/// <param name="args">Is the function arguments</param>
		/// <returns>The function result</returns>
		private string ExecOnFunc(LauncherEnvFuncName funcName, string args)
		{
			if (OnFunc != null)
			{
				return OnFunc(funcName, args);
			}
			return string.Empty;
		}

		private class LauncherVariable
		{
			public LauncherEnvVarName Name { get; private set; }
			public string Value { get; set; }

			public LauncherVariable(LauncherEnvVarName name, string value = "")
			{
				this.Name = name;
				this.Value = value;
			}
		}
	}
}
