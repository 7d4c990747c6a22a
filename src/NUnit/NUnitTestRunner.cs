using System;
using System.Collections.Generic;
using System.Security;
using NUnit.Framework.Api;
using NUnit.Framework.Interfaces;
using NUnit.Framework.Internal;
using TestDriven.TestRunner.Framework;
using ITestListener = TestDriven.TestRunner.Framework.ITestListener;

namespace TestDriven.TestRunner.NUnit
{
	/// <summary>
	/// Runs NUnit 3 tests with the runner inside the test assembly's own nunit.framework. An
	/// empty testPath runs every test; otherwise the namespace, fixture or test of that full name.
	/// </summary>
	public class NUnitTestRunner : MarshalByRefObject, ITestRunner
	{
		NUnitTestAssemblyRunner _runner;

		public TestRunResult Run(ITestListener testListener, ITraceListener traceListener, string assemblyPath, string testPath)
		{
			_runner = new NUnitTestAssemblyRunner(new DefaultTestAssemblyBuilder());
			_runner.Load(assemblyPath, new Dictionary<string, object>());

			ITestFilter filter = TestFilter.Empty;
			if (testPath != null && testPath.Length > 0)
				filter = TestFilter.FromXml("<filter><test>" + SecurityElement.Escape(testPath) + "</test></filter>");

			ITestResult result = _runner.Run(new ResultListener(testListener, traceListener), filter);

			TestRunResult runResult = new TestRunResult();
			runResult.IsExecuted = result.PassCount + result.FailCount + result.InconclusiveCount > 0;
			runResult.IsSuccess = result.ResultState.Status != TestStatus.Failed;
			return runResult;
		}

		public void Abort()
		{
			if (_runner == null)
				return;
			try
			{
				_runner.StopRun(true);
			}
			catch (ArgumentOutOfRangeException)
			{
				// NUnit 3.14 throws this while it tells the suites still running that they were
				// cancelled: a suite it completes completes its parents too, and each leaves the list
				// that it walks by index. The running test has been stopped by then.
			}
		}

		class ResultListener : global::NUnit.Framework.Interfaces.ITestListener
		{
			ITestListener _testListener;
			ITraceListener _traceListener;

			public ResultListener(ITestListener testListener, ITraceListener traceListener)
			{
				_testListener = testListener;
				_traceListener = traceListener;
			}

			public void TestStarted(ITest test)
			{
			}

			public void TestFinished(ITestResult result)
			{
				// Explicit tests that testPath does not name are not run, so they are not reported.
				if (result.Test.IsSuite || result.ResultState.Label == ResultState.Explicit.Label)
					return;
				if (result.Output.Length > 0)
					_traceListener.WriteLine(result.Output.TrimEnd('\r', '\n'));

				TestResultSummary summary = new TestResultSummary();
				summary.TestName = result.FullName;
				summary.Message = result.Message;
				switch (result.ResultState.Status)
				{
					case TestStatus.Passed:
						summary.State = TestState.Passed;
						break;
					case TestStatus.Failed:
						summary.State = TestState.Failed;
						break;
					default:
						summary.State = TestState.Ignored;
						break;
				}
				_testListener.TestFinished(summary);
			}

			public void TestOutput(TestOutput output)
			{
			}

			public void SendMessage(TestMessage message)
			{
			}
		}
	}
}
