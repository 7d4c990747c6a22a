/*
 * Read-only holder for one coverage-profiler install: its folder, its parsed version and optional
 * profiler identifiers, which the shorter constructors set to null.
 */
using NCoverExplorer.Core.Utilities;
using System;

namespace TestDriven.TestRunner.Coverage
{
	public class NCoverInfo
	{
		public NCoverInfo(string installDir, string version)
			: this(installDir, version, null, null)
		{
		}

		public NCoverInfo(string installDir, string version, string profilerCLSID)
			: this(installDir, version, profilerCLSID, null)
		{
		}

		public NCoverInfo(string installDir, string version, string profilerCLSID, string profilerProgID)
		{
			this.installDir = installDir;
			// The string is parsed here, so a malformed value such as "abc" throws at construction
			// and not during later comparisons.
			this.version = new Version(version);
			this.profilerCLSID = profilerCLSID;
			this.profilerProgID = profilerProgID;
		}

		private NCoverInfo()
		{
		}

		public string InstallDir
		{
			get { return installDir; }
		}

		public System.Version Version
		{
			get { return version; }
		}

		public string ProfilerCLSID
		{
			get { return profilerCLSID; }
		}

		public string ProfilerProgID
		{
			get { return profilerProgID; }
		}

		private string installDir;
		private System.Version version;
		private string profilerCLSID;
		private string profilerProgID;
	}
}
