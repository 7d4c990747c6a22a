/*
 * Resolves the Mono executable from the local machine registry in three steps. The DefaultCLR
 * value names a subkey of Software\Novell\Mono, that subkey's SdkInstallRoot gives the install
 * folder, and bin\mono.exe is appended to it. Any missing key or value makes the result null.
 */
using System.IO;
using Microsoft.Win32;

namespace TestDriven.TestRunner.Mono
{
	public class MonoApplication
	{
		private const string MONO_KEY_NAME = @"Software\Novell\Mono";

		public string DefaultCLR
		{
			get
			{
				using (RegistryKey mono = Registry.LocalMachine.OpenSubKey(MONO_KEY_NAME))
				{
					if (mono == null)
						return null;
					return (string)mono.GetValue("DefaultCLR");
				}
			}
		}

		public string SdkInstallRoot
		{
			get
			{
				string defaultCLR = DefaultCLR;
				if (defaultCLR == null)
					return null;

				string keyName = Path.Combine(MONO_KEY_NAME, defaultCLR);
				using (RegistryKey mono = Registry.LocalMachine.OpenSubKey(keyName))
				{
					if (mono == null)
						return null;
					return (string)mono.GetValue("SdkInstallRoot");
				}
			}
		}

		public string ApplicationPath
		{
			get
			{
				string sdkInstallRoot = SdkInstallRoot;
				if (sdkInstallRoot == null)
					return null;
				return Path.Combine(sdkInstallRoot, @"bin\mono.exe");
			}
		}
	}
}
