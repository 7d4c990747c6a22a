using System;

namespace TestDriven.TestRunner.Framework
{
	public enum TestState
	{
		Passed,
		Failed,
		Ignored
	}

	/// <summary>
	/// The outcome of one test, sent to the test listener as soon as the test has finished.
	/// </summary>
	[Serializable]
	public class TestResultSummary
	{
		public string TestName;
		public TestState State;
		public string Message;
	}
}
