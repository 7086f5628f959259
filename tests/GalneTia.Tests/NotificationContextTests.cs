/*
 * Runs a real tray context with the given registry values and checks what the user sees. That
 * covers tooltip text, icon visibility, notices and message boxes from the agent pipe, menu items
 * and the exit path. Registry changes and pipe writes are handled on other threads, so those tests
 * poll with WaitFor instead of asserting at once. Run stops the tray in finally, so a failed
 * assertion does not leave it running for the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static GalneTia.Tests.TestEnvironment;

namespace GalneTia.Tests
{
    public class NotificationContextTests
    {
        static void Run(Action<NotificationContext> test, params object[] namesAndValues)
        {
            var tray = StartTray(namesAndValues);
            try
            {
                test(tray);
            }
            finally
            {
                StopTray(tray);
            }
        }

        [Fact]
        public void StartShowsTheTitleAndAvStateInTheTooltip()
        {
            Run(tray =>
            {
                // The tooltip is the title, a newline, then the AV state; with the agent running,
                // state 3 reads as enabled.
                Assert.Equal("Lanviro Agent\nAntivirus is enabled", TrayIcon(tray).Text);
                Assert.True(TrayIcon(tray).Visible);
                Assert.Contains(Logs, line => line.StartsWith("Welcome CrAmTry version: "));
            }, "am.is_running", 1, "am.running_state", 3, "epui.show_tray_icon", 1);

            // A set display title replaces the default, and a first-time run shows as installing
            // even though no state is given.
            Run(tray => Assert.Equal("Acme\nAntivirus is installing", TrayIcon(tray).Text),
                "am.displayTrayTitle", "Acme", "am.is_running", 1, "am.first_time_running", 1);
        }

        [Fact]
        public void ConsumerThatCannotStartEndsTheStart()
        {
            // Pointing the pipe into a folder that doesn't exist keeps the consumer from starting,
            // which must end the start.
            Environment.SetEnvironmentVariable("GALNETIA_AGENT_PIPE", Path.Combine(Folder, "missing", "agent.pipe"));
            try
            {
                Run(tray =>
                {
                    Assert.Contains("Cannot start GalneTia", Logs);
                    Assert.Null(TrayIcon(tray));
                    // The failed start has already set the exit signal, so the message loop below
                    // returns at once and logs the exit instead of blocking the test.
                    Assert.True(EventWaitHandle.OpenExisting(ExitSignal).WaitOne(0));

                    Application.Run(tray);
                    Assert.Contains("Exiting application", Logs);
                });
            }
            finally
            {
                // The shared pipe path is restored so later tests reach the agent again.
                Environment.SetEnvironmentVariable("GALNETIA_AGENT_PIPE", AgentPipe);
            }
        }

        [Fact]
        public void AgentNotificationReachesTheUserWithItsTitleResolved()
        {
            Run(tray =>
            {
                // A pipe message is one tab-separated line: the notification name, the file path
                // and a number.
                File.WriteAllText(AgentPipe, "MalwareDetected\tC:\\eicar.com\t1\n");

                // The box is opened from another thread, so OpenForms is polled for up to 8
                // seconds.
                Assert.True(WaitFor(() => Application.OpenForms.OfType<CustomMessageBox>().Any(), 8000));
                var box = Application.OpenForms.OfType<CustomMessageBox>().Single();
                // The path sits on a control one level inside the box, so both levels of Controls
                // are searched.
                Assert.Contains(box.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()), c => c.Text == "C:\\eicar.com");
                Assert.Contains("Notify (title, text) = (Malware detected, C:\\eicar.com)", Logs);
                box.Close();

                // A collection interrupts a consumer thread that Mono has attached.
                GC.Collect();
                // A second message must still be handled after the collection; it gets a longer
                // 20-second wait.
                File.WriteAllText(AgentPipe, "MalwareDetected\tC:\\second.com\t1\n");
                Assert.True(WaitFor(() => Application.OpenForms.OfType<CustomMessageBox>().Any(), 20000));
                Assert.Contains("Notify (title, text) = (Malware detected, C:\\second.com)", Logs);
                Application.OpenForms.OfType<CustomMessageBox>().Single().Close();
            }, "epui.show_notifications", 1, "epui.persistent_popup", 1);
        }

        [Fact]
        public void NoNoticeWhileNotificationsAreOff()
        {
            Run(tray =>
            {
                File.WriteAllText(AgentPipe, "MalwareDetected\tC:\\eicar.com\t1\n");

                // With notifications off, the message is only logged as not displayed and no
                // notice is shown.
                Assert.True(WaitFor(() => Logs.Any(line => line.Contains("won't be displayed"))));
            }, "epui.show_notifications", 0);
        }

        [Fact]
        public void PolicyChangesReachTheTrayWhileItRuns()
        {
            Run(tray =>
            {
                // Toggling three times checks that the watcher keeps raising changes after each
                // one, not only the first.
                for (int i = 0; i < 3; i++)
                {
                    SetValue("epui.show_tray_icon", 0);
                    Assert.True(WaitFor(() => !TrayIcon(tray).Visible));
                    SetValue("epui.show_tray_icon", 1);
                    Assert.True(WaitFor(() => TrayIcon(tray).Visible));
                }
                // Three values are changed back to back, and each must still reach the tray.
                SetValue("epui.show_tray_icon", 0);
                SetValue("epui.connection_status", 1);
                // The status is split at ';' and the path after it becomes the notice text.
                SetValue("am.on_demand_path_scan_status", "Scan done;C:\\Users");

                Assert.True(WaitFor(() => !TrayIcon(tray).Visible));
                Assert.True(WaitFor(() => Logs.Contains("Notify (title, text) = (Connection status, Connected)")));
                Assert.True(WaitFor(() => Logs.Contains("Notify (title, text) = (Path scan done, C:\\Users)")));
            }, "epui.show_tray_icon", 1, "epui.show_notifications", 1, "epui.av_notifications", 1);
        }

        [Fact]
        public void IsolationNoticeStaysUntilTheValueIsCleared()
        {
            Run(tray =>
            {
                // A non-empty Isolation value opens a notice; with epui.isolation_no_close set, it
                // must survive a Close.
                SetValue("Isolation", "isolated");
                Assert.True(WaitFor(() => Application.OpenForms.OfType<CustomMessageBox>().Any()));
                var notice = Application.OpenForms.OfType<CustomMessageBox>().Single();

                notice.Close();
                // Closing by hand leaves the form undisposed; only clearing the value below
                // disposes it.
                Assert.False(notice.IsDisposed);

                SetValue("Isolation", "");
                Assert.True(WaitFor(() => notice.IsDisposed));
            }, "epui.isolation_no_close", 1);
        }

        /// <summary>
        /// Opens the menu as a right-click does, and lets it lay out and paint.
        /// </summary>
        static void Open(ContextMenuStrip menu)
        {
            menu.Show(0, 0);
            menu.Refresh();
            // A height between 1 and the screen height shows that the menu was actually laid out.
            Assert.InRange(menu.Height, 1, Screen.PrimaryScreen.Bounds.Height);
        }

        [Fact]
        public void MenuFollowsTheRegistryWhenItOpens()
        {
            Run(tray =>
            {
                var menu = Menu(tray);
                Open(menu);
                // Items 3 and 6 are Update and Stop scan; Stop scan is available because a full
                // scan is marked running.
                Assert.True(menu.Items[3].Available);
                Assert.True(menu.Items[6].Available);
                Assert.Equal("Status: Antivirus is enabled", menu.Items[9].Text);
                // am.update_version and the signature count are joined as "123 (456)".
                Assert.Equal("Signature DB version: 123 (456)", menu.Items[14].Text);
                Assert.Equal("Connection: Connected to server", menu.Items[8].Text);
                menu.Close();

                // Values are read again when the menu opens, so this change shows on the next Open
                // without restarting the tray.
                SetValue("am.is_running", 0);
                Open(menu);
                Assert.False(menu.Items[3].Available);
                Assert.False(menu.Items[14].Available);
                menu.Close();
            }, "am.is_running", 1, "am.running_state", 3, "am.on_demand_full_scan_running", 1,
               "am.update_version", "123", "am.number_of_signatures", 456, "epui.connection_status", 1);
        }

        [Fact]
        public void ExitSignalEndsTheTray()
        {
            var tray = StartTray();
            try
            {
                // The watchdog ends the loop after 15 seconds, so a missed signal fails the time
                // check instead of hanging the run.
                var watchdog = new System.Threading.Timer(state => tray.ExitThread(), null, 15000, Timeout.Infinite);
                var started = DateTime.UtcNow;
                new Thread(() =>
                {
                    Thread.Sleep(500);
                    // The named exit event is opened and set from another thread after 500 ms,
                    // while Application.Run below is blocking.
                    new EventWaitHandle(false, EventResetMode.ManualReset, ExitSignal).Set();
                }).Start();

                Application.Run(tray);
                watchdog.Dispose();

                // Finishing in under 10 seconds shows that the exit signal, not the 15-second
                // watchdog, ended the loop.
                Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
                Assert.Contains("Exiting application", Logs);
                // The notifier thread is read from a private field and must end within 6 seconds
                // of the exit.
                Assert.True(Get<Thread>(tray, "_notifierThread").Join(6000));
            }
            finally
            {
                StopTray(tray);
            }
        }
    }
}
