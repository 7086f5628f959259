// Stand-in for WMI's registry change events (System.Management), which Mono doesn't provide.
// Only what RegistryValueWatcher and RegistryValueChangeEventArgs use: the watcher reads Hive,
// KeyPath and ValueName from the query's WHERE clause and polls that value every WithinInterval,
// raising EventArrived when it is set, changed or deleted. The README names it.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace System.Management
{
    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class EventArrivedEventArgs : EventArgs
    {
        public ManagementBaseObject NewEvent { get; internal set; }
    }

    public class PropertyData
    {
        public object Value { get; internal set; }
    }

    public class ManagementBaseObject
    {
        public Dictionary<string, PropertyData> Properties { get; } = new Dictionary<string, PropertyData>();
    }

    public class WqlEventQuery
    {
        public string QueryString { get; set; }
        public string EventClassName { get; set; }
        public TimeSpan WithinInterval { get; set; }
    }

    public class ManagementEventWatcher : IDisposable
    {
        private static readonly RegistryKey[] Hives = { Registry.LocalMachine, Registry.CurrentUser, Registry.Users };
        // Mono's registry loses a key that one thread opens while another closes the same key, so
        // the watchers take turns.
        private static readonly object Turn = new object();
        private ManualResetEvent _stop;

        public WqlEventQuery Query { get; set; }
        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            // Name = 'literal' pairs; inside a literal a backslash escapes the next character.
            var where = Regex.Matches(Query.QueryString, @"(\w+)\s*=\s*'((?:[^'\\]|\\.)*)'").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => Regex.Replace(m.Groups[2].Value, @"\\(.)", "$1"));
            var hive = Hives.First(h => h.Name == where["Hive"]);
            string keyPath = where["KeyPath"], valueName = where["ValueName"];
            string last;
            lock (Turn)
            {
                last = Read(hive, keyPath, valueName);
            }
            var interval = (int)Query.WithinInterval.TotalMilliseconds;

            var stop = _stop = new ManualResetEvent(false);
            new Thread(() =>
            {
                while (!stop.WaitOne(interval))
                {
                    lock (Turn)
                    {
                        string now = Read(hive, keyPath, valueName);
                        if (now == last)
                        {
                            continue;
                        }
                        last = now;
                        var newEvent = new ManagementBaseObject();
                        newEvent.Properties["Hive"] = new PropertyData { Value = where["Hive"] };
                        newEvent.Properties["KeyPath"] = new PropertyData { Value = keyPath };
                        newEvent.Properties["ValueName"] = new PropertyData { Value = valueName };
                        newEvent.Properties["TIME_CREATED"] = new PropertyData { Value = (ulong)DateTime.UtcNow.ToFileTimeUtc() };
                        EventArrived?.Invoke(this, new EventArrivedEventArgs { NewEvent = newEvent });
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static string Read(RegistryKey hive, string keyPath, string valueName)
        {
            using (var key = hive.OpenSubKey(keyPath))
            {
                var value = key?.GetValue(valueName);
                return value == null ? null : value.GetType().Name + ":" + (value is Array a ? string.Join(",", a.Cast<object>()) : value.ToString());
            }
        }

        public void Stop()
        {
            _stop?.Set();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
