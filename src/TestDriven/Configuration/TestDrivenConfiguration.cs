namespace TestDriven.Configuration
{
	public class TestDrivenConfiguration
	{
		TestRunnerInfo[] _testRunners;

		public TestDrivenConfiguration(TestRunnerInfo[] testRunners)
		{
			_testRunners = testRunners;
		}

		/// <summary>
		/// In configuration order, which is the order they are tried in.
		/// </summary>
		public TestRunnerInfo[] TestRunners
		{
			get { return _testRunners; }
		}
	}
}
