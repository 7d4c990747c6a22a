namespace TestDriven.Configuration
{
	public class TestRunnerInfo
	{
		string _assemblyFullPath;
		string _typeName;
		TargetFrameworkInfo[] _targetFrameworks;

		public TestRunnerInfo(string assemblyFullPath, string typeName, TargetFrameworkInfo[] targetFrameworks)
		{
			_assemblyFullPath = assemblyFullPath;
			_typeName = typeName;
			_targetFrameworks = targetFrameworks;
		}

		public string AssemblyFullPath
		{
			get { return _assemblyFullPath; }
		}

		public string TypeName
		{
			get { return _typeName; }
		}

		/// <summary>
		/// The test frameworks a test assembly must reference for this runner to take it; none
		/// means every assembly.
		/// </summary>
		public TargetFrameworkInfo[] TargetFrameworks
		{
			get { return _targetFrameworks; }
		}
	}
}
