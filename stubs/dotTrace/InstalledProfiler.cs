// Stand-in for the dotTrace profiler's integration library (JetBrains.dotTrace.Integration), which
// this machine lacks. It profiles nothing: StartCPU runs the command line, and the snapshot it
// writes once the program has exited is a plain text naming the run and its exit code.
using System;
using System.Diagnostics;
using System.IO;

namespace JetBrains.dotTrace.Integration
{
	public class InstalledProfiler
	{
		private Process process;
		private string commandLine;
		private string snapshotFile;

		/// <summary>The profilers installed here: the stand-in itself.</summary>
		public static InstalledProfiler[] Gather()
		{
			return new InstalledProfiler[] { new InstalledProfiler() };
		}

		public void StartCPU(string commandLine, string workingDir, string snapshotFile, bool a, bool b, bool c)
		{
			string program = commandLine;
			string arguments = "";
			if (commandLine.StartsWith("\""))
			{
				int end = commandLine.IndexOf('"', 1);
				program = commandLine.Substring(1, end - 1);
				arguments = commandLine.Substring(end + 1).Trim();
			}
			ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
			startInfo.WorkingDirectory = workingDir;
			startInfo.UseShellExecute = false;
			this.commandLine = commandLine;
			this.snapshotFile = snapshotFile;
			process = Process.Start(startInfo);
		}

		public void WaitForExit()
		{
			process.WaitForExit();
			File.WriteAllText(snapshotFile, "dotTrace stand-in CPU snapshot" + Environment.NewLine
				+ "Command line: " + commandLine + Environment.NewLine
				+ "Exit code: " + process.ExitCode + Environment.NewLine);
		}

		public void Kill()
		{
			process.Kill();
		}

		public void Browse(string file, bool b)
		{
			Console.WriteLine("dotTrace: browsing " + file);
			Console.Write(File.ReadAllText(file));
		}
	}
}
