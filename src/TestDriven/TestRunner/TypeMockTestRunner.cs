/*
 * Reports available only when the registry has an InstallDir value for the mocking framework, and
 * then defers to ClientTestRunner's own check.
 */
using TestDriven.TestRunner.Server;

namespace TestDriven.TestRunner
{
	public class TypeMockTestRunner : ClientTestRunner
	{
		public override bool Available
		{
			get
			{
				string installDir = (string)RegistryUtilities.FindHKMU(@"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir");
				if (installDir == null)
				{
					return false;
				}
				else
				{
					return base.Available;
				}
			}
		}
	}
}
