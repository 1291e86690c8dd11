/*
 * These tests run `dotnet msbuild` as a child process on the example project, pass properties as
 * `-p:` arguments and optionally set `TMPDIR`, then check the exit code and the captured console
 * output. Most tests pass an empty `LogFile` and look for the tool's echoed variables in that
 * output.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

namespace JalleDor.Tests
{
	// Runs the task as users do: MSBuild from the .NET SDK on example/build.proj, with -p: overrides.
	public class BuildMSIFactoryProjectTests
	{
		/// <summary>
		/// `CallerFilePath` fills `self` with this source file's compile-time path, so the project
		/// is found from the source tree rather than the test output folder.
		/// </summary>
		static string Example([CallerFilePath] string self = "") =>
			Path.GetFullPath(Path.Combine(Path.GetDirectoryName(self)!, "..", "example", "build.proj"));

		static (int Code, string Output) MSBuild(string? tmpDir, params string[] properties)
		{
			var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
			// `-nr:false` keeps no MSBuild node alive after the run, and `-v:n` makes
			// normal-importance messages appear in the output.
			foreach (string arg in new[] { "msbuild", Example(), "-nologo", "-nr:false", "-v:n" })
				info.ArgumentList.Add(arg);
			foreach (string property in properties)
				info.ArgumentList.Add("-p:" + property);
			// A fresh `TMPDIR` gives the child its own temp folder, so a test can check afterwards
			// that the folder is empty.
			if (tmpDir != null)
				info.Environment["TMPDIR"] = tmpDir;
			using var proc = Process.Start(info)!;
			// Reading stdout to the end before `WaitForExit` keeps the child from blocking on a
			// full pipe.
			string output = proc.StandardOutput.ReadToEnd();
			proc.WaitForExit();
			return (proc.ExitCode, output);
		}

		static string NewDir() => Directory.CreateTempSubdirectory().FullName;

		// what the tool printed, after the task's own lines
		static string ToolOutput(string output) => output.Substring(output.IndexOf("Building project:"));

		[Fact]
		public void BuildsTheProjectAndLogsTheReturnCode()
		{
			// Empty values override whatever the project sets for these properties.
			var (code, output) = MSBuild(null, "BuildVars=", "LogFile=");
			Assert.Equal(0, code);
			Assert.Contains("Building project: " + Path.Combine(Path.GetDirectoryName(Example())!, "MySetup.xml"), output);
			Assert.Contains("MSIFACT return code: 0", output);
		}

		[Fact]
		public void PassesTheCallersINIFileAndLeavesIt()
		{
			string ini = Path.Combine(NewDir(), "vars.ini");
			File.WriteAllText(ini, "[Variables]\nProductName=From File\n");
			var (code, output) = MSBuild(null, "VarsINIFile=" + ini, "LogFile=");
			Assert.Equal(0, code);
			Assert.Contains("ProductName=From File", ToolOutput(output));
			// With an INI file given, the project's default `Version=1.0` must not reach the tool.
			Assert.DoesNotContain("Version=1.0", output);
			Assert.True(File.Exists(ini));
		}

		[Fact]
		public void WritesInlineBuildVarsToATemporaryINIAndDeletesIt()
		{
			string tmp = NewDir();
			// The quotes keep the semicolon-separated list as one property value instead of
			// several properties.
			var (code, output) = MSBuild(tmp, "BuildVars=\"Version=2.0;Name=Other App\"", "LogFile=");
			Assert.Equal(0, code);
			Assert.Contains("Version=2.0", ToolOutput(output));
			Assert.Contains("Name=Other App", ToolOutput(output));
			Assert.Empty(Directory.EnumerateFileSystemEntries(tmp));
		}

		[Fact]
		public void PassesTheLogFile()
		{
			string log = Path.Combine(NewDir(), "setup.log");
			var (code, _) = MSBuild(null, "LogFile=" + log);
			Assert.Equal(0, code);
			// The expected text has an LF between the project's default pairs.
			Assert.Contains("Version=1.0\nName=My App", File.ReadAllText(log));
		}

		[Theory]
		[InlineData("MSIFactoryExePath=/missing/setup-tool", "Cannot find MSI Factory.exe: /missing/setup-tool")]
		[InlineData("ProjectFilePath=/missing/MySetup.xml", "Cannot find project file: /missing/MySetup.xml")]
		[InlineData("VarsINIFile=/missing/vars.ini", "Cannot find variables INI file: /missing/vars.ini")]
		public void FailsTheBuildWithTheTasksOwnError(string property, string error)
		{
			var (code, output) = MSBuild(null, property, "LogFile=");
			Assert.NotEqual(0, code);
			Assert.Contains("error : " + error, output);
		}

		[Fact]
		public void LogsTheToolsErrorOutputAndFailsOnItsReturnCode()
		{
			// "not a pair" has no `=`, so the tool rejects it and returns 1.
			var (code, output) = MSBuild(null, "BuildVars=\"Version=2.0;not a pair\"", "LogFile=");
			Assert.NotEqual(0, code);
			Assert.Contains("Not a key=value line in", output);
			Assert.Contains("error : MSI Factory.exe failed with return code 1", output);
		}
	}
}
