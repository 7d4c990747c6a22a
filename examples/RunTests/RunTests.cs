/*
 * Runs one assembly's tests from the command line with a runner chosen by name from this process's
 * config file. Main gets the runner from CreateTestRunner and sites it in a HostContainer that
 * serves a DTE opened on the assembly's project. It then checks that the runner is available,
 * calls Run between RunStarted and RunFinnished, and turns the result into the exit code.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Xml;
using TestDriven.Services.TestRunner;
using TestDriven.TestRunner.Framework;

namespace RunTests
{
	/// <summary>
	/// Does the host's part: creates the runner named in the config file, sites it, runs one
	/// assembly's tests with it and prints what comes back.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			// Exit code 2 marks a usage error; 1 is kept for a failed, declined or unavailable
			// run.
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: RunTests.exe <runner> <assembly> [testPath]");
				return 2;
			}
			string runnerName = args[0];
			string assemblyPath = Path.GetFullPath(args[1]);
			string testPath = args.Length > 2 ? args[2] : "";

			object runner = CreateTestRunner(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, runnerName);
			using (HostContainer container = new HostContainer(assemblyPath))
			{
				// Adding the runner sites it, so its GetService calls reach
				// HostContainer.GetService.
				if (runner is IComponent)
					container.Add((IComponent) runner);
				if (runner is IProjectTestRunner)
					((IProjectTestRunner) runner).CurrentProject = container.Project;

				// Runners without IDynamicTestRunner count as available.
				IDynamicTestRunner dynamicTestRunner = runner as IDynamicTestRunner;
				if (dynamicTestRunner != null && !dynamicTestRunner.Available)
				{
					Console.WriteLine(runnerName + " is not available here.");
					return 1;
				}

				ITestRunnerListener runnerListener = runner as ITestRunnerListener;
				if (runnerListener != null)
					runnerListener.RunStarted(container, EventArgs.Empty);
				// The cast throws InvalidCastException when the configured object is not an
				// ITestRunner.
				TestRunResult result = ((ITestRunner) runner).Run(new ConsoleTestListener(), new ConsoleTraceListener(), assemblyPath, testPath);
				if (runnerListener != null)
					runnerListener.RunFinnished(container, EventArgs.Empty);

				if (result == null)
					Console.WriteLine("No test runner ran the tests.");
				else
					Console.WriteLine("Run result: executed {0}, success {1}", result.IsExecuted, result.IsSuccess);

				if (runner is IDisposable)
					((IDisposable) runner).Dispose();
				// Only a non-null result with IsSuccess gives 0, so a declined assembly exits with
				// 1.
				return result != null && result.IsSuccess ? 0 : 1;
			}
		}

		/// <summary>
		/// Section handlers get their element, loaded from the file so that it keeps its BaseURI.
		/// </summary>
		static object CreateTestRunner(string configFile, string name)
		{
			XmlDocument config = new XmlDocument();
			config.Load(configFile);
			XmlElement element = (XmlElement) config.SelectSingleNode("configuration/testRunners/testRunner[@name='" + name + "']");
			if (element == null)
				throw new ArgumentException("No test runner named '" + name + "' in " + configFile);

			// A handler attribute takes precedence over type: the handler's Create receives the
			// element itself, with a null parent and context, and its return value is the runner.
			if (element.HasAttribute("handler"))
			{
				IConfigurationSectionHandler handler = (IConfigurationSectionHandler) Activator.CreateInstance(Type.GetType(element.GetAttribute("handler"), true));
				return handler.Create(null, null, element);
			}
			// Passing true makes Type.GetType throw when the type cannot be found, instead of
			// returning null.
			return Activator.CreateInstance(Type.GetType(element.GetAttribute("type"), true));
		}
	}

	/// <summary>
	/// The container the host sites its runners in: it serves the Visual Studio stand-in's DTE,
	/// opened with the test assembly's project (../SampleTests.csproj for bin/SampleTests.dll).
	/// </summary>
	class HostContainer : Container
	{
		VisualStudio.Dte dte;

		public HostContainer(string assemblyPath)
		{
			string projectFile = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(assemblyPath)), Path.GetFileNameWithoutExtension(assemblyPath) + ".csproj");
			dte = new VisualStudio.Dte(projectFile);
		}

		public object Project
		{
			get { return dte.Project.GetTransparentProxy(); }
		}

		/// <summary>
		/// Every other service falls back to the container's own lookup.
		/// </summary>
		protected override object GetService(Type service)
		{
			if (service == typeof(EnvDTE.DTE))
				return dte.GetTransparentProxy();
			return base.GetService(service);
		}
	}

	class ConsoleTestListener : MarshalByRefObject, ITestListener
	{
		public void TestFinished(TestResultSummary summary)
		{
			Console.WriteLine("{0}: {1}", summary.State, summary.TestName);
			// A message of "Expected 4\nBut was 5" has its outer whitespace trimmed, then prints
			// as two lines, each indented four spaces.
			if (summary.Message != null && summary.Message.Length > 0)
				Console.WriteLine("    " + summary.Message.Trim().Replace("\n", "\n    "));
		}

		/// <summary>
		/// A null lease never expires, so a runner's remote reference to this listener stays
		/// connected however long the run takes.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	class ConsoleTraceListener : MarshalByRefObject, ITraceListener
	{
		public void WriteLine(string message)
		{
			Console.WriteLine(message);
		}

		/// <summary>
		/// The category is dropped; only the message is printed.
		/// </summary>
		public void WriteLine(string message, string category)
		{
			Console.WriteLine(message);
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
