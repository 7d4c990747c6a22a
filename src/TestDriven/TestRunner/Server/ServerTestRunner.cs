/*
 * Picks and runs a test runner for an assembly. Run reads the TestDriven configuration and
 * collects the assembly's references in a throwaway AppDomain. It then tries each configured
 * runner whose assembly exists and whose target frameworks match, each inside its own
 * AppDomainTestRunner with the DTE passed across; the first non-null result ends the search. The
 * class also serves as a configuration section handler, and when given a sponsor its remoting
 * lease depends on that sponsor.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Security.Policy;
using System.Runtime.Remoting.Lifetime;
using TestDriven.Configuration;
using TestDriven.TestRunner.Framework;

namespace TestDriven.TestRunner.Server
{
	public class ServerTestRunner : System.ComponentModel.Component, ITestRunner, System.Configuration.IConfigurationSectionHandler
	{
		string _testRunnerConfigPath;

		ISponsor _sponsor;
		ITestRunner _testRunner;

		/// <summary>
		/// As a section handler it takes testRunnerConfigPath from the section's attribute, leaves
		/// the field unchanged when the attribute is absent, and returns itself.
		/// </summary>
		public object Create(object parent, object configContext, System.Xml.XmlNode section)
		{
			XmlAttribute testRunnerConfigPath = section.Attributes["testRunnerConfigPath"];
			if (testRunnerConfigPath != null)
				_testRunnerConfigPath = testRunnerConfigPath.Value;
			return this;
		}

		public ServerTestRunner()
		{}

		public ServerTestRunner(string testRunnerConfigPath)
			: this(testRunnerConfigPath, null)
		{}

		public ServerTestRunner(string testRunnerConfigPath, ISponsor sponsor)
		{
			_testRunnerConfigPath = testRunnerConfigPath;
			this._sponsor = sponsor;
		}

		public override object InitializeLifetimeService()
		{
			ILease lease = (ILease) base.InitializeLifetimeService();
			if (_sponsor != null)
			{
				// With a sponsor, the object lives 10 seconds, calls do not extend that time, and
				// each renewal request waits at most 5 seconds for the sponsor's answer.
				lease.InitialLeaseTime = TimeSpan.FromSeconds(10);
				lease.RenewOnCallTime = TimeSpan.FromSeconds(0);
				lease.SponsorshipTimeout = TimeSpan.FromSeconds(5);
				lease.Register(_sponsor);
			}
			return lease;
		}

		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			TestRunResult result = null;
			try
			{
				string assemblyDir = Path.GetDirectoryName(assemblyPath);

				// The process-wide current directory is set to the assembly's folder for the whole
				// search and restored afterwards.
				using (new CurrentDirectorySetter(assemblyDir))
				{
					string configPath = assemblyPath + ".config";
					// A config file is used only if the assembly path plus .config exists, for
					// example a.dll.config.
					if (!File.Exists(configPath))
						configPath = null;

					// Note: code base is something like "file://c:/...".
					string codeBase = new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath;
					// The configuration is looked up relative to the folder that holds this
					// assembly.
					string dllDir = Path.GetDirectoryName(codeBase);

					TestDrivenConfigurationService configService =
					new TestDrivenConfigurationService(dllDir, _testRunnerConfigPath);
					TestDrivenConfiguration config = configService.GetConfig();

					AssemblyName[] referencedAssemblies = Reflector.GetReferencedAssemblies(assemblyPath);

					// See if there is a test runner that will work.
					TestRunnerInfo[] testRunnerInfos = config.TestRunners;
					foreach (TestRunnerInfo testRunnerInfo in testRunnerInfos)
					{
						string fullName = testRunnerInfo.AssemblyFullPath;
						if (!File.Exists(fullName))
						{
							continue;
						}

						if (!IsCandidateTestRunner(testRunnerInfo, referencedAssemblies))
						{
							continue;
						}

						using (AppDomainTestRunner appDomainTestRunner = new AppDomainTestRunner(
							fullName, testRunnerInfo.TypeName, assemblyDir, configPath))
						{
							using (new DTEInitializer(this.Site, appDomainTestRunner.AppDomain))
							{
								try
								{
									// Held only while the runner runs, so that Abort can reach it.
									_testRunner = appDomainTestRunner;
									result = appDomainTestRunner.Run(new ProxyTestListener(testListener), new ProxyTraceListener(traceListener), assemblyPath, testPath);
									// A null result means this runner did not handle the assembly,
									// so the next candidate is tried; breaking out still disposes
									// the domain and the DTE initializer.
									if (result != null)
									{
										break;
									}
								}
								finally
								{
									_testRunner = null;
								}
							}
						}
					}
				}
			}
			catch (System.Xml.XmlException ex)
			{
				// Errors go to the trace listener rather than propagating; XML errors also get a
				// hint about App.config.
				traceListener.WriteLine("Check your 'App.config' file.", "INFO");
				traceListener.WriteLine(ex.Message, "INFO");
			}
			catch (Exception ex)
			{
				traceListener.WriteLine(ex.ToString(), "INFO");
			}
			return result;
		}

		class CurrentDirectorySetter : System.IDisposable
		{
			string pushDir;

			public CurrentDirectorySetter(string dir)
			{
				pushDir = System.IO.Directory.GetCurrentDirectory();
				System.IO.Directory.SetCurrentDirectory(dir);
			}

			public void Dispose()
			{
				System.IO.Directory.SetCurrentDirectory(pushDir);
			}
		}

		/// <summary>
		/// Loads the assembly inside a temporary domain that is unloaded afterwards, so the tested
		/// assembly is not loaded into this domain; only the AssemblyName array comes back.
		/// </summary>
		class Reflector : MarshalByRefObject
		{
			static internal AssemblyName[] GetReferencedAssemblies(string assemblyFile)
			{
				AppDomainSetup info = new AppDomainSetup();
				// The temporary domain's base is this assembly's folder, so it can find the
				// Reflector type there.
				info.ApplicationBase = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
				return getReferencedAssembliesInNewDomain(assemblyFile, info);
			}

			private static AssemblyName[] getReferencedAssembliesInNewDomain(string assemblyFile, AppDomainSetup info)
			{
				AppDomain target = AppDomain.CreateDomain("GetReferencedAssemblies", null, info);
				try
				{
					Type t = typeof(Reflector);
					Reflector proxy = (Reflector) target.CreateInstanceAndUnwrap(t.Assembly.FullName, t.FullName);
					return proxy.getReferencedAssemblies(assemblyFile);
				}
				finally
				{
					AppDomain.Unload(target);
				}
			}

			private AssemblyName[] getReferencedAssemblies(string assemblyFile)
			{
				Assembly assembly = reflectionOnlyLoadFromWhenAvailable(assemblyFile);
				return assembly.GetReferencedAssemblies();
			}

			private static Assembly reflectionOnlyLoadFromWhenAvailable(string assemblyFile)
			{
				Assembly assembly;
				// ReflectionOnlyLoadFrom is looked up by reflection and used when the running
				// framework has it; otherwise the assembly is loaded normally.
				MethodInfo method = typeof(Assembly).GetMethod("ReflectionOnlyLoadFrom", new Type[]{typeof(string)});
				if (method != null)
				{
					assembly = (Assembly) method.Invoke(null, new object[] {assemblyFile});
				}
				else
				{
					assembly = Assembly.LoadFrom(assemblyFile);
				}
				return assembly;
			}
		}

		public static bool IsCandidateTestRunner(TestRunnerInfo testRunner, AssemblyName[] referencedAssemblies)
		{
			if (testRunner.TargetFrameworks == null || testRunner.TargetFrameworks.Length == 0)
				return true;
			foreach (TargetFrameworkInfo framework in testRunner.TargetFrameworks)
			{
				foreach (AssemblyName assemblyName in referencedAssemblies)
				{
					AssemblyName frameworkAssemblyName = framework.AssemblyName;
					if (assemblyName.Name.ToLower() != frameworkAssemblyName.Name.ToLower())
						continue;
					if (frameworkAssemblyName.Version != null)
						if (framework.MaxVersion == null)
						{
							if (assemblyName.Version != frameworkAssemblyName.Version)
								continue;
						}
						else
						{
							if (assemblyName.Version < frameworkAssemblyName.Version
								|| assemblyName.Version > framework.MaxVersion)
							continue;
						}
					return true;
				}
			}
			return false;
		}

		public void Abort()
		{
			// Forwards only while Run has a runner in progress; otherwise nothing happens.
			if (_testRunner != null)
				_testRunner.Abort();
		}
	}
}
