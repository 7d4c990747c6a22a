// Stand-in for TypeMock's runner (TMockRunner.exe), which this machine lacks. It links no profiler:
// it says which one it was to link, runs the program and passes its output and exit code through.
using System;
using System.Diagnostics;

namespace TypeMock
{
	class TMockRunner
	{
		/// <summary>
		/// Takes <c>-link profiler -first "program" args</c>.
		/// </summary>
		static int Main(string[] args)
		{
			string profiler = null;
			int i = 0;
			for (; i < args.Length; i++)
			{
				if (args[i] == "-link")
					profiler = args[++i];
				else if (args[i] != "-first")
					break;
			}

			string program = args[i];
			string arguments = "";
			for (i++; i < args.Length; i++)
				arguments += (arguments.Length > 0 ? " " : "") + '"' + args[i].Replace("\"", "\\\"") + '"';

			Console.WriteLine("TMockRunner: linked with profiler " + profiler + ", running " + program);
			ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
			startInfo.UseShellExecute = false;
			Process process = Process.Start(startInfo);
			process.WaitForExit();
			return process.ExitCode;
		}
	}
}
