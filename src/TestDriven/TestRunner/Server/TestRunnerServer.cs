using System;
using System.Runtime.Remoting.Lifetime;
using System.Windows.Forms;
using TestDriven.TestRunner.Framework;

namespace TestDriven.TestRunner.Server
{
	/// <summary>
	/// The runner process: registers a ServerTestRunner, sponsored by the manager, with the
	/// manager at managerUrl and shows the tray icon until Stop, or until the runner's lease has
	/// expired because the manager is gone.
	/// </summary>
	public class TestRunnerServer
	{
		string _testRunnerManagerURL;

		public TestRunnerServer(string managerUrl, string testRunnerConfigPath)
		{
			_testRunnerManagerURL = managerUrl;
			RemotingServicesUtilities.EnsureChannelRegistered();

			ITestRunnerManager manager = (ITestRunnerManager) Activator.GetObject(typeof(ITestRunnerManager), managerUrl);
			ServerTestRunner testRunner = new ServerTestRunner(testRunnerConfigPath, manager as ISponsor);
			manager.SetTestRunner(testRunner);
			ILease lease = (ILease) testRunner.GetLifetimeService();

			using (TestRunnerControl control = new TestRunnerControl(this))
			using (Timer leaseTimer = new Timer())
			{
				leaseTimer.Interval = 1000;
				leaseTimer.Tick += delegate
				{
					if (lease.CurrentState == LeaseState.Expired)
						Application.Exit();
				};
				leaseTimer.Start();
				Application.Run();
			}
		}

		public string TestRunnerManagerURL
		{
			get { return _testRunnerManagerURL; }
		}
	}
}
