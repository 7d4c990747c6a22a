using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace TestDriven.TestRunner.Server
{
	/// <summary>
	/// Calls the static method that ProcessInvoker wrote to the file named on the command line:
	/// the assembly's path, the method's metadata token and its arguments.
	/// </summary>
	class ProcessInvocation
	{
		[STAThread]
		static int Main(string[] args)
		{
			object[] invocation;
			using (FileStream stream = File.OpenRead(args[0]))
			{
				invocation = (object[]) new BinaryFormatter().Deserialize(stream);
			}

			Assembly assembly = Assembly.LoadFrom((string) invocation[0]);
			MethodBase method = assembly.ManifestModule.ResolveMethod((int) invocation[1]);
			try
			{
				method.Invoke(null, (object[]) invocation[2]);
			}
			catch (TargetInvocationException ex)
			{
				Console.Error.WriteLine(ex.InnerException);
				return 1;
			}
			return 0;
		}
	}
}
