using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace TestDriven.TestRunner.Server
{
	/// <summary>
	/// A start info for ProcessInvocation.exe (ProcessInvocation86.exe for 32-bit), which calls a
	/// static method with the given arguments in the new process. Callers may wrap the command
	/// line in another program, so the call travels in a temporary file whose path is the only
	/// argument; disposing deletes the file.
	/// </summary>
	public class ProcessInvoker : IDisposable
	{
		private ProcessStartInfo startInfo;
		private string invocationFile;

		public ProcessInvoker(bool is32bit, string workingDirectory, MethodInfo method, object[] args)
		{
			invocationFile = Path.GetTempFileName();
			using (FileStream stream = File.Create(invocationFile))
			{
				object[] invocation = new object[] { method.Module.Assembly.Location, method.MetadataToken, args };
				new BinaryFormatter().Serialize(stream, invocation);
			}

			string dllDir = Path.GetDirectoryName(typeof(ProcessInvoker).Assembly.Location);
			string program = is32bit ? "ProcessInvocation86.exe" : "ProcessInvocation.exe";
			startInfo = new ProcessStartInfo(Path.Combine(dllDir, program), '"' + invocationFile + '"');
			if (workingDirectory != null)
				startInfo.WorkingDirectory = workingDirectory;
		}

		public ProcessStartInfo StartInfo
		{
			get { return startInfo; }
		}

		public void Dispose()
		{
			File.Delete(invocationFile);
		}
	}
}
