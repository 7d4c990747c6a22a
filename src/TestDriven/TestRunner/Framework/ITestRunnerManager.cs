using System;

namespace TestDriven.TestRunner.Framework
{
	/// <summary>
	/// The host's end of a runner process: the process registers its test runner here.
	/// </summary>
	public interface ITestRunnerManager : IDisposable
	{
		string GetUrl();

		void SetTestRunner(ITestRunner runner);

		ITestRunner WaitForTestRunner(TimeSpan span);

		ITestRunner GetTestRunner();
	}
}
