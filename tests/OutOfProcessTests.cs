/*
 * Exercises the runners that run tests in separate processes. Each test builds a ClientTestRunner
 * or a subclass from an XML element, runs the sample assemblies into a fresh RecordingListener,
 * and parses from the trace the process id that the sample test prints. Process checks read the
 * runner processes' environment and command line from /proc. The TypeMock and Mono checks change
 * registry values and put them back in finally blocks. The last tests cover a manager dropping a
 * remoted runner whose lease expires, and ProcessInvoker calling a static method of this class in
 * a child process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using TestDriven.TestRunner.Client;
using TestDriven.TestRunner.Framework;
using TestDriven.TestRunner.Mono;
using TestDriven.TestRunner.Server;
using Xunit;

namespace TestDriven.TestRunner.Tests
{
	public class OutOfProcessTests
	{
		/// <summary>
		/// The trace output of this sample test holds environment variable values and a 'Process
		/// N:' line giving the id of the process that ran it.
		/// </summary>
		const string PrintsEnvironment = "SampleTests.RunnerProcessTests.PrintsEnvironment";

		/// <summary>
		/// Create is called on a new T with no parent or context, and the runner it returns is the
		/// one used, not the new T itself.
		/// </summary>
		static T Create<T>(string section) where T : ClientTestRunner, new()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(section);
			return (T) new T().Create(null, null, doc.DocumentElement);
		}

		static RecordingListener Run(ITestRunner runner, string assemblyPath, string testPath)
		{
			RecordingListener listener = new RecordingListener();
			runner.Run(listener, listener, assemblyPath, testPath);
			return listener;
		}

		/// <summary>
		/// 'Process 4321:' in the trace gives 4321. If no such line exists the group is empty and
		/// int.Parse throws FormatException.
		/// </summary>
		static int ProcessOf(RecordingListener listener)
		{
			return int.Parse(Regex.Match(listener.Trace, @"Process (\d+):").Groups[1].Value);
		}

		[Fact]
		public void RunsInReusedRunnerProcessesPerPlatform()
		{
			using (ClientTestRunner runner = Create<ClientTestRunner>("<testRunner frameworkVersion='v9.9' environmentVariables='COR_PROFILER=sample' />"))
			{
				Assert.Equal(3, Run(runner, RecordingListener.SampleTests, "").Results.Count);

				RecordingListener listener = Run(runner, RecordingListener.SampleTests, PrintsEnvironment);
				// Inside the test ComPlus_Version reads empty, yet the next check finds v9.9 in
				// the environment the process started with, where /proc separates entries with
				// NUL. The appended newline matches the end of the last trace line.
				Assert.Contains("COR_PROFILER=sample, ComPlus_Version=\n", listener.Trace + "\n");
				int process = ProcessOf(listener);
				Assert.Contains("ComPlus_Version=v9.9\0", File.ReadAllText("/proc/" + process + "/environ"));
				// A second run on the same platform reuses the same process.
				Assert.Equal(process, ProcessOf(Run(runner, RecordingListener.SampleTests, PrintsEnvironment)));

				// The x86 sample assembly gets its own process, started from
				// ProcessInvocation86.exe.
				int process86 = ProcessOf(Run(runner, RecordingListener.SampleTests86, PrintsEnvironment));
				Assert.NotEqual(process, process86);
				Assert.Contains("ProcessInvocation86.exe", File.ReadAllText("/proc/" + process86 + "/cmdline"));

				RecordingListener missing = new RecordingListener();
				// A missing assembly gives a null result and no results, and the trace names the
				// path.
				Assert.Null(runner.Run(missing, missing, "/no/such/Tests.dll", ""));
				Assert.Contains("/no/such/Tests.dll", missing.Trace);
				Assert.Empty(missing.Results);
			}
		}

		[Fact]
		public void AbortStopsALongRun()
		{
			using (ClientTestRunner runner = Create<ClientTestRunner>("<testRunner />"))
			{
				// The runner process is up before the long run, so the abort lands while the test sleeps.
				Run(runner, RecordingListener.SampleTests, PrintsEnvironment);
				// Abort runs on another thread after 5 seconds. Its exception is kept and asserted
				// after Join, so a failure there shows up in this test.
				Exception abortError = null;
				Thread aborter = new Thread(delegate()
				{
					Thread.Sleep(5000);
					try
					{
						runner.Abort();
					}
					catch (Exception e)
					{
						abortError = e;
					}
				});
				Stopwatch watch = Stopwatch.StartNew();
				aborter.Start();
				Run(runner, RecordingListener.SampleTests, "SampleTests.RunnerProcessTests.Sleeps");
				// The abort must cut the Sleeps test short, well within 30 seconds.
				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));
				aborter.Join();
				Assert.Null(abortError);

				const string addsTwoNumbers = "SampleTests.ArithmeticTests.AddsTwoNumbers";
				// The same runner must still pass a test after the abort.
				Assert.Equal(TestState.Passed, Run(runner, RecordingListener.SampleTests, addsTwoNumbers).StateOf(addsTwoNumbers));
			}
		}

		[Fact]
		public void TypeMockRunnerIsAvailableOnlyWhereTypeMockIsInstalled()
		{
			const string key = @"SOFTWARE\TypeMock\TypeMock.NET";
			TypeMockTestRunner runner = Create<TypeMockTestRunner>("<testRunner environmentVariables='Cor_Enable_Profiling=1;COR_PROFILER={B146457E-9AED-4624-B1E5-968D274416EC}' />");
			try
			{
				// A user key without InstallDir hides the machine's.
				Registry.CurrentUser.CreateSubKey(key).Close();
				Assert.False(runner.Available);

				using (RegistryKey userKey = Registry.CurrentUser.CreateSubKey(key))
					userKey.SetValue("InstallDir", "/opt/TypeMock");
				Assert.True(runner.Available);
				Assert.Contains("COR_PROFILER={B146457E-9AED-4624-B1E5-968D274416EC}", Run(runner, RecordingListener.SampleTests, PrintsEnvironment).Trace);
			}
			finally
			{
				// The user key is removed and the runner disposed whether or not the asserts pass.
				Registry.CurrentUser.DeleteSubKeyTree(key);
				runner.Dispose();
			}
		}

		[Fact]
		public void MonoRunnerRunsUnderTheRegisteredMono()
		{
			MonoTestRunner runner = new MonoTestRunner();
			Assert.True(runner.Available);
			Assert.Equal(3, Run(runner, RecordingListener.SampleTests, "").Results.Count);

			// The key is opened writable so DefaultCLR can be deleted, and the old value is
			// written back in finally even if the assert fails.
			using (RegistryKey mono = Registry.LocalMachine.OpenSubKey(@"Software\Novell\Mono", true))
			{
				string defaultCLR = (string) mono.GetValue("DefaultCLR");
				mono.DeleteValue("DefaultCLR");
				try
				{
					Assert.False(runner.Available);
				}
				finally
				{
					mono.SetValue("DefaultCLR", defaultCLR);
				}
			}
		}

		[Fact]
		public void ManagerDropsARunnerWhoseLeaseHasExpired()
		{
			// Leases are polled every 100 ms, so a 500 ms lease is noticed well before the 1500 ms
			// sleep ends.
			LifetimeServices.LeaseManagerPollTime = TimeSpan.FromMilliseconds(100);
			using (TestRunnerManager manager = new TestRunnerManager("ManagerDropsARunner"))
			{
				ShortLivedTestRunner runner = new ShortLivedTestRunner();
				// Marshal registers the runner for remoting, which gives it the short lease set in
				// InitializeLifetimeService.
				RemotingServices.Marshal(runner);
				manager.SetTestRunner(runner);
				Assert.Same(runner, manager.GetTestRunner());

				Thread.Sleep(1500);
				Assert.Null(manager.GetTestRunner());
			}
		}

		/// <summary>
		/// The lease starts at 500 ms instead of the default. Run returns null and Abort does
		/// nothing, because only the lease matters to the manager test.
		/// </summary>
		class ShortLivedTestRunner : MarshalByRefObject, ITestRunner
		{
			public override object InitializeLifetimeService()
			{
				ILease lease = (ILease) base.InitializeLifetimeService();
				lease.InitialLeaseTime = TimeSpan.FromMilliseconds(500);
				return lease;
			}

			public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
			{
				return null;
			}

			public void Abort()
			{
			}
		}

		[Fact]
		public void ProcessInvokerCallsTheMethodInAChildProcess()
		{
			// The child writes into this temp file, which is how the test sees that the call
			// happened.
			string file = Path.GetTempFileName();
			MethodInfo method = typeof(OutOfProcessTests).GetMethod("writeArguments", BindingFlags.NonPublic | BindingFlags.Static);
			// The third argument is null and must arrive as null, so the child writes 'null' for
			// it.
			using (ProcessInvoker invoker = new ProcessInvoker(false, null, method, new object[] { file, "text", null }))
			{
				invoker.StartInfo.UseShellExecute = false;
				Process process = Process.Start(invoker.StartInfo);
				process.WaitForExit();
				Assert.Equal(0, process.ExitCode);
			}
			Assert.Equal("text, null", File.ReadAllText(file));
		}

		/// <summary>
		/// This method is found by name through reflection and run in the child process.
		/// </summary>
		static void writeArguments(string file, string text, string none)
		{
			File.WriteAllText(file, text + ", " + (none ?? "null"));
		}
	}
}
