/*
 * Runs tests under the IDE's built-in coverage tools in a child process and opens the resulting
 * coverage file in the IDE. Available and Run check the same prerequisites: IDE version 8.0, the
 * Enterprise edition, the Performance Tools and SDK bin folders, and administrator rights. Run
 * instruments each assembly beside the test assembly that has a matching PDB, turns off
 * strong-name verification with sn -Vr, and runs the tests in a child process that reports back
 * through remoted listeners. It then turns verification back on. RunStarted starts the coverage
 * monitor on a new file and RunFinnished shuts it down and opens that file; they share the path
 * through coverageFile.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Security.Principal;
using ComTypes = System.Runtime.InteropServices.ComTypes;
using Process = System.Diagnostics.Process;
using EnvDTE;
using Microsoft.Win32;
using TortaTec.PEToolkit;
using TestDriven.TestRunner.Framework;
using TestDriven.TestRunner.Server;

namespace TestDriven.TestRunner.Coverage
{
	public class TeamCoverageTestRunner : Component, ITestRunner, ITestRunnerListener, IDynamicTestRunner
	{
		public bool Available
		{
			get
			{
				// These are the same checks as in Run but without output; Run repeats them so it
				// can report which one failed.
				DTE dte = (DTE) GetService(typeof(DTE));
				if (dte.Version != "8.0")
					return false;
				if (dte.Edition != "Enterprise")
					return false;

				string performanceToolsDir = findPerformanceToolsDir();
				if (performanceToolsDir == null)
					return false;

				string sdkBinDir = findSdkBinDir();
				if (sdkBinDir == null)
					return false;

				WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
				if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
					return false;

				return true;
			}
		}

		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			DTE dte = (DTE) GetService(typeof(DTE));
			if (dte.Version != "8.0")
			{
				traceListener.WriteLine("Coverage support is only available on .NET 2.0");
				return null;
			}
			if (dte.Edition != "Enterprise")
			{
				traceListener.WriteLine("Coverage support is only available on Visual Studio Team editions.");
				return null;
			}

			string performanceToolsDir = findPerformanceToolsDir();
			if (performanceToolsDir == null)
			{
				traceListener.WriteLine("Coverage support is only available when the VS2005 'Performance Tools' are installed.");
				return null;
			}

			string sdkBinDir = findSdkBinDir();
			if (sdkBinDir == null)
			{
				traceListener.WriteLine("Coverage support is only available when the .NET 2.0 SDK is installed.");
				return null;
			}

			WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
			if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
			{
				traceListener.WriteLine("Coverage support is only available to users in Administrator role.");
				return null;
			}

			TestRunResult result = executeWithCoverage(testListener, traceListener, assemblyPath, testPath, performanceToolsDir, sdkBinDir);
			return result;
		}

		private TestRunResult executeWithCoverage(
			ITestListener testListener, 
			ITraceListener traceListener, 
			string assemblyPath, 
			string testPath,
			string toolsDir,
			string sdkBinDir
			)
		{
			// Only the test assembly's own folder is searched, and when no assembly there has a
			// PDB nothing is instrumented and null is returned.
			string dir = Path.GetDirectoryName(assemblyPath);
			string[] assembliesToCover = findAssembliesToCover(dir);
			if (assembliesToCover.Length == 0)
			{
				traceListener.WriteLine("VSTT coverage only works with assemblies that have PDB information.");
				return null;
			}

			instrumentFiles(traceListener, assembliesToCover, toolsDir);
			// sn -Vr * registers every assembly for skipped strong-name verification so that
			// instrumented assemblies still load; the finally block undoes this with -Vu * even
			// when the run throws.
			string cmd = Path.Combine(sdkBinDir, "sn.exe");
			executeOutOfProc(traceListener, cmd, new string[] { "-Vr", "*" }, true);
			TestRunResult result;
			try
			{
				result = runOutOfProc(testListener, traceListener, assemblyPath, testPath);
			}
			finally
			{
				executeOutOfProc(traceListener, cmd, new string[] { "-Vu", "*" }, true);
			}
			return result;
		}

		private TestRunResult runOutOfProc(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			// Marshal listener urls
			string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)testListener);
			string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject)traceListener);

			// Create process invoker
			object[] args = new object[] { testListenerUrl, traceListenerUrl, assemblyPath, testPath, null };
			bool is32BitProcess = ImageUtilities.Is32Bit(assemblyPath);
			// ProcessInvoker receives the MethodInfo of the static run method with its five
			// arguments; the last one, the runner config path, stays null.
			using (ProcessInvoker invoker = new ProcessInvoker(is32BitProcess, null, new RunDelegate(run).Method, args))
			{
				// Get start info
				ProcessStartInfo info = invoker.StartInfo;
				info.UseShellExecute = false;
				info.CreateNoWindow = true;

				// Ensure that the debugee runs the same runtime as TestDriven.
				info.EnvironmentVariables["ComPlus_Version"] = RuntimeEnvironment.GetSystemVersion();

				// Start process
				try
				{
					// The process is kept in testRunnerProcess while it runs so that Abort can
					// kill it, and the finally block clears the field so that a later Abort does
					// nothing.
					testRunnerProcess = Process.Start(info);
					testRunnerProcess.WaitForExit();
				}
				catch (Exception ex)
				{
					Debug.WriteLine(ex);
					traceListener.WriteLine(ex.Message);
					return null;
				}
				finally
				{
					if (testRunnerProcess != null)
						testRunnerProcess.Dispose();
					testRunnerProcess = null;
				}
			}

			// Reports executed and successful once the process has run; individual test outcomes
			// reach the caller through the remote listeners.
			TestRunResult result = new TestRunResult();
			result.IsExecuted = true;
			result.IsSuccess = true;
			return result;
		}

		/// <summary>
		/// RunDelegate only supplies run's MethodInfo, so its parameters have to match run's in
		/// order and type.
		/// </summary>
		delegate void RunDelegate(string testListener, string traceListener, string assemblyPath, string testPath, string testRunnerConfigPath);
		private static void run(string testListenerUrl, string traceListenerUrl, string assemblyPath, string testPath, string testRunnerConfigPath)
		{
			// The MTATEST command seems to alter the COM+ version environment variable to
			// force the execution of CLR v1.1, let's clean it after use.
			SetEnvironmentVariable("ComPlus_Version", null);

			// We need to register our remoting channel in the process that we are executing
			RemotingServicesUtilities.EnsureChannelRegistered();

			// Send results back to parent process
			ITestListener testListener = (ITestListener) Activator.GetObject(typeof(ITestListener), testListenerUrl);
			ITraceListener traceListener = (ITraceListener) Activator.GetObject(typeof(ITraceListener), traceListenerUrl);
			ServerTestRunner serverTestRunner = new ServerTestRunner(testRunnerConfigPath);
			serverTestRunner.Run(testListener, traceListener, assemblyPath, testPath);
		}

		/// <summary>
		/// Kills the child test process if one is running, and ignores errors such as the process
		/// having already exited.
		/// </summary>
		public void Abort()
		{
			try
			{
				if (testRunnerProcess != null)
				{
					testRunnerProcess.Kill();
				}
			}
			catch (Exception ex)
			{
				// Futile, we just ignore it.
				Debug.WriteLine(ex);
			}
		}

		private static void instrumentFiles(ITraceListener traceListener, string[] assembliesToCover, string toolsDir)
		{
			foreach (string file in assembliesToCover)
				tryInstrumentFile(traceListener, file, toolsDir);
		}

		/// <summary>
		/// Pairs each PDB with a .dll of the same name, or else an .exe, in the same folder, and
		/// skips PDBs that have neither. For example, Foo.pdb with both Foo.dll and Foo.exe present
		/// yields only Foo.dll.
		/// </summary>
		private static string[] findAssembliesToCover(string dir)
		{
			ArrayList files = new ArrayList();

			// Add instrumentation for all pdb files
			foreach (string pdbFile in Directory.GetFiles(dir, "*.pdb"))
			{
				string name = Path.GetFileNameWithoutExtension(pdbFile);

				string dllFile = Path.Combine(dir, name + ".dll");
				if (File.Exists(dllFile))
				{
					files.Add(dllFile);
					continue;
				}

				string exeFile = Path.Combine(dir, name + ".exe");
				if (File.Exists(exeFile))
				{
					files.Add(exeFile);
					continue;
				}
			}

			return (string[]) files.ToArray(typeof(string));
		}

		private static void tryInstrumentFile(ITraceListener traceListener, string assemblyFile, string toolsDir)
		{
			if (!File.Exists(assemblyFile))
				return;

			instrumentFile(traceListener, assemblyFile, toolsDir);
		}

		private static void instrumentFile(ITraceListener traceListener, string assemblyPath, string toolsDir)
		{
			string vsInstrFile = Path.Combine(toolsDir, "VSInstr.exe");
			executeOutOfProc(traceListener, vsInstrFile, new string[] { assemblyPath, "/COVERAGE" }, true);
		}
		
		/// <summary>
		/// Runs a tool with no window, waits for it and returns its exit code. When showOutput is
		/// set, all of stdout is read before WaitForExit so the child cannot block on a full pipe,
		/// and the text goes to traceListener when one is given.
		/// </summary>
		private static int executeOutOfProc(ITraceListener traceListener, string exeFile, string[] args, bool showOutput)
		{
			string argsString = flattenArgs(args);
			ProcessStartInfo startInfo = new ProcessStartInfo(exeFile, argsString);

			if (showOutput)
				startInfo.RedirectStandardOutput = true;
			startInfo.UseShellExecute = false;
			startInfo.CreateNoWindow = true;
	
			using (Process process = Process.Start(startInfo))
			{
				if (showOutput)
				{
					string output = process.StandardOutput.ReadToEnd();
					if (traceListener != null)
						traceListener.WriteLine(output);
				}
				process.WaitForExit();

				return process.ExitCode;
			}
		}
		
		private static string flattenArgs(string[] args)
		{
			string s = "";
			foreach (string arg in args)
			{
				if (s.Length > 0)
					s += " ";
				// Embedded quotes are escaped with a backslash and each argument is quoted, e.g.
				// {a b, x"y} becomes "a b" "x\"y".
				string arg2 = arg.Replace(@"""", @"\""");
				s += "\"" + arg2 + "\"";
			}
			return s;
		}
		
		private static string findPerformanceToolsDir()
		{
			string installDir = findInstallDir();
			if (installDir == null)
				return null;
			
			// The folder is found two levels above the IDE install folder, and GetFullPath
			// resolves the .. segments in the path that is returned.
			string dir = Path.Combine(installDir, @"..\..\Team Tools\Performance Tools");
			if (!Directory.Exists(dir))
				return null;
			
			return Path.GetFullPath(dir);	
		}

		private static string findSdkBinDir()
		{
			string installDir = findInstallDir();
			if (installDir == null)
				return null;
			
			// The same relative lookup, here for the SDK bin folder that holds sn.exe.
			string dir = Path.Combine(installDir, @"..\..\SDK\v2.0\bin");
			if (!Directory.Exists(dir))
				return null;
			
			return Path.GetFullPath(dir);	
		}

		private static string findInstallDir()
		{
			// Returns null when the 8.0 IDE key or its InstallDir value is missing, which makes
			// both folder lookups, and therefore Available, fail.
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\VisualStudio\8.0"))
			{
				if (key == null)
					return null;
				return (string) key.GetValue("InstallDir");
			}
		}

		public void RunStarted(object sender, EventArgs e)
		{
			// Each run gets a new timestamped file name, stored in coverageFile for RunFinnished,
			// and older .coverage files in that solution's folder are deleted first.
			coverageFile = newCoverageFile();
			string coverageDir = Path.GetDirectoryName(coverageFile);
			clearCoverageDir(coverageDir);

			string tmpFile = Path.GetFileNameWithoutExtension(coverageFile);
			// VSPerfCmd is given the path without its extension, e.g.
			// ...\Coverage\S\S@<time>.coverage becomes ...\Coverage\S\S@<time>, while RunFinnished
			// looks for the full name with the extension.
			string outputPath = Path.Combine(coverageDir, tmpFile);

			string cmd = getVSPerfCmd();
			executeOutOfProc(null, cmd, new string[] { "/START:COVERAGE", "/OUTPUT:" + outputPath }, false);
		}

		public void RunFinnished(object sender, EventArgs e)
		{
			// The monitor is shut down before the file check. The file is opened in the IDE only
			// if it exists, and otherwise the expected path is just traced.
			string cmd = getVSPerfCmd();
			executeOutOfProc(null, cmd, new string[] { "/SHUTDOWN" }, false);
			
			if (File.Exists(coverageFile))
			{
				DTE dte = (DTE) GetService(typeof(DTE));
				dte.ItemOperations.OpenFile(coverageFile, "{FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF}");
			}
			else
			{
				Trace.WriteLine("Couldn't find coverage file at '" + coverageFile + "'");
			}
		}

		private static void clearCoverageDir(string coverageDir)
		{
			// CreateDirectory handles the first run for a solution, when the folder does not yet
			// exist, and a file that cannot be deleted is traced and skipped.
			Directory.CreateDirectory(coverageDir);
			foreach (string file in Directory.GetFiles(coverageDir, "*.coverage"))
			{
				try
				{
					File.Delete(file);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
				}
			}
		}

		private static string getVSPerfCmd()
		{
			string performanceToolsDir = findPerformanceToolsDir();
			return Path.Combine(performanceToolsDir, "VSPerfCmd.exe");
		}
		
		private string newCoverageFile()
		{
			string tmpDir = Path.GetTempPath();
			string coverageDir = Path.Combine(tmpDir, @"TortaTec\TestDriven.NET 2.0\Coverage");

			string name = "Unknown";
			DTE dte = (DTE) GetService(typeof(DTE));
			// Without the IDE object, both the folder and the file are named "Unknown".
			if (dte != null)
			{
				name = (string) dte.Solution.Properties.Item("Name").Value;
			}
			coverageDir = Path.Combine(coverageDir, name);

			// The "u" format contains colons, which are not allowed in file names, so they become
			// underscores, e.g. 12:30:05 becomes 12_30_05.
			string time = DateTime.Now.ToString("u").Replace(':', '_');
			string file = name + @"@" + time + ".coverage";

			return Path.Combine(coverageDir, file);
		}

		/// <summary>
		/// Set only while a child test process is running, and read by Abort.
		/// </summary>
		private Process testRunnerProcess;
		private string coverageFile;

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool SetEnvironmentVariable(string lpName, string lpValue);
	}
}
