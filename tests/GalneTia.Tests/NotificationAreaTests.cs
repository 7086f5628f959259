/*
 * Checks two things: that a tray refresh removes the icons of owners that are gone from both the
 * tray and overflow toolbars, and that the unhandled-error handler writes the error to the event
 * log. The refresh test compares the remote buffer count before and after, so a refresh that
 * leaves a buffer held fails.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace GalneTia.Tests
{
    public class NotificationAreaTests
    {
        [DllImport("libwinshell.so")]
        static extern int RemoteBuffersHeld();

        [Fact]
        public void RefreshDeletesTheIconsOfGoneOwnersFromBothToolbars()
        {
            int held = RemoteBuffersHeld();
            // In this fixture the entries that survive are exactly those whose last field is 1,
            // one in each toolbar.
            File.WriteAllLines(TestEnvironment.NotificationArea, new[]
            {
                "tray 101 1 1", "tray 102 2 0", "tray 103 3 0", "overflow 104 4 0", "overflow 105 5 1"
            });

            NotificationAreaRefresh.RefreshTrayArea();

            Assert.Equal(new[] { "tray 101 1 1", "overflow 105 5 1" }, File.ReadAllLines(TestEnvironment.NotificationArea));
            Assert.Equal(held, RemoteBuffersHeld());
        }

        [Fact]
        public void UnhandledErrorIsWrittenToTheEventLog()
        {
            var eventLog = Path.Combine(TestEnvironment.Folder, "eventlog");
            // A local: prefix in MONO_EVENTLOG_TYPE makes event log writes go to files under the
            // given folder, which the assertion below searches.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            try
            {
                // The handler is private and static, so it is reached by reflection, with a null
                // sender and the exception as its second argument.
                typeof(NotificationContext).Assembly.GetType("GalneTia.Program")
                    .GetMethod("Application_Exception", BindingFlags.Static | BindingFlags.NonPublic)
                    .Invoke(null, new object[] { null, new InvalidOperationException("tray failed") });
            }
            finally
            {
                // This is cleared in finally so later tests log normally even if the invoke
                // throws.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }

            Assert.Contains(Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories), file => File.ReadAllText(file).Contains("tray failed"));
        }
    }
}
