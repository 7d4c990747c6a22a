/*
 * Checks the runners that work through Visual Studio by giving each one a container. The
 * container's service lookup returns the Dte object's transparent proxy for EnvDTE.DTE, and the
 * runner then runs the sample tests through it. Create builds a runner from an empty testRunner
 * element, and Site adds the runner to the container and also sets the current project where the
 * runner takes one. The tests then inspect the Dte log, the listener and the project
 * configuration. Disposing what Site returns ends the siting, so asserts after each using block
 * see only what the runner left behind.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Xml;
using TestDriven.Services.TestRunner;
using TestDriven.TestRunner.Framework;
using TestDriven.TestRunner.Server;
using TortaTec.EnvDte;
using VisualStudio;
using Xunit;

namespace TestDriven.TestRunner.Tests
{
	/// <summary>
	/// The runners that work through Visual Studio, sited as RunTests sites them, with the
	/// stand-in's DTE.
	/// </summary>
	public class DebugTests
	{
		/// <summary>
		/// Answers a request for exactly EnvDTE.DTE with the proxy of the given Dte and passes
		/// every other type to the base lookup, which is how a sited component reaches the DTE
		/// through its Site.
		/// </summary>
		internal class DteContainer : Container
		{
			Dte dte;

			public DteContainer(Dte dte)
			{
				this.dte = dte;
			}

			protected override object GetService(Type service)
			{
				if (service == typeof(EnvDTE.DTE))
					return dte.GetTransparentProxy();
				return base.GetService(service);
			}
		}

		/// <summary>
		/// GetFullPath turns the '..' step out of the test binaries directory into an absolute
		/// path.
		/// </summary>
		internal static string SampleProject
		{
			get { return Path.GetFullPath(Path.Combine(RecordingListener.BinDir, "../examples/SampleTests/SampleTests.csproj")); }
		}

		/// <summary>
		/// Passes a null parent and context, so the handler sees only the bare element. The cast
		/// fails with InvalidCastException if the handler returns anything that is not an
		/// ITestRunner.
		/// </summary>
		static ITestRunner Create(IConfigurationSectionHandler handler)
		{
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "<testRunner />");
			XmlDocument section = new XmlDocument();
			section.Load(file);
			return (ITestRunner) handler.Create(null, null, section.DocumentElement);
		}

		/// <summary>
		/// Adding the runner to the container sets its Site. Only runners that implement
		/// IProjectTestRunner also get the project proxy. The caller disposes the returned
		/// container, and Container.Dispose disposes the runner along with it.
		/// </summary>
		static IDisposable Site(ITestRunner runner, Dte dte)
		{
			DteContainer container = new DteContainer(dte);
			container.Add((IComponent) runner);
			if (runner is IProjectTestRunner)
				((IProjectTestRunner) runner).CurrentProject = dte.Project.GetTransparentProxy();
			return container;
		}

		static Properties ConfigurationOf(Dte dte)
		{
			return dte.Project.ConfigurationManager.ActiveConfiguration.Properties;
		}

		[Fact]
		public void DebugTestRunnerAttachesWithTheProjectsEngineAndStopsAfterTheRun()
		{
			Dte dte = new Dte(SampleProject);
			// Unmanaged debugging switches the expected engine from Managed to Mixed, as the
			// CSharp case in FindsTheDebugEngineByProjectKind shows.
			ConfigurationOf(dte).Item("EnableUnmanagedDebugging").Value = true;
			RecordingListener listener = new RecordingListener();
			ITestRunner runner = Create(new DebugTestRunner());
			using (Site(runner, dte))
				Assert.False(runner.Run(listener, listener, RecordingListener.SampleTests, "").IsSuccess);

			Assert.Equal(3, listener.Results.Count);
			// The \s+ lets the match cross the line break between the attach entry and the
			// StopDebugging entry, while .* stays within one line.
			Assert.Matches("attached to process [0-9]+ with debug engine " + DebugEngineUtils.EngineID.Mixed + "\\s+.*Debug.StopDebugging", dte.Log.ToString());
		}

		[Fact]
		public void DebugProjectTestRunnerStartsTheProjectAndRestoresEverySettingItChanged()
		{
			Dte dte = new Dte(SampleProject);
			RecordingListener listener = new RecordingListener();
			ITestRunner runner = Create(new DebugProjectTestRunner());
			using (Site(runner, dte))
				runner.Run(listener, listener, RecordingListener.SampleTests, "");

			Assert.Equal(3, listener.Results.Count);
			// The program started is ProcessInvocation.exe from the test binaries directory, not
			// the test assembly.
			Assert.Contains("Debug.Start SampleTests: " + Path.Combine(RecordingListener.BinDir, "ProcessInvocation.exe"), dte.Log.ToString());
			// A plain project gives no debugger-type hint, unlike the subtype case below.
			Assert.DoesNotContain("Try using", listener.Trace);
			// A fresh Dte on the same project supplies the untouched values, and each of the five
			// start settings must equal them after the run.
			Properties unchanged = ConfigurationOf(new Dte(SampleProject));
			foreach (string name in new string[] { "UseVSHostingProcess", "StartProgram", "StartWorkingDirectory", "StartArguments", "StartAction" })
				Assert.Equal(unchanged.Item(name).Value, ConfigurationOf(dte).Item(name).Value);
			Assert.Equal("SampleTests", dte.Solution.Properties.Item("StartupProject").Value);
		}

		[Fact]
		public void DebugProjectTestRunnerGoesThroughASurrogateWhereTheProjectHasASubtype()
		{
			// The project file lists two type GUIDs in a unique temp directory, so the project has
			// a subtype and the runner starts a generated surrogate project instead.
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "Tests.csproj"), "<Project xmlns='http://schemas.microsoft.com/developer/msbuild/2003'><PropertyGroup>" +
				"<ProjectTypeGuids>{3AC096D0-A1C2-E12C-1390-A8335801FDAB};{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}</ProjectTypeGuids>" +
				"</PropertyGroup></Project>");
			Dte dte = new Dte(Path.Combine(dir, "Tests.csproj"));
			// With DebuggerType 3 the run must write the 'Debugger Type' hint asserted below.
			ConfigurationOf(dte).Item("DebuggerType").Value = 3;
			RecordingListener listener = new RecordingListener();
			ITestRunner runner = Create(new DebugProjectTestRunner());
			using (Site(runner, dte))
				runner.Run(listener, listener, RecordingListener.SampleTests, "SampleTests.PendingTests");

			Assert.Single(listener.Results);
			Assert.Contains("Debug.Start Tests..Surrogate: ", dte.Log.ToString());
			Assert.Contains("Try using a 'Debugger Type' of 'Managed Only' or 'Mixed Only'", listener.Trace);
			// After the run the surrogate is gone from the solution, whose Item throws
			// ArgumentException for it, and from disk.
			Assert.Throws<ArgumentException>(() => dte.Solution.Item("Tests..Surrogate.csproj"));
			Assert.False(File.Exists(Path.Combine(dir, "Tests..Surrogate.csproj")));

			// A surrogate written over a longer file keeps no trace of it.
			File.WriteAllText(Path.Combine(dir, "Tests..Surrogate.csproj"), new string(' ', 1000) + "<Old />");
			MSBuildUtilities.CreateTestProject(Path.Combine(dir, "Tests..Surrogate.csproj"));
			// Load throws if any of the old 1000-space content is left after the shorter new
			// document.
			new XmlDocument().Load(Path.Combine(dir, "Tests..Surrogate.csproj"));
		}

		[Fact]
		public void ServerTestRunnerHandsTheDteIntoTheTestDomain()
		{
			RecordingListener listener = new RecordingListener();
			ITestRunner runner = Create(new ServerTestRunner());
			using (Site(runner, new Dte(SampleProject)))
			{
				Assert.NotNull(runner.Run(listener, listener, RecordingListener.SampleTests, ""));
				// While the initializer lives, the current domain's 'DTE' data slot holds the DTE
				// from the runner's Site, and its Version reads 8.0.
				using (new DTEInitializer(((IComponent) runner).Site, AppDomain.CurrentDomain))
					Assert.Equal("8.0", ((EnvDTE.DTE) AppDomain.CurrentDomain.GetData("DTE")).Version);
			}
			Assert.Equal(3, listener.Results.Count);
			Assert.DoesNotContain("Exception", listener.Trace);
			// Once both using blocks have ended, the domain's 'DTE' slot must be empty again.
			Assert.Null(AppDomain.CurrentDomain.GetData("DTE"));
		}

		/// <summary>
		/// Sets the project kind and one configuration property on a bare Dte, then returns the
		/// engine id that DebugEngineUtils picks from the project proxy.
		/// </summary>
		static string EngineOf(string kind, string property, object value)
		{
			Dte dte = new Dte("Tests.csproj");
			dte.Project.Kind = kind;
			ConfigurationOf(dte).Item(property).Value = value;
			return DebugEngineUtils.FindDebugEngineID((EnvDTE.Project) dte.Project.GetTransparentProxy());
		}

		[Fact]
		public void FindsTheDebugEngineByProjectKind()
		{
			// For CSharp, EnableUnmanagedDebugging picks Managed or Mixed. For VisualCpp,
			// DebuggerType 0 to 3 maps to Native, Managed, Mixed and Managed, and 4 is rejected.
			const string CSharp = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}", VisualCpp = "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
			Assert.Equal(DebugEngineUtils.EngineID.Managed, EngineOf(CSharp, "EnableUnmanagedDebugging", false));
			Assert.Equal(DebugEngineUtils.EngineID.Mixed, EngineOf(CSharp, "EnableUnmanagedDebugging", true));

			Assert.Equal(DebugEngineUtils.EngineID.Native, EngineOf(VisualCpp, "DebuggerType", 0));
			Assert.Equal(DebugEngineUtils.EngineID.Managed, EngineOf(VisualCpp, "DebuggerType", 1));
			Assert.Equal(DebugEngineUtils.EngineID.Mixed, EngineOf(VisualCpp, "DebuggerType", 2));
			Assert.Equal(DebugEngineUtils.EngineID.Managed, EngineOf(VisualCpp, "DebuggerType", 3));
			Assert.Throws<ApplicationException>(() => EngineOf(VisualCpp, "DebuggerType", 4));

			// An unlisted project kind throws even with a DebuggerType that VisualCpp accepts.
			Assert.Throws<ApplicationException>(() => EngineOf("{00000000-0000-0000-0000-000000000000}", "DebuggerType", 1));
		}

		[Fact]
		public void Is32BitForX86AndDotNetPlatformsOnly()
		{
			// The same proxy is reused across calls, so each PlatformName change shows on the next
			// Is32Bit call.
			Dte dte = new Dte("Tests.csproj");
			EnvDTE.Project project = (EnvDTE.Project) dte.Project.GetTransparentProxy();
			dte.Project.ConfigurationManager.ActiveConfiguration.PlatformName = "x86";
			Assert.True(ProjectUtils.Is32Bit(project));
			dte.Project.ConfigurationManager.ActiveConfiguration.PlatformName = ".NET";
			Assert.True(ProjectUtils.Is32Bit(project));
			dte.Project.ConfigurationManager.ActiveConfiguration.PlatformName = "AnyCPU";
			Assert.False(ProjectUtils.Is32Bit(project));
		}
	}
}
