/*
 * Runs tests in a separate worker process reached over remoting, optionally under the IDE
 * debugger. Create reads the configuration section's attributes and builds two ProcessManagers,
 * one for 32-bit-only assemblies and one for any-CPU assemblies, so Create must run before Run.
 * Run picks a manager by inspecting the assembly image, gets or starts that manager's worker
 * process, attaches the debugger when debugging is on, and forwards the call. Run keeps the active
 * runner and debugger in fields and clears them when it finishes, so Abort affects only a run that
 * is in progress.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;

using TortaTec.EnvDte;
using TortaTec.PEToolkit;
using TortaTec.Remoting;
using TestDriven.Services.TestRunner;
using TestDriven.TestRunner.Client;
using TestDriven.TestRunner.Framework;
using TestDriven.TestRunner.Server;

namespace TestDriven.TestRunner
{
    public class ClientTestRunner : Component, ITestRunnerInfo, IConfigurationSectionHandler, IProjectTestRunner, ITestRunner, IDynamicTestRunner
	{
		#region Win32 API

		/// <summary>
		/// Listen calls this with a null value, which removes the variable from the worker's own
		/// environment after startup, so processes the worker starts do not inherit the pinned
		/// runtime version.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		static extern bool SetEnvironmentVariable(string lpName, string lpValue);

		#endregion

		#region Private Data Members

		private ProcessManager _managerAnyCpu;
		private ProcessManager _managerX86;

		private IDictionary buildGlobalProperties;

		private bool _debug;
		private string _debugEngine;
		private ManagedDebugger _debugger;
		private EnvDTE.DTE _dte;
		private object _currentProject;

		/// <summary>
		/// Shared by all instances and incremented once per Create, so each pair of managers gets
		/// distinct names; for example, the second Create produces "TestRunnerAnyCpu_2" and
		/// "TestRunnerX86_2".
		/// </summary>
		private static int __count;

		#endregion

		#region Constructors/Destructor

		public ClientTestRunner()
		{
		}

		public object CurrentProject 
		{
			set { _currentProject = value; }
		}

		/// <summary>
		/// Reports unavailable on the 1.0 and 1.1 runtimes when a targets file has set build
		/// properties or when debugging is on; in every other case it returns true.
		/// </summary>
		public virtual bool Available
		{
			get {
				if (buildGlobalProperties != null && buildGlobalProperties.Count > 0) {
					string sysVersion = RuntimeEnvironment.GetSystemVersion();
                    if (sysVersion == "v1.0.3705" || sysVersion == "v1.1.4322")
						return false;
				}
				if (_debug) {
					string sysVersion = RuntimeEnvironment.GetSystemVersion();
					if (sysVersion == "v1.0.3705" || sysVersion == "v1.1.4322")
						return false;
				}
				return true;
			}
		}

		public ClientTestRunner(bool debug)
		{
			this._debug = debug;
		}

		/// <summary>
		/// Connect test runner with the Visual Studio DTE.
		/// </summary>
		public override ISite Site 
		{
			get { return base.Site; }
			// _dte is resolved only when a site is assigned. Run dereferences _dte whenever _debug
			// is set, so a debugging runner must be sited first.
			set {
				base.Site = value;
				if (value != null)
					_dte = (EnvDTE.DTE) base.GetService(typeof(EnvDTE.DTE));
			}
		}

		#endregion

		#region IConfigurationSectionHandler Members

		/// <summary>
		/// Used as the configuration section handler: it configures this instance from the
		/// section's attributes and returns the instance itself rather than a new object.
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section)
		{
			XmlAttribute frameworkVersionAttribute = section.Attributes["frameworkVersion"];
			string frameworkVersion;
			// The version is later passed to the worker as ComPlus_Version; without the attribute,
			// the runtime version of the current process is used.
			if (frameworkVersionAttribute != null)
				frameworkVersion = frameworkVersionAttribute.Value;
			else
				frameworkVersion = RuntimeEnvironment.GetSystemVersion();

			string testRunnerConfigPath = null;
			XmlAttribute testRunnerConfigPathAttribute = section.Attributes["testRunnerConfigPath"];
			if (testRunnerConfigPathAttribute != null)
				testRunnerConfigPath = testRunnerConfigPathAttribute.Value;

			XmlAttribute debugAttribute = section.Attributes["debug"];
			// bool.Parse accepts only "true" or "false" in any letter case; any other value throws
			// FormatException out of Create.
			if (debugAttribute != null)
				_debug = bool.Parse(debugAttribute.Value);

			XmlAttribute debugEngineAttribute = section.Attributes["debugEngine"];
			if (debugEngineAttribute != null)
				_debugEngine = debugEngineAttribute.Value;

			XmlAttribute targetsFileAttribute = section.Attributes["targetsFile"];
			if (targetsFileAttribute != null) {
				// The targets path is resolved against the config file's directory. For example,
				// "custom.targets" in a config under C:\cfg becomes C:\cfg\custom.targets, while
				// an absolute value is kept unchanged by Path.Combine.
				string baseUri = section.BaseURI;
				string basePath = Path.GetDirectoryName(new Uri(baseUri).LocalPath);
				string targetsFile = Environment.ExpandEnvironmentVariables(targetsFileAttribute.Value);
				targetsFile = Path.Combine(basePath, targetsFile);
				// Once this dictionary exists, SaveAllRequired becomes true and Available turns
				// false on the 1.x runtimes.
				buildGlobalProperties = new Hashtable();
				buildGlobalProperties["CustomAfterMicrosoftCommonTargets"] = targetsFile;
			}

			IDictionary environmentVariables = null;
			XmlAttribute environmentAttribute = section.Attributes["environmentVariables"];
			if (environmentAttribute != null) {
				environmentVariables = new Hashtable();
				string environment = environmentAttribute.Value;
				// Entries are split on the first '=' only, so "A=1;B=x=y" gives A="1" and B="x=y".
				// A later duplicate key overwrites an earlier one, and an entry with no '=' has no
				// parts[1] and throws IndexOutOfRangeException.
				foreach (string pair in environment.Split(new char[] {';'}, StringSplitOptions.RemoveEmptyEntries)) {
					string[] parts = pair.Split(new char[] {'='}, 2);
					string key = parts[0];
					string value = parts[1];
					environmentVariables[key] = value;
				}
			}

			__count ++;
			this._managerAnyCpu = new ProcessManager("TestRunnerAnyCpu_" + __count, false, frameworkVersion, testRunnerConfigPath, environmentVariables);
			this._managerX86 = new ProcessManager("TestRunnerX86_" + __count, true, frameworkVersion, testRunnerConfigPath, environmentVariables);

			return this;
		}

		public bool BuildRequired
		{
			get { return true; }
		}

		public bool SaveAllRequired
		{
			get { return buildGlobalProperties != null; }
		}

		public IDictionary BuildGlobalProperties
		{
			get { return buildGlobalProperties; }
		}

		#endregion

		#region IDisposable Members

		protected override void Dispose(bool disposing)
		{
			if (_managerAnyCpu != null)
				_managerAnyCpu.Dispose();
			if (_managerX86 != null)
				_managerX86.Dispose();
			base.Dispose(disposing);
		}

		#endregion

		#region ITestRunner Members

		/// <summary>
		/// Set only while Run is executing so that Abort can reach the active runner.
		/// </summary>
		private ITestRunner _testRunner;

		/// <summary>
		/// Any exception, including a failure to start the worker, is written to the trace listener
		/// and turned into a null result, so callers must treat null as a failed run.
		/// </summary>
		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			try {
				// The choice comes from the assembly image itself: 32-bit-only images go to the
				// X86 worker and all others go to the any-CPU worker.
				bool is32bit = ImageUtilities.Is32Bit(assemblyPath);
				ProcessManager pm = getProcessManager(is32bit);
				_testRunner = pm.GetTestRunner();
				if (_debug) {
					string debugEngine = getDebugEngine();
					// A new debugger is created for each run, using the debug engine picked by
					// getDebugEngine.
					_debugger = new ManagedDebugger(_dte.Debugger, debugEngine);
				}
				try {
					if (_debugger != null) {
						// The debugger attaches to the worker process before the run starts, so
						// the whole test run executes under the debugger.
						int processId = pm.Process.Id;
						_debugger.Attach(processId);
					}
					return _testRunner.Run(testListener, traceListener, assemblyPath, testPath);
				} finally {
					// The debugger is disposed whether the run returns or throws; the outer
					// finally then clears both fields so a later Abort does nothing.
					if (_debugger != null) _debugger.Dispose();
				}
			} catch (Exception ex) {
				traceListener.WriteLine( ex.Message );
				return null;
			} finally {
				_testRunner = null;
				_debugger = null;
			}
		}

		public void Abort()
		{
			if (_debugger != null)
				_debugger.Stop();
			if (_testRunner != null)
				_testRunner.Abort();
		}

		#endregion

		/// <summary>
		/// The engine comes from the configured value first, then from the current project, then
		/// falls back to the managed engine. A failed cast or lookup is traced and also falls
		/// through to the managed engine.
		/// </summary>
		private string getDebugEngine()
		{
			if (_debugEngine != null)
				return _debugEngine;
			try {
				EnvDTE.Project project = (EnvDTE.Project) _currentProject;
				if (project != null)
					return DebugEngineUtils.FindDebugEngineID(project);
			} catch (Exception ex) {
				Trace.WriteLine(ex);
			}
			// Default to managed engine for running tests
			return DebugEngineUtils.EngineID.Managed;
		}

		private ProcessManager getProcessManager(bool is32bit)
		{
			if (is32bit)
				return _managerX86;
			else
				return _managerAnyCpu;
		}

		private delegate void ListenDelegate(string managerUrl, string testRunnerConfigPath);

		/// <summary>
		/// Static so that ProcessInvoker can run it by MethodInfo inside the new process. It clears
		/// the inherited ComPlus_Version and then constructs a TestRunnerServer with the manager's
		/// URL.
		/// </summary>
		private static void Listen(string managerUrl, string testRunnerConfigPath)
		{
			SetEnvironmentVariable("ComPlus_Version", null);
			new TestRunnerServer(managerUrl, testRunnerConfigPath);
		}

		/// <summary>
		/// Owns one worker process per architecture and reuses it while its manager still reports a
		/// registered runner.
		/// </summary>
		private class ProcessManager : IDisposable
		{
			private ITestRunnerManager testRunnerManager;

			private bool is32bit;
			private string frameworkVersion;
			private string testRunnerConfigPath;
			private IDictionary environmentVariables;

			private Process process;

			public ProcessManager(string uri, bool is32bit, string frameworkVersion, string testRunnerConfigPath, IDictionary environmentVariables)
			{
				testRunnerManager = new TestRunnerManager(uri);
				this.is32bit = is32bit;
				this.frameworkVersion = frameworkVersion;
				this.testRunnerConfigPath = testRunnerConfigPath;
				this.environmentVariables = environmentVariables;
			}

			public void Dispose()
			{
				testRunnerManager.Dispose();
			}

			public ITestRunner GetTestRunner()
			{
				// A null result means no live worker is registered, so a new process is started.
				ITestRunner testRunner = testRunnerManager.GetTestRunner();
				if (testRunner == null) {
					string managerUrl = testRunnerManager.GetUrl();
					MethodInfo methodInfo = new ListenDelegate(ClientTestRunner.Listen).Method;
					object[] args = new object[] { managerUrl, testRunnerConfigPath };
					ProcessInvoker invoker = new ProcessInvoker(is32bit, null, methodInfo, args);
					ProcessStartInfo startInfo = invoker.StartInfo;
					// UseShellExecute must be false for EnvironmentVariables to take effect in
					// Process.Start.
					startInfo.UseShellExecute = false;
					startInfo.EnvironmentVariables["ComPlus_Version"] = frameworkVersion;
					if (environmentVariables != null) {
						// Configured variables are applied after ComPlus_Version, so an entry with
						// that same name overrides the framework version.
						foreach (DictionaryEntry de in environmentVariables) {
							startInfo.EnvironmentVariables[(string) de.Key] = (string) de.Value;
						}
					}
					// The handle of a previous worker is disposed before it is replaced.
					if (process != null)
						process.Dispose();
					process = Process.Start(startInfo);
					// If no runner registers within 30 seconds, the started process is killed and
					// NoTestRunnerException is thrown, which Run reports through the trace
					// listener.
					testRunner = testRunnerManager.WaitForTestRunner( TimeSpan.FromSeconds(30) );
					if ( testRunner == null ) {
						if (!process.HasExited)
							process.Kill();
						throw new NoTestRunnerException("Couldn't connect to test runner process");
					}
				}
				return testRunner;
			}

			public Process Process
			{
				get { return process; }
			}
		}
	}
}
