using System;
using System.Reflection;

namespace TestDriven.Configuration
{
	public class TargetFrameworkInfo
	{
		AssemblyName _assemblyName;
		Version _maxVersion;

		public TargetFrameworkInfo(AssemblyName assemblyName, Version maxVersion)
		{
			_assemblyName = assemblyName;
			_maxVersion = maxVersion;
		}

		/// <summary>
		/// The framework's name, and its lowest version if it has one.
		/// </summary>
		public AssemblyName AssemblyName
		{
			get { return _assemblyName; }
		}

		/// <summary>
		/// The highest version taken, or null when only AssemblyName's version is.
		/// </summary>
		public Version MaxVersion
		{
			get { return _maxVersion; }
		}
	}
}
