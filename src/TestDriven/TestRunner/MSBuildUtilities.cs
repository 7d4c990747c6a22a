/*
 * Static helpers over the MSBuild engine for reading and editing project files and for writing a
 * minimal empty project. The reading and editing helpers load the file into a project whose bin
 * path is the running runtime's directory; FindProjectFile uses the shared global engine, the
 * other two a new engine per call. The creation part picks a template by file extension and serves
 * the surrogate project used when debugging.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Build.BuildEngine;

namespace TestDriven.TestRunner
{
    internal class MSBuildUtilities
    {
        public MSBuildUtilities() 
        {}

        /// <summary>
        /// Loads a solution file as an MSBuild project; the target named after the project holds an
        /// MSBuild task whose Projects parameter is the project path relative to the solution
        /// folder. The first such path is returned, or null when the target or task is missing.
        /// </summary>
        public static string FindProjectFile( string solutionFile , string projectName )
        {
            string msBuildBinPath = RuntimeEnvironment.GetRuntimeDirectory();
            // Sets the bin path on the shared global engine, which every later user of that engine
            // sees.
            Engine.GlobalEngine.BinPath = msBuildBinPath;
            Microsoft.Build.BuildEngine.Project project = 
                Engine.GlobalEngine.CreateNewProject();
            project.Load( solutionFile );

            Target topLevelTarget = project.Targets[ projectName ];
            if ( topLevelTarget == null )
                return null;

            foreach ( BuildTask task in topLevelTarget )
            {
                if ( task.Type.FullName == "Microsoft.Build.Tasks.MSBuild" )
                {
                    string projectRelativePath = task.GetParameterValue( "Projects" );
                    string projectFile = Path.Combine( 
                        Path.GetDirectoryName( solutionFile ) , projectRelativePath );
                    return projectFile;
                }
            }

            return null;
        }

        /// <summary>
        /// ProjectTypeGuids is a semicolon list; only a list of two or more entries counts as a
        /// subtype, and its first entry is returned. Example: "{A};{B}" gives "{A}", while a single
        /// GUID gives null.
        /// </summary>
        public static string FindProjectSubtypeGuid( string projectFile )
        {
            string binPath = RuntimeEnvironment.GetRuntimeDirectory();
            Engine engine = new Engine( binPath );
            Microsoft.Build.BuildEngine.Project project = 
                engine.CreateNewProject();
            project.Load( projectFile );

            foreach ( BuildProperty property in project.EvaluatedProperties )
            {
                if ( property.Name == "ProjectTypeGuids" )
                {
                    string[] guidArray = property.Value.Split( ';' );
                    if ( guidArray.Length < 2 )
                        return null;
                    string subtypeGuid = guidArray[0];
                    return subtypeGuid;
                }
            }

            return null;
        }

        /// <summary>
        /// Removes the first GUID when it equals subtypeGuid, e.g. "{A};{B}" with {A} becomes
        /// "{B}"; the file is saved even when nothing changed.
        /// </summary>
        public static void DeleteProjectSubtypeGuid( string projectFile , 
            string subtypeGuid )
        {
            string binPath = RuntimeEnvironment.GetRuntimeDirectory();
            Engine engine = new Engine( binPath );
            Microsoft.Build.BuildEngine.Project project = 
                engine.CreateNewProject();
            project.Load( projectFile );

            foreach ( BuildProperty property in project.EvaluatedProperties )
            {
                if ( property.Name == "ProjectTypeGuids" )
                {
                    string[] guidArray = property.Value.Split( ';' );
                    if ( guidArray[0] == subtypeGuid )
                        property.Value = string.Join( ";" , guidArray , 1 , guidArray.Length - 1 );
                }
            }
            project.Save( projectFile );
        }

        #region Creation

        /// <summary>
        /// MSBuild template with a $(TargetsFile) placeholder that findProjectContentByExtension
        /// replaces with a targets import path.
        /// </summary>
        private const string PROJ_MSBUILD = 
            "<Project DefaultTargets='Build' xmlns='http://schemas.microsoft.com/developer/msbuild/2003'>\r\n" + 
            "  <PropertyGroup>\r\n" + 
            "    <OutputType>Library</OutputType>\r\n" + 
            "    <OutputPath>bin\\</OutputPath>\r\n" + 
            "  </PropertyGroup>\r\n" + 
            "  <Import Project='$(TargetsFile)' />\r\n" + 
            "</Project>";

        /// <summary>
        /// Visual C++ project template, used unchanged for .vcproj files.
        /// </summary>
        private const string PROJ_VC = @"<?xml version=""1.0"" encoding=""Windows-1252""?>
<VisualStudioProject
	ProjectType=""Visual C++""
	Version=""8.00""
	>
	<Platforms>
		<Platform
			Name=""Win32""
		/>
	</Platforms>
	<ToolFiles>
	</ToolFiles>
	<Configurations>
		<Configuration
			Name=""Debug|Win32""
			ConfigurationType=""1""
			ManagedExtensions=""1""
			>
		</Configuration>
		<Configuration
			Name=""Release|Win32""
			ConfigurationType=""1""
			ManagedExtensions=""1""
			>
		</Configuration>
	</Configurations>
	<References>
	</References>
	<Files>
	</Files>
	<Globals>
	</Globals>
</VisualStudioProject>
";

        /// <summary>
        /// Creates or truncates the file and writes the template for its extension; an unknown
        /// extension throws before the file is touched.
        /// </summary>
        public static void CreateTestProject( string file )
        {
            string extension = Path.GetExtension( file );
            string projContent = findProjectContentByExtension( extension );
            using ( FileStream stream = File.Create( file ) )
            {
                using ( StreamWriter writer = new StreamWriter( stream ) )
                {
                    writer.Write( projContent );
                }
            }
        }

        /// <summary>
        /// Example: .vbproj gives the MSBuild template importing the Visual Basic targets; an
        /// extension without an entry throws.
        /// </summary>
        private static string findProjectContentByExtension( string extension )
        {
            switch ( extension )
            {
                case ".vcproj":
                    return PROJ_VC;
            }

            string result = PROJ_MSBUILD;

            string targetsFile = findTargetsFileByExtension( extension );
            if ( targetsFile == null )
                throw new Exception( "Unknown project extension type '" + extension + "'" );
            result = result.Replace( "$(TargetsFile)" , targetsFile ); 
            return result;
        }

        /// <summary>
        /// $(MSBuildBinPath) is left for MSBuild to expand when the project loads; extension
        /// matching is case-sensitive.
        /// </summary>
        private static string findTargetsFileByExtension( string extension )
        {
            switch ( extension )
            {
                case ".csproj":
                    return @"$(MSBuildBinPath)\Microsoft.CSharp.targets";
                case ".vbproj":
                    return @"$(MSBuildBinPath)\Microsoft.VisualBasic.targets";
                case ".vjsproj":
                    return @"$(MSBuildBinPath)\Microsoft.VisualJSharp.targets";
            }
            return null;
        }

        #endregion
    }
}
