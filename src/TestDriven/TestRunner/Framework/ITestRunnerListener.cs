using System;

namespace TestDriven.TestRunner.Framework
{
	/// <summary>
	/// Told when a run of one or more assemblies starts and when it has finished.
	/// </summary>
	public interface ITestRunnerListener
	{
		void RunStarted(object sender, EventArgs e);

		void RunFinnished(object sender, EventArgs e);
	}
}
