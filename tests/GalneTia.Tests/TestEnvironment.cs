using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using NLog;
using NLog.Targets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalneTia.Tests
{
    /// <summary>
    /// A scratch machine for the tests: Mono's registry, the agent's pipe and the notification
    /// area's icon file in a temporary folder, and the program's log kept in memory.
    /// </summary>
    static class TestEnvironment
    {
        public const string AgentKey = @"SOFTWARE\Lanviro\ActiveProbe";
        public const string ExitSignal = @"Global\CrEpUI-ExitSignal";
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "galnetia-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string AgentPipe = Path.Combine(Folder, "agent.pipe");
        public static readonly string NotificationArea = Path.Combine(Folder, "icons.txt");
        // Under Mono the tray's exe is the test host, so the tray takes its icon from the custom place.
        static readonly string CustomIcon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "apv2", "GalneTia.ico");
        static readonly MemoryTarget Log = new MemoryTarget { Layout = "${message}" };

        static TestEnvironment()
        {
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("GALNETIA_AGENT_PIPE", AgentPipe);
            Environment.SetEnvironmentVariable("GALNETIA_NOTIFICATION_AREA", NotificationArea);
            LogManager.Configuration.AddRuleForAllLevels(Log);
            LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// Starts the agent's key afresh with these name / value pairs (an int is a DWORD).
        /// </summary>
        public static void Registry(params object[] namesAndValues)
        {
            Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(AgentKey, false);
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(AgentKey))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        public static void SetValue(string name, object value)
        {
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(AgentKey))
            {
                key.SetValue(name, value);
            }
        }

        public static string[] Logs => Log.Logs.ToArray();

        public static bool WaitFor(Func<bool> condition, int milliseconds = 4000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Application.DoEvents();
                Thread.Sleep(50);
            }
            return true;
        }

        public static T Get<T>(object target, string member)
        {
            var type = target.GetType();
            var flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var field = type.GetField(member, flags);
            return (T)(field != null ? field.GetValue(target) : type.GetProperty(member, flags).GetValue(target));
        }

        public static NotifyIcon TrayIcon(NotificationContext tray) => Get<NotifyIcon>(tray, "_trayIcon");

        public static NotificationMenuStrip Menu(NotificationContext tray) => (NotificationMenuStrip)TrayIcon(tray).ContextMenuStrip;

        /// <summary>
        /// The tray as Program.Main makes it, with the exit signal cleared first. The dead-icon
        /// cleaner is off unless the registry sets crtray.iconcleaner_timeout.
        /// </summary>
        public static NotificationContext StartTray(params object[] namesAndValues)
        {
            Registry(new object[] { "crtray.iconcleaner_timeout", 0 }.Concat(namesAndValues).ToArray());
            new EventWaitHandle(false, EventResetMode.ManualReset, ExitSignal).Reset();
            Log.Logs.Clear();
            Directory.CreateDirectory(Path.GetDirectoryName(CustomIcon));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GalneTia.ico"), CustomIcon, true);
            return new NotificationContext();
        }

        /// <summary>
        /// Ends a tray started by StartTray, so that the next one starts on a quiet process.
        /// </summary>
        public static void StopTray(NotificationContext tray)
        {
            Application.ApplicationExit -= (EventHandler)Delegate.CreateDelegate(typeof(EventHandler), tray, "OnApplicationExit");
            tray.Stop();
            Get<Thread>(tray, "_stopEventWaitThread").Join();
            tray.Dispose();
            File.Delete(CustomIcon);
            Directory.Delete(Path.GetDirectoryName(CustomIcon));
        }
    }
}
