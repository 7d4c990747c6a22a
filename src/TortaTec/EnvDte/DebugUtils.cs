/*
 * Launches a given program under the IDE debugger by temporarily pointing a project's active
 * configuration and the solution's startup project at it. DebugProgram builds a
 * DebugProgramCommand and calls its Exec. setupConfiguration saves each value before overwriting
 * it, into theConfigurationProperties and theStartupProject, and restoreConfiguration writes those
 * saved values back. WaitForBuild polls the build state, and WaitForDesignMode blocks on the
 * command's monitor until OnEnterDesignMode unhooks itself and pulses.
 */
using System;
using Microsoft.Build.BuildEngine;
using System.Collections;
using System.Threading;

using EnvDTE;
using VSLangProj;

namespace TortaTec.EnvDte
{
	internal partial class DebugUtils
	{
		private DebugUtils()
		{
		}

		public static void DebugProgram(EnvDTE.Project project, string program, string workingDirectory, string arguments)
		{
			DebugProgramCommand cmd = new DebugProgramCommand(project, program, workingDirectory, arguments);
			cmd.Exec();
		}

		private partial class DebugProgramCommand
		{
			/// <summary>
			/// The first five names are the start settings of managed projects; Command,
			/// CommandArguments and WorkingDirectory are the fallback set used when writing the
			/// first set throws.
			/// </summary>
			private const string START_PROGRAM = "StartProgram";
			private const string START_WORKING_DIRECTORY = "StartWorkingDirectory";
			private const string START_ARGUMENTS = "StartArguments";
			private const string START_ACTION = "StartAction";
			private const string USE_VS_HOSTING_PROCESS = "UseVSHostingProcess";
			private const string STARTUP_PROJECT = "StartupProject";
			private const string COMMAND_ARGUMENTS = "CommandArguments";
			private const string COMMAND = "Command";
			private const string WORKING_DIRECTORY = "WorkingDirectory";

			private DTE dte;
			private EnvDTE.Project theProject;
			private string theProgram, theWorkingDirectory, theArguments;
			private DebuggerEvents theDebuggerEvents;
			private _dispDebuggerEvents_OnEnterDesignModeEventHandler theOnEnterDesignModeEventHandler;
			private IDictionary theConfigurationProperties;
			private string theStartupProject;

			public DebugProgramCommand(EnvDTE.Project project, string program, string workingDirectory, string arguments)
			{
				this.dte = project.DTE;
				this.theProject = project;
				this.theProgram	= program;
				this.theWorkingDirectory = workingDirectory;
				this.theArguments = arguments;
			}

			/// <summary>
			/// Polls every 100 ms with no timeout until the solution build is done, then returns
			/// LastBuildInfo, the number of projects that failed to build.
			/// </summary>
			private int WaitForBuild()
			{
				SolutionBuild sb = ((_Solution) dte.Solution).SolutionBuild;
				while (sb.BuildState != vsBuildState.vsBuildStateDone) {
					System.Threading.Thread.Sleep(100);
				}
				return ((_Solution) dte.Solution).SolutionBuild.LastBuildInfo;
			}

			/// <summary>
			/// Monitor.Wait releases the lock while waiting, which lets OnEnterDesignMode acquire
			/// it and pulse; with no pulse, this wait never returns.
			/// </summary>
			private void WaitForDesignMode()
			{
				lock(this) {
					Monitor.Wait(this);
				}
			}

			/// <summary>
			/// The handler unsubscribes itself so it fires only once. The pulse sits in finally so
			/// the waiter is released even if unsubscribing throws.
			/// </summary>
			private void OnEnterDesignMode(dbgEventReason Reason)
			{
				try {
					theDebuggerEvents.OnEnterDesignMode -= theOnEnterDesignModeEventHandler;
					theOnEnterDesignModeEventHandler = null;
				} finally {
					lock (this) {
						Monitor.PulseAll (this);
					}
				}
			}

			private void setupConfiguration()
			{
				Configuration config = theProject.ConfigurationManager.ActiveConfiguration;

				theConfigurationProperties = new Hashtable();

				try {
					// The hosting-process flag is touched only when the DTE version is "8.0". When
					// the flag is on, it is turned off, but its old value is saved only for
					// projects not under source control, so restoring leaves it off for controlled
					// projects.
					if (dte.Version == "8.0") {
						bool value = (bool) config.Properties.Item(USE_VS_HOSTING_PROCESS).Value;
						if (value) {
							if (!dte.SourceControl.IsItemUnderSCC(theProject.FullName))
								theConfigurationProperties[USE_VS_HOSTING_PROCESS] = value;
							config.Properties.Item(USE_VS_HOSTING_PROCESS).Value = false;
						}
					}
					// Each property is saved just before it is overwritten, so
					// restoreConfiguration writes back exactly the values that were changed.
					theConfigurationProperties[START_PROGRAM] = config.Properties.Item(START_PROGRAM).Value;
					config.Properties.Item(START_PROGRAM).Value = theProgram;
					theConfigurationProperties[START_WORKING_DIRECTORY] = config.Properties.Item(START_WORKING_DIRECTORY).Value;
					config.Properties.Item(START_WORKING_DIRECTORY).Value = theWorkingDirectory;
					theConfigurationProperties[START_ARGUMENTS] = config.Properties.Item(START_ARGUMENTS).Value;
					config.Properties.Item(START_ARGUMENTS).Value = theArguments;
					theConfigurationProperties[START_ACTION] = config.Properties.Item(START_ACTION).Value;
					config.Properties.Item(START_ACTION).Value = (int) prjStartAction.prjStartActionProgram;
				} catch (Exception) {
					theConfigurationProperties[COMMAND] = config.Properties.Item(COMMAND).Value;
					config.Properties.Item(COMMAND).Value = theProgram;
					theConfigurationProperties[WORKING_DIRECTORY] = config.Properties.Item(WORKING_DIRECTORY).Value;
					config.Properties.Item(WORKING_DIRECTORY).Value = theWorkingDirectory;
					theConfigurationProperties[COMMAND_ARGUMENTS] = config.Properties.Item(COMMAND_ARGUMENTS).Value;
					config.Properties.Item(COMMAND_ARGUMENTS).Value = theArguments;
				}

				// Setting the startup project by plain name can throw COMException for projects
				// nested in solution folders; the retry uses the decorated unique name instead.
				theStartupProject = (string) dte.Solution.Properties.Item(STARTUP_PROJECT).Value;
				try {
					dte.Solution.Properties.Item(STARTUP_PROJECT).Value = theProject.Name;
				} catch (System.Runtime.InteropServices.COMException) {
					string project = getStartupProjectUniqueName(theProject);
					dte.Solution.Properties.Item(STARTUP_PROJECT).Value = project;
				}
			}

			/// <summary>
			/// Walks up through parent items to build the path. For project "Tests" inside solution
			/// folder "Folder", name goes from "Tests" to "Folder\Tests", and the result is "Tests
			/// (Folder\Tests)".
			/// </summary>
			private static string getStartupProjectUniqueName(EnvDTE.Project project)
			{
				string name = "";
				EnvDTE.Project current = project;
				while (true) {
					if (name.Length != 0)
						name = "\\" + name;
					name = current.Name + name;
					if (current.ParentProjectItem == null)
						break;
					current = current.ParentProjectItem.ContainingProject;
				}
				name = String.Format("{0} ({1})", project.Name, name);
				return name;
			}

			/// <summary>
			/// The null checks let this run safely even when setupConfiguration never reached the
			/// point of saving values.
			/// </summary>
			private void restoreConfiguration()
			{
				Configuration config = theProject.ConfigurationManager.ActiveConfiguration;
				if (theConfigurationProperties != null)
					PropertyUtils.LoadProperties(config.Properties, theConfigurationProperties);
				if (theStartupProject != null)
					dte.Solution.Properties.Item(STARTUP_PROJECT).Value = theStartupProject;
			}
		}
	}
}
