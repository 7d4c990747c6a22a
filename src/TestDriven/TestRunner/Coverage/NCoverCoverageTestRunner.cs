/*
 * Runs tests under the NCover coverage profiler in a separate process and collects the coverage
 * XML files it writes. Run locates an NCover installation and picks the PDB-backed assemblies
 * beside the test assembly. runOutOfProc then takes the command line that ProcessInvoker prepares
 * and wraps it in NCover.Console.exe, while test and trace callbacks come back over .NET remoting
 * URLs. RunStarted clears the coverage directory and the file list, each Run adds one numbered
 * file when tests finished, and RunFinnished opens all collected files in the explorer
 * application. The testRunnerProcess field is shared with Abort so that a running child can be
 * killed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using EnvDTE;
using Microsoft.Win32;
using TortaTec.EnvDte;
using TortaTec.PEToolkit;

using TestDriven.TestRunner.Client;
using TestDriven.TestRunner.Framework;
using TestDriven.TestRunner.Server;

namespace TestDriven.TestRunner.Coverage
{
	/// <summary>
	/// As a Component it can ask its site for services; getCoverageDirectory uses this to reach the
	/// DTE and name a per-solution folder.
	/// </summary>
	public class NCoverCoverageTestRunner : Component, ITestRunner, ITestRunnerListener, IDynamicTestRunner
	{
        /// <summary>
        /// Reports availability through Available and receives the collected coverage files in
        /// RunFinnished.
        /// </summary>
        private NCoverExplorerApplication ncoverExplorerApplication 
            = new NCoverExplorerApplication();
        /// <summary>
        /// Child process of the current run; set in runOutOfProc, cleared in its finally block, and
        /// read by Abort to kill it.
        /// </summary>
        private System.Diagnostics.Process testRunnerProcess;

        /// <summary>
        /// Coverage files collected since the last RunStarted; its Count also numbers the next file
        /// name, so Coverage0.xml, then Coverage1.xml, and so on.
        /// </summary>
        private ArrayList coverageFiles = new ArrayList();

        /// <summary>
        /// Win32 call that changes the calling process's own environment block; run uses it to
        /// clear ComPlus_Version.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool SetEnvironmentVariable(string lpName, string lpValue);

        /// <summary>
        /// Reflects whether the explorer viewer can be found, while IsAvailable reflects whether an
        /// NCover installation can be found; the two are checked independently.
        /// </summary>
        public bool Available
        {
            get
            { 
                return ncoverExplorerApplication.IsAvailable; 
            }
        }

        public bool IsAvailable
        {
            get
            {
                if ( NCoverUtilities.FindPreferredNCover() != null )
                    return true;
                return false;
            }
        }

		#region ITestRunner Members

		public TestRunResult Run( ITestListener testListener , 
			ITraceListener traceListener , 
			string assemblyPath , string testPath )
		{
            // A missing installation ends the run with a null TestRunResult after a trace message
            // chosen by the current runtime.
            NCoverInfo ncoverInfo = NCoverUtilities.FindPreferredNCover();
            if ( ncoverInfo == null )
            {
                NCoverEnvironment ncoverEnvironment = new NCoverEnvironment();
                // When the host runs on the 1.0 runtime and .NET 2.0 is not present, the message
                // asks for .NET 2.0 rather than for NCover.
                if ( RuntimeEnvironment.GetSystemVersion() == "v1.0.3705" 
                    && !ncoverEnvironment.IsDotNet2Available() )
                {
                    traceListener.WriteLine( 
                        "NCover can be used with VS2002 if .NET 2.0 is installed." );
                }
                else
                {
                    traceListener.WriteLine( "Couldn't find installed version of NCover." );
                }
                return null;
            }

			string dir = Path.GetDirectoryName(assemblyPath);

            // Only assemblies with a matching PDB in the test assembly's folder are profiled;
            // finding none means no run at all and a null result.
            string[] assembliesToCover = findAssembliesToCover( dir );
            if ( assembliesToCover.Length == 0 )
            {
                traceListener.WriteLine( 
                    "NCover only works with assemblies that have PDB information." , "INFO" );
                return null;
            }

            // The name depends on coverageFiles.Count, so a file left by an earlier run with the
            // same number is deleted; otherwise the existence check after the run could see a
            // stale report.
            string coverageDir = getCoverageDirectory();
            string coverageFile = getCoverageFile( coverageDir );
            if ( File.Exists( coverageFile ) )
                File.Delete( coverageFile );

            // Wraps the caller's listener to count finished tests; that count decides whether the
            // coverage file is kept.
            CountingTestListener countingListener 
                = new CountingTestListener( testListener );

			TestRunResult result = runOutOfProc( countingListener , traceListener , 
                assemblyPath , testPath , coverageFile , assembliesToCover , ncoverInfo );
            
            // A report from a run with zero finished tests stays on disk but is not added to the
            // list, so it is never opened and the next Run reuses its number and deletes it.
            if ( File.Exists( coverageFile ) )
            {
                if (countingListener.TestCount > 0)
                    coverageFiles.Add(coverageFile);
            }
            else
                traceListener.WriteLine( 
                    "NCover couldn't create a coverage report." , "INFO" );
            
            return result;
        }

        /// <summary>
        /// Example: with two files already collected the result is Coverage2.xml inside
        /// coverageDir.
        /// </summary>
        private string getCoverageFile(string coverageDir)
        {
            string coverageFile = Path.Combine( coverageDir , 
                "Coverage" + coverageFiles.Count + ".xml" );
            return coverageFile;
        }

        /// <summary>
        /// Finds the input files for NCover.
        /// </summary>
        private static string[] findAssembliesToCover(string dir)
        {
            // For each PDB a DLL of the same base name is preferred, an EXE is taken only when no
            // DLL exists, and PDBs with neither are skipped. Example: Tests.pdb with Tests.dll and
            // Tests.exe yields only Tests.dll.
            ArrayList assemblies = new ArrayList();

            string[] files = Directory.GetFiles( dir , "*.pdb" );
            foreach ( string pdbFile in files )
            {
                string name = Path.GetFileNameWithoutExtension( pdbFile );
                string dllFile = Path.Combine( dir , name + ".dll" );
                if ( File.Exists( dllFile ) )
                {
                    assemblies.Add( dllFile );
                }
                else
                {
                    string exeFile = Path.Combine( dir , name + ".exe" );
                    if ( File.Exists( exeFile ) )
                    {
                        assemblies.Add( exeFile );
                    }
                }
            }

            return (string[]) assemblies.ToArray( typeof( string ) );
        }

        /// <summary>
        /// Out-of-proc implementation for NCover.
        /// </summary>
        private TestRunResult runOutOfProc( ITestListener testListener , 
            ITraceListener traceListener , 
			string testAssemblyPath , string testPath , 
            string coverageFile , string[] assembliesToCover , NCoverInfo ncoverInfo )
        {
            // Each listener is published on the TCP channel under a fresh GUID URI so the child
            // can call back into it; the casts require both listeners to derive from
            // MarshalByRefObject.
            string testListenerUrl = RemotingServicesUtilities.GetUrl( ( MarshalByRefObject ) testListener );
            string traceListenerUrl = RemotingServicesUtilities.GetUrl( ( MarshalByRefObject ) traceListener );

            // Order matches RunDelegate; the last slot, the test runner config path, is null here,
            // so ServerTestRunner in the child gets no config path.
            object[] args = new object[] { 
                testListenerUrl, 
                traceListenerUrl, 
                testAssemblyPath, 
                testPath,
                null};

            // Only the static method's MethodInfo is taken from the delegate; ProcessInvoker gets
            // it together with args, and the StartInfo it exposes is rewritten below.
            MethodInfo method = ( new RunDelegate( run ) ).Method;

            // Bitness is read from the test assembly's PE image and passed to ProcessInvoker.
            bool is32Bit = ImageUtilities.Is32Bit( testAssemblyPath );

            using ( ProcessInvoker invoker = new ProcessInvoker( 
                     is32Bit , null , method , args ) )
            {
                ProcessStartInfo psi = invoker.StartInfo;

                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;

                // Pins the runtime version for the profiled process to the one this process runs
                // on; run clears the variable again.
                psi.EnvironmentVariables[ "ComPlus_Version" ] 
                    = RuntimeEnvironment.GetSystemVersion();

                traceListener.WriteLine( string.Format( 
                    "NCover v{0} - Code Coverage Analysis for .NET - http://ncover.org" , 
                    ncoverInfo.Version ) );
                traceListener.WriteLine( "Copyright (c) 2004-2006 Sample Author" );
                traceListener.WriteLine( "" );

                string ncoverConsole = Path.Combine( ncoverInfo.InstallDir , "NCover.Console.exe" );

                // Legacy versions read their options from a settings XML file written beside the
                // test assembly, newer ones from the command line. In both branches the original
                // program and arguments become what NCover launches, and NCover.Console.exe
                // becomes the executable.
                if ( NCoverUtilities.IsLegacyVersion( ncoverInfo.Version ) )
                {
                    // using settings file

                    string ncoverSettings = Path.Combine( 
                        Path.GetDirectoryName( testAssemblyPath ) , 
                        "NCover.Settings" );

                    // The settings list assemblies by base name joined with semicolons, as
                    // getAssemblyNames builds them.
                    string ncoverSettingsXml = createSettingsXml( psi.FileName , psi.Arguments , 
                        getAssemblyNames( assembliesToCover ) , coverageFile );

                    // Overwrites any NCover.Settings already in that folder.
                    StreamWriter writer = new StreamWriter( ncoverSettings );
                    try
                    {
                        writer.Write( ncoverSettingsXml );
                    }
                    finally
                    {
                        writer.Close();
                    }

                    psi.Arguments = "/r " + '"' + ncoverSettings + '"';
                    psi.FileName = ncoverConsole;
                }
                else
                {
                    // using command line parameters

                    string quotedOriginalCommandLine = "\"" + psi.FileName + "\" " + psi.Arguments;
                    // Example: FileName host.exe with arguments -a becomes "host.exe" -a //x
                    // "coverageFile" //ea CoverageExcludeAttribute.
                    psi.Arguments = string.Format( "{0} //x \"{1}\" //ea CoverageExcludeAttribute" , 
                        quotedOriginalCommandLine , coverageFile );
                    psi.FileName = ncoverConsole;
                }

                Trace.WriteLine( psi.Arguments , "Arguments" );

                // Same folder as the test assembly, which is also where the legacy settings file
                // is written.
                psi.WorkingDirectory = Path.GetDirectoryName( testAssemblyPath );

                // Standard output is read to the end before WaitForExit, so the child cannot stall
                // on a full output pipe while the parent waits.
                psi.RedirectStandardOutput = true;

                // When TypeMock is active the start info is adjusted with the profiler name
                // matched to this NCover version; with no name found the run goes ahead unchanged
                // and only a trace line is written.
                if ( TypeMockUtilities.IsActive() )
                {
                    string typeMockProfilerName 
                        = TypeMockUtilities.FindProfilerName( ncoverInfo );
                    if ( typeMockProfilerName != null )
                        TypeMockUtilities.RunWithTypeMock( psi , typeMockProfilerName );
                    else
                        Trace.WriteLine( "Couldn't find TypeMock profiler name for NCover " + 
                            ncoverInfo.Version );
                }

                // running "profiled" test-run

                try
                {
                    RegisterNCover register = null;
					
                    // Versions that report a profiler CLSID get a per-user COM registration for
                    // the duration of the process run; otherwise register stays null and the using
                    // block does nothing on exit.
                    if ( ncoverInfo.ProfilerCLSID != null )
                        register = new RegisterNCover( ncoverInfo.InstallDir , ncoverInfo.ProfilerCLSID , 
						    ncoverInfo.ProfilerProgID );
                    
                    using ( register )
                    {
                        testRunnerProcess = System.Diagnostics.Process.Start( psi );
                        string manualCapture = testRunnerProcess.StandardOutput.ReadToEnd();
                        Trace.WriteLine( manualCapture );

                        // A nonzero exit code copies the captured output to the trace listener;
                        // test results themselves already arrived through the remoted listener.
                        testRunnerProcess.WaitForExit();
                        // testRun results where already captured via remote interface
                        if ( testRunnerProcess.ExitCode != 0 )
                        {
                            traceListener.WriteLine( manualCapture );
                        }
                    }
                }
                catch( Exception x )
                {
                    // Any failure here, including writing the registry or starting the process,
                    // yields a null result with only the message traced.
                    Debug.WriteLine( x );
                    traceListener.WriteLine( x.Message );
                    return null;
                }
                finally
                {
                    // Cleared so that Abort does not act on a process that has already finished.
                    if ( testRunnerProcess != null )
                        testRunnerProcess.Dispose();
                    testRunnerProcess = null;
                }

                // Success only means the child was run; individual outcomes were reported through
                // the listener.
                TestRunResult result = new TestRunResult();
                result.IsExecuted = true;
                result.IsSuccess = true;
                return result;
            }
        }

        /// <summary>
        /// Each value is XML-escaped before insertion, so paths with ampersands or angle brackets
        /// keep the settings well-formed.
        /// </summary>
        private static string createSettingsXml( string commandLineExe , 
            string commandLineArgs , string assemblies , string coverageFile )
        {
            string format = 
                "<ProfilerSettings>\r\n" +
                "	<CommandLineExe>{0}</CommandLineExe>\r\n" +
                "	<CommandLineArgs>{1}</CommandLineArgs>\r\n" +
                "	<WorkingDirectory />\r\n" +
                "	<Assemblies>{2}</Assemblies>\r\n" +
                "	<CoverageFile>{3}</CoverageFile>\r\n" +
                "	<LogFile />\r\n" +
                "	<VerboseLog>false</VerboseLog>\r\n" +
                "	<NoLog>false</NoLog>\r\n" +
                "	<NoXslCopy>false</NoXslCopy>\r\n" +
                "</ProfilerSettings>";
            return string.Format( format , SecurityElement.Escape( commandLineExe ) , 
                SecurityElement.Escape( commandLineArgs ) , SecurityElement.Escape( assemblies ) , 
                SecurityElement.Escape( coverageFile ) );
        }

        /// <summary>
        /// Example: C:\a\X.dll and C:\a\Y.exe give "X;Y"; an empty array gives an empty string.
        /// </summary>
        private static string getAssemblyNames( string[] assembliesToCover )
        {
            string names = "";
            foreach ( string name in assembliesToCover )
            {
                if ( names.Length != 0 )
                    names += ";";
                names += Path.GetFileNameWithoutExtension( name );
            }
            return names;
        }

		/// <summary>
		/// Shares run's signature; in this class it only serves to obtain run's MethodInfo for
		/// ProcessInvoker.
		/// </summary>
		private delegate void RunDelegate( string testListener , string traceListener , 
			string assemblyPath , string testPath , string testRunnerConfigPath );

		/// <summary>
		/// Method handed to ProcessInvoker: it removes ComPlus_Version, turns both URLs into
		/// remoting proxies and runs the tests with ServerTestRunner, whose calls report back
		/// through those proxies.
		/// </summary>
		private static void run( string testListenerUrl , string traceListenerUrl , 
			string assemblyPath , string testPath , string testRunnerConfigPath )
		{
            SetEnvironmentVariable( "ComPlus_Version" , null );

            // Registers the TCP channel in this process before proxies are created from the URLs.
            RemotingServicesUtilities.EnsureChannelRegistered();

			// ITestListener -> local listner to remote NUnit test runner
			ITestListener testListener = (ITestListener) Activator.GetObject( 
				typeof(ITestListener), testListenerUrl );

			// ITraceListener
			ITraceListener traceListener = (ITraceListener) Activator.GetObject( 
				typeof(ITraceListener), traceListenerUrl );

			ServerTestRunner testRunner = new ServerTestRunner( testRunnerConfigPath );
			testRunner.Run ( testListener , traceListener , assemblyPath , testPath );
		}
		#endregion

		/// <summary>
		/// Kills the profiled child if one is running; errors, such as the process having already
		/// exited, go only to debug output.
		/// </summary>
		public void Abort()
		{
            try
            {
                if ( testRunnerProcess != null )
                    testRunnerProcess.Kill();
            }
            catch( Exception x )
            {
                Debug.WriteLine( x );
            }
		}

        private static string escapeArg( string arg )
        {
            return arg.Replace( "\"" , "\\\"" );
        }

        /// <summary>
        /// Start of a batch: removes old XML files from the coverage directory and forgets
        /// collected files, so numbering restarts at Coverage0.xml.
        /// </summary>
        public void RunStarted( object sender , EventArgs e )
        {
            string coverageDir = getCoverageDirectory();
            clearCoverageDir( coverageDir );

            coverageFiles.Clear();
        }

        /// <summary>
        /// End of a batch: opens every file kept by the batch's Run calls at once, or only traces
        /// when none were kept.
        /// </summary>
        public void RunFinnished( object sender , EventArgs e )
        {
            if ( coverageFiles.Count == 0 )
                Trace.WriteLine( "No coverage files to open." );
            else
                ncoverExplorerApplication.Open( ( string[] ) coverageFiles.ToArray( 
                typeof( string ) ) );
        }

        /// <summary>
        /// Creates the directory if missing; files that cannot be deleted are traced and left in
        /// place, which is one reason Run deletes its target file again.
        /// </summary>
        private static void clearCoverageDir( string coverageDir )
        {
            Directory.CreateDirectory( coverageDir );
            string[] files = Directory.GetFiles( coverageDir , "*.xml" );
            foreach ( string file in files )
            {
                try
                {
                    File.Delete( file );
                }
                catch ( Exception x )
                {
                    Trace.WriteLine( x );
                }
            }
        }

        /// <summary>
        /// A fixed folder under the user's temp path, with a subfolder per solution name when the
        /// component is sited with a DTE. Example: a solution named Shop gives that folder plus
        /// \Shop.
        /// </summary>
        private string getCoverageDirectory()
        {
            string temp = Path.GetTempPath();
            string coverageDir = Path.Combine( temp , "TortaTec\\TestDriven.NET 2.0\\Coverage" );

            DTE dte = ( DTE ) GetService( typeof( DTE ) );
            if ( dte != null )
            {
                string solutionName = ( string ) dte.Solution.Properties.Item( "Name" ).Value;

                coverageDir = Path.Combine( coverageDir , solutionName );
            }

            return coverageDir;
        }

        /// <summary>
        /// Remotable listener handed to the child instead of the caller's; it counts TestFinished
        /// calls and forwards each one unchanged.
        /// </summary>
        private class CountingTestListener : MarshalByRefObject, ITestListener
        {
            private int testCount;
            private ITestListener testListener;

            public CountingTestListener( ITestListener testListener )
            {
                this.testListener = testListener;
            }

            #region ITestListener Members

            public void TestFinished ( TestResultSummary summary )
            {
                testCount ++;
                testListener.TestFinished( summary );
            }

            public int TestCount
            {
                get
                {
                    return testCount;
                }
            }

            #endregion

            /// <summary>
            /// Returning null gives an infinite lease, so the child's proxy keeps working however
            /// long the run takes.
            /// </summary>
            public override object InitializeLifetimeService()
            {
                // never expire the lifetime lease
                return null;
            }
        }

        /// <summary>
        /// Writes the profiler's COM registration under HKEY_CURRENT_USER when constructed and
        /// deletes both key trees on Dispose, so it exists only inside the using block.
        /// </summary>
        private class RegisterNCover : IDisposable
        {
            private string clsIdKeyName;
            private string progIdKeyName;

            public RegisterNCover( string installDir , 
                string profilerCLSID , string profilerProgID )
            {
                // The CLSID key gets a default value and an InprocServer32 subkey pointing at
                // CoverLib.dll in the install folder, with ThreadingModel set to Both.
                clsIdKeyName = @"Software\Classes\CLSID\" + profilerCLSID;
                using ( RegistryKey clsIdKey 
                    = Registry.CurrentUser.CreateSubKey( clsIdKeyName ) )
                {
                    clsIdKey.SetValue( null , "NCover Profiler" );
                    using ( RegistryKey serverKey = clsIdKey.CreateSubKey( "InprocServer32" ) )
                    {
                        string coverLib = Path.Combine( installDir , "CoverLib.dll" );
                        serverKey.SetValue( null , coverLib );
                        serverKey.SetValue( "ThreadingModel" , "Both" );
                    }
                }

                // The ProgID key maps back to the same CLSID.
                progIdKeyName = @"Software\Classes\" + profilerProgID;
                using ( RegistryKey progIdKey = Registry.CurrentUser.CreateSubKey( 
                            progIdKeyName ) )
                {
                    progIdKey.SetValue( null , "NCover Profiler" );
                    using ( RegistryKey clsIdKey = progIdKey.CreateSubKey( "CLSID" ) )
                    {
                        clsIdKey.SetValue( null , profilerCLSID );
                    }
                }
            }

            /// <summary>
            /// Deletes the whole trees, including any values that were there before construction.
            /// </summary>
            public void Dispose()
            {
                Registry.CurrentUser.DeleteSubKeyTree( clsIdKeyName );
                Registry.CurrentUser.DeleteSubKeyTree( progIdKeyName );
            }
        }
    }
}
