/*
 * Receives one TestResultSummary from a runner for each finished test.
 */
namespace TestDriven.TestRunner.Framework
{
	public interface ITestListener
	{
		void TestFinished(TestResultSummary summary);
	}
}
