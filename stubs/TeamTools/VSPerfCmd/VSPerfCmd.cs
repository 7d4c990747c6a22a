// Stand-in for VSPerfCmd.exe, which starts and shuts down Visual Studio Team edition's performance
// monitor; this machine lacks it. No monitor runs between the two calls: the started run is kept in
// a file, and shutting down writes a plain coverage file naming the run.
using System;
using System.IO;

namespace TeamTools
{
	class VSPerfCmd
	{
		static string monitorFile = Path.Combine(Path.GetTempPath(), "VSPerfCmd.monitor");

		/// <summary>
		/// Takes <c>/START:COVERAGE /OUTPUT:path</c>, then <c>/SHUTDOWN</c>.
		/// </summary>
		static int Main(string[] args)
		{
			if (args[0].ToUpper() == "/SHUTDOWN")
				return shutdown();

			string mode = args[0].Substring("/START:".Length);
			string output = args[1].Substring("/OUTPUT:".Length);
			File.WriteAllLines(monitorFile, new string[] { mode, output, DateTime.Now.ToString("u") });
			Console.WriteLine("VSPerfCmd: " + mode.ToLower() + " monitor started, output " + output);
			return 0;
		}

		static int shutdown()
		{
			if (!File.Exists(monitorFile))
			{
				Console.WriteLine("VSPerfCmd: no monitor is running");
				return 1;
			}
			string[] run = File.ReadAllLines(monitorFile);
			File.Delete(monitorFile);
			string coverageFile = run[1] + ".coverage";
			File.WriteAllText(coverageFile, "VSPerfCmd stand-in " + run[0].ToLower() + " data" + Environment.NewLine
				+ "Started: " + run[2] + Environment.NewLine
				+ "Shut down: " + DateTime.Now.ToString("u") + Environment.NewLine);
			Console.WriteLine("VSPerfCmd: monitor shut down, wrote " + coverageFile);
			return 0;
		}
	}
}
