/*
 * Passes the host's DTE object, when the service provider offers one, into another AppDomain as a
 * raw IUnknown pointer. There RemoteDTEInitializer wraps the pointer and stores the result as
 * domain data under "DTE". Dispose asks that remote object to release the wrapper and clear the
 * data.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TestDriven.TestRunner
{
	public class DTEInitializer : IDisposable
	{
		RemoteDTEInitializer remoteDTEInit;

		public DTEInitializer(IServiceProvider serviceProvider, AppDomain domain)
		{
			object dte = tryGetDTE(serviceProvider);
			if (dte != null)
			{
				IntPtr p = Marshal.GetIUnknownForObject(dte);
				Type type = typeof(RemoteDTEInitializer);
				remoteDTEInit = (RemoteDTEInitializer) domain.CreateInstanceFromAndUnwrap(
					type.Assembly.CodeBase, type.FullName);
				remoteDTEInit.SetUp(p);
				// Balances the reference added by GetIUnknownForObject; by this point the other
				// domain's wrapper holds its own reference.
				Marshal.Release(p);
			}
		}

		public void Dispose()
		{
			if (remoteDTEInit != null)
				remoteDTEInit.TearDown();
		}

		static object tryGetDTE(IServiceProvider serviceProvider)
		{
			// A null provider or any failure to obtain the service leaves the initializer inert,
			// and Dispose then does nothing.
			try
			{
				if (serviceProvider == null)
					return null;
				return getDTE(serviceProvider);
			}
			catch
			{
				return null;
			}
		}

		static object getDTE(IServiceProvider serviceProvider)
		{
			return serviceProvider.GetService(typeof(EnvDTE.DTE));
		}
	}

	public class RemoteDTEInitializer : MarshalByRefObject
	{
		object dte;

		public void SetUp(IntPtr pUnk)
		{
			dte = Marshal.GetObjectForIUnknown(pUnk);
			AppDomain.CurrentDomain.SetData("DTE", dte);
		}

		public void TearDown()
		{
			// Releases the cross-domain COM wrapper, where there is one, and clears the domain data,
			// so code must not use "DTE" after dispose.
			if (Marshal.IsComObject(dte))
				Marshal.ReleaseComObject(dte);
			AppDomain.CurrentDomain.SetData("DTE", null);
		}
	}
}
