/*
 * Collects results and trace lines from runners in this domain, other domains or other processes,
 * and locates the sample assemblies relative to the test binaries. Each list is locked when
 * written but not when read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TestDriven.TestRunner.Framework;

namespace TestDriven.TestRunner.Tests
{
	/// <summary>
	/// Keeps every test result and trace line that comes back, across domains and processes.
	/// </summary>
	public class RecordingListener : MarshalByRefObject, ITestListener, ITraceListener
	{
		public List<TestResultSummary> Results = new List<TestResultSummary>();
		public List<string> Lines = new List<string>();

		public void TestFinished(TestResultSummary summary)
		{
			lock (Results)
				Results.Add(summary);
		}

		public void WriteLine(string message)
		{
			lock (Lines)
				Lines.Add(message);
		}

		/// <summary>
		/// The category is dropped, so categorized lines look the same in Trace as plain ones.
		/// </summary>
		public void WriteLine(string message, string category)
		{
			WriteLine(message);
		}

		public string Trace
		{
			get { return string.Join("\n", Lines); }
		}

		/// <summary>
		/// Returns the state of the first result whose name matches exactly.
		/// </summary>
		public TestState StateOf(string testName)
		{
			return Results.Find(delegate(TestResultSummary summary) { return summary.TestName == testName; }).State;
		}

		/// <summary>
		/// A null lifetime service means the lease never expires, so remote callers keep reaching
		/// this instance however long a run takes.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public static string BinDir
		{
			get { return Path.GetDirectoryName(typeof(RecordingListener).Assembly.Location); }
		}

		public static string SampleTests
		{
			get { return Path.GetFullPath(Path.Combine(BinDir, "../examples/SampleTests/bin/SampleTests.dll")); }
		}

		public static string SampleTests86
		{
			get { return Path.GetFullPath(Path.Combine(BinDir, "../examples/SampleTests86/bin/SampleTests86.dll")); }
		}
	}
}
