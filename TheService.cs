using System;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;

namespace Cyteno.LastBoxStanding
{
	/// <summary>
	/// This is a Windows service that monitors machines in your LAN and performs
	/// a custom action when none of the monitored machines is available anymore.
	/// 
	/// It can be used, for example, to shut down a workstation when the server
	/// it depended on becomes unavailable.
	/// </summary>
	public class TheService : System.ServiceProcess.ServiceBase
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Indicates the most recent time the timer durably stopped, e.g. because the service stopped.
		/// </summary>
		private System.DateTime m_dtmTimerStopped;

		private Worker m_objWorker;
		private System.Timers.Timer m_objTimer;

		public TheService()
		{
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
			m_objWorker = new Worker(this);
		}


		
		// The main entry point for the process
		static void Main()
		{
			System.ServiceProcess.ServiceBase[] ServicesToRun;
	
			ServicesToRun = new System.ServiceProcess.ServiceBase[] { new TheService() };

			System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}
		
		private void WriteEventLogEntry(EventLogEntryType type, string message)
		{
			EventLog.WriteEntry(message, type);
		}

		/// <summary>
		/// This method contains the code that MUST be edited using the Forms Designer.
		/// </summary>
		private void InitializeComponent()
		{
			// 
			// m_objTimer
			// 
			this.m_objTimer = new System.Timers.Timer();
			((System.ComponentModel.ISupportInitialize) (this.m_objTimer)).BeginInit();
			// Set the time interval to 60 seconds (after start).
			this.m_objTimer.Interval = 60000;
			// Make the method HandleTimerElapsed() run when the timer fires.
			this.m_objTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.HandleTimerElapsed);
			// 
			// TheService
			// 
			this.ServiceName = "LastBoxStanding";
			((System.ComponentModel.ISupportInitialize) (this.m_objTimer)).EndInit();
		}

		/// <summary>
		/// This method is called when the timer with the interval of the check interval specified by the user fires.
		/// </summary>
		private void HandleTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// m_dtmTimerStopped is DateTime.MaxValue while running and holds the stop time after
			// OnStop, so events signalled at or after a stop are dropped. Elapsed can still be
			// raised on a pool thread once the timer is disabled.
			if (e.SignalTime >= m_dtmTimerStopped)
			{
				// The timer may have fired before it was stopped.
				return;
			}
			// Perform client-specific check.
			m_objWorker.Run();
			// AutoReset is false only for the first one-shot run after OnStart. That run switches
			// to the configured interval in minutes, e.g. CheckInterval 5 gives 5 * 1000 * 60 =
			// 300000 ms, and the timer then repeats.
			if (! m_objTimer.AutoReset)
			{
				// The timer has fired the first time.
				// Set it back on with the correct interval (actually like setting it up new).

				m_objTimer.Enabled = false;
				m_objTimer.Interval = m_objWorker.Configuration.CheckInterval * 1000 * 60;
				m_objTimer.AutoReset = true;
				m_objTimer.Enabled = true;
			}
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Called when the service starts.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			m_objWorker.Reset();

			// Load configuration
			ServiceConfiguration objConfiguration = 
				ConfigurationSettings.GetConfig("lastBoxStanding") as ServiceConfiguration;

			if (objConfiguration == null)
			{
				WriteEventLogEntry(EventLogEntryType.Error, "Missing configuration file.");
				// Without configuration the timer stays disabled, so no checks run, yet the
				// service still reports as started.
				return;
			}

			// An empty machine list or a missing action only warns; checks are still scheduled.
			if (objConfiguration.MonitoredMachines.Count == 0)
			{
				WriteEventLogEntry(EventLogEntryType.Warning, "No monitored machines specified in configuration.");
			}
			else if (objConfiguration.Verbose)
			{
				// Debugging
				StringBuilder objBuilder = new StringBuilder("Machines to be monitored:");
				foreach (string strMachine in objConfiguration.MonitoredMachines)
				{
					objBuilder.Append(System.Environment.NewLine);
					objBuilder.Append(strMachine);
				}
				objBuilder.Append(System.Environment.NewLine);
				objBuilder.AppendFormat("Check interval: {0}min", objConfiguration.CheckInterval);
				objBuilder.Append(System.Environment.NewLine);
				objBuilder.AppendFormat("Number of retries: {0}", objConfiguration.CheckRetries);
				WriteEventLogEntry(EventLogEntryType.Information, objBuilder.ToString());
			}

			if (objConfiguration.ActionWhenLastRemaining == null ||
				objConfiguration.ActionWhenLastRemaining.Executable == null ||
				objConfiguration.ActionWhenLastRemaining.Executable.Length == 0)
			{
				WriteEventLogEntry(EventLogEntryType.Warning, "\"whenLastRemaining\" action not specified in configuration.");
			}

			m_objWorker.Configuration = objConfiguration;

			// Launch timer
			// The first check runs shortly after start; the interval is then
			// replaced by the configured check interval.
			m_objTimer.Interval = 500;
			m_objTimer.AutoReset = false;
			// Reset before enabling, or the first event would be discarded as signalled after the
			// previous stop.
			m_dtmTimerStopped = DateTime.MaxValue;
			m_objTimer.Enabled = true;

		} // OnStart


		protected override void OnStop()
		{
			// Recorded before disabling so any event signalled from here on is ignored.
			m_dtmTimerStopped = DateTime.Now;
			// Stop timer
			m_objTimer.Enabled = false;
		} // OnStop
	} 
}
