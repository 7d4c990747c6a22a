/*
 * Reads a value from the current user's key and falls back to the local machine key only when the
 * user key is absent. A user key that exists but lacks the value gives null.
 */
using Microsoft.Win32;

namespace TestDriven.TestRunner.Server
{
	internal class RegistryUtilities
	{
		internal static object FindHKMU(string key, string name)
		{
			using (RegistryKey userKey = Registry.CurrentUser.OpenSubKey(key))
			{
				if (userKey != null)
					return (string) userKey.GetValue(name);
			}

			using (RegistryKey machineKey = Registry.LocalMachine.OpenSubKey(key))
			{
				if (machineKey != null)
					return (string) machineKey.GetValue(name);
			}

			return null;
		}
	}
}
