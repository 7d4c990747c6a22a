// Stand-in for Visual Studio's solution and projects (EnvDTE.Solution, EnvDTE.Project and its
// active configuration, VSLangProj.VSProject), which this machine lacks. It builds nothing: the
// projects are a list, and their properties are plain values that the code reads and writes.
using System;
using System.Collections;
using System.IO;

namespace VisualStudio
{
	public class Solution : Automation
	{
		private string fileName;
		private Dte dte;
		private ArrayList projects = new ArrayList();
		private Properties properties = new Properties();

		public Solution(Dte dte, string fileName) : base(typeof(EnvDTE.Solution))
		{
			this.dte = dte;
			this.fileName = fileName;
			properties.Add("Name", Path.GetFileNameWithoutExtension(fileName));
			properties.Add("Path", fileName);
			properties.Add("StartupProject", "");
		}

		public string FileName
		{
			get { return fileName; }
		}

		public Properties Properties
		{
			get { return properties; }
		}

		/// <summary>Nothing is built, so the build is always done and never failed.</summary>
		public SolutionBuild SolutionBuild
		{
			get { return new SolutionBuild(); }
		}

		/// <summary>Throws ArgumentException where no project has this unique name.</summary>
		public Project Item(object index)
		{
			foreach (Project project in projects)
			{
				if (project.UniqueName == (string) index)
					return project;
			}
			throw new ArgumentException("No project '" + index + "' in the solution");
		}

		public Project AddFromFile(string fileName, bool exclusive)
		{
			Project project = new Project(dte, fileName);
			projects.Add(project);
			return project;
		}

		public void Remove(Project project)
		{
			projects.Remove(project);
		}

		/// <summary>The project named by the StartupProject property.</summary>
		internal Project StartupProject
		{
			get {
				foreach (Project project in projects)
				{
					if (project.Name == (string) properties.Item("StartupProject").Value)
						return project;
				}
				return null;
			}
		}
	}

	public class SolutionBuild : Automation
	{
		public SolutionBuild() : base(typeof(EnvDTE.SolutionBuild))
		{
		}

		public EnvDTE.vsBuildState BuildState
		{
			get { return EnvDTE.vsBuildState.vsBuildStateDone; }
		}

		public int LastBuildInfo
		{
			get { return 0; }
		}
	}

	/// <summary>
	/// A C# project unless Kind is set to another kind, with one configuration.
	/// </summary>
	public class Project : Automation
	{
		private string fileName;
		private string kind = "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}";
		private Dte dte;
		private Configuration configuration = new Configuration();
		private VSProject vsProject = new VSProject();

		public Project(Dte dte, string fileName) : base(typeof(EnvDTE.Project))
		{
			this.dte = dte;
			this.fileName = fileName;
		}

		public Dte DTE
		{
			get { return dte; }
		}

		public string Kind
		{
			get { return kind; }
			set { kind = value; }
		}

		public string Name
		{
			get { return Path.GetFileNameWithoutExtension(fileName); }
		}

		public string FileName
		{
			get { return fileName; }
		}

		public string FullName
		{
			get { return fileName; }
		}

		/// <summary>The path from the solution's folder, which holds every project file.</summary>
		public string UniqueName
		{
			get { return Path.GetFileName(fileName); }
		}

		public ConfigurationManager ConfigurationManager
		{
			get { return new ConfigurationManager(configuration); }
		}

		public VSProject Object
		{
			get { return vsProject; }
		}
	}

	public class ConfigurationManager : Automation
	{
		private Configuration activeConfiguration;

		public ConfigurationManager(Configuration activeConfiguration) : base(typeof(EnvDTE.ConfigurationManager))
		{
			this.activeConfiguration = activeConfiguration;
		}

		public Configuration ActiveConfiguration
		{
			get { return activeConfiguration; }
		}
	}

	/// <summary>
	/// The active configuration, for Any CPU unless PlatformName is set to another platform. Its
	/// properties are those the code reads, as a new project has them; DebuggerType, a Visual C++
	/// project's property, is Managed Only (1).
	/// </summary>
	public class Configuration : Automation
	{
		private string platformName = "Any CPU";
		private Properties properties = new Properties();

		public Configuration() : base(typeof(EnvDTE.Configuration))
		{
			properties.Add("EnableUnmanagedDebugging", false);
			properties.Add("DebuggerType", 1);
			properties.Add("UseVSHostingProcess", true);
			properties.Add("StartAction", 0);
			properties.Add("StartProgram", "");
			properties.Add("StartWorkingDirectory", "");
			properties.Add("StartArguments", "");
		}

		public string PlatformName
		{
			get { return platformName; }
			set { platformName = value; }
		}

		public Properties Properties
		{
			get { return properties; }
		}
	}

	public class Properties : Automation
	{
		private Hashtable values = new Hashtable();

		public Properties() : base(typeof(EnvDTE.Properties))
		{
		}

		/// <summary>Throws ArgumentException where there is no property of this name.</summary>
		public Property Item(object index)
		{
			if (!values.Contains(index))
				throw new ArgumentException("No property '" + index + "'");
			return new Property(values, index);
		}

		internal void Add(string name, object value)
		{
			values.Add(name, value);
		}
	}

	public class Property : Automation
	{
		private Hashtable values;
		private object name;

		public Property(Hashtable values, object name) : base(typeof(EnvDTE.Property))
		{
			this.values = values;
			this.name = name;
		}

		public object Value
		{
			get { return values[name]; }
			set { values[name] = value; }
		}
	}

	public class VSProject : Automation
	{
		private References references = new References();

		public VSProject() : base(typeof(VSLangProj.VSProject))
		{
		}

		public References References
		{
			get { return references; }
		}
	}

	/// <summary>
	/// The projects referenced.
	/// </summary>
	public class References : Automation
	{
		private ArrayList projects = new ArrayList();

		public References() : base(typeof(VSLangProj.References))
		{
		}

		public object AddProject(Project project)
		{
			projects.Add(project);
			return null;
		}
	}
}
