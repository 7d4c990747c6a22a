/*
 * Runs tests under Mono by starting a child process that calls the static run method. That method
 * connects back to the caller's listeners over remoting and drives a ServerTestRunner. Run turns
 * the listeners into URLs, lets ProcessInvoker build the start info for run, then redirects that
 * start through mono.exe and waits for the process to exit.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Windows.Forms;
using TortaTec.PEToolkit;
using TestDriven.TestRunner.Framework;
using TestDriven.TestRunner.Server;

namespace TestDriven.TestRunner.Mono
{
	public class MonoTestRunner : Component, ITestRunner, IDynamicTestRunner
	{
		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			string testListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) testListener);
			string traceListenerUrl = RemotingServicesUtilities.GetUrl((MarshalByRefObject) traceListener);

			// The last slot is the test runner config path, which is passed as null.
			object[] parms = new object[] {testListenerUrl, traceListenerUrl, assemblyPath, testPath, null};

			MethodInfo method = new RunDelegate(run).Method;
			bool x86 = ImageUtilities.Is32Bit(assemblyPath);
			using (ProcessInvoker invoker = new ProcessInvoker(x86, null, method, parms))
			{
				try
				{
					ProcessStartInfo info = invoker.StartInfo;
					MonoApplication monoApplication = new MonoApplication();
					string runtimeVersion = RuntimeEnvironment.GetSystemVersion();
					// The original host and its arguments move behind mono.exe, pinned to this
					// process's runtime version: host.exe with arguments a b becomes
					// --runtime=<this version> "host.exe" a b.
					info.Arguments = string.Format("--runtime={0} \"{1}\" {2}", runtimeVersion, info.FileName, info.Arguments);
					info.FileName = monoApplication.ApplicationPath;
					info.CreateNoWindow = true;
					info.UseShellExecute = false;
					using (Process process = Process.Start(info))
						process.WaitForExit();
				}
				catch (Exception ex)
				{
					// Any failure to start or wait is reported to both the process trace and the
					// trace listener, and the method returns null.
					Trace.WriteLine(ex);
					traceListener.WriteLine(ex.Message);
					return null;
				}
				// Reports executed and successful once the process has run; the real outcomes
				// reach the caller through the test listener.
				TestRunResult result = new TestRunResult();
				result.IsExecuted = true;
				result.IsSuccess = true;
				return result;
			}
		}

		/// <summary>
		/// Exists only to obtain the MethodInfo of run for ProcessInvoker.
		/// </summary>
		delegate void RunDelegate(string testListener, string traceListener, string assemblyPath, string testPath, string testRunnerConfigPath);

		/// <summary>
		/// Runs in the child process. It registers a channel, reaches the listeners by URL and
		/// reports any runner exception through the trace listener. The channel is unregistered
		/// even when connecting fails.
		/// </summary>
		static void run(string testListenerUrl, string traceListenerUrl, string assemblyPath, string testPath, string testRunnerConfigPath)
		{
			TcpChannel channel = RemotingServicesUtilities.EnsureChannelRegistered();

			try
			{
				ITestListener testListener = (ITestListener)Activator.GetObject(typeof(ITestListener), testListenerUrl);
				ITraceListener traceListener = (ITraceListener)Activator.GetObject(typeof(ITraceListener), traceListenerUrl);
				try
				{
					ServerTestRunner runner = new ServerTestRunner(testRunnerConfigPath);
					runner.Run(testListener, traceListener, assemblyPath, testPath);
				}
				catch (Exception ex)
				{
					traceListener.WriteLine(ex + "");
				}
			}
			finally
			{
				ChannelServices.UnregisterChannel(channel);
			}
		}

		public void Abort()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// True only when the registry yields a Mono path and the file exists at that path.
		/// </summary>
		public bool Available
		{
			get
			{
				MonoApplication monoApplication = new MonoApplication();
				string path = monoApplication.ApplicationPath;
				if (path == null)
					return false;
				if (!File.Exists(path))
				{
					Trace.WriteLine("Couldn't find Mono at '" + path + "'");
					return false;
				}
				return true;
			}
		}
	}
}
