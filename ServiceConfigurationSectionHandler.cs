/*
 * Turns the XML configuration section into a ServiceConfiguration. Create collects machine names,
 * reads the action element under actions, and reads numeric and boolean options through helpers
 * that fall back to a default when the element or attribute is absent or empty. Parse failures are
 * not caught, so a malformed number or boolean makes Create throw.
 */
using System.Configuration;
using System.Xml;

namespace Cyteno.LastBoxStanding
{
	public class ServiceConfigurationSectionHandler : IConfigurationSectionHandler
	{
		private sealed class Attr
		{
			public const string Execute = "execute";
			public const string Arguments = "arguments";

			public const string Minutes = "minutes";
			public const string Retries = "retries";

			public const string SimulateActions = "simulateActions";
			public const string Verbose = "verbose";
			
			private Attr () {}
		}

		private sealed class Tag
		{
			public const string Actions = "actions";
			public const string WhenLastRemaining = "whenLastRemaining";
				
			public const string Options = "options";
			public const string CheckInterval = "checkInterval";

			public const string Diagnostics = "diagnostics";
			
			private Tag () {}
		}

		/// <summary>
		/// Returns defaultValue when parentTag has no tagName element or the attribute is empty,
		/// which is how XmlElement.GetAttribute reports a missing attribute. Otherwise int.Parse
		/// throws on text that is not an integer.
		/// </summary>
		private int ReadInteger (XmlElement parentTag,
		                         string tagName,
		                         string attributeName,
		                         int defaultValue)
		{
			XmlElement tag = parentTag.SelectSingleNode (tagName) as XmlElement;
			if (tag == null)
				return defaultValue;

			string szValue = tag.GetAttribute (attributeName);
			if (szValue == null || szValue.Length == 0)
				return defaultValue;
			return int.Parse (szValue);
		}

		private bool ReadBoolean (XmlElement parentTag,
		                          string tagName,
		                          string attributeName,
		                          bool defaultValue)
		{
			XmlElement tag = parentTag.SelectSingleNode (tagName) as XmlElement;
			if (tag == null)
				return defaultValue;
			
			string szValue = tag.GetAttribute (attributeName);
			if (szValue == null || szValue.Length == 0)
				return defaultValue;
			// bool.Parse accepts true or false in any letter case; numbers such as 1 or 0 throw a
			// FormatException.
			return bool.Parse (szValue);
		}
		
		private ActionConfiguration ReadActionConfiguration (XmlElement parentTag,
		                                                     string tagName)
		{
			XmlElement tag = parentTag.SelectSingleNode (tagName) as XmlElement;
			if (tag == null)
				return null;
					
			// The action takes its element's name, so the worker's log messages show
			// whenLastRemaining. An absent execute attribute leaves Executable as an empty string,
			// which the worker logs as no executable specified.
			ActionConfiguration result = new ActionConfiguration (tagName);
					
			string szExecute = tag.GetAttribute (Attr.Execute);
			if (szExecute != null)
				result.Executable = szExecute;
				
			string szArguments = tag.GetAttribute (Attr.Arguments);
			if (szArguments != null)	
				result.Arguments = szArguments;

			return result;
		}
		
		public object Create (object parent,
		                      object configContext,
		                      XmlNode section)
		{
			ServiceConfiguration result = new ServiceConfiguration ();
			
			// Machines keep document order, which is the order they are pinged in. Elements with a
			// missing or empty name are skipped, and duplicates are kept.
			XmlNodeList monitoredMachines = section.SelectNodes ("monitoredMachines/machine");
			foreach (XmlElement machineMonitor in monitoredMachines) {
				string szName = machineMonitor.GetAttribute ("name");
				if (szName != null && szName.Length > 0)
					result.MonitoredMachines.Add (szName);
			}
			
			XmlElement actions = section.SelectSingleNode (Tag.Actions) as XmlElement;
			if (actions != null) {
				result.ActionWhenLastRemaining = ReadActionConfiguration (actions, Tag.WhenLastRemaining);
			}
			
			XmlElement options = section.SelectSingleNode (Tag.Options) as XmlElement;
			if (options != null) {
				// Minutes and retries both come from the same checkInterval element. These
				// defaults (10 minutes, 2 retries) apply only when options exists; without it, the
				// ServiceConfiguration defaults of 5 and 2 remain.
				result.CheckInterval = ReadInteger (options, Tag.CheckInterval, Attr.Minutes, 10);
				result.CheckRetries = ReadInteger (options, Tag.CheckInterval, Attr.Retries, 2);
				result.SimulateActions = ReadBoolean (options, Tag.Diagnostics, Attr.SimulateActions, false);
				result.Verbose = ReadBoolean (options, Tag.Diagnostics, Attr.Verbose, false);
			}
			
			return result;
		}
	}
}
