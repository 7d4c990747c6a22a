// Stand-in for VSInstr.exe, Visual Studio Team edition's instrumenting tool, which this machine
// lacks. It leaves the assembly as it is and only says that it instrumented it.
using System;

namespace TeamTools
{
	class VSInstr
	{
		/// <summary>
		/// Takes <c>"assembly" /COVERAGE</c>.
		/// </summary>
		static int Main(string[] args)
		{
			Console.WriteLine("VSInstr: instrumented " + args[0] + " for " + args[1].TrimStart('/').ToLower());
			return 0;
		}
	}
}
