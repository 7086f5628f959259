/*
 * Turns a WMI registry value change event into plain properties by copying its hive, key path,
 * value name and creation time, and logs them when it is constructed.
 */
using System;
using System.Management;
using NLog;

namespace GalneTia
{
    public class RegistryValueChangeEventArgs : EventArgs
    {
        private static readonly Logger _logger = LogManager.GetLogger(typeof(RegistryValueChangeEventArgs).FullName);

        #region members
        public string Hive { get; set; }
        public string KeyPath { get; set; }
        public string ValueName { get; set; }
        public uint[] SECURITY_DESCRIPTOR { get; set; }
        public DateTime TIME_CREATED { get; set; }
        #endregion

        public RegistryValueChangeEventArgs(ManagementBaseObject arrivedEvent)
        {
            this.Hive = arrivedEvent.Properties["Hive"].Value as string;
            this.KeyPath = arrivedEvent.Properties["KeyPath"].Value as string;
            this.ValueName = arrivedEvent.Properties["ValueName"].Value as string;
            // Unboxing needs the exact type, so the value is cast to ulong before it is narrowed
            // to long. It counts 100-nanosecond intervals from the Windows file-time epoch, while
            // DateTime ticks count the same unit from year 1. Adding 1600 years moves the origin,
            // so a raw 0 becomes tick 0 plus 1600 years.
            this.TIME_CREATED = new DateTime((long)(ulong)arrivedEvent.Properties["TIME_CREATED"].Value, DateTimeKind.Utc).AddYears(1600);
            _logger.Info("RegistryValueChangeEventArgs (Hive, KeyPath, ValueName, TimeCreated) = ({0}, {1}, {2}, {3})",
                this.Hive, 
                this.KeyPath, 
                this.ValueName,
                this.TIME_CREATED.ToString()
                );
        }
    }
}
