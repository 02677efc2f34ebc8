/*
 * Defines the one check the worker relies on: whether a named machine is running.
 */
namespace Cyteno.LastBoxStanding
{
	public abstract class MachineMonitor
	{
		public abstract bool IsMachineRunning (string machine);
	}
}
