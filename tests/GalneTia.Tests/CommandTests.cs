/*
 * Tests the tray menu's command items against the named agent events. Click opens the four events
 * before the tray starts, so it can poll them with zero-timeout waits after the click. It also
 * returns the last Notify line that was logged. Click always stops the tray and closes the handles
 * in finally, so one test's events do not carry into the next.
 */
using System;
using System.Linq;
using System.Threading;
using Xunit;
using static GalneTia.Tests.TestEnvironment;

namespace GalneTia.Tests
{
    /// <summary>
    /// The menu's commands, clicked as NotificationMenuStrip raises them, against the agent's events.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// These indexes serve two purposes: each is the offset past the first three menu items,
        /// and each is the index into AgentEvents, so both lists must keep the same order.
        /// </summary>
        const int Update = 0, QuickScan = 1, FullScan = 2, StopScan = 3;
        static readonly string[] AgentEvents =
        {
            @"Global\CSAVUPDATE",
            @"Global\Q012322797115795555125216774921175922269170481172427897616759",
            @"Global\F449285989592194274913292603043841856517619665491258027484738",
            @"Global\S300843823894708074621360348894237684159898595022903417875258"
        };

        /// <summary>
        /// Clicks the menu item of a command and says which agent events were set, and the notice.
        /// </summary>
        static Tuple<int[], string> Click(int command, params object[] namesAndValues)
        {
            // Creating handles with the same names opens the events the tray signals. With
            // AutoReset, a successful WaitOne(0) also clears the event.
            var events = AgentEvents.Select(name => new EventWaitHandle(false, EventResetMode.AutoReset, name)).ToArray();
            // Every run appends am.is_running and epui.show_notifications set to 1 after the
            // caller's pairs, so commands are not refused for a stopped agent or hidden notices.
            var tray = StartTray(namesAndValues.Concat(new object[] { "am.is_running", 1, "epui.show_notifications", 1 }).ToArray());
            try
            {
                // Command items start at index 3, so Update is item 3 and Stop scan is item 6.
                Menu(tray).Items[3 + command].PerformClick();
                // WaitOne(0) polls without blocking, so only events already set when the click
                // returns are listed; for example, a quick scan gives {1}.
                var set = Enumerable.Range(0, events.Length).Where(i => events[i].WaitOne(0)).ToArray();
                // This is null when no Notify line was logged.
                return Tuple.Create(set, Logs.LastOrDefault(line => line.StartsWith("Notify ")));
            }
            finally
            {
                StopTray(tray);
                Array.ForEach(events, e => e.Close());
            }
        }

        [Fact]
        public void EachCommandSetsItsEventAndTellsTheUser()
        {
            Assert.Equal(Tuple.Create(new[] { Update }, "Notify (title, text) = (Update on the way, Update)"), Click(Update));
            Assert.Equal(Tuple.Create(new[] { QuickScan }, "Notify (title, text) = (Quick scan on the way, Quick Scan)"), Click(QuickScan));
            Assert.Equal(Tuple.Create(new[] { FullScan }, "Notify (title, text) = (Full scan on the way, Full Scan)"), Click(FullScan));
            // Stop scan is given a running quick scan, since without one it only reports that
            // there is nothing to stop.
            Assert.Equal(Tuple.Create(new[] { StopScan }, "Notify (title, text) = (Stop scan on the way, Stop Scan)"),
                Click(StopScan, "am.on_demand_quick_scan_running", 1));
        }

        [Fact]
        public void BusyAndEmptyScansSetNothing()
        {
            // With both scans marked running, the quick scan command reports the full scan as
            // busy, and no event is set.
            Assert.Equal(Tuple.Create(new int[0], "Notify (title, text) = (A full scan is running, Busy)"),
                Click(QuickScan, "am.on_demand_full_scan_running", 1, "am.on_demand_quick_scan_running", 1));
            Assert.Equal(Tuple.Create(new int[0], "Notify (title, text) = (A quick scan is running, Busy)"),
                Click(FullScan, "am.on_demand_quick_scan_running", 1));
            Assert.Equal(Tuple.Create(new int[0], "Notify (title, text) = (No scan to stop, Status)"), Click(StopScan));
        }

        [Fact]
        public void UpdateFailsDuringTheFirstUpdate()
        {
            Assert.Equal(Tuple.Create(new int[0], "Notify (title, text) = (Update failed: first update running, Failed)"),
                Click(Update, "am.first_time_running", 1));
        }

        [Fact]
        public void MissingAgentEventGivesTheFailureNotice()
        {
            var tray = StartTray("am.is_running", 1, "epui.show_notifications", 1);
            try
            {
                // Items 3 and 5 are Update and Full scan. No agent event handles are opened in
                // this test, so each command takes its failure path.
                Menu(tray).Items[3].PerformClick();
                Menu(tray).Items[5].PerformClick();

                Assert.Contains("Notify (title, text) = (Update failed, Failed)", Logs);
                Assert.Contains("Notify (title, text) = (Full scan failed, Failed)", Logs);
            }
            finally
            {
                StopTray(tray);
            }
        }
    }
}
