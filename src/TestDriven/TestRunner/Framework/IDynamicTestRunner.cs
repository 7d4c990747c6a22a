namespace TestDriven.TestRunner.Framework
{
	/// <summary>
	/// A test runner that is offered only while the tools it needs are there.
	/// </summary>
	public interface IDynamicTestRunner
	{
		bool Available { get; }
	}
}
