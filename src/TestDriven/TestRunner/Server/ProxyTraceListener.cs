using System;
using TestDriven.TestRunner.Framework;

namespace TestDriven.TestRunner.Server
{
	/// <summary>
	/// Hands the trace listener into the test domain by reference.
	/// </summary>
	public class ProxyTraceListener : MarshalByRefObject, ITraceListener
	{
		ITraceListener _traceListener;

		public ProxyTraceListener(ITraceListener traceListener)
		{
			_traceListener = traceListener;
		}

		public void WriteLine(string message)
		{
			_traceListener.WriteLine(message);
		}

		public void WriteLine(string message, string category)
		{
			_traceListener.WriteLine(message, category);
		}
	}
}
