/*
 * Drives Worker's check loop without a network or a service host. TestWorker watches one machine
 * and feeds it one scripted answer per Run through ScriptedMonitor, recording log entries instead
 * of writing them. Each test gets a fresh worker whose action appends a line to a temp marker
 * file, so ActionRuns counts how often the action ran. The tests pin down when the action fires:
 * only after the machine was seen up and then stayed down long enough, with the count starting
 * again after each run or up answer.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Cyteno.LastBoxStanding.Tests
{
	public class WorkerTests
	{
		private class ScriptedMonitor : MachineMonitor
		{
			public bool Up = false;

			public override bool IsMachineRunning (string machine)
			{
				return Up;
			}
		}

		private class TestWorker : Worker
		{
			public List<string> Entries = new List<string> ();

			public TestWorker () : base (new ScriptedMonitor ())
			{
				// The scripted monitor ignores the name, so any single entry is enough to give Run
				// a machine to check.
				Configuration.MonitoredMachines.Add ("box");
			}

			// Runs one check a value: true when the machine answers.
			public void Check (params bool[] answers)
			{
				foreach (bool bAnswer in answers) {
					((ScriptedMonitor) MachineMonitor).Up = bAnswer;
					Run ();
				}
			}

			protected override void OnWriteEventLogEntry (EventLogEntryType type, string message)
			{
				Entries.Add (type + ": " + message);
			}
		}

		private readonly string m_strMarker = Path.GetTempFileName ();
		private readonly TestWorker m_objWorker = new TestWorker ();

		public WorkerTests ()
		{
			// GetTempFileName creates the file, so it is deleted at once, and ActionRuns counts a
			// missing file as zero runs.
			File.Delete (m_strMarker);
			// Each run of the action adds a line to the marker file.
			m_objWorker.Configuration.ActionWhenLastRemaining =
				new ActionConfiguration ("whenLastRemaining", "/bin/sh", "-c \"echo run >> " + m_strMarker + "\"");
		}

		private int ActionRuns ()
		{
			return File.Exists (m_strMarker) ? File.ReadAllLines (m_strMarker).Length : 0;
		}

		[Fact]
		public void ActionNeverRunsWhileNoMachineWasEverUp ()
		{
			// Even with zero retries nothing runs, because no check ever saw the machine up.
			m_objWorker.Configuration.CheckRetries = 0;
			m_objWorker.Check (false, false, false, false);

			Assert.Equal (0, ActionRuns ());
		}

		[Fact]
		public void ActionRunsAfterTheRetriesAndTheCountStartsAgain ()
		{
			// Up then three down checks make one run; after that, three more down checks are
			// needed for the second run, so two do nothing.
			m_objWorker.Check (true, false, false);
			Assert.Equal (0, ActionRuns ());
			m_objWorker.Check (false);
			Assert.Equal (1, ActionRuns ());
			m_objWorker.Check (false, false);
			Assert.Equal (1, ActionRuns ());
			m_objWorker.Check (false);
			Assert.Equal (2, ActionRuns ());
		}

		[Fact]
		public void MachineUpInBetweenStartsTheCountAgain ()
		{
			// The up answer in the middle clears the two down checks before it, so the third down
			// check after it is the one that runs the action.
			m_objWorker.Check (true, false, false, true, false, false);
			Assert.Equal (0, ActionRuns ());
			m_objWorker.Check (false);
			Assert.Equal (1, ActionRuns ());
		}

		[Fact]
		public void SimulatedActionIsLoggedAndNotRun ()
		{
			m_objWorker.Configuration.SimulateActions = true;
			m_objWorker.Check (true, false, false, false);

			Assert.Equal (0, ActionRuns ());
			Assert.Contains ("Information: Simulated action: /bin/sh -c \"echo run >> " + m_strMarker + "\"", m_objWorker.Entries);
		}

		[Fact]
		public void FailingActionLogsItsErrorText ()
		{
			m_objWorker.Configuration.ActionWhenLastRemaining.Arguments = "-c \"echo broken >&2; exit 3\"";
			m_objWorker.Check (true, false, false, false);

			// The failing action must produce exactly one entry, logged as an error that carries
			// what the script wrote to stderr.
			string strEntry = Assert.Single (m_objWorker.Entries);
			Assert.StartsWith ("Error: ", strEntry);
			Assert.Contains ("Error text: broken", strEntry);
		}

		[Fact]
		public void ActionWithMoreOutputThanThePipeHoldsFinishes ()
		{
			// 200000 bytes is more than the pipe holds, so the run only finishes if that output is
			// drained while the action runs; the 20 s Wait keeps a hang from stalling the test.
			m_objWorker.Configuration.ActionWhenLastRemaining.Arguments = "-c \"head -c 200000 /dev/zero; echo run >> " + m_strMarker + "\"";

			Assert.True (Task.Run (() => m_objWorker.Check (true, false, false, false)).Wait (20000));
			Assert.Equal (1, ActionRuns ());
		}

		[Fact]
		public void EmptyExecutableRunsNothing ()
		{
			m_objWorker.Configuration.ActionWhenLastRemaining.Executable = "";
			m_objWorker.Check (true, false, false, false);

			// An empty executable gives no process and no log entry, not even an error.
			Assert.Empty (m_objWorker.Entries);
		}
	}
}
