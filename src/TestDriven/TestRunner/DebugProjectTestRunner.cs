/*
 * Runs tests under the Visual Studio debugger: it builds the same child command line as the
 * out-of-process runners and hands that program and its arguments to DebugUtils.DebugProgram
 * together with the current project, rather than starting a process itself. As a configuration
 * section handler, Create records the config file's folder and an optional testRunnerConfigPath
 * that reaches ServerTestRunner in the child. CurrentProject must be set before Run, since bitness
 * and the debug launch depend on it. Run sets ComPlus_Version for the launch and restores it
 * afterwards; projects with a subtype are debugged through a temporary surrogate project that
 * references them.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using EnvDTE;
using VSLangProj;
using TortaTec.PEToolkit;
using TortaTec.EnvDte;
using TortaTec.Remoting;

using TestDriven.Services.TestRunner;
using TestDriven.TestRunner.Client;
using TestDriven.TestRunner.Coverage;
using TestDriven.TestRunner.Framework;
using TestDriven.TestRunner.Server;

namespace TestDriven.TestRunner
{
    public class DebugProjectTestRunner : Component , IProjectTestRunner , ITestRunner , ITestRunnerInfo , IConfigurationSectionHandler
    {
        /// <summary>
        /// Set through CurrentProject; when null, debugProgram launches nothing.
        /// </summary>
        private Project currentProject;
        private string _baseDirectory;
        private string _testRunnerConfigPath;

        /// <summary>
        /// The thread executing Run, kept so Abort can abort it; null outside Run.
        /// </summary>
        private System.Threading.Thread _thread;
        
        /// <summary>
        /// Called by the configuration system with the section node; BaseURI must name the config
        /// file, whose folder becomes the base directory. Returning this makes the runner itself
        /// the section object.
        /// </summary>
        public object Create( object parent , object configContext , XmlNode section )
        {
            string path = section.BaseURI;
            if ( path == null || path.Length == 0 )
                throw new ApplicationException( "XmlNode doesn't doesn't have a BaseURI" );

            _baseDirectory = Path.GetDirectoryName( new Uri( path ).LocalPath );

            XmlAttribute pathAttribute = section.Attributes[ "testRunnerConfigPath" ];
            // The attribute is optional; without it the path stays null and the child gets no
            // config path.
            if( pathAttribute != null )
                _testRunnerConfigPath = pathAttribute.Value;

            return this;
        }

        /// <summary>
        /// Resolves a path relative to the config file's folder, so Create must have run first.
        /// </summary>
        private string toFullPath( string file )
        {
            string fullPath = Path.Combine( _baseDirectory , file );
            return Path.GetFullPath( fullPath );
        }

        public object CurrentProject
        {
            set
            {
                currentProject = ( Project ) value;
            }
        }

        public TestRunResult Run( 
			ITestListener testListener , 
			ITraceListener traceListener , 
			string assemblyPath , string testPath )
        {
            // saving environment variable
            string comPlusVersionBackup 
                = Environment.GetEnvironmentVariable( "ComPlus_Version" );
            
            try
            {
                _thread = System.Threading.Thread.CurrentThread;

                // Set at process level through the Win32 call, so the launch below sees the
                // runtime version this process runs on.
                SetEnvironmentVariable( "ComPlus_Version" , 
                    RuntimeEnvironment.GetSystemVersion() );

                string testListenerUrl = RemotingServicesUtilities.GetUrl( ( MarshalByRefObject ) testListener );
                string traceListenerUrl = RemotingServicesUtilities.GetUrl( ( MarshalByRefObject ) traceListener );

                object[] args = new object[] { 
                testListenerUrl, 
                traceListenerUrl, 
                assemblyPath, 
                testPath,
                _testRunnerConfigPath};

                DTE dte = ( DTE ) GetService( typeof( DTE ) );

                // Bitness comes from the project settings here, not from the assembly file as in
                // the coverage runner.
                bool is32Bit = ProjectUtils.Is32Bit( currentProject );

                MethodInfo method = ( new RunDelegate( run ) ).Method;

                using ( ProcessInvoker invoker = new ProcessInvoker( 
                    is32Bit , null , method , args ) )
                {
                    // Only FileName and Arguments of the start info are used; no process is
                    // started here directly.
                    ProcessStartInfo psi = invoker.StartInfo;

                    debugProgram( currentProject , traceListener , 
                        ( _DTE ) dte , psi.FileName , psi.Arguments );
                    
                    // Success means the debug launch was requested; test outcomes travel through
                    // the remoted listeners.
                    TestRunResult result = new TestRunResult();
                    result.IsExecuted = true;
                    result.IsSuccess = true;
                    return result;
                }
            }
            finally
            {
                // restore previously saved environment variable
                SetEnvironmentVariable( "ComPlus_Version" , comPlusVersionBackup );
                // Cleared so Abort no longer targets this thread once Run has returned.
                _thread = null;
            }
        }

        [DllImport("kernel32.dll", SetLastError=true)]
        private static extern bool SetEnvironmentVariable(string lpName, string lpValue);

		private delegate void RunDelegate( string testListener , string traceListener , 
			string assemblyPath , string testPath , string testRunnerConfigPath );

		/// <summary>
		/// Same entry method as the coverage runner, except that testRunnerConfigPath carries the
		/// configured path instead of null.
		/// </summary>
		private static void run( string testListenerUrl , string traceListenerUrl , 
			string assemblyPath , string testPath , string testRunnerConfigPath )
		{
            // We unset the environment variable for the ComPlus_Version framework
            // because otherwise TestDriven.Net.dll -> NUnit.Framework -> 
            // System.Runtime.Serialization will be rejected by the loader
            SetEnvironmentVariable( "ComPlus_Version" , null );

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

        /// <summary>
        /// This runner asks its caller for no build, no save-all and no extra build properties.
        /// </summary>
        public bool BuildRequired
        {
            get
            {
              return false;
            }
        }

        public bool SaveAllRequired
        {
            get
            {
                return false;
            }
        }

        public IDictionary BuildGlobalProperties
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Thread.Abort raises ThreadAbortException in the thread running Run; Run's finally block
        /// still restores ComPlus_Version.
        /// </summary>
        public void Abort()
        {
            if ( _thread != null )
                _thread.Abort();
        }

        /// <summary>
        /// A subtyped project is swapped for a surrogate that is removed afterwards even if
        /// debugging throws; with no selected project nothing happens.
        /// </summary>
        private static void debugProgram( Project selectedProject , ITraceListener traceListener , 
            _DTE dte , string application , string args )
        {
            Project surrogateProject = null;
            Project debugProject = null;

            if ( selectedProject != null )
                if ( checkForProjectSubtype( dte , selectedProject ) )
                {
                    surrogateProject = addProjectWithoutSubtype( dte , selectedProject );
                    debugProject = surrogateProject;
                }
                else
                    debugProject = selectedProject;

            try
            {
                if ( selectedProject != null )
                {
                    tryWarning( traceListener , selectedProject );
                    string workingDir = Path.GetDirectoryName( application );
                    DebugUtils.DebugProgram( debugProject , application , 
                        workingDir , args );
                }
            }
            finally
            {
                if ( surrogateProject != null )
                    removeProjectWithoutSubtype( dte , surrogateProject );
            }
        }

        /// <summary>
        /// The check runs only for one IDE edition and version; any error while reading the project
        /// file counts as no subtype. Example: ProjectTypeGuids with two entries returns the first
        /// one, so the result is true.
        /// </summary>
        private static bool checkForProjectSubtype( _DTE dte , Project project )
        {
            if ( dte.Edition == "Enterprise" && dte.Version == "8.0" )
            {
                try
                {
                    string subtype = MSBuildUtilities.FindProjectSubtypeGuid( project.FileName );
                    if ( subtype != null )
                        return true;
                }
                catch( Exception x )
                {
                    Trace.WriteLine( x );
                }
            }
            return false;
        }

        /// <summary>
        /// Example: Tests.csproj becomes Tests..Surrogate.csproj beside it. A surrogate already
        /// loaded in the solution is reused; otherwise any leftover file is made writable, deleted
        /// and recreated as a bare project, added to the solution and given a reference to the test
        /// project.
        /// </summary>
        private static Project addProjectWithoutSubtype( _DTE dte , Project testProject )
        {
            string projectFile = testProject.FileName;
            string extension = Path.GetExtension( projectFile );
            string projectFileName = Path.GetFileNameWithoutExtension( projectFile )
                + "..Surrogate" + extension;

            string uniqueName = Path.Combine( Path.GetDirectoryName( 
                testProject.UniqueName ) , projectFileName );
            Project surrogateProject = findProject( dte.Solution , uniqueName );
            if ( surrogateProject != null )
                return surrogateProject;

            string file = Path.Combine( Path.GetDirectoryName( projectFile ) , projectFileName );
			// We don't ever want a read-only project
			if ( File.Exists( file ) )
			{
				FileAttributes attributes = File.GetAttributes( file );
				if ( ( attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
				{
					Trace.WriteLine( "Removing 'ReadOnly' attribute of: " + file );
					// XOR clears the flag, since this branch runs only when it is set.
					File.SetAttributes( file , attributes ^ FileAttributes.ReadOnly );
				}
				Trace.WriteLine( "Deleting surrogate project at: " + file );
				File.Delete( file );
			}

            MSBuildUtilities.CreateTestProject( file );

            surrogateProject = dte.Solution.AddFromFile( file , false );
            VSProject project = surrogateProject.Object as VSProject;
            project.References.AddProject( testProject );
            return surrogateProject;
        }

        /// <summary>
        /// Solution.Item throws ArgumentException for an unknown name, which is turned into a null
        /// result.
        /// </summary>
        private static Project findProject ( Solution solution , string uniqueName )
        {
            Project project = null;
            try
            {
                project = solution.Item( uniqueName );
            }
            catch ( ArgumentException )
            {
            }
            return project;
        }

        /// <summary>
        /// If the solution file is under source control the surrogate stays in the solution and on
        /// disk; otherwise it is removed from the solution and its file deleted.
        /// </summary>
        private static void removeProjectWithoutSubtype( _DTE dte , Project nonTestProject )
        {
            if ( dte.SourceControl.IsItemUnderSCC( dte.Solution.FileName ) )
            {
                Trace.WriteLine( "Leaving new surrogate project for version control." );
            }
            else
            {
                string projectFile = nonTestProject.FullName;
                dte.Solution.Remove( nonTestProject );
                File.Delete( projectFile );
            }
        }

        private static bool checkForVSProject( Project project )
        {
            try
            {
                if ( project.Object is VSProject )
                    return true;
            }
            catch ( Exception x )
            {
                Trace.WriteLine( x );
            }
            return false;
        }

		/// <summary>
		/// Reads DebuggerType from the active configuration and prints a hint for any value other
		/// than ManagedOnly or Mixed; every error while reading is swallowed.
		/// </summary>
		private static void tryWarning( ITraceListener traceListener , Project project )
		{
			try
			{
				Property debuggerTypeProperty = project.ConfigurationManager.ActiveConfiguration.Properties.Item( "DebuggerType" );
				switch ( ( DebuggerType ) debuggerTypeProperty.Value )
				{
					case DebuggerType.Mixed:
						break;
					case DebuggerType.ManagedOnly:
						break;
					default:
						traceListener.WriteLine( "Try using a 'Debugger Type' of 'Managed Only' or 'Mixed Only'" , "INFO" );
						traceListener.WriteLine( "" , "INFO" );
						break;
				}
			}
			catch 
			{
			}
		}

        /// <summary>
        /// The property value is cast to this enum, so the order fixes the numbers: NativeOnly 0,
        /// ManagedOnly 1, Mixed 2, Auto 3.
        /// </summary>
        private enum DebuggerType
        {
            NativeOnly,
            ManagedOnly,
            Mixed,
            Auto
        }
    }
}
