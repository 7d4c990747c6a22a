/*
 * Runs ServerTestRunner in this process against the sample assembly and against inputs it cannot
 * run. A full run records three results with different states and fails overall, and a test path
 * narrows it to one passing test. A null result with no recorded results follows when no runner
 * targets the assembly's frameworks or when its config file does not parse. A runner list with a
 * missing assembly still runs through the entries that load.
 */
using System;
using System.IO;
using TestDriven.TestRunner.Framework;
using TestDriven.TestRunner.Server;
using Xunit;

namespace TestDriven.TestRunner.Tests
{
	public class ServerTestRunnerTests
	{
		[Fact]
		public void RunsEachTestAndFiltersByTestPath()
		{
			RecordingListener listener = new RecordingListener();
			TestRunResult result = new ServerTestRunner().Run(listener, listener, RecordingListener.SampleTests, "");

			// The failing subtraction test makes the whole run unsuccessful.
			Assert.False(result.IsSuccess);
			Assert.Equal(3, listener.Results.Count);
			Assert.Equal(TestState.Passed, listener.StateOf("SampleTests.ArithmeticTests.AddsTwoNumbers"));
			Assert.Equal(TestState.Failed, listener.StateOf("SampleTests.ArithmeticTests.SubtractsTwoNumbers"));
			Assert.Equal(TestState.Ignored, listener.StateOf("SampleTests.PendingTests.DividesByZero"));
			// Output written by a passing test reaches the trace listener.
			Assert.Contains("Adding 2 and 2", listener.Trace);

			listener = new RecordingListener();
			result = new ServerTestRunner().Run(listener, listener, RecordingListener.SampleTests, "SampleTests.ArithmeticTests.AddsTwoNumbers");
			Assert.True(result.IsSuccess);
			Assert.Single(listener.Results);
		}

		[Fact]
		public void RunsNothingWhereNoRunnerTargetsTheReferencedFrameworks()
		{
			RecordingListener listener = new RecordingListener();
			string runTests = Path.Combine(RecordingListener.BinDir, "RunTests.exe");
			// No listed runner targets the frameworks RunTests.exe references, so the result is
			// null rather than a failed run.
			Assert.Null(new ServerTestRunner().Run(listener, listener, runTests, ""));
			Assert.Empty(listener.Results);
		}

		[Fact]
		public void SkipsAListedRunnerWhoseAssemblyIsMissing()
		{
			string config = Path.GetTempFileName();
			// The first entry names an assembly that does not exist. The NUnit entry still runs
			// and records the single pending test.
			File.WriteAllText(config, "<testRunners>" +
				"<testRunner assemblyPath='Missing.dll' typeName='Missing.Runner' />" +
				"<testRunner assemblyPath='TestDriven.TestRunner.NUnit.dll' typeName='TestDriven.TestRunner.NUnit.NUnitTestRunner' />" +
				"</testRunners>");
			RecordingListener listener = new RecordingListener();
			Assert.NotNull(new ServerTestRunner(config).Run(listener, listener, RecordingListener.SampleTests, "SampleTests.PendingTests"));
			Assert.Single(listener.Results);
		}

		[Fact]
		public void ReportsABadAppConfigThroughTheTraceListener()
		{
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			string sampleDir = Path.GetDirectoryName(RecordingListener.SampleTests);
			File.Copy(RecordingListener.SampleTests, Path.Combine(dir, "SampleTests.dll"));
			// The framework assembly is copied beside the sample so that only the config file can
			// stop the run.
			File.Copy(Path.Combine(sampleDir, "nunit.framework.dll"), Path.Combine(dir, "nunit.framework.dll"));
			// The elements are left unclosed, so the config cannot parse.
			File.WriteAllText(Path.Combine(dir, "SampleTests.dll.config"), "<configuration><appSettings>");

			RecordingListener listener = new RecordingListener();
			// A config that does not parse gives a null result and a hint in the trace, not an
			// exception.
			Assert.Null(new ServerTestRunner().Run(listener, listener, Path.Combine(dir, "SampleTests.dll"), ""));
			Assert.Contains("Check your 'App.config' file.", listener.Trace);
			Assert.Empty(listener.Results);
		}
	}
}
