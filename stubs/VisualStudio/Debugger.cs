// Stand-in for Visual Studio's debugger (EnvDTE.Debugger, EnvDTE80.Process2 and its transport's
// engines), which this machine lacks. It debugs nothing: attaching and stopping are written to the
// console and kept in the IDE's log.
using System;
using System.Collections;

namespace VisualStudio
{
	/// <summary>
	/// Lists this machine's processes and keeps the one attached to.
	/// </summary>
	public class Debugger : Automation
	{
		private Dte dte;
		private Process attached;

		public Debugger(Dte dte) : base(typeof(EnvDTE.Debugger))
		{
			this.dte = dte;
		}

		public Dte DTE
		{
			get { return dte; }
		}

		/// <summary>This machine's processes.</summary>
		public Collection LocalProcesses
		{
			get {
				ArrayList processes = new ArrayList();
				foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcesses())
					processes.Add(new Process(this, process.Id));
				return new Collection(typeof(EnvDTE.Processes), processes);
			}
		}

		internal bool IsAttached
		{
			get { return attached != null; }
		}

		internal void Attach(Process process, Engine engine)
		{
			attached = process;
			dte.Record("attached to process " + process.ProcessID + " with debug engine " + engine.ID);
		}

		internal void Stop()
		{
			dte.Record("Debug.StopDebugging, detached from process " + attached.ProcessID);
			attached = null;
		}
	}

	public class Process : Automation
	{
		private Debugger debugger;
		private int processID;

		public Process(Debugger debugger, int processID) : base(typeof(EnvDTE80.Process2))
		{
			this.debugger = debugger;
			this.processID = processID;
		}

		public int ProcessID
		{
			get { return processID; }
		}

		public Transport Transport
		{
			get { return new Transport(); }
		}

		public void Attach2(object engines)
		{
			debugger.Attach(this, (Engine) engines);
		}
	}

	/// <summary>
	/// The default transport.
	/// </summary>
	public class Transport : Automation
	{
		// The debug engines that the code asks for by ID.
		private static readonly string[] engineIDs = {
			"{3B476D35-A401-11D2-AAD4-00C04F990171}", // Native
			"{449EC4CC-30D2-4032-9256-EE18EB41B62B}", // Managed
			"{92EF0900-2251-11D2-B72E-0000F87572EF}", // Mixed
			"{5AF6F83C-B555-11D1-8418-00C04FA302A1}", // T-SQL
			"{F200A7E7-DEA5-11D0-B854-00A0244A1DE2}", // Script
		};

		public Transport() : base(typeof(EnvDTE80.Transport))
		{
		}

		public Collection Engines
		{
			get {
				ArrayList engines = new ArrayList();
				foreach (string id in engineIDs)
					engines.Add(new Engine(id));
				return new Collection(typeof(EnvDTE80.Engines), engines);
			}
		}
	}

	public class Engine : Automation
	{
		private string id;

		public Engine(string id) : base(typeof(EnvDTE80.Engine))
		{
			this.id = id;
		}

		public string ID
		{
			get { return id; }
		}
	}

	/// <summary>
	/// A 1-based collection of stand-ins, such as Processes or Engines.
	/// </summary>
	public class Collection : Automation
	{
		private IList items;

		public Collection(Type type, IList items) : base(type)
		{
			this.items = items;
		}

		public int Count
		{
			get { return items.Count; }
		}

		public object Item(object index)
		{
			return items[(int) index - 1];
		}
	}
}
