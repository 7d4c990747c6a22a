using System;

namespace TestDriven.TestRunner.Coverage
{
	/// <summary>
	/// Chooses which NCover to run, or null if none suits the runtime.
	/// </summary>
	public class NCoverUtilities
	{
		public static NCoverInfo FindPreferredNCover()
		{
			NCoverEnvironment environment = new NCoverEnvironment();

			NCoverInfo packaged15 = environment.FindPackagedNCover15();
			NCoverInfo installedNCover = environment.FindInstalledNCover();
			if (installedNCover != null)
			{
				// We found an installed NCover, which version is newest?

				if (packaged15 == null || installedNCover.Version >= packaged15.Version)
				{
					// Current is newer, use it.
					return installedNCover;
				}
			}

			// Current is not available, or older then packaged. How about packaged versions?

			if (environment.IsDotNet2Available())
			{
				// May still be null when packaged 1.5 is not registered.
				return packaged15;
			}
			
			if (environment.IsRunningDotNet11())
			{
				NCoverInfo packaged13 = environment.FindPackagedNCover13();
				return packaged13;
			}

			return null;
		}

		public static bool IsLegacyVersion(Version version)
		{
			// Anything below 1.5, such as 1.3, counts as legacy.
			return version < new Version("1.5");
		}
	}
}
