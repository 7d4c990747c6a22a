/*
 * Receives the text that a runner writes, such as test output.
 */
namespace TestDriven.TestRunner.Framework
{
	public interface ITraceListener
	{
		void WriteLine(string message);

		void WriteLine(string message, string category);
	}
}
