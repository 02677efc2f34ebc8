/*
 * Holds one configured action: a name fixed at construction, plus an executable and an argument
 * string that can be set later. Either may be null or empty, and the worker treats a missing
 * executable as nothing to run.
 */
namespace Cyteno.LastBoxStanding
{
	public class ActionConfiguration
	{
		public string Name {
			get {
				return m_strName;
			}
		}
		public string Executable {
			get {
				return m_strExecutable;
			}
			set {
				m_strExecutable = value;
			}
		}
		public string Arguments {
			get {
				return m_strArguments;
			}
			set {
				m_strArguments = value;
			}
		}

		public ActionConfiguration (string name)
		{
			m_strName = name;
			m_strExecutable = null;
			m_strArguments = null;
		}

		public ActionConfiguration (string name,
		                            string executable,
		                            string arguments)
		{
			m_strName = name;
			m_strExecutable = executable;
			m_strArguments = arguments;
		}

		private string m_strName;
		private string m_strExecutable;
		private string m_strArguments; 
	}
}
