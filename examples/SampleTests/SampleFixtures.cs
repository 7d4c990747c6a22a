/*
 * NUnit fixtures for trying runners: two arithmetic tests that pass, one of them writing console
 * output, a test that NUnit ignores, and a fixture run only when named.
 */
using System;
using System.Diagnostics;
using System.Threading;
using NUnit.Framework;

namespace SampleTests
{
	[TestFixture]
	public class ArithmeticTests
	{
		[Test]
		public void AddsTwoNumbers()
		{
			Console.WriteLine("Adding 2 and 2");
			Assert.AreEqual(4, 2 + 2);
		}

		[Test]
		public void SubtractsTwoNumbers()
		{
			// The message appears only if the assertion fails.
			Assert.AreEqual(1, 3 - 1, "Three less one");
		}
	}

	[TestFixture]
	public class PendingTests
	{
		[Test, Ignore("Not written yet")]
		public void DividesByZero()
		{
		}
	}

	/// <summary>
	/// Run only when named: they show the runner process's environment, and give a run to abort.
	/// </summary>
	[TestFixture, Explicit]
	public class RunnerProcessTests
	{
		[Test]
		public void PrintsEnvironment()
		{
			Console.WriteLine("Process {0}: COR_PROFILER={1}, ComPlus_Version={2}", Process.GetCurrentProcess().Id,
				Environment.GetEnvironmentVariable("COR_PROFILER"), Environment.GetEnvironmentVariable("ComPlus_Version"));
		}

		[Test]
		public void Sleeps()
		{
			// 60000 ms is one minute.
			Thread.Sleep(60000);
		}
	}
}
