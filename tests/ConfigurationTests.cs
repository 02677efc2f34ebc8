/*
 * Checks how ServiceConfigurationSectionHandler turns a lastBoxStanding XML section into a
 * ServiceConfiguration. Each test passes a fragment to Create, which wraps it in a root element
 * and hands the loaded element to the handler. The tests then assert on what comes back: machine
 * names, the action, interval, retries and diagnostics flags, the defaults, and the rejection of
 * badly typed values.
 */
using System;
using System.Linq;
using System.Xml;
using Xunit;

namespace Cyteno.LastBoxStanding.Tests
{
	public class ConfigurationTests
	{
		private static ServiceConfiguration Create (string section)
		{
			XmlDocument objDocument = new XmlDocument ();
			objDocument.LoadXml ("<lastBoxStanding>" + section + "</lastBoxStanding>");
			// The parent and context arguments are null because these tests only feed the section
			// element.
			return (ServiceConfiguration) new ServiceConfigurationSectionHandler ().Create (null, null, objDocument.DocumentElement);
		}

		[Fact]
		public void ReadsMachinesActionAndDiagnostics ()
		{
			ServiceConfiguration objConfiguration = Create (
				"<monitoredMachines><machine name=\"b\" /><machine name=\"\" /><machine /><machine name=\"a\" /></monitoredMachines>" +
				"<actions><whenLastRemaining execute=\"shutdown\" arguments=\"-h now\" /></actions>" +
				"<options><diagnostics simulateActions=\"true\" verbose=\"true\" /></options>");

			// Machines with an empty or missing name are dropped and the rest keep document order,
			// so b comes before a.
			Assert.Equal (new[] { "b", "a" }, objConfiguration.MonitoredMachines.Cast<string> ());
			// The action's Name is its element name, while execute and arguments fill Executable
			// and Arguments.
			Assert.Equal ("whenLastRemaining", objConfiguration.ActionWhenLastRemaining.Name);
			Assert.Equal ("shutdown", objConfiguration.ActionWhenLastRemaining.Executable);
			Assert.Equal ("-h now", objConfiguration.ActionWhenLastRemaining.Arguments);
			// options without a checkInterval tag
			Assert.Equal (10, objConfiguration.CheckInterval);
			Assert.Equal (2, objConfiguration.CheckRetries);
			Assert.True (objConfiguration.SimulateActions);
			Assert.True (objConfiguration.Verbose);
		}

		/// <summary>
		/// Negative values fall back to 5 and 2, the same as having no options at all, while zero
		/// retries is kept as given.
		/// </summary>
		[Theory]
		// no options: ServiceConfiguration's own defaults
		[InlineData ("", 5, 2)]
		[InlineData ("<options><checkInterval minutes=\"3\" retries=\"0\" /></options>", 3, 0)]
		[InlineData ("<options><checkInterval minutes=\"-1\" retries=\"-1\" /></options>", 5, 2)]
		public void ReadsIntervalAndRetries (string section, int minutes, int retries)
		{
			ServiceConfiguration objConfiguration = Create (section);

			Assert.Equal (minutes, objConfiguration.CheckInterval);
			Assert.Equal (retries, objConfiguration.CheckRetries);
		}

		[Theory]
		[InlineData ("<diagnostics verbose=\"yes\" />")]
		[InlineData ("<checkInterval minutes=\"ten\" />")]
		public void ValueOfTheWrongTypeThrows (string option)
		{
			// A non-boolean verbose and a non-numeric minutes must both fail rather than fall back
			// to a default.
			Assert.ThrowsAny<FormatException> (() => Create ("<options>" + option + "</options>"));
		}
	}
}
