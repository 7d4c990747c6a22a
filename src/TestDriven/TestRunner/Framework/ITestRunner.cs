namespace TestDriven.TestRunner.Framework
{
	/// <summary>
	/// Runs the tests that testPath names in one assembly; an empty testPath runs them all. A null
	/// result means the runner declined the assembly.
	/// </summary>
	public interface ITestRunner
	{
		TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath);

		void Abort();
	}
}
