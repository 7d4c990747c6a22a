/*
 * Runs the coverage and profiling runners end to end against the programs under stubs/bin and the
 * Visual Studio automation classes. It also checks the helpers that find NCover, detect TypeMock,
 * read the registry and pass file lists to the coverage viewer. Registry changes go through
 * RegistryValues, which undoes them when it is disposed. Environment variables are saved and
 * restored by hand. Coverage and snapshot files go to temp folders or beside the sample assembly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using NCoverExplorer.Core.Utilities;
using TestDriven.TestRunner.Coverage;
using TestDriven.TestRunner.Framework;
using TestDriven.TestRunner.Profilers;
using TestDriven.TestRunner.Server;
using Xunit;

namespace TestDriven.TestRunner.Tests
{
	public class CoverageTests
	{
		/// <summary>
		/// Where NCover's folder and version are read from. Tests point InstallDir at the NCover
		/// folder under stubs/bin.
		/// </summary>
		const string NCoverKey = @"Software\Code Mortem\NCover";
		const string PackagedNCoverKey = @"SOFTWARE\TortaTec\TestDriven.NET\NCover\1.5";
		/// <summary>
		/// The class ID registered for the profiler in the first test. The TypeMock test also uses
		/// it as a COR_PROFILER value for which IsActive must be false.
		/// </summary>
		const string ProfilerCLSID = "{5A1D6C3E-2B7F-4E90-8C1D-3F2E1A0B9C87}";

		/// <summary>
		/// GetFullPath collapses the "../" so the result is a plain absolute path under stubs/bin
		/// beside the bin folder.
		/// </summary>
		static string Stubs(string path)
		{
			return Path.GetFullPath(Path.Combine(RecordingListener.BinDir, "../stubs/bin/" + path));
		}

		/// <summary>
		/// Reads a private instance field by name. A wrong name makes GetField return null, and the
		/// GetValue call then throws.
		/// </summary>
		static object Field(object target, string name)
		{
			return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}

		[Fact]
		public void NCoverCoversEachRunAndOpensEveryCoverageFileAtTheEnd()
		{
			// Where Software\Classes doesn't exist yet, it is created and its whole tree deleted
			// afterwards, taking any class registration the run leaves with it.
			using (new RegistryValues(Registry.CurrentUser, NCoverKey, "InstallDir", Stubs("NCover"), "CurrentVersion", "1.5.8",
				"ProfilerCLSID", ProfilerCLSID, "ProfilerProgID", "TestDriven.Tests.Profiler"))
			using (new RegistryValues(Registry.CurrentUser, @"Software\KiwiDevelopment\NCoverExplorer", "Application", Stubs("NCoverExplorer/NCoverExplorer.exe")))
			using (new RegistryValues(Registry.CurrentUser, @"Software\Classes"))
			using (Container container = new Container())
			{
				// Loaded by its assembly-qualified name and used only through IComponent and the
				// runner interfaces.
				object runner = Activator.CreateInstance(Type.GetType("TestDriven.TestRunner.Coverage.NCoverCoverageTestRunner, TestDriven.TestRunner"));
				container.Add((IComponent) runner);
				RecordingListener listener = new RecordingListener();
				((ITestRunnerListener) runner).RunStarted(container, EventArgs.Empty);
				// First the whole assembly, then only the PendingTests fixture, so two coverage
				// files are written.
				Assert.True(((ITestRunner) runner).Run(listener, listener, RecordingListener.SampleTests, "").IsExecuted);
				Assert.True(((ITestRunner) runner).Run(listener, listener, RecordingListener.SampleTests, "SampleTests.PendingTests").IsExecuted);
				((ITestRunnerListener) runner).RunFinnished(container, EventArgs.Empty);

				// The whole assembly gives three results elsewhere in these tests, so the fixture
				// run adds one.
				Assert.Equal(4, listener.Results.Count);
				Assert.Contains("NCover v1.5.8", listener.Trace);
				// The profiler's class registration is gone once the runs are over.
				Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\CLSID\" + ProfilerCLSID));

				// Each run writes Coverage followed by its run number under this folder: the first
				// run writes Coverage0.xml, the second Coverage1.xml.
				string coverageDir = Path.Combine(Path.GetTempPath(), "TortaTec\\TestDriven.NET 2.0\\Coverage");
				string coverageFile = Path.Combine(coverageDir, "Coverage0.xml");
				Assert.Contains("<module assembly=\"SampleTests\" />", File.ReadAllText(coverageFile));
				Assert.Contains("excludeAttribute=\"CoverageExcludeAttribute\"", File.ReadAllText(coverageFile));

				// The viewer reads each file it is given, so it fails where a quoted path came apart.
				Process viewer = (Process) Field(Field(runner, "ncoverExplorerApplication"), "process");
				// The viewer is only opened at RunFinnished, with every file from the runs.
				Assert.True(viewer.WaitForExit(30000));
				Assert.Equal(0, viewer.ExitCode);
				// Each path is quoted on its own and the paths are joined by a space in run order,
				// so a path with spaces stays whole.
				Assert.Equal("\"" + coverageFile + "\" \"" + Path.Combine(coverageDir, "Coverage1.xml") + "\"", viewer.StartInfo.Arguments);
			}
		}

		[Fact]
		public void NCoverReportsWhatStopsItThroughTheTraceListener()
		{
			NCoverCoverageTestRunner runner = new NCoverCoverageTestRunner();
			RecordingListener listener = new RecordingListener();
			// No values are set under either key, so no NCover is found and Run returns null with
			// the reason in the trace.
			using (new RegistryValues(Registry.CurrentUser, NCoverKey))
			using (new RegistryValues(Registry.CurrentUser, PackagedNCoverKey))
				Assert.Null(runner.Run(listener, listener, RecordingListener.SampleTests, ""));
			Assert.Contains("Couldn't find installed version of NCover.", listener.Trace);

			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(dir);
			// The temp folder holds neither the assembly nor a PDB. NCover is found this time, so
			// the PDB check is what refuses.
			using (new RegistryValues(Registry.CurrentUser, NCoverKey, "InstallDir", Stubs("NCover"), "CurrentVersion", "1.5.8"))
				Assert.Null(runner.Run(listener, listener, Path.Combine(dir, "SampleTests.dll"), ""));
			Assert.Contains("NCover only works with assemblies that have PDB information.", listener.Trace);
			// Neither refusal reports any test result.
			Assert.Empty(listener.Results);
		}

		[Fact]
		public void PrefersAnInstalledNCoverUnlessThePackagedOneIsNewer()
		{
			using (new RegistryValues(Registry.CurrentUser, PackagedNCoverKey, "InstallDir", "/packaged", "CurrentVersion", "1.5.4"))
			{
				// Installed 1.5.8 is newer than packaged 1.5.4, so the installed one wins.
				using (new RegistryValues(Registry.CurrentUser, NCoverKey, "InstallDir", "/installed", "CurrentVersion", "1.5.8"))
					Assert.Equal("/installed", NCoverUtilities.FindPreferredNCover().InstallDir);

				// The packaged NCover needs .NET 2.0, which Mono's runtime folders lack.
				using (new RegistryValues(Registry.CurrentUser, NCoverKey, "InstallDir", "/installed", "CurrentVersion", "1.5.0"))
				{
					NCoverInfo preferred = NCoverUtilities.FindPreferredNCover();
					Assert.Equal(new NCoverEnvironment().IsDotNet2Available() ? "/packaged" : null, preferred == null ? null : preferred.InstallDir);
				}
			}
		}

		[Fact]
		public void VersionsBefore15AreLegacy()
		{
			// Anything below 1.5 is legacy, however high the later parts go: 1.4.9999 is, 1.5 is
			// not.
			Assert.True(NCoverUtilities.IsLegacyVersion(new Version("1.3.3")));
			Assert.True(NCoverUtilities.IsLegacyVersion(new Version("1.4.9999")));
			Assert.False(NCoverUtilities.IsLegacyVersion(new Version("1.5")));
		}

		[Fact]
		public void TypeMockIsActiveOnlyWhenItsProfilerIsEnabled()
		{
			// These variables belong to the whole process, so they are saved here and restored in
			// finally.
			string enabled = Environment.GetEnvironmentVariable("Cor_Enable_Profiling");
			string profiler = Environment.GetEnvironmentVariable("COR_PROFILER");
			try
			{
				Environment.SetEnvironmentVariable("Cor_Enable_Profiling", "1");
				Environment.SetEnvironmentVariable("COR_PROFILER", "{b146457e-9aed-4624-b1e5-968d274416ec}");
				// Profiling enabled with TypeMock's profiler ID counts as active. Any other
				// profiler ID does not.
				Assert.True(TypeMockUtilities.IsActive());
				Environment.SetEnvironmentVariable("COR_PROFILER", ProfilerCLSID);
				Assert.False(TypeMockUtilities.IsActive());
				Environment.SetEnvironmentVariable("COR_PROFILER", "{B146457E-9AED-4624-B1E5-968D274416EC}");
				Environment.SetEnvironmentVariable("Cor_Enable_Profiling", "0");
				// With Cor_Enable_Profiling at 0 it is inactive.
				Assert.False(TypeMockUtilities.IsActive());
			}
			finally
			{
				// A saved null removes the variable again rather than setting it to an empty
				// string.
				Environment.SetEnvironmentVariable("Cor_Enable_Profiling", enabled);
				Environment.SetEnvironmentVariable("COR_PROFILER", profiler);
			}
		}

		[Fact]
		public void TypeMockLinksNCover13And15Only()
		{
			// 1.3.x links under "NCover1.3", 1.5.x under "NCover", and 1.4 gets no profiler name.
			Assert.Equal("NCover1.3", TypeMockUtilities.FindProfilerName(new NCoverInfo("/ncover", "1.3.3")));
			Assert.Null(TypeMockUtilities.FindProfilerName(new NCoverInfo("/ncover", "1.4.0")));
			Assert.Equal("NCover", TypeMockUtilities.FindProfilerName(new NCoverInfo("/ncover", "1.5.8")));
		}

		[Fact]
		public void FindHKMUReadsTheMachineKeyOnlyWhereNoUserKeyIs()
		{
			// A unique key per run, so no earlier value under it can change what FindHKMU returns.
			string key = @"Software\TestDriven.Tests\" + Guid.NewGuid();
			using (new RegistryValues(Registry.LocalMachine, key, "Name", "machine"))
			{
				Assert.Equal("machine", RegistryUtilities.FindHKMU(key, "Name"));
				using (new RegistryValues(Registry.CurrentUser, key, "Name", "user"))
					Assert.Equal("user", RegistryUtilities.FindHKMU(key, "Name"));
				// A user key without the value still hides the machine value, so FindHKMU gives
				// null.
				using (new RegistryValues(Registry.CurrentUser, key))
					Assert.Null(RegistryUtilities.FindHKMU(key, "Name"));
			}
		}

		[Fact]
		public void ARunningViewerGetsTheFilesJoinedBySemicolons()
		{
			// Mono gives no process a main window, so this form is only reached here.
			MethodInfo method = typeof(NCoverExplorerApplication).GetMethod("toRemoteControllerArguments", BindingFlags.NonPublic | BindingFlags.Static);
			// Paths are joined by semicolons and not quoted, so a space inside a path stays as it
			// is.
			Assert.Equal("/a b/Coverage0.xml;Coverage1.xml", method.Invoke(null, new object[] { new string[] { "/a b/Coverage0.xml", "Coverage1.xml" } }));
		}

		[Fact]
		public void RemoteControllerReceivesWhatSendLaysOut()
		{
			string text = "/a b/Coverage0.xml;Coverage1.xml";
			IntPtr buffer = Marshal.StringToHGlobalUni(text);
			IntPtr copyData = Marshal.AllocHGlobal(3 * IntPtr.Size);
			try
			{
				// COPYDATASTRUCT: a pointer-sized tag, the byte count, then the data pointer.
				Marshal.WriteIntPtr(copyData, 0, IntPtr.Zero);
				// The byte count is UTF-16: 32 characters give 64 bytes, without the terminating
				// null.
				Marshal.WriteInt32(copyData, IntPtr.Size, text.Length * 2);
				Marshal.WriteIntPtr(copyData, 2 * IntPtr.Size, buffer);
				// 74 is WM_COPYDATA. Its lParam points at the structure laid out above.
				Assert.Equal(text, RemoteController.Receive(Message.Create(IntPtr.Zero, 74, IntPtr.Zero, copyData)));
			}
			finally
			{
				// Freed in finally, so a failed assertion doesn't leak the unmanaged blocks.
				Marshal.FreeHGlobal(copyData);
				Marshal.FreeHGlobal(buffer);
			}
			// A zero window handle reaches no window, so Send reports failure.
			Assert.False(RemoteController.Send(IntPtr.Zero, text));
		}

		[Fact]
		public void TeamCoverageInstrumentsMonitorsAndOpensTheCoverageFile()
		{
			VisualStudio.Dte dte = new VisualStudio.Dte(DebugTests.SampleProject);
			TeamCoverageTestRunner runner = new TeamCoverageTestRunner();
			RecordingListener listener = new RecordingListener();
			// The container gives the runner the IDE object, whose log records what it was asked
			// to open.
			using (Container container = new DebugTests.DteContainer(dte))
			{
				container.Add(runner);
				Assert.True(runner.Available);
				runner.RunStarted(container, EventArgs.Empty);
				Assert.True(runner.Run(listener, listener, RecordingListener.SampleTests, "").IsExecuted);
				runner.RunFinnished(container, EventArgs.Empty);

				Assert.Equal(3, listener.Results.Count);
				Assert.Contains("VSInstr: instrumented " + RecordingListener.SampleTests, listener.Trace);
				// The sn tool prints the first message for -Vr and the second otherwise. The order
				// proves verification is skipped for every assembly before the tests run and
				// turned back on after them.
				Assert.Matches("skipping strong name verification for \\*(.|\n)*Adding 2 and 2(.|\n)*verifying strong names again for \\*", listener.Trace);
				// The coverage file's path is taken from the IDE log line that
				// ItemOperations.OpenFile records.
				string coverageFile = System.Text.RegularExpressions.Regex.Match(dte.Log.ToString(), "opening (.*\\.coverage)").Groups[1].Value;
				Assert.True(File.Exists(coverageFile));

				listener = new RecordingListener();
				string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
				Directory.CreateDirectory(dir);
				Assert.Null(runner.Run(listener, listener, Path.Combine(dir, "SampleTests.dll"), ""));
				Assert.Contains("VSTT coverage only works with assemblies that have PDB information.", listener.Trace);

				// A run that throws still turns strong-name verification back on.
				File.WriteAllText(Path.Combine(dir, "SampleTests.dll"), "not an image");
				// An empty PDB passes the PDB check, so the run gets as far as the broken image
				// and throws there.
				File.WriteAllText(Path.Combine(dir, "SampleTests.pdb"), "");
				Assert.ThrowsAny<Exception>(() => runner.Run(listener, listener, Path.Combine(dir, "SampleTests.dll"), ""));
				Assert.Matches("skipping strong name verification(.|\n)*verifying strong names again", listener.Trace);

				// Visual Studio's InstallDir pointing at a missing folder makes the Performance
				// Tools unavailable.
				using (new RegistryValues(Registry.LocalMachine, @"SOFTWARE\Microsoft\VisualStudio\8.0", "InstallDir", "/nowhere/Common7/IDE"))
				{
					Assert.False(runner.Available);
					Assert.Null(runner.Run(listener, listener, RecordingListener.SampleTests, ""));
				}
				Assert.Contains("Coverage support is only available when the VS2005 'Performance Tools' are installed.", listener.Trace);
				// The listener was replaced after the first run, so none of the later refusals or
				// failures reported a result.
				Assert.Empty(listener.Results);
			}
		}

		[Fact]
		public void DotTraceRunsTheTestsAndWritesANewSnapshot()
		{
			string snapshot = RecordingListener.SampleTests + ".dtc";
			// Writing an earlier snapshot first proves that the run replaces the file rather than
			// leaving it.
			File.WriteAllText(snapshot, "an earlier snapshot");
			RecordingListener listener = new RecordingListener();
			Assert.True(new DotTraceTestRunner().Run(listener, listener, RecordingListener.SampleTests, "").IsExecuted);

			Assert.Equal(3, listener.Results.Count);
			Assert.StartsWith("dotTrace stand-in CPU snapshot", File.ReadAllText(snapshot));
		}

		/// <summary>
		/// Writes values under a key for one test, then puts the registry back as it was: a key
		/// it had to create goes again with its parents, a key that was there gets its old values.
		/// </summary>
		class RegistryValues : IDisposable
		{
			RegistryKey root;
			string key;
			/// <summary>
			/// The first missing part of the key path, or null where the whole key already existed.
			/// </summary>
			string created;
			Dictionary<string, object> oldValues = new Dictionary<string, object>();

			public RegistryValues(RegistryKey root, string key, params string[] namesAndValues)
			{
				this.root = root;
				this.key = key;
				string[] names = key.Split('\\');
				// Finds the shortest missing prefix. For Software\A\B, where only Software exists,
				// it records Software\A.
				for (int i = 1; i <= names.Length && created == null; i++)
				{
					using (RegistryKey existing = root.OpenSubKey(string.Join("\\", names, 0, i)))
					{
						if (existing == null)
							created = string.Join("\\", names, 0, i);
					}
				}
				using (RegistryKey values = root.CreateSubKey(key))
				{
					// Names and values alternate, so an odd count runs past the end of the array
					// and throws.
					for (int i = 0; i < namesAndValues.Length; i += 2)
					{
						// GetValue gives null for a value that wasn't there, and Dispose reads
						// that null as "delete".
						oldValues[namesAndValues[i]] = values.GetValue(namesAndValues[i]);
						values.SetValue(namesAndValues[i], namesAndValues[i + 1]);
					}
				}
			}

			public void Dispose()
			{
				if (created != null)
				{
					// Deleting the created tree removes everything written below it during the
					// test, not only these values.
					root.DeleteSubKeyTree(created);
					return;
				}
				using (RegistryKey values = root.OpenSubKey(key, true))
				{
					foreach (KeyValuePair<string, object> value in oldValues)
					{
						if (value.Value == null)
							values.DeleteValue(value.Key);
						else
							values.SetValue(value.Key, value.Value);
					}
				}
			}
		}
	}
}
