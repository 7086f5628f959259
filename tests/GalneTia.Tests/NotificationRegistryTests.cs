/*
 * Tests NotificationRegistry's reads of agent values and its change events. With writes the given
 * name/value pairs, builds a fresh registry, runs one read and disposes it, so no state carries
 * between assertions. The expected values trace the parsing rules: flags compared to exactly 1 or
 * to nonzero, defaults for missing or unparsable numbers, Unix seconds shown as local time, and
 * prefix filtering of resource names.
 */
using System;
using System.Threading;
using Xunit;
using static GalneTia.NotificationRegistry;

namespace GalneTia.Tests
{
    public class NotificationRegistryTests
    {
        static T With<T>(Func<NotificationRegistry, T> read, params object[] namesAndValues)
        {
            TestEnvironment.Registry(namesAndValues);
            using (var registry = new NotificationRegistry())
            {
                return read(registry);
            }
        }

        [Fact]
        public void ChangedValuesReachTheRegistryEvents()
        {
            // One counter is shared by four events, and each of the four writes below must raise
            // its own, so the wait ends at 4 or more.
            TestEnvironment.Registry("epui.show_tray_icon", 1);
            using (var registry = new NotificationRegistry())
            {
                int raised = 0;
                EventHandler count = (s, e) => Interlocked.Increment(ref raised);
                registry.OnIsShowTrayIconChanged += count;
                registry.OnConnectionStatusChanged += count;
                registry.OnPathScanStatusChanged += count;
                registry.OnDeadIconCleanerThreadTimeoutChanged += count;

                TestEnvironment.SetValue("epui.show_tray_icon", 0);
                TestEnvironment.SetValue("epui.connection_status", 1);
                TestEnvironment.SetValue("am.on_demand_path_scan_status", "Scan done;C:\\");
                TestEnvironment.SetValue("crtray.iconcleaner_timeout", 250);

                // The events fire on watcher threads, which is why the counter uses Interlocked
                // and the check polls for up to 3 seconds.
                Assert.True(TestEnvironment.WaitFor(() => raised >= 4, 3000));
                Assert.False(registry._showTrayIcon);
                Assert.True(registry._connected);
                Assert.Equal("Scan done;C:\\", registry._pathScanStatus);
                Assert.Equal(250, registry._crTrayDeadIconCleanerTimeout);
            }
            // These calls force the disposed registry's finalizers to run before the test ends.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        [Fact]
        public void WatcherFollowsAValueUnderANestedKey()
        {
            TestEnvironment.Registry();
            // The watcher follows one value under the agent key below LocalMachine, and Start must
            // come before the write for the change to be seen.
            using (var watcher = new RegistryValueWatcher(Microsoft.Win32.Registry.LocalMachine, TestEnvironment.AgentKey, "epui.show_tray_icon"))
            {
                int raised = 0;
                watcher.RegistryValueChangeEvent += (s, e) => Interlocked.Increment(ref raised);
                watcher.Start();

                TestEnvironment.SetValue("epui.show_tray_icon", 1);

                Assert.True(TestEnvironment.WaitFor(() => raised > 0, 3000));
            }
        }

        [Fact]
        public void CleanerIntervalKeepsItsDefaultWithoutTheValue()
        {
            // A missing value gives 300000; an explicit 0 is kept and not replaced by the default.
            Assert.Equal(300000, With(r => r._crTrayDeadIconCleanerTimeout));
            Assert.Equal(0, With(r => r._crTrayDeadIconCleanerTimeout, "crtray.iconcleaner_timeout", 0));
            Assert.Equal(150, With(r => r._crTrayDeadIconCleanerTimeout, "crtray.iconcleaner_timeout", 150));
        }

        [Fact]
        public void AvStatusFollowsRunningThenFirstTimeThenState()
        {
            Assert.Equal(AvState.NotRunning, With(r => r.GetAvStatus()));
            // am.is_running 0 decides first: the result is not running, even with first-time and a
            // state set.
            Assert.Equal(AvState.NotRunning, With(r => r.GetAvStatus(), "am.is_running", 0, "am.first_time_running", 1, "am.running_state", 3));
            Assert.Equal(AvState.Installing, With(r => r.GetAvStatus(), "am.is_running", 1, "am.first_time_running", 1, "am.running_state", 3));
            // The index is the am.running_state code: 0 is not installed, 1 disabled, 2 detection
            // only, 3, 5 and 6 enabled, and 4 and 7 error.
            var expected = new[] { AvState.NotInstalled, AvState.Disabled, AvState.DetectionOnly, AvState.Enabled, AvState.Error, AvState.Enabled, AvState.Enabled, AvState.Error };
            for (int code = 0; code < expected.Length; code++)
            {
                Assert.Equal(expected[code], With(r => r.GetAvStatus(), "am.is_running", 1, "am.running_state", code));
            }
        }

        [Fact]
        public void FlagsReadExactOneAgainstNonzero()
        {
            // Only exactly 1 disables button actions; a missing value or 2 leaves them enabled.
            Assert.True(With(r => r.IsButtonActionEnable()));
            Assert.False(With(r => r.IsButtonActionEnable(), "epui.disable_button_action", 1));
            Assert.True(With(r => r.IsButtonActionEnable(), "epui.disable_button_action", 2));

            // av_notifications 1 turns on all three checks. A value of 2 counts as set for
            // IsAvNotificationSet, but not for the all-notifications flag or on-demand scan.
            Assert.True(With(r => r.IsAvNotificationSet() && r.IsAvAllNotificationSet() && r._OnDemandScanEnabled, "epui.av_notifications", 1));
            Assert.True(With(r => r.IsAvNotificationSet() && r.GetIsAvNotificationSet(), "epui.av_notifications", 2));
            Assert.False(With(r => r.IsAvAllNotificationSet() || r._OnDemandScanEnabled, "epui.av_notifications", 2));
            Assert.False(With(r => r.IsAvNotificationSet()));
        }

        [Fact]
        public void SignatureDbVersionJoinsItsParts()
        {
            Assert.Equal("123 (456)", With(r => r.GetSignatureDbVersion(), "am.update_version", "123", "am.number_of_signatures", 456));
            // A missing update version leaves an empty part before " (456)"; with neither value
            // the result is empty.
            Assert.Equal(" (456)", With(r => r.GetSignatureDbVersion(), "am.number_of_signatures", 456));
            Assert.Equal("", With(r => r.GetSignatureDbVersion()));
        }

        [Fact]
        public void TimesAreLocalUnixSecondsOrEmpty()
        {
            // 86400 seconds is one day after the Unix epoch, formatted in local time with the
            // default ToString; 0 or a missing value gives an empty string.
            var oneDay = new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc).ToLocalTime().ToString();
            Assert.Equal(oneDay, With(r => r.GetLastUpdate(), "am.last_update_time", 86400));
            Assert.Equal(oneDay, With(r => r.GetLastFullScanTime(), "am.on_demand_last_full_scan", 86400));
            Assert.Equal(oneDay, With(r => r.GetLastQuickScanTime(), "am.on_demand_last_quick_scan", 86400));
            Assert.Equal("", With(r => r.GetLastUpdate(), "am.last_update_time", 0));
            Assert.Equal("", With(r => r.GetLastQuickScanTime()));
        }

        [Fact]
        public void TitleFallsBackToTheDefault()
        {
            // A missing or empty title falls back to the built-in default.
            Assert.Equal("Lanviro", With(r => r.GetTitle));
            Assert.Equal("Lanviro", With(r => r.GetTitle, "am.displayTrayTitle", ""));
            Assert.Equal("Acme Agent", With(r => r.GetTitle, "am.displayTrayTitle", "Acme Agent"));
        }

        [Fact]
        public void UiResourcesTakeOnlyTheirPrefix()
        {
            // Only names starting with "epui.res." are taken, with the prefix stripped and empty
            // values dropped, so "epui.resBusy", "Busy" and the empty "epui.res.Failed" are all
            // left out.
            var resources = With(r => r.GetUiResources(), "epui.res.Busy", "Working", "epui.resBusy", "x", "epui.res.Failed", "", "Busy", "y");

            Assert.Single(resources);
            Assert.Equal("Working", resources["Busy"]);
        }

        [Fact]
        public void NumbersFallBackOnBadValues()
        {
            // Missing, non-numeric and out-of-range values, such as 3000000000 above int.MaxValue,
            // return the default 7; the string "-5" parses.
            Assert.Equal(7, With(r => r.GetRegKeyAsInt("crtray.iconcleaner_timeout", 7)));
            Assert.Equal(7, With(r => r.GetRegKeyAsInt("crtray.iconcleaner_timeout", 7), "crtray.iconcleaner_timeout", "soon"));
            Assert.Equal(7, With(r => r.GetRegKeyAsInt("crtray.iconcleaner_timeout", 7), "crtray.iconcleaner_timeout", 3000000000L));
            Assert.Equal(-5, With(r => r.GetRegKeyAsInt("crtray.iconcleaner_timeout", 7), "crtray.iconcleaner_timeout", "-5"));
        }
    }
}
