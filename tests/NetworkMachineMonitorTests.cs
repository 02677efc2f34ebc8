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
		public void NameThatDoesNotResolveIsNotRunning ()
		{
			Assert.False (new NetworkMachineMonitor ().IsMachineRunning ("no-such-box-lastboxstanding"));
		}
	}
}
