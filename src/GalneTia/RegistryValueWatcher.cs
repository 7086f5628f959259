/*
 * Watches one registry value through WMI and re-raises each change as a typed event. The
 * constructor opens the key to prove it exists, builds an escaped WQL query for the hive, path and
 * value, and routes the inherited EventArrived to RegistryValueChangeEvent. Dispose releases the
 * watcher and then the opened key.
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace GalneTia
{
    public class RegistryValueWatcher : ManagementEventWatcher, IDisposable
    {
        public RegistryKey Hive { get; private set; }
        public string KeyPath { get; private set; }
        public string ValueName { get; private set; }
        public RegistryKey KeyToMonitor { get; private set; }

        public event EventHandler<RegistryValueChangeEventArgs> RegistryValueChangeEvent;

        public RegistryValueWatcher(RegistryKey hive, String keyPath, String valueName)
            : base()
        {
            this.Hive = hive;
            this.KeyPath = keyPath;
            this.ValueName = valueName;
            // OpenSubKey returns null for a missing key, which selects the exception branch below.
            this.KeyToMonitor = hive.OpenSubKey(keyPath);

            if (KeyToMonitor != null)
            {
                string queryStr = string.Format(@"SELECT * FROM RegistryValueChangeEvent 
                   WHERE Hive = '{0}' AND KeyPath = '{1}' AND ValueName = '{2}'",
                   EscapeQuotes(Hive.Name), EscapeQuotes(KeyPath), EscapeQuotes(ValueName));

                // WithinInterval sets a one-second polling interval for the event query.
                Query = new WqlEventQuery
                {
                    QueryString = queryStr,
                    EventClassName = "RegistryValueChangeEvent",
                    WithinInterval = new TimeSpan(0, 0, 0, 1)
                };

                EventArrived += new EventArrivedEventHandler(RegistryWatcher_EventArrived);
            }
            else
            {
                string err = string.Format("The registry key {0}\\{1} does not exist", hive.Name, keyPath);
                throw new ArgumentException(err);
            }
        }

        private static string EscapeQuotes(string value)
        {
            // Null passes through unchanged; a\b becomes a\\b and O'Brien becomes O\'Brien inside
            // the quoted WQL literal.
            return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        void RegistryWatcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // The null-conditional call skips raising when nothing is subscribed; the raw WMI
            // event object is wrapped.
            RegistryValueChangeEvent?.Invoke(sender, new RegistryValueChangeEventArgs(e.NewEvent));
        }

        /// <summary>
        /// Because this hides rather than overrides, a call through a ManagementEventWatcher
        /// reference does not close KeyToMonitor.
        /// </summary>
        public new void Dispose()
        {
            base.Dispose();

            if (this.KeyToMonitor != null)
            {
                this.KeyToMonitor.Close();
            }
        }
    }
}
