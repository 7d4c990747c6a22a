/*
 * Detects whether the environment enables the profiler identified by TYPEMOCK_PROFILER, rewrites a
 * process start so it runs through TypeMock's runner linked with a named profiler, and maps an
 * NCover version to that profiler name.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace TestDriven.TestRunner.Coverage
{
	public class TypeMockUtilities
	{
		const string TYPEMOCK_PROFILER = "{B146457E-9AED-4624-B1E5-968D274416EC}";
 
		public static bool IsActive()
		{
			string profiling = Environment.GetEnvironmentVariable("Cor_Enable_Profiling");
			Console.WriteLine(profiling);
			if (profiling == null || profiling == "" || profiling == "0")
				return false;

			string profiler = Environment.GetEnvironmentVariable("COR_PROFILER");
			Console.WriteLine(profiler);
			if (profiler == null)
				return false;

			// The constant is upper-case, so upper-casing the variable makes the match
			// case-insensitive.
			if (profiler.ToUpper() != TYPEMOCK_PROFILER)
				return false;

			return true;
		}

		public static void RunWithTypeMock(ProcessStartInfo startInfo, string profiler)
		{
			string program = '"' + startInfo.FileName + '"';
			string dir = findTypeMockInstallDir();
			string typemockRunner = Path.Combine(dir, "TMockRunner.exe");
			startInfo.FileName = typemockRunner;
			// The original program is captured in quotes before FileName is replaced; for a.exe
			// with arguments x and profiler NCover the result is -link NCover -first "a.exe" x.
			startInfo.Arguments = string.Format("-link {0} -first {1} {2}", profiler, program, startInfo.Arguments);
			startInfo.EnvironmentVariables["COR_PROFILER"] = "";
			startInfo.EnvironmentVariables["Cor_Enable_Profiling"] = "";
		}

		private static string findTypeMockInstallDir()
		{
			return (string) Server.RegistryUtilities.FindHKMU(@"SOFTWARE\TypeMock\TypeMock.NET", "InstallDir");
		}

		public static string FindProfilerName(NCoverInfo ncoverInfo)
		{
			// Versions from 1.3 up to 1.3.65535 map to NCover1.3, and 1.5 or later map to NCover;
			// anything else, such as 1.4, gives null.
			if (ncoverInfo.Version >= new Version("1.3") && ncoverInfo.Version <= new Version("1.3.65535"))
			{
				return "NCover1.3";
			}
			else if (ncoverInfo.Version >= new Version("1.5"))
			{
				return "NCover";
			}
			else
			{
				return null;
			}
		}
	}
}
