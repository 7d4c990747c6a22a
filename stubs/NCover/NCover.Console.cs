// Stand-in for NCover's console (NCover.Console.exe), the coverage profiler this machine lacks. It
// measures nothing: it runs the program, passes its output and exit code through, and writes a
// plain coverage file naming the run and the assemblies it was to cover.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml;

namespace NCover
{
	class NCoverConsole
	{
		/// <summary>
		/// Takes <c>"program" args //x "coverage.xml" //ea Attribute</c>, or <c>/r "NCover.Settings"</c>
		/// as versions before 1.5 did.
		/// </summary>
		static int Main(string[] args)
		{
			if (args.Length == 2 && args[0] == "/r")
				return runSettings(args[1]);

			string program = args[0];
			string arguments = "";
			string coverageFile = null;
			string excludeAttribute = null;
			for (int i = 1; i < args.Length; i++)
			{
				if (args[i] == "//x")
					coverageFile = args[++i];
				else if (args[i] == "//ea")
					excludeAttribute = args[++i];
				else
					arguments += (arguments.Length > 0 ? " " : "") + quote(args[i]);
			}

			// Without a list, the assemblies with symbols in the working folder are the ones to
			// cover.
			ArrayList assemblies = new ArrayList();
			foreach (string pdbFile in Directory.GetFiles(Environment.CurrentDirectory, "*.pdb"))
				assemblies.Add(Path.GetFileNameWithoutExtension(pdbFile));

			return run(program, arguments, null, (string[]) assemblies.ToArray(typeof(string)), coverageFile, excludeAttribute);
		}

		static int runSettings(string settingsFile)
		{
			XmlDocument settings = new XmlDocument();
			settings.Load(settingsFile);
			XmlElement root = settings.DocumentElement;
			string[] assemblies = root["Assemblies"].InnerText.Split(';');
			return run(root["CommandLineExe"].InnerText, root["CommandLineArgs"].InnerText,
				root["WorkingDirectory"].InnerText, assemblies, root["CoverageFile"].InnerText, null);
		}

		static int run(string program, string arguments, string workingDir, string[] assemblies, string coverageFile, string excludeAttribute)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo(program, arguments);
			startInfo.UseShellExecute = false;
			if (workingDir != null && workingDir.Length > 0)
				startInfo.WorkingDirectory = workingDir;
			Process process = Process.Start(startInfo);
			process.WaitForExit();

			XmlTextWriter writer = new XmlTextWriter(coverageFile, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			writer.WriteStartElement("coverage");
			writer.WriteAttributeString("program", program);
			writer.WriteAttributeString("arguments", arguments);
			writer.WriteAttributeString("exitCode", process.ExitCode.ToString());
			if (excludeAttribute != null)
				writer.WriteAttributeString("excludeAttribute", excludeAttribute);
			foreach (string assembly in assemblies)
			{
				writer.WriteStartElement("module");
				writer.WriteAttributeString("assembly", assembly);
				writer.WriteEndElement();
			}
			writer.WriteEndElement();
			writer.Close();

			Console.WriteLine("NCover: wrote " + coverageFile);
			return process.ExitCode;
		}

		static string quote(string arg)
		{
			return '"' + arg.Replace("\"", "\\\"") + '"';
		}
	}
}
