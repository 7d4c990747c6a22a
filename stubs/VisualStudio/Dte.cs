// Stand-in for Visual Studio 2005 Team Edition's automation object (EnvDTE.DTE), which this machine
// lacks: one solution holding one project, a debugger, the commands and events the test runners
// use. What it does in place of the IDE is written to the console and kept in Log.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace VisualStudio
{
	/// <summary>
	/// The IDE, with a solution beside the project file it was opened with.
	/// </summary>
	public class Dte : Automation
	{
		public readonly StringWriter Log = new StringWriter();

		private Solution solution;
		private Project project;
		private Debugger debugger;
		private Events events = new Events();

		public Dte(string projectFile) : base(typeof(EnvDTE._DTE))
		{
			solution = new Solution(this, Path.ChangeExtension(projectFile, ".sln"));
			project = solution.AddFromFile(projectFile, false);
			solution.Properties.Item("StartupProject").Value = project.Name;
			debugger = new Debugger(this);
		}

		/// <summary>The project the solution was opened with.</summary>
		public Project Project
		{
			get { return project; }
		}

		public string Version
		{
			get { return "8.0"; }
		}

		public string Edition
		{
			get { return "Enterprise"; }
		}

		public Solution Solution
		{
			get { return solution; }
		}

		public Debugger Debugger
		{
			get { return debugger; }
		}

		public Commands Commands
		{
			get { return new Commands(debugger); }
		}

		public Events Events
		{
			get { return events; }
		}

		public SourceControl SourceControl
		{
			get { return new SourceControl(); }
		}

		public ItemOperations ItemOperations
		{
			get { return new ItemOperations(this); }
		}

		/// <summary>
		/// Debug.Start, the one command the code executes: runs the startup project's start
		/// program and, once it has exited, enters design mode from another thread.
		/// </summary>
		public void ExecuteCommand(string commandName, string commandArgs)
		{
			Project startupProject = solution.StartupProject;
			Properties properties = startupProject.ConfigurationManager.ActiveConfiguration.Properties;
			ProcessStartInfo startInfo = new ProcessStartInfo((string) properties.Item("StartProgram").Value, (string) properties.Item("StartArguments").Value);
			startInfo.WorkingDirectory = (string) properties.Item("StartWorkingDirectory").Value;
			startInfo.UseShellExecute = false;
			Record(commandName + " " + startupProject.Name + ": " + startInfo.FileName + " " + startInfo.Arguments + " in " + startInfo.WorkingDirectory);

			System.Diagnostics.Process process = System.Diagnostics.Process.Start(startInfo);
			new Thread(delegate()
			{
				process.WaitForExit();
				events.DebuggerEvents.EnterDesignMode();
			}).Start();
		}

		internal void Record(string line)
		{
			line = "Visual Studio: " + line;
			lock (Log)
				Log.WriteLine(line);
			Console.WriteLine(line);
		}
	}

	public class Events : Automation
	{
		private DebuggerEvents debuggerEvents = new DebuggerEvents();

		public Events() : base(typeof(EnvDTE.Events))
		{
		}

		public DebuggerEvents DebuggerEvents
		{
			get { return debuggerEvents; }
		}
	}

	public class DebuggerEvents : Automation
	{
		public DebuggerEvents() : base(typeof(EnvDTE.DebuggerEvents))
		{
		}

		public event EnvDTE._dispDebuggerEvents_OnEnterDesignModeEventHandler OnEnterDesignMode;

		internal void EnterDesignMode()
		{
			EnvDTE._dispDebuggerEvents_OnEnterDesignModeEventHandler handler = OnEnterDesignMode;
			if (handler != null)
				handler(EnvDTE.dbgEventReason.dbgEventReasonEndProgram);
		}
	}

	/// <summary>
	/// Debug.StopDebugging, the one command the code raises, in Visual Studio's standard command
	/// set. It is available while the debugger is attached.
	/// </summary>
	public class Commands : Automation
	{
		private Debugger debugger;

		public Commands(Debugger debugger) : base(typeof(EnvDTE.Commands))
		{
			this.debugger = debugger;
		}

		public Command Item(object index, int id)
		{
			return new Command(debugger);
		}

		public void Raise(string guid, int id, ref object customIn, ref object customOut)
		{
			debugger.Stop();
		}
	}

	public class Command : Automation
	{
		private Debugger debugger;

		public Command(Debugger debugger) : base(typeof(EnvDTE.Command))
		{
			this.debugger = debugger;
		}

		public bool IsAvailable
		{
			get { return debugger.IsAttached; }
		}

		public string Guid
		{
			get { return "{5EFC7975-14BC-11CF-9B2B-00AA00573819}"; }
		}

		public int ID
		{
			get { return 179; }
		}
	}

	/// <summary>
	/// Nothing is under source control.
	/// </summary>
	public class SourceControl : Automation
	{
		public SourceControl() : base(typeof(EnvDTE.SourceControl))
		{
		}

		public bool IsItemUnderSCC(string itemName)
		{
			return false;
		}
	}

	public class ItemOperations : Automation
	{
		private Dte dte;

		public ItemOperations(Dte dte) : base(typeof(EnvDTE.ItemOperations))
		{
			this.dte = dte;
		}

		public object OpenFile(string fileName, string viewKind)
		{
			dte.Record("opening " + fileName);
			return null;
		}
	}
}
