/*
 * Runs tests under the dotTrace CPU profiler. Run picks the first installed profiler and clears
 * any old snapshot next to the assembly. The profiler then launches the command line that
 * ProcessInvoker built for the static run method, which connects back to the listeners and drives
 * a ServerTestRunner. While the profiler runs, ComPlus_Version is set in this process and the
 * profiler is held in runningProfiler so Abort can kill it. Afterwards both are reset and any
 * snapshot is opened.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.dotTrace.Integration;
using TestDriven.TestRunner.Framework;
using TestDriven.TestRunner.Server;
using TortaTec.PEToolkit;

namespace TestDriven.TestRunner.Profilers
{
	public class DotTraceTestRunner : Component, ITestRunner, IDynamicTestRunner
	{
		/// <summary>
		/// Calls the Win32 function directly so the change reaches the process environment block
		/// that child processes inherit; a null value removes the variable.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		static extern bool SetEnvironmentVariable(string lpName, string lpValue);

		private InstalledProfiler runningProfiler;

		#region ITestRunner Members

		public bool Available
		{
			get
			{
				// This one exact runtime version string is never offered.
				if (RuntimeEnvironment.GetSystemVersion() == "v1.0.3705")
					return false;

				InstalledProfiler profiler = findProfiler();
				if (profiler == null)
					return false;

				return true;
			}
		}

		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			InstalledProfiler profiler = findProfiler();
			if (profiler == null)
			{
				Trace.WriteLine("Couldn't find dotTrace profiler.");
				return null;
			}

			string traceFile = assemblyPath + ".dtc";
			// The snapshot path is the assembly path plus .dtc, for example a.dll.dtc; deleting it
			// first means a file found afterwards came from this run.
			if (File.Exists(traceFile))
				File.Delete(traceFile);
			TestRunResult result = traceRun(testListener, traceListener, assemblyPath, testPath, profiler, traceFile);
			if (File.Exists(traceFile))
				profiler.Browse(traceFile, false);
			return result;
		}

		TestRunResult traceRun(ITestListener testListener, ITraceListener traceListener, 
			string assemblyPath, string testPath, InstalledProfiler profiler, string traceFile)
		{
			string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) testListener);
			string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) traceListener);

			object[] parms = new object[] {testListenerUrl, traceListenerUrl, assemblyPath, testPath, null};
			
			MethodInfo method = new RunDelegate(run).Method;
			bool x86 = ImageUtilities.Is32Bit(assemblyPath);
			using (ProcessInvoker invoker = new ProcessInvoker(x86, null, method, parms))
			{
				string comPlusVersionBackup = Environment.GetEnvironmentVariable("ComPlus_Version");
				try
				{
					ProcessStartInfo info = invoker.StartInfo;
					// Pins the profiled child to the same CLR version. It is set in this process's
					// environment, which the child inherits, until the run ends.
					SetEnvironmentVariable("ComPlus_Version", RuntimeEnvironment.GetSystemVersion());
					// The invoker's own file and arguments become the profiler's command line; the
					// start info itself is never started directly.
					string commandLine = '"' + info.FileName + '"' + " " + info.Arguments;
					string workingDir = Path.GetDirectoryName(assemblyPath);
					this.runningProfiler = profiler;

					runningProfiler.StartCPU(commandLine, workingDir, traceFile, true, true, false);
					runningProfiler.WaitForExit();
				}
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                    traceListener.WriteLine(ex.Message);
                    return null;
                }
    			finally
                {
					this.runningProfiler = null;
					// Restores the saved value; if none was set, the null backup removes the
					// variable again.
					SetEnvironmentVariable("ComPlus_Version", comPlusVersionBackup);
				}
				// Reports success once the profiler has run; test outcomes are reported through
				// the listeners.
				TestRunResult result = new TestRunResult();
				result.IsExecuted = true;
				result.IsSuccess = true;
				return result;
			}
		}

		delegate void RunDelegate(string testListener, string traceListener, string assemblyPath, string testPath, string testRunnerConfigPath);

		public InstalledProfiler findProfiler()
		{
			InstalledProfiler[] profilers = InstalledProfiler.Gather();
			if (profilers == null || profilers.Length == 0)
				return null;
			return profilers[0];
		}

		static void run(string testListenerUrl, string traceListenerUrl, string assemblyPath, string testPath, string testRunnerConfigPath)
		{
			// Runs in the profiled child and clears the pinned version, so processes it starts do
			// not inherit it.
			SetEnvironmentVariable("ComPlus_Version", null);
			RemotingServicesUtilities.EnsureChannelRegistered();
			ITestListener testListener = (ITestListener) Activator.GetObject(typeof(ITestListener), testListenerUrl);
			ITraceListener traceListener = (ITraceListener) Activator.GetObject(typeof(ITraceListener), traceListenerUrl);
			ServerTestRunner runner = new ServerTestRunner(testRunnerConfigPath);
			runner.Run(testListener, traceListener, assemblyPath, testPath);
		}

		#endregion

		public void Abort()
		{
			// Only acts while a trace run is in progress; a failed kill is only traced.
			if (runningProfiler != null)
				try
				{
					runningProfiler.Kill();
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
				}
		}
	}
}
