namespace TestDriven.Services.TestRunner
{
	/// <summary>
	/// A test runner that is told which project (an EnvDTE.Project) the tests come from.
	/// </summary>
	public interface IProjectTestRunner
	{
		object CurrentProject { set; }
	}
}
