/*
 * Runs the built service end to end. MakeServiceFolder copies the assembly holding Worker into a
 * fresh temp folder. StartService launches mono-service on that folder with a lock file and a
 * per-folder file event log. WaitForEntry polls that log for a text, and Stop kills the process
 * whose id the lock file holds. InstallerTests reuses these helpers in the same order: folder,
 * start, wait, stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Cyteno.LastBoxStanding.Tests
{
	// Starts the built service as the README does, with mono-service standing in for the Service
	// Control Manager and Mono's file event log.
	public class ServiceTests
	{
		/// <summary>
		/// A full application config: configSections maps lastBoxStanding to the handler, and the
		/// section watches localhost every minute with three retries and verbose logging.
		/// </summary>
		private const string _Config =
			"<configuration><configSections>" +
			"<section name=\"lastBoxStanding\" type=\"Cyteno.LastBoxStanding.ServiceConfigurationSectionHandler, LastBoxStanding\" />" +
			"</configSections><lastBoxStanding>" +
			"<monitoredMachines><machine name=\"localhost\" /></monitoredMachines>" +
			"<options><checkInterval minutes=\"1\" retries=\"3\" /><diagnostics verbose=\"true\" /></options>" +
			"</lastBoxStanding></configuration>";

		// Copies LastBoxStanding.exe, and the configuration when there is one, to a new folder.
		internal static string MakeServiceFolder (string config)
		{
			string strFolder = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ());
			Directory.CreateDirectory (strFolder);
			// Naming the copy LastBoxStanding.exe makes it match the config file name and the
			// command line in StartService.
			File.Copy (typeof (Worker).Assembly.Location, Path.Combine (strFolder, "LastBoxStanding.exe"));
			if (config != null)
				File.WriteAllText (Path.Combine (strFolder, "LastBoxStanding.exe.config"), config);
			return strFolder;
		}

		internal static Process StartService (string folder, string lockFile)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo ("mono-service",
				"--no-daemon -l:" + lockFile + " -d:" + folder + " LastBoxStanding.exe");
			startInfo.UseShellExecute = false;
			// The local: event log type makes entries land as files under folder/log, which is
			// where WaitForEntry looks.
			startInfo.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Path.Combine (folder, "log");
			return Process.Start (startInfo);
		}

		// Returns the first log entry that holds the text, waiting for it at most 30 s.
		internal static string WaitForEntry (string folder, string text)
		{
			string strLog = Path.Combine (folder, "log", "Application");
			// 300 tries at 100 ms each give the 30 s limit, and the folder may not exist until the
			// first entry is written.
			for (int i = 0; i < 300; i++) {
				if (Directory.Exists (strLog)) {
					foreach (string strFile in Directory.GetFiles (strLog, "*.log")) {
						string strEntry = File.ReadAllText (strFile);
						if (strEntry.Contains (text))
							return strEntry;
					}
				}
				Thread.Sleep (100);
			}
			throw new TimeoutException ("No log entry holds: " + text);
		}

		internal static void Stop (Process service, string lockFile)
		{
			// kill without a signal option sends SIGTERM to the id in the lock file, and the
			// service then gets 10 s to exit.
			Process.Start ("kill", File.ReadAllText (lockFile).Trim ()).WaitForExit ();
			Assert.True (service.WaitForExit (10000));
		}

		[Fact]
		public void StartLogsTheMachinesAndTheFirstCheck ()
		{
			string strFolder = MakeServiceFolder (_Config);
			string strLock = Path.Combine (strFolder, "service.lock");
			Process objService = StartService (strFolder, strLock);

			string strEntry = WaitForEntry (strFolder, "Machines to be monitored:");
			Assert.Contains ("localhost", strEntry);
			Assert.Contains ("Check interval: 1min", strEntry);
			Assert.Contains ("Number of retries: 3", strEntry);
			WaitForEntry (strFolder, "Machine localhost is running, skipping all remaining checks.");

			Stop (objService, strLock);
		}

		[Fact]
		public void StartWithoutConfigurationLogsAnError ()
		{
			string strFolder = MakeServiceFolder (null);
			string strLock = Path.Combine (strFolder, "service.lock");
			Process objService = StartService (strFolder, strLock);

			// EntryType 1 is the numeric value of EventLogEntryType.Error.
			Assert.Contains ("EntryType: 1", WaitForEntry (strFolder, "Missing configuration file."));

			Stop (objService, strLock);
		}
	}
}
