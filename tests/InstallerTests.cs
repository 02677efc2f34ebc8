/*
 * Runs ProjectInstaller against the registry and against a live mono-service process. The first
 * test expects Install to tolerate a missing service key and to write a Description value once the
 * key exists. The second starts the service through ServiceTests' helpers and expects Uninstall to
 * stop it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Cyteno.LastBoxStanding.Tests
{
	// Mono's registry stands in for Windows': for root, files under /etc/mono/registry.
	public class InstallerTests
	{
		private const string _ServiceKey = @"System\CurrentControlSet\Services\LastBoxStanding";

		[Fact]
		public void InstallWritesTheDescriptionIntoTheServiceKey ()
		{
			// Without the key, which the Service Control Manager would make, Install does not throw.
			Registry.LocalMachine.DeleteSubKeyTree (_ServiceKey, false);
			// Install must pass over the absent key without creating it, which the next assertion
			// checks.
			new ProjectInstaller ().Install (new Hashtable ());
			Assert.Null (Registry.LocalMachine.OpenSubKey (_ServiceKey));

			Registry.LocalMachine.CreateSubKey (_ServiceKey).Close ();
			try {
				new ProjectInstaller ().Install (new Hashtable ());
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey (_ServiceKey))
					Assert.StartsWith ("Pings a configurable list of machines in your LAN", (string) key.GetValue ("Description"));
			}
			finally {
				// The key is deleted in finally so a failed assertion leaves nothing behind;
				// passing false keeps a missing key from throwing.
				Registry.LocalMachine.DeleteSubKeyTree (_ServiceKey, false);
			}
		}

		[Fact]
		public void UninstallStopsTheRunningService ()
		{
			const string strLock = "/tmp/lastboxstanding.lock";
			File.Delete (strLock);
			string strFolder = ServiceTests.MakeServiceFolder (null);
			Process objService = ServiceTests.StartService (strFolder, strLock);
			// Waiting for this entry makes sure the service is up before Uninstall runs.
			ServiceTests.WaitForEntry (strFolder, "Missing configuration file.");

			string strPath = Environment.GetEnvironmentVariable ("PATH");
			// The stubs folder, four levels above the test binaries, goes ahead of the real PATH
			// so Uninstall finds the stub commands first.
			Environment.SetEnvironmentVariable ("PATH",
				Path.GetFullPath (Path.Combine (AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs")) + ":" + strPath);
			try {
				new ProjectInstaller ().Uninstall (new Hashtable ());
			}
			finally {
				Environment.SetEnvironmentVariable ("PATH", strPath);
			}

			Assert.True (objService.WaitForExit (10000));
			// OnStop ran and mono-service removed its lock file.
			Assert.False (File.Exists (strLock));
		}
	}
}
