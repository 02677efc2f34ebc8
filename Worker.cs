/*
 * Runs one reachability check per call to Run and starts the configured action once every
 * monitored machine has stayed unreachable long enough. Run calls IsAtLeastOneMachineRunning,
 * which pings machines in configured order through the MachineMonitor and stops at the first one
 * that answers. Two fields carry state between calls: whether any machine has answered since
 * construction or Reset, and how many consecutive failed checks have been counted. PerformAction
 * starts the executable, waits for it, and writes its output to the event log through the
 * overridable OnWriteEventLogEntry.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace Cyteno.LastBoxStanding
{
	public class Worker
	{
		private readonly ServiceBase m_objService;
		private readonly MachineMonitor m_objMachineMonitor;
		protected MachineMonitor MachineMonitor {
			get {
				return m_objMachineMonitor;
			}
		}

		private void WriteEventLogEntry (EventLogEntryType type,
		                                 string message)
		{
			OnWriteEventLogEntry (type, message);
		}
		
		private void WriteEventLogEntry (EventLogEntryType type,
		                                 string format,
		                                 params object[] args)
		{
			WriteEventLogEntry (type, string.Format (format, args));
		}
		
		private void PerformAction (ActionConfiguration action)
		{
			if (action == null)
				return;

			// The configuration reader leaves Executable empty rather than null when the execute
			// attribute is absent, so the length test is what skips an unconfigured action.
			if (action.Executable == null || action.Executable.Length == 0) {
				if (m_objConfiguration.Verbose) {
					WriteEventLogEntry (EventLogEntryType.Warning,
					                    "No executable specified in configuration for  \"{0}\" action.",
					                    action.Name);
				}
				return;
			}

			if (m_objConfiguration.SimulateActions) {
				OnSimulateAction (action);
				return;
			}

			try {
				if (m_objConfiguration.Verbose) {
					WriteEventLogEntry (EventLogEntryType.Information,
					                    "Performing action \"{0}\".", 
					                    action.Name);
				}
				ProcessStartInfo startInfo = new ProcessStartInfo (action.Executable);
				if (action.Arguments != null && action.Arguments.Length > 0)
					startInfo.Arguments = action.Arguments;
				// Redirecting output requires UseShellExecute to be false, so the executable is
				// started directly rather than through the shell.
				startInfo.RedirectStandardError = true;
				startInfo.RedirectStandardOutput = true;
				startInfo.UseShellExecute = false;
				
				string szEventLogMessage = null;
				using (Process actionProcess = Process.Start (startInfo))
				using (System.IO.TextReader standardError = actionProcess.StandardError)
				using (System.IO.TextReader standardOutput = actionProcess.StandardOutput) {	
					// Both pipes are read while the command runs, so one that fills its output
					// buffer cannot block.
					System.Threading.Tasks.Task<string> objErrorOutput = standardError.ReadToEndAsync ();
					System.Threading.Tasks.Task<string> objStdOutput = standardOutput.ReadToEndAsync ();
					actionProcess.WaitForExit ();
					// Output is logged only for a nonzero exit code or in verbose mode; otherwise
					// szEventLogMessage stays null and nothing is written. A failing command with
					// no output still logs an error with an empty body.
					if (actionProcess.ExitCode != 0 || m_objConfiguration.Verbose) {
						string szErrorOutput = objErrorOutput.Result;
						string szStdOutput = objStdOutput.Result;
						
						if (szErrorOutput.Length > 0)
							szEventLogMessage = "Error text: " + szErrorOutput + Environment.NewLine;
						else
							szEventLogMessage = string.Empty;
						
						if (szStdOutput.Length > 0)
							szEventLogMessage += "Output text: " + szStdOutput + Environment.NewLine;
					}
					if (szEventLogMessage != null) {
						if (actionProcess.ExitCode != 0) {
							WriteEventLogEntry (EventLogEntryType.Error,
							                    "Error while running {0} {1}:{2}{3}",
							                    action.Executable,
							                    action.Arguments,
							                    Environment.NewLine,
							                    szEventLogMessage);
						}
						else {
							WriteEventLogEntry (EventLogEntryType.Information,
							                    "Result of running {0} {1}:{2}{3}",
							                    action.Executable,
							                    action.Arguments,
							                    Environment.NewLine,
							                    szEventLogMessage);
						}
					}
				}
			}
			catch (Exception ex) {
				// Start failures, such as a missing executable, land here and are logged instead
				// of reaching Run.
				WriteEventLogEntry (EventLogEntryType.Error,
				                    "Error executing {0} {1}:\n{2}",
				                    action.Executable,
				                    action.Arguments,
				                    ex.Message);
			}
		}
		
		protected virtual void OnWriteEventLogEntry (EventLogEntryType type,
		                                             string message)
		{
			if (m_objService != null)
				m_objService.EventLog.WriteEntry (message, type);
		}
		
		protected virtual void OnSimulateAction (ActionConfiguration action)
		{
			WriteEventLogEntry (EventLogEntryType.Information,
			                    "Simulated action: {0} {1}",
			                    action.Executable,
			                    action.Arguments);
		}

		private bool m_bAtLeastOneHasBeenRunning = false;
		private int m_nCurrentRetry = 0;
		private ServiceConfiguration m_objConfiguration = new ServiceConfiguration ();
		public ServiceConfiguration Configuration {
			get {
				return m_objConfiguration;
			}
			set {
				m_objConfiguration = value;
			}
		}

		public Worker (ServiceBase service)
		{
			m_objService = service;
			m_objMachineMonitor = new NetworkMachineMonitor ();
			Reset ();
		}
		
		/// <summary>
		/// Lets a subclass supply its own monitor. With no service, messages are dropped unless
		/// OnWriteEventLogEntry is overridden.
		/// </summary>
		protected Worker (MachineMonitor machineMonitor)
		{
			m_objService = null;
			m_objMachineMonitor = machineMonitor;
			Reset ();
		}

		/// <summary>
		/// Clears only the flag saying some machine has answered; the retry count is left as it is.
		/// </summary>
		public void Reset ()
		{
			m_bAtLeastOneHasBeenRunning = false;
		}

		public bool IsAtLeastOneMachineRunning ()
		{
			// With no machines configured, the loop does nothing and the method returns false.
			foreach (string szMachineName in m_objConfiguration.MonitoredMachines) {
				if (m_objMachineMonitor.IsMachineRunning (szMachineName)) {
					if (m_objConfiguration.Verbose) {
						WriteEventLogEntry (EventLogEntryType.Information,
						                    "Machine {0} is running, skipping all remaining checks.",
						                    szMachineName);
					}
					return true;
				}
				else {
					if (m_objConfiguration.Verbose) {
						WriteEventLogEntry (EventLogEntryType.Information,
						                    "Machine {0} cannot be reached.",
						                    szMachineName);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Performs one check. With CheckRetries of 2, once a machine has answered, failed checks
		/// raise the count to 1 and then 2. The third consecutive failure runs the action and
		/// resets the count, so the action repeats on every third failed check until a machine
		/// answers again. Until any machine has answered, failures are only logged.
		/// </summary>
		public void Run ()
		{
			try {
				if (IsAtLeastOneMachineRunning ()) {
					m_bAtLeastOneHasBeenRunning = true;
					m_nCurrentRetry = 0;
				}
				else if (!m_bAtLeastOneHasBeenRunning) {
					if (m_objConfiguration.Verbose) {
						WriteEventLogEntry (EventLogEntryType.Information,
						                    "Since the service was started, none of the monitored machines could ever be reached.");
					}
				}
				else if (m_nCurrentRetry < m_objConfiguration.CheckRetries) {
					m_nCurrentRetry++;
					if (m_objConfiguration.Verbose) {
						WriteEventLogEntry (EventLogEntryType.Information,
						                    "None of the monitored machines could be reached. Retry #{0} in {1} minute[s].",
						                    m_nCurrentRetry,
						                    m_objConfiguration.CheckInterval);
					}
				}
				else {                             
					PerformAction (m_objConfiguration.ActionWhenLastRemaining);
					m_nCurrentRetry = 0; 
				}
			}
			catch (Exception ex) {
				WriteEventLogEntry (EventLogEntryType.Error,
					                "Unexpected error: {0}",
				                    ex.Message);
			}
			finally {
				// Forces a full garbage collection after every check, whether or not the check
				// threw.
				GC.Collect ();
			}
		}
	}
}
