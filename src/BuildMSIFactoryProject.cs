using System;
using System.Diagnostics;
using System.IO;
using System.Text;

using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;

namespace JalleDor
{
	/// <summary>
	/// MSBuild task that runs the setup tool on a project file and fails the build when the tool's
	/// exit code is nonzero.
	/// </summary>
	public class BuildMSIFactoryProject : Task
	{
		#region private member variables
		private string m_ProjectFile;  // MANDATORY: m_SUFWIExePath's project file
		private string m_SUFWIExePath; // MANDATORY: m_SUFWIExePath's exe path
		private string m_VarsINIFile;  // OPTIONAL:  will be used for variables
		private string[] m_BuildVarsList;  // OPTIONAL: this is a list of key=value of variables in MANDATORY INI format
		private string m_LogFile;		   // OPTIONAL: if parameter is not declared, no logging will take place
		#endregion private member variables

		public override bool Execute()
		{
			Log.LogMessage("Building MSI Factory Project...");

			// validate input files
			if ( !File.Exists(m_SUFWIExePath) )
			{
				Log.LogError("Cannot find MSI Factory.exe: " + m_SUFWIExePath);
				return false;
			}

			if ( !File.Exists(m_ProjectFile) )
			{
				Log.LogError("Cannot find project file: " + m_ProjectFile);
				return false;
			}
			Log.LogMessage("Project file: " + m_ProjectFile);

			// prepare process object for calling MSI Factory.exe
			Process proc = new Process();

			// setup process parameters
			proc.StartInfo.RedirectStandardOutput = true;
			proc.StartInfo.RedirectStandardError = true;
			proc.StartInfo.FileName = m_SUFWIExePath;
			proc.StartInfo.UseShellExecute = false;

			// build command line
			string args;

			// MANDATORY parameters first
			args = "/BUILD \"" + m_ProjectFile + "\" /STDOUT";

			string tempFile = "";

			// OPTIONAL
			if ( !String.IsNullOrEmpty(m_VarsINIFile) )
			{
				// validate existing INI file
				if ( !File.Exists(m_VarsINIFile) )
				{
					Log.LogError("Cannot find variables INI file: " + m_VarsINIFile);
					return false;
				}

				args += " \"/VARS:" + m_VarsINIFile + "\"";

				Log.LogMessage("Using variables INI file: " + m_VarsINIFile);
			}
			else if ( m_BuildVarsList != null && m_BuildVarsList.Length > 0 )
			{
				// create a temporary file with necessary variables
				tempFile = GetTempINIFileName();
				// Each BuildVars entry is written verbatim as one line under the [Variables]
				// section, so entries must already be in key=value form.
				StreamWriter writer = new StreamWriter(tempFile, true, Encoding.ASCII);
				writer.WriteLine("[Variables]");

				Log.LogMessage("BuildVars specified:");
				// write keys/values
				foreach ( string str in m_BuildVarsList )
				{
					Log.LogMessage(str);
					writer.WriteLine(str);
				}
				writer.Close();

				// pass temporary file on command-line
				args += " \"/VARS:" + tempFile + "\"";
			}

			if ( !String.IsNullOrEmpty(m_LogFile) )
			{
				args += " \"/LOG:" + m_LogFile + "\"";
			}

			proc.StartInfo.Arguments = args;

			// start process
			if ( proc.Start() )
			{
				// Read standard error in the background and standard output to the end before waiting,
				// so the tool cannot stall on either full pipe while this task waits for it to exit.
				System.Threading.Tasks.Task<string> errorOutput = proc.StandardError.ReadToEndAsync();
				Log.LogMessage( proc.StandardOutput.ReadToEnd() );
				proc.WaitForExit();
				Log.LogMessage( errorOutput.Result );
			}

			Log.LogMessage("MSIFACT return code: " + proc.ExitCode);

			// tempFile stays empty unless BuildVars were written, and File.Exists("") is false, so
			// a caller's own VARS INI file is never deleted here.
			if ( File.Exists(tempFile) )
			{
				File.Delete(tempFile);
			}

			// process exit code
			if ( 0 != proc.ExitCode )
			{
				Log.LogError("MSI Factory.exe failed with return code " + proc.ExitCode);
			}

			proc.Close();

			// A nonzero exit code has just logged an error, so this returns false for it as well
			// as for any earlier logged error.
			return !Log.HasLoggedErrors;
		}

		[Required]
		public string ProjectFilePath
		{
			set { m_ProjectFile = value; }
			get { return m_ProjectFile; }
		}

		[Required]
		public string MSIFactoryExePath
		{
			set { m_SUFWIExePath = value; }
			get { return m_SUFWIExePath; }
		}

		public string VarsINIFile
		{
			set { m_VarsINIFile = value; }
			get { return m_VarsINIFile; }
		}

		public string[] BuildVars
		{
			set { m_BuildVarsList = value; }
			get { return m_BuildVarsList; }
		}

		public string LogFile
		{
			set { m_LogFile = value; }
			get { return m_LogFile; }
		}

		private string GetTempINIFileName()
		{
			// The created file is moved to its name with ".ini" appended, e.g. "tmp1A2B.tmp" becomes
			// "tmp1A2B.tmp.ini", so the name stays reserved and the one file is deleted after the run.
			string str = Path.GetTempFileName();
			File.Move(str, str + ".ini");
			str += ".ini";

			return str;
		}
	}
}
