/*
 * Builds a TestDrivenConfiguration from an XML file. Each testRunner child of the root becomes a
 * TestRunnerInfo, in file order, and its targetFramework children become TargetFrameworkInfo
 * entries. GetConfig rereads the file on every call.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Xml;

namespace TestDriven.Configuration
{
	/// <summary>
	/// Reads the test runners from 'TestRunners.config' beside the runner assemblies, or from the
	/// file that testRunnerConfigPath names. Assembly paths in it are relative to dllDir.
	/// </summary>
	public class TestDrivenConfigurationService
	{
		public const string DefaultConfigFile = "TestRunners.config";

		string _dllDir;
		string _testRunnerConfigPath;

		public TestDrivenConfigurationService(string dllDir, string testRunnerConfigPath)
		{
			_dllDir = dllDir;
			_testRunnerConfigPath = testRunnerConfigPath;
		}

		public TestDrivenConfiguration GetConfig()
		{
			string configFile = _testRunnerConfigPath;
			// A null or an empty path both fall back to the default file name.
			if (configFile == null || configFile.Length == 0)
				configFile = DefaultConfigFile;

			XmlDocument doc = new XmlDocument();
			// Path.Combine returns a rooted second path unchanged, so an absolute
			// testRunnerConfigPath ignores dllDir.
			doc.Load(Path.Combine(_dllDir, configFile));

			ArrayList testRunners = new ArrayList();
			foreach (XmlElement element in doc.DocumentElement.SelectNodes("testRunner"))
			{
				ArrayList frameworks = new ArrayList();
				foreach (XmlElement frameworkElement in element.SelectNodes("targetFramework"))
				{
					// GetAttribute gives "" for a missing attribute, so no maxVersion means null;
					// "2.5" becomes Version 2.5, and a malformed value throws.
					string maxVersion = frameworkElement.GetAttribute("maxVersion");
					frameworks.Add(new TargetFrameworkInfo(
						new AssemblyName(frameworkElement.GetAttribute("assemblyName")),
						maxVersion.Length == 0 ? null : new Version(maxVersion)));
				}

				// A dllDir of C:\td and an assemblyPath of ..\lib\runner.dll give
				// C:\lib\runner.dll once GetFullPath resolves the "..".
				string assemblyPath = Path.Combine(_dllDir, element.GetAttribute("assemblyPath"));
				testRunners.Add(new TestRunnerInfo(Path.GetFullPath(assemblyPath), element.GetAttribute("typeName"),
					(TargetFrameworkInfo[]) frameworks.ToArray(typeof(TargetFrameworkInfo))));
			}
			return new TestDrivenConfiguration((TestRunnerInfo[]) testRunners.ToArray(typeof(TestRunnerInfo)));
		}
	}
}
