/*
 * Attaches the IDE debugger to a running process with a chosen debug engine and ends debugging on
 * Stop or Dispose. Attach finds the process by ID among the debugger's local processes. It then
 * reaches the transport, its engines and the engine with the matching ID through reflection on the
 * EnvDTE80 types, and calls Attach2 with that engine. The process is stored only after the attach
 * succeeds, and Stop does nothing before that.
 */
using System;
using System.Reflection;
using EnvDTE;

namespace TestDriven.TestRunner
{
	public class ManagedDebugger : IDisposable
	{
		public ManagedDebugger(Debugger debugger, string debugEngine)
		{
			this.debugger = debugger;
			this.debugEngine = debugEngine;
		}

		public void Attach(int processId)
		{
			// Throws ApplicationException when no local process has this ID, leaving any process
			// attached earlier in place.
			Process process = getProcess(debugger.LocalProcesses, processId);

			attachManaged(process, debugEngine);
			
			// Only keep process if it is successfully attached.
			this.process = process;
		}

		public void Stop()
		{
			if (process != null)
			{
				DTE dte = debugger.DTE;
				// Stops debugging through the IDE command Debug.StopDebugging, and only while that
				// command is available, e.g. not after the session has already ended.
				Command command = dte.Commands.Item("Debug.StopDebugging", -1);
				if (command.IsAvailable)
				{
					object customIn = null;
					object customOut = null;
					dte.Commands.Raise(command.Guid, command.ID, ref customIn, ref customOut);
				}
			}
		}

		private static Process getProcess(Processes processes, int processId)
		{
			int processCount = processes.Count;
			// EnvDTE collections count from 1, so loop index 0 maps to Item(1).
			for (int processIndex = 0; processIndex < processCount; processIndex ++)
			{
				int number = processIndex + 1;
				Process process = processes.Item(number);
				if (process.ProcessID == processId)
					return process;
			}

			throw new ApplicationException("Couldn't find Process with ID '" + processId + "'");
		}

		private static void attachManaged(Process process, string debugEngine)
		{
			// We use reflection to issue the following code
			// process.Attach2(process.Transport.Engines.Item(num));

			object transport = getTransport(process);
			object engines = getEngines(transport);
			object engine = getEngine(engines, debugEngine);
			attach2(process, engine);
		}

		private static object getTransport(Process process)
		{
			// We could use the definitions in Microsoft.VisualStudio.PublicAssemblies to gain strongly typed,
			// compiler checked and IntelliSense access to these properties. This would however add a new 
			// dependency that we don't want. And, as there is a chance that these assemblies are not available
			// on the end users machine, this dependency would not be an option at all.
			Type processType = Type.GetType("EnvDTE80.Process2, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			// Reads the Transport property late-bound on the process object through the Process2
			// type.
			const BindingFlags flags = BindingFlags.InvokeMethod | BindingFlags.GetProperty;
			return processType.InvokeMember("Transport", flags, null, process, null);
		}
		
		private static object getEngines(object transport)
		{
			Type transportType = Type.GetType("EnvDTE80.Transport, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			PropertyInfo prop_Engines = transportType.GetProperty("Engines");
			return prop_Engines.GetValue(transport, null);
		}
		
		private static object getEngine(object engines, string engineId)
		{
			Type engineType = Type.GetType("EnvDTE80.Engine, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			PropertyInfo prop_ID = engineType.GetProperty("ID");
			Type enginesType = Type.GetType("EnvDTE80.Engines, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			PropertyInfo prop_Count = enginesType.GetProperty("Count");
			MethodInfo meth_Item = enginesType.GetMethod("Item");

			// Engine IDs are compared as exact strings, so the GUID text must match in case and
			// braces, e.g. as given in DebugEngineUtils.EngineID.
			int engineCount = (int)prop_Count.GetValue(engines, null);
			for (int engineIndex = 0; engineIndex < engineCount; engineIndex ++)
			{
				int number = engineIndex + 1;
				object engine = meth_Item.Invoke(engines, new object[] {number});
				string currentId = (string)prop_ID.GetValue(engine, null);
				if (currentId == engineId)
					return engine;
			}
			
			throw new ApplicationException("Couldn't find Debug Engine with ID '" + engineId + "'");
		}
		
		private static void attach2(Process process, object engine)
		{
			Type processType = Type.GetType("EnvDTE80.Process2, EnvDTE80, Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			MethodInfo meth_Attach2 = processType.GetMethod("Attach2");
			// An exception raised inside Attach2 comes out wrapped in TargetInvocationException,
			// so Attach fails before it stores the process.
			meth_Attach2.Invoke(process, new[] { engine });
		}
		
		/// <summary>
		/// Disposing stops debugging when a process was attached.
		/// </summary>
		public void Dispose()
		{
			Stop();
		}

		private Debugger debugger;
		private string debugEngine;
		private Process process;
	}
}
