/*
 * Opens coverage files in the coverage browser application and reuses a window it started earlier
 * when it can. Open first tries to send the file list to the main window of that process as one
 * semicolon-joined string through RemoteController.Send, then brings the window forward. If that
 * fails for any reason, it starts a new process with the files as quoted arguments and keeps it in
 * the process field for the next call. The executable path comes from the registry, with the
 * current user checked before the local machine.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using NCoverExplorer.Core.Utilities;

namespace TestDriven.TestRunner.Coverage
{
	public class NCoverExplorerApplication
	{
		[DllImport("user32.dll")]
		private static extern void SwitchToThisWindow(IntPtr hWnd, bool fAltTab);

		public bool IsAvailable
		{
			get 
			{ 
				string applicationFile = findNCoverExplorerApplication();
				if (applicationFile == null)
					return false;
				return true;
			}
		}

		public void Open(string[] files)
		{
			if (!openInExistingWindow(files))
				openInNewWindow(files);
		}

		private bool openInExistingWindow(string[] files)
		{
			try
			{
				// Only a process started by this instance is reused, so before the first
				// openInNewWindow call there is nothing to reuse.
				if (process == null)
					return false;
				
				if (process.HasExited)
					return false;

				IntPtr ptr = process.MainWindowHandle;
				if (ptr == IntPtr.Zero)
					return false;

				string windowMessage = toRemoteControllerArguments(files);
				RemoteController.Send(ptr, windowMessage);
				SwitchToThisWindow(ptr, true);
				return true;
			}
			catch (Exception ex)
			{
				// It can go wrong because we do not own the process.
				// If things go wrong, we just ignore it, and start a new window.
				Trace.WriteLine(ex);
				return false;
			}
		}

		private static string toRemoteControllerArguments(string[] files)
		{
			string args = "";
			foreach (string file in files)
			{
				if (args.Length > 0)
					args += ";";
				args += file;
			}
			return args;
		}

		private void openInNewWindow(string[] files)
		{
			string applicationFile = findNCoverExplorerApplication();
			string args = toProcessArguments(files);
			process = Process.Start(applicationFile, args);
		}

		private static string toProcessArguments(string[] files)
		{
			string args = "";
			foreach (string file in files)
			{
				if (args.Length > 0)
					args += " ";
				// Each path is wrapped in double quotes so that a path with spaces stays one
				// argument, e.g. {a.xml, b c.xml} gives "a.xml" "b c.xml".
				args += @"""" + file + @"""";
			}
			return args;
		}

		private static string findNCoverExplorerApplication()
		{
			string applicationFile = findNCoverExplorerApplication(Registry.CurrentUser);
			if (applicationFile != null)
				return applicationFile;

			applicationFile = findNCoverExplorerApplication(Registry.LocalMachine);
			return applicationFile;
		}

		private static string findNCoverExplorerApplication(RegistryKey root)
		{
			string subkey = @"Software\KiwiDevelopment\NCoverExplorer";
			using (RegistryKey ncoverkey = root.OpenSubKey(subkey, false))
			{
				if (ncoverkey == null)
					return null;
				return (string) ncoverkey.GetValue("Application");
			}
		}

		private Process process;
	}
}
