using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Cyteno.LastBoxStanding
{
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		// Required designer variable.
		private System.ComponentModel.Container components = null;

		private System.ServiceProcess.ServiceProcessInstaller m_objServiceProcessInstaller;
		private System.ServiceProcess.ServiceInstaller m_objServiceInstaller;

		public ProjectInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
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

		
		#region Component Designer generated code
		/// <summary>
		/// base.Install runs first so the service's registry key exists before its Description
		/// value is written. A failing base.Install fails the installation; an exception while
		/// writing the description, e.g. from a missing key, is only printed to the console, so
		/// installation carries on without a description.
		/// </summary>
		public override void Install(IDictionary stateServer)
		{
			base.Install(stateServer);

			try
			{
				using (RegistryKey key =  
					Registry.LocalMachine.OpenSubKey(@"System\CurrentControlSet\Services\" + m_objServiceInstaller.ServiceName, true))
				{
					// Sets service description in Windows Service Manager
					key.SetValue("Description", 
						"Pings a configurable list of machines in your LAN to " + 
						"determine whether at least one of them is still running. " +
						"If no machine responds, the service performs a custom action, " + 
						"e.g. a shutdown.");
				}
			}
			catch (Exception e)
			{
				Console.WriteLine(
					"An exception was thrown during installation of the LastBoxStanding service:\n" + e.ToString());
			}
		}

		/// <summary>
		/// Called by the installer when service is uninstalled. 
		/// Overrided inherited Uninstall to make sure that removing is complete.
		/// </summary>
		/// <param name="stateServer"> saved state of computer</param>
		public override void Uninstall(IDictionary stateServer)
		{
			// The stop command runs as a separate process and is not waited for. base.Uninstall
			// sits in finally so the service is removed even if starting that process fails.
			try
			{
				// Stop the service if it is running
				System.Diagnostics.Process.Start("net", "stop lastboxstanding");
			}
			catch (Exception e)
			{
				System.Diagnostics.EventLog.WriteEntry("Application",
					string.Format("Exception encountered while uninstalling the LastBoxStanding service:\n" + e.ToString()),
					System.Diagnostics.EventLogEntryType.Error);
			}
			finally
			{
				base.Uninstall (stateServer);
			}
		}

		
		/// <summary>
		/// Required method for Designer initalization.
		/// Do not modify the contents of this method.
		/// </summary>
		private void InitializeComponent()
		{
			this.m_objServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.m_objServiceInstaller = new System.ServiceProcess.ServiceInstaller();
			// 
			// m_objServiceProcessInstaller
			// 
			// Specifies the privilege level of the whole process
			m_objServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			m_objServiceProcessInstaller.Password = null;
			m_objServiceProcessInstaller.Username = null;
			// 
			// m_objServiceInstaller
			// 
			// Specifies the name under which to install the service
			m_objServiceInstaller.ServiceName = "LastBoxStanding";
			// Specifies whether to start up the service automatically at system startup
			m_objServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
				this.m_objServiceProcessInstaller,
				this.m_objServiceInstaller																					 });
		}
		#endregion
	}
}
