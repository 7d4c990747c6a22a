using System;
using System.Threading;

using EnvDTE;

namespace TortaTec.EnvDte
{
	internal partial class DebugUtils
	{
		private partial class DebugProgramCommand
		{
			/// <summary>
			/// Starts the program under the debugger and returns once the debugger is back in
			/// design mode, or at once when the build before it failed. The project's settings are
			/// always restored.
			/// </summary>
			public void Exec()
			{
				setupConfiguration();
				try {
					theDebuggerEvents = dte.Events.DebuggerEvents;
					theOnEnterDesignModeEventHandler = new _dispDebuggerEvents_OnEnterDesignModeEventHandler(OnEnterDesignMode);
					theDebuggerEvents.OnEnterDesignMode += theOnEnterDesignModeEventHandler;
					// Held from the start, so design mode cannot be entered before we wait for it.
					lock (this) {
						dte.ExecuteCommand("Debug.Start", "");
						if (WaitForBuild() == 0)
							WaitForDesignMode();
					}
				} finally {
					if (theOnEnterDesignModeEventHandler != null)
						theDebuggerEvents.OnEnterDesignMode -= theOnEnterDesignModeEventHandler;
					restoreConfiguration();
				}
			}
		}
	}
}
