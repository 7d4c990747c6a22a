/*
 * Checks how test runners are matched to the frameworks an assembly references, how a PE image is
 * told to be 32-bit, and how the runner list is read from an XML config file. The first two work
 * on fixed inputs. The third writes a config into a fresh temp folder and reads it back.
 */
using System;
using System.IO;
using System.Reflection;
using TestDriven.Configuration;
using TestDriven.TestRunner.Server;
using TortaTec.PEToolkit;
using Xunit;

namespace TestDriven.TestRunner.Tests
{
	public class ConfigurationTests
	{
		/// <summary>
		/// mscorlib always comes first, as in a real reference list, so a match has to come from
		/// the second name.
		/// </summary>
		static AssemblyName[] References(string name)
		{
			return new AssemblyName[] { new AssemblyName("mscorlib, Version=4.0.0.0"), new AssemblyName(name) };
		}

		/// <summary>
		/// A null framework gives a runner with no target frameworks. A null maxVersion gives a
		/// framework with no upper bound.
		/// </summary>
		static TestRunnerInfo Runner(string framework, string maxVersion)
		{
			TargetFrameworkInfo[] frameworks = framework == null ? new TargetFrameworkInfo[0] : new TargetFrameworkInfo[] {
				new TargetFrameworkInfo(new AssemblyName(framework), maxVersion == null ? null : new Version(maxVersion)) };
			return new TestRunnerInfo("runner.dll", "Runner", frameworks);
		}

		[Fact]
		public void CandidateTestRunnerMatchesFrameworkByNameAndVersion()
		{
			// A runner that names no framework is a candidate for any assembly.
			Assert.True(ServerTestRunner.IsCandidateTestRunner(Runner(null, null), References("anything, Version=1.0.0.0")));

			TestRunnerInfo exact = Runner("nunit.framework, Version=2.2.0.0", null);
			Assert.True(ServerTestRunner.IsCandidateTestRunner(exact, References("NUnit.Framework, Version=2.2.0.0")));
			Assert.False(ServerTestRunner.IsCandidateTestRunner(exact, References("nunit.framework, Version=2.2.1.0")));

			TestRunnerInfo range = Runner("nunit.framework, Version=2.0.0.0", "2.4.0.0");
			Assert.True(ServerTestRunner.IsCandidateTestRunner(range, References("nunit.framework, Version=2.2.0.0")));
			Assert.False(ServerTestRunner.IsCandidateTestRunner(range, References("nunit.framework, Version=2.5.0.0")));

			Assert.False(ServerTestRunner.IsCandidateTestRunner(exact, References("xunit, Version=2.2.0.0")));
		}

		[Fact]
		public void Is32BitTellsX86FromAnyCpu()
		{
			Assert.True(ImageUtilities.Is32Bit(RecordingListener.SampleTests86));
			Assert.False(ImageUtilities.Is32Bit(RecordingListener.SampleTests));
		}

		[Fact]
		public void ReadsTestRunnersRelativeToDllDir()
		{
			// A fresh folder, so earlier runs leave nothing behind.
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "Other.config"),
				"<testRunners><testRunner assemblyPath='sub/A.dll' typeName='A.Runner'>" +
				"<targetFramework assemblyName='a.framework, Version=1.0.0.0' maxVersion='1.9' /></testRunner>" +
				"<testRunner assemblyPath='B.dll' typeName='B.Runner' /></testRunners>");

			TestRunnerInfo[] runners = new TestDrivenConfigurationService(dir, "Other.config").GetConfig().TestRunners;

			Assert.Equal(2, runners.Length);
			// A relative assemblyPath is resolved against the folder given to the service, not the
			// working directory.
			Assert.Equal(Path.Combine(dir, "sub/A.dll"), runners[0].AssemblyFullPath);
			Assert.Equal("A.Runner", runners[0].TypeName);
			Assert.Equal("a.framework", runners[0].TargetFrameworks[0].AssemblyName.Name);
			Assert.Equal(new Version(1, 0, 0, 0), runners[0].TargetFrameworks[0].AssemblyName.Version);
			// Version equality compares all four parts, so maxVersion '1.9' must come back as the
			// two-part 1.9, not as 1.9.0.0.
			Assert.Equal(new Version(1, 9), runners[0].TargetFrameworks[0].MaxVersion);
			// A testRunner without a targetFramework element gives an empty array, not null.
			Assert.Empty(runners[1].TargetFrameworks);

			// A null file name reads the default config in the bin folder.
			TestRunnerInfo[] shipped = new TestDrivenConfigurationService(RecordingListener.BinDir, null).GetConfig().TestRunners;
			Assert.True(File.Exists(shipped[0].AssemblyFullPath));
		}
	}
}
