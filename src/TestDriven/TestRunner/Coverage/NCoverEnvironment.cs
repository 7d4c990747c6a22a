/*
 * Locates coverage-profiler installs through registry entries and checks which .NET runtimes are
 * present. Each Find method passes its own subkey to findNCoverInfo and gets null when that
 * install is absent.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using TestDriven.TestRunner.Server;

namespace TestDriven.TestRunner.Coverage
{
	public class NCoverEnvironment
	{
		public NCoverInfo FindInstalledNCover()
		{
			return findNCoverInfo(@"Software\Code Mortem\NCover");
		}

		public NCoverInfo FindPackagedNCover15()
		{
			return findNCoverInfo(@"SOFTWARE\TortaTec\TestDriven.NET\NCover\1.5");
		}

		public NCoverInfo FindPackagedNCover13()
		{
			return findNCoverInfo(@"SOFTWARE\TortaTec\TestDriven.NET\NCover\1.3");
		}

		public bool IsRunningDotNet11()
		{
			// Exact string match against the runtime running this process, so any other build
			// string gives false.
			return (RuntimeEnvironment.GetSystemVersion() == "v1.1.4322");
		}

		public bool IsDotNet2Available()
		{
			return isRuntimeVersionAvailable("v2.0.50727");
		}

		private bool isRuntimeVersionAvailable(string version)
		{
			// Trimming the trailing backslash lets GetDirectoryName return the folder holding all
			// runtime versions, e.g. ...\Framework\v1.1.4322\ gives ...\Framework, and then
			// <that>\<version>\mscorlib.dll is tested.
			string dir = RuntimeEnvironment.GetRuntimeDirectory();
			if (dir.EndsWith("\\"))
				dir = dir.Substring(0, dir.Length-1);

			string netDir = Path.GetDirectoryName(dir);
			string rtDir = Path.Combine(netDir, version);
			string mscorlib = Path.Combine(rtDir, "mscorlib.dll");

			return File.Exists(mscorlib);
		}

		private static NCoverInfo findNCoverInfo(string subkey)
		{
			// InstallDir and CurrentVersion are both required, while the two profiler identifiers
			// may come back null.
			string installDir = (string)RegistryUtilities.FindHKMU(subkey, "InstallDir");
			if (installDir == null)
				return null;

			string version = (string)RegistryUtilities.FindHKMU(subkey, "CurrentVersion");
			if (version == null)
				return null;

			string profilerCLSID = (string)RegistryUtilities.FindHKMU(subkey, "ProfilerCLSID");
			string profilerProgID = (string)RegistryUtilities.FindHKMU(subkey, "ProfilerProgID");

			return new NCoverInfo(installDir, version, profilerCLSID, profilerProgID);
		}
	}
}
