using System.IO;
using Xunit;

namespace Cyteno.LastBoxStanding.Tests
{
	// Pings through a raw ICMP socket: the tests run as root.
	public class NetworkMachineMonitorTests
	{
		[Fact]
		public void LocalhostAnswers ()
		{
			Assert.True (new NetworkMachineMonitor ().IsMachineRunning ("localhost"));
		}

		[Fact]
		public void FullyQualifiedNameAnswers ()
		{
			// The name is given to this machine in /etc/hosts for the test's length.
			string strHosts = File.ReadAllText ("/etc/hosts");
			try {
				File.AppendAllText ("/etc/hosts", "127.0.0.1 box.lastboxstanding.test\n");
				Assert.True (new NetworkMachineMonitor ().IsMachineRunning ("box.lastboxstanding.test"));
			}
			finally {
				File.WriteAllText ("/etc/hosts", strHosts);
			}
		}

		[Fact]
		public void NameThatDoesNotResolveIsNotRunning ()
		{
			Assert.False (new NetworkMachineMonitor ().IsMachineRunning ("no-such-box-lastboxstanding"));
		}
	}
}
