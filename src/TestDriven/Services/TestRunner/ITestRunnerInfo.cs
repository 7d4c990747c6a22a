using System.Collections;

namespace TestDriven.Services.TestRunner
{
	/// <summary>
	/// What the host must do before a run: build, save all, and the global properties to build
	/// with.
	/// </summary>
	public interface ITestRunnerInfo
	{
		bool BuildRequired { get; }

		bool SaveAllRequired { get; }

		IDictionary BuildGlobalProperties { get; }
	}
}
