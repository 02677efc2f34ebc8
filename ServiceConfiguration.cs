/*
 * Holds the settings read from the configuration section: the machine names to monitor, the check
 * interval and retry count, two diagnostic flags, and the action to run when none of the machines
 * answers. The defaults below apply until the setters replace them.
 */
using System.Collections.Specialized;

namespace Cyteno.LastBoxStanding
{
	public class ServiceConfiguration
	{
		private const int _DefaultCheckInterval = 5; // 5 minutes

		public StringCollection MonitoredMachines {
			get {
				return m_colMachineNames;
			}
		}
		public int CheckInterval {
			get {
				return m_nCheckInterval;
			}
			// A negative interval resets to the default of 5; zero is kept.
			set {
				m_nCheckInterval = value;
				if (m_nCheckInterval < 0)
					m_nCheckInterval = _DefaultCheckInterval;
			}
		}
		public int CheckRetries {
			get {
				return m_nCheckRetries;
			}
			// A negative retry count resets to the default of 2. Zero is kept, which makes the
			// action run on the first failed check after a machine has answered.
			set {
				m_nCheckRetries = value;
				if (m_nCheckRetries < 0)
					m_nCheckRetries = _DefaultCheckRetries;
			}
		}
		public bool SimulateActions {
			get {
				return m_bSimulateActions;
			}
			set {
				m_bSimulateActions = value;
			}
		}
		public bool Verbose {
			get {
				return m_bVerbose;
			}
			set {
				m_bVerbose = value;
			}
		}
		public ActionConfiguration ActionWhenLastRemaining {
			get {
				return m_objActionWhenLastRemaining;
			}
			set {
				m_objActionWhenLastRemaining = value;
			}
		}

		private StringCollection m_colMachineNames = new StringCollection ();
		private ActionConfiguration m_objActionWhenLastRemaining = null;
		private int m_nCheckInterval = _DefaultCheckInterval;
		private const int _DefaultCheckRetries = 2;
		private int m_nCheckRetries = _DefaultCheckRetries;
		private bool m_bSimulateActions = false;
		private bool m_bVerbose = false;
	}
}
