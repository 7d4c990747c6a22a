/*
 * Static helpers over the IDE project model. They resolve a project's built assembly path, build
 * display names, classify the platform as 32-bit, expand output-path macros, find selected
 * projects and list all projects. GetPathsForProjects combines GetAssemblyPath with file and
 * assembly checks. ProjectVisitor walks a solution or a selection, descending into solution
 * folders and raising ProjectVisited for each real project; ProjectCollector gathers those
 * projects, and FindProjectsInSolution and FindSelectedProjects wire the two together.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;

using EnvDTE;

namespace TortaTec.EnvDte
{
	internal class ProjectUtils
	{
		private ProjectUtils()
		{
		}

		/// <summary>
		/// The result is the project directory plus the output path plus the output file name. For
		/// example, C:\src\App\App.csproj with OutputPath "bin\Debug\" and output App.dll gives
		/// C:\src\App\bin\Debug\App.dll. It returns null when any part is unavailable or on
		/// COMException; exceptions from ExpandMacros are not caught.
		/// </summary>
		public static string GetAssemblyPath(EnvDTE.Project project)
		{
			try {
				ConfigurationManager cm = project.ConfigurationManager;
				if (cm == null)
					return null;
				Configuration config = cm.ActiveConfiguration;
				if (config == null)
					return null;
				Properties properties = config.Properties;
				string path;
				if (properties != null) {
					path = PropertyUtils.GetPropertyString(properties, "OutputPath");
					// OutputPath is used as it is; only the OutputDirectory fallback goes through
					// macro expansion.
					if (path == null) {
						path = PropertyUtils.GetPropertyString(properties, "OutputDirectory");
						if (path == null)
							return null;
						path = ProjectUtils.ExpandMacros(project, path);
					}
				} else {
					// Without a properties collection, the path defaults to
					// bin\<ConfigurationName>, for example bin\Debug.
					path = Path.Combine("bin", config.ConfigurationName);
				}
				string filename = GetOutputFileName(project);
				if (filename == null)
					return null;
				string projectDir = GetProjectDirectory(project);
				string fullOutputPath = Path.Combine(projectDir, path);
				string assemblyPath = Path.Combine(fullOutputPath, filename);
				return assemblyPath;
			} catch (System.Runtime.InteropServices.COMException) {
				return null;
			}
		}

		/// <summary>
		/// Walks up through parent items and prefixes the solution name. For example, project
		/// "Tests" in folder "Folder" of solution "Sln" gives "Sln\Folder\Tests"; the loop leaves
		/// project at the top-level ancestor, whose DTE supplies the solution name.
		/// </summary>
		public static string ToProjectItemName(EnvDTE.Project project)
		{
			string name = "";
			while (true) {
				if (name.Length != 0)
					name = "\\" + name;
				string path = project.Name;
				path = toShortProjectName(path);
				name = path + name;
				if (project.ParentProjectItem == null)
					break;
				project = project.ParentProjectItem.ContainingProject;
			}
			string solution = (string) project.DTE.Solution.Properties.Item("Name").Value;
			name = solution + "\\" + name;
			return name;
		}

		/// <summary>
		/// Only names with a path root are shortened. For example, "C:\work\web\site" has root
		/// "C:\" and parent directory "web", giving "C:\...\web\"; names without a root are
		/// returned unchanged.
		/// </summary>
		private static string toShortProjectName(string projectName)
		{
			string root = Path.GetPathRoot(projectName);
			if (root == null || root.Length == 0)
				return projectName;
			string dir = Path.GetDirectoryName(projectName);
			string last = Path.GetFileName(dir);
			return String.Format("{0}...\\{1}\\", root, last);
		}

		/// <summary>
		/// The "x86" and ".NET" platforms count as 32-bit; any other platform, or an exception
		/// (which is traced), gives false.
		/// </summary>
		public static bool Is32Bit(EnvDTE.Project project)
		{
			try {
				string platformName = project.ConfigurationManager.ActiveConfiguration.PlatformName;
				switch(platformName) {
					case "x86":
					case ".NET":
						return true;
				}
				return false;
			} catch (Exception ex) {
				System.Diagnostics.Trace.WriteLine(ex);
				return false;
			}
		}

		/// <summary>
		/// Only $(SolutionDir), which keeps its trailing backslash, and $(ConfigurationName) are
		/// expanded. For example, "$(SolutionDir)bin\$(ConfigurationName)" with C:\s\a.sln and
		/// Debug becomes "C:\s\bin\Debug"; any "$(" left over throws ApplicationException.
		/// </summary>
		internal static string ExpandMacros(EnvDTE.Project project, string str)
		{
			string solutionPath = (string) project.DTE.Solution.Properties.Item("Path").Value;
			string solutionDir = Path.GetDirectoryName(solutionPath) + "\\";
			str = str.Replace(@"$(SolutionDir)", solutionDir);
			string config = project.ConfigurationManager.ActiveConfiguration.ConfigurationName;
			str = str.Replace(@"$(ConfigurationName)", config);
			int start = str.IndexOf("$(");
			if (start != -1) {
				int end = str.IndexOf(")", start + 1);
				string macro = str.Substring(start, end - start);
				throw new ApplicationException("Can't expand unknown macro '" + macro + "' in '" + str + "'");
			}
			return str;
		}

		public static string GetProjectDirectory(EnvDTE.Project project)
		{
			return Path.GetDirectoryName(project.FullName);
		}

		/// <summary>
		/// Returns the file name of the first "Built" output ending in .dll or .exe, compared
		/// case-insensitively, or null if there is none.
		/// </summary>
		public static string GetOutputFileName(EnvDTE.Project project)
		{
			ConfigurationManager cm = project.ConfigurationManager;
			if	(cm == null)
				return null;
			Configuration config = cm.ActiveConfiguration;
			if (config == null)
				return null;
			OutputGroup outputGroup = GetOutputGroup(config.OutputGroups, "Built");
			if (outputGroup != null) {
				object[] fileNames = (object[]) outputGroup.FileNames;
				if (fileNames.Length > 0) {
					foreach (string fileName in fileNames) {
						string filename = Path.GetFileName(fileName);
						if (filename.ToLower().EndsWith(".dll") ||
							filename.ToLower().EndsWith(".exe"))
								return filename;
					}
				}
			}
			return null;
		}

		public static OutputGroup GetOutputGroup(OutputGroups groups, string canonicalName)
		{
			foreach (OutputGroup outputGroup in groups) {
				if (outputGroup.CanonicalName == canonicalName)
					return outputGroup;
			}
			return null;
		}

		/// <summary>
		/// Returns the first selected item's project, taken either directly or from a selected
		/// project item's containing project. Exceptions from either property are swallowed so that
		/// item is skipped; the result is null when no item yields a project.
		/// </summary>
		public static EnvDTE.Project SelectedProject(DTE dte)
		{
			EnvDTE.Project project = null;
			foreach (SelectedItem selectedItem in dte.SelectedItems) {
				try {
					project = selectedItem.Project;
					if (project != null) {
						break;
					}
				} catch (Exception) {}
				try {
					ProjectItem projectItem = selectedItem.ProjectItem;
					if (projectItem != null) {
						project = projectItem.ContainingProject;
						if (project != null) {
							break;
						}
					}
				} catch (Exception) {}
			}
			return project;
		}

		/// <summary>
		/// Per-project failures are logged and skipped, so the result can be shorter than the input
		/// and holds only existing files that read as assemblies.
		/// </summary>
		public static String[] GetPathsForProjects(EnvDTE.Project[] projects)
		{
			ArrayList paths = new ArrayList();

			foreach (EnvDTE.Project project in projects) {
				try {
					string path = GetAssemblyPath(project);
					if (File.Exists(path) && IsAssembly(path))
						paths.Add(path);
				} catch (Exception ex) {
					System.Diagnostics.Debug.WriteLine( ex );
					// Ignore
				}
			}

			return (String[]) paths.ToArray(typeof(String));
		}

		/// <summary>
		/// GetAssemblyName reads assembly metadata and throws for files that are not managed
		/// assemblies, which maps to false here.
		/// </summary>
		public static bool IsAssembly(string path)
		{
			try {
				AssemblyName name = AssemblyName.GetAssemblyName(path);
				if (name == null)
					return false;
				return true;
			} catch (Exception) {
				return false;
			}
		}

		private delegate void ProjectVisitedEventHandler(EnvDTE.Project project);

		private class ProjectVisitor
		{
			/// <summary>
			/// Projects of this Kind are descended into through their items instead of being
			/// reported themselves.
			/// </summary>
			private const string PROJECT_KIND_SOLUTION_FOLDER = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";

			public void VisitSolution(EnvDTE.Solution solution)
			{
				foreach (EnvDTE.Project project in solution) {
					VisitProject(project);
				}
			}

			public void VisitSelectedItems(EnvDTE.SelectedItems selectedItems)
			{
				foreach (SelectedItem selectedItem in selectedItems) {
					VisitSelectedItem(selectedItem);
				}
			}

			/// <summary>
			/// A selected item with no project is ignored, while a selected solution folder yields
			/// the projects nested inside it.
			/// </summary>
			public void VisitSelectedItem(SelectedItem selectedItem)
			{
				EnvDTE.Project project = selectedItem.Project;
				if (project != null)
					VisitProject(project);
			}

			/// <summary>
			/// Folders nest through VisitProjectItems and VisitProjectItem back into this method,
			/// so folders at any depth are flattened into their projects.
			/// </summary>
			public void VisitProject(EnvDTE.Project project)
			{
				if (project.Kind != PROJECT_KIND_SOLUTION_FOLDER) {
					OnProjectVisited(project);
				} else {
					VisitProjectItems(project.ProjectItems);
				}
			}

			public void VisitProjectItems(ProjectItems projectItems)
			{
				foreach (ProjectItem projectItem in projectItems) {
					VisitProjectItem(projectItem);
				}
			}

			/// <summary>
			/// Items whose Object is not a project, such as loose files in a solution folder, are
			/// ignored.
			/// </summary>
			public void VisitProjectItem(ProjectItem projectItem)
			{
				EnvDTE.Project subProject = projectItem.Object as EnvDTE.Project;
				if (subProject != null)
					VisitProject(subProject);
			}

			protected void OnProjectVisited(EnvDTE.Project project)
			{
				if (ProjectVisited != null)
					ProjectVisited(project);
			}

			public event ProjectVisitedEventHandler ProjectVisited;
		}

		private class ProjectCollector
		{
			public void ProjectVisited(EnvDTE.Project project)
			{
				projectList.Add(project);
			}
			public EnvDTE.Project[] Projects
			{
				get { return (EnvDTE.Project[]) projectList.ToArray(typeof(EnvDTE.Project)); }
			}
			private ArrayList projectList = new ArrayList();
		}

		public static EnvDTE.Project[] FindProjectsInSolution(EnvDTE.Solution solution)
		{
			ProjectVisitor visitor = new ProjectVisitor();
			ProjectCollector collector = new ProjectCollector();
			visitor.ProjectVisited +=
				new ProjectVisitedEventHandler(collector.ProjectVisited);
			visitor.VisitSolution(solution);
			return collector.Projects;
		}

		public static EnvDTE.Project[] FindSelectedProjects(EnvDTE.SelectedItems selectedItems)
		{
			ProjectVisitor visitor = new ProjectVisitor();
			ProjectCollector collector = new ProjectCollector();
			visitor.ProjectVisited +=
				new ProjectVisitedEventHandler(collector.ProjectVisited);

			visitor.VisitSelectedItems(selectedItems);

			return collector.Projects;
		}
	}
}
