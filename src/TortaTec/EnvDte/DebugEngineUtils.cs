using System;
using EnvDTE;
using TortaTec.EnvDte;

namespace TortaTec.EnvDte
{
	/// <summary>
	/// Maps a project's active configuration to the debug engine GUID string that an attach call
	/// selects by.
	/// </summary>
	public class DebugEngineUtils
	{
		public class EngineID
		{
			// ref: http://msdn.microsoft.com/library/default.asp?url=/library/en-us/vssdk/html/vxoriDebugEngineGUIDs.asp
			public static string Native = "{3B476D35-A401-11D2-AAD4-00C04F990171}";
			public static string Managed = "{449EC4CC-30D2-4032-9256-EE18EB41B62B}";
			public static string Tsql = "{5AF6F83C-B555-11D1-8418-00C04FA302A1}";
			public static string Mixed = "{92EF0900-2251-11D2-B72E-0000F87572EF}";
			public static string Script = "{F200A7E7-DEA5-11D0-B854-00A0244A1DE2}";
		}

		/// <summary>
		/// Throws ApplicationException for an unrecognised project kind or C++ DebuggerType, so
		/// callers get no engine rather than a guessed one.
		/// </summary>
		public static string FindDebugEngineID(Project project)
		{
			// ref: http://www.thecodeproject.com/macro/debugger.asp

			Properties configurationProperties = project.ConfigurationManager.ActiveConfiguration.Properties;

			string projectKind = project.Kind;

			switch (projectKind)
			{
				// Visual C++
				case "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}":
					// Visual C++ stores the debugger choice as an integer; values 1 and 3 both map
					// to the managed engine.
					int debuggerType = (int)configurationProperties.Item("DebuggerType").Value;
					switch (debuggerType)
					{
						case 0:
							return EngineID.Native;
						case 1:
							return EngineID.Managed;
						case 2:
							return EngineID.Mixed;
						case 3:
							return EngineID.Managed;
						default:
							throw new ApplicationException("Unknown DebuggerType '" + debuggerType + "'");
					}

				// C#
				case "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}":
				// VB.NET
				case "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}":
				// J#
				case "{E6FDF86B-F3D1-11D4-8576-0002A516ECE8}":
					// Managed languages share one rule: unmanaged debugging on means Mixed,
					// otherwise Managed.
					if ((bool) configurationProperties.Item("EnableUnmanagedDebugging").Value)
						return EngineID.Mixed;

					// If EnableUnmanagedDebugging is not set we use the Managed Debug engine to
					// avoid "waiting for activation" messages. When the SourceTree attribute is
					// set on ProjectLocations this is a problem with the Mixed debug engine,
					// which requires source code to be present.
					return EngineID.Managed;

				// Any other project kind is rejected rather than defaulting to an engine.
				default:
					throw new ApplicationException("Unknown Project Kind '" + projectKind + "'");
			}
		}
	}
}
