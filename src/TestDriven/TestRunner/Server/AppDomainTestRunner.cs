using System;
using System.IO;
using System.Xml;
using TestDriven.TestRunner.Framework;

namespace TestDriven.TestRunner.Server
{
	/// <summary>
	/// Creates a test runner in an app domain of its own, based at the test assembly's folder and
	/// configured by the test assembly's .config file; disposing unloads the domain.
	/// </summary>
	public class AppDomainTestRunner : ITestRunner, IDisposable
	{
		AppDomain _appDomain;
		ITestRunner _testRunner;

		public AppDomainTestRunner(string runnerAssemblyPath, string typeName, string appBase, string configFile)
		{
			// A malformed .config stops the run here, as an XmlException.
			if (configFile != null)
				new XmlDocument().Load(configFile);

			AppDomainSetup setup = new AppDomainSetup();
			setup.ApplicationBase = appBase;
			setup.ConfigurationFile = configFile;
			_appDomain = AppDomain.CreateDomain(Path.GetFileName(appBase), null, setup);
			try
			{
				_testRunner = (ITestRunner) _appDomain.CreateInstanceFromAndUnwrap(runnerAssemblyPath, typeName);
			}
			catch
			{
				AppDomain.Unload(_appDomain);
				throw;
			}
		}

		public AppDomain AppDomain
		{
			get { return _appDomain; }
		}

		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			return _testRunner.Run(testListener, traceListener, assemblyPath, testPath);
		}

		public void Abort()
		{
			_testRunner.Abort();
		}

		public void Dispose()
		{
			AppDomain.Unload(_appDomain);
		}
	}
}
