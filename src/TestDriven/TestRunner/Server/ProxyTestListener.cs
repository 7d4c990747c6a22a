using System;
using TestDriven.TestRunner.Framework;

namespace TestDriven.TestRunner.Server
{
	/// <summary>
	/// Hands the test listener into the test domain by reference.
	/// </summary>
	public class ProxyTestListener : MarshalByRefObject, ITestListener
	{
		ITestListener _testListener;

		public ProxyTestListener(ITestListener testListener)
		{
			_testListener = testListener;
		}

		public void TestFinished(TestResultSummary summary)
		{
			_testListener.TestFinished(summary);
		}
	}
}
