// Stand-in for the .NET SDK's strong name tool (sn.exe), which this machine lacks. Mono verifies no
// strong names to skip, so it registers nothing and only says what it would register.
using System;

namespace TeamTools
{
	class sn
	{
		/// <summary>
		/// Takes <c>-Vr assembly</c> or <c>-Vu assembly</c>, where <c>*</c> means every assembly.
		/// </summary>
		static int Main(string[] args)
		{
			if (args[0] == "-Vr")
				Console.WriteLine("sn: skipping strong name verification for " + args[1]);
			else
				Console.WriteLine("sn: verifying strong names again for " + args[1]);
			return 0;
		}
	}
}
