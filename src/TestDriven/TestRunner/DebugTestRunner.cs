/*
 * Config section handler that passes the section to DebugProjectTestRunner when the current
 * runtime version starts with "v1.", or otherwise to a ClientTestRunner built with true, and
 * returns that handler's result.
 */
using System;
using System.Configuration;
using System.Runtime.InteropServices;
using System.Xml;

namespace TestDriven.TestRunner
{
	public class DebugTestRunner : IConfigurationSectionHandler
	{
		public object Create(object parent, object configContext, XmlNode section)
		{
			IConfigurationSectionHandler inner;
			String version = RuntimeEnvironment.GetSystemVersion();
			if (version.StartsWith("v1."))
				inner = new DebugProjectTestRunner();
			else
				inner = new ClientTestRunner(true);

			return inner.Create(parent, configContext, section);
		}
	}
}
