/*
 * Reads product settings and status values from one subkey under HKEY_LOCAL_MACHINE and keeps
 * cached copies of the values the UI watches. The constructor starts a RegistryValueWatcher for
 * each watched value and then fills the cached fields. Each watcher's handler re-reads its value
 * into the cache. For the tray icon, notifications, path scan, connection and cleaner timeout, the
 * handler then raises the matching public event. All other getters go to the registry on every
 * call through GetRegKey and GetRegKeyAsInt, which turn missing or unreadable values into an empty
 * string or a default number instead of throwing. Dispose stops and releases whichever watchers
 * were created.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;

namespace GalneTia
{
    /*
    * NotificationRegistry class
    *  provides access into registry keys and notifications about changes in the registry keys
    */
    public class NotificationRegistry : IDisposable
    {
        /// <summary>
        /// Static logger shared by every instance, named after the class's full type name.
        /// </summary>
        private static readonly NLog.Logger _logger = NLog.LogManager.GetLogger(typeof(NotificationRegistry).FullName);

        // ********   general read-write registry starts   ********
        private const string AV_ON_DEMAND_PATH_SCAN_STATUS = "am.on_demand_path_scan_status";
        /// <summary>
        /// Read by GetTitle; a missing or empty value makes it fall back to DEFAULT_TRAY_TITLE.
        /// </summary>
        private const string CR_AM_DISPLAY_TRAY_TITLE = "am.displayTrayTitle";
        /// <summary>
        /// Both the constructor and the cleaner-timeout watcher parse this value with
        /// GetRegKeyAsInt, but they use different fallbacks when it is missing.
        /// </summary>
        private const string CRTRAY_DEADICON_CLEANUP_THD_TIMEOUT = "crtray.iconcleaner_timeout";
        // ********   general read-write registry ends   ********

        // ********   read-only registry starts   ********
        private const string EPUI_PERSISTENT_POPUP = "epui.persistent_popup";
        private const string EPUI_ISOLATION_NO_CLOSE = "epui.isolation_no_close";
        /// <summary>
        /// GetUiResources appends a dot to this prefix, so only value names starting with
        /// "epui.res." are collected.
        /// </summary>
        private const string EPUI_RESOURCE_PREFIX = "epui.res";
        private const string EPUI_CONNECTION_STATUS = "epui.connection_status";
        private const string DEFAULT_TRAY_TITLE = "Lanviro";
        // ********   read-only registry ends   ********

        public enum AvState 
        {
            /// <summary>
            /// These numbers are not the registry codes; GetAvStatus translates between them, e.g.
            /// a registry running state of 1 becomes Disabled, numeric 3.
            /// </summary>
            NotInstalled = 0,
            Installing = 1,
            NotRunning = 2,
            Disabled = 3,
            DetectionOnly = 4,
            Enabled = 5,
            Error = 6
        }

        /// <summary>
        /// A watcher field stays null when its watcher could not be set up, and DisposeRegWatcher
        /// skips null fields.
        /// </summary>
        private RegistryValueWatcher isShowTrayIconWatcher;
        private RegistryValueWatcher notificationsStatusWatcher;
        private RegistryValueWatcher pathScanStatusWatcher;

        /// <summary>
        /// These five watchers keep _uiNotificationValues current. Their handlers raise no public
        /// event, so consumers learn of a change only by calling the matching Get...NotificationSet
        /// method.
        /// </summary>
        private RegistryValueWatcher avNotificationsStatusWatcher;
        private RegistryValueWatcher aiNotificationsStatusWatcher;
        private RegistryValueWatcher psNotificationsStatusWatcher;
        private RegistryValueWatcher rwNotificationsStatusWatcher;
        private RegistryValueWatcher raNotificationsStatusWatcher;
        private RegistryValueWatcher connectionStatusWatcher;
        private RegistryValueWatcher deadIconCleanerTimeoutWatcher;

        /// <summary>
        /// Raised by the watcher handlers after the matching cached field is refreshed. They pass
        /// on the watcher's sender and event args, so a subscriber can read the updated field at
        /// once.
        /// </summary>
        public event EventHandler OnIsShowTrayIconChanged;
        public event EventHandler OnPathScanStatusChanged;
        public event EventHandler OnIsShowNotificationsChanged;
        public event EventHandler OnConnectionStatusChanged;
        public event EventHandler OnDeadIconCleanerThreadTimeoutChanged;

        /// <summary>
        /// Cached copies written by the constructor and by the watcher handlers; the public setters
        /// let other code overwrite them until the next registry change arrives.
        /// </summary>
        public bool _showNotifications { get; set; }
        public bool _showTrayIcon { get; set; }
        /// <summary>
        /// GetOnDemandPathScanStatus returns an empty string rather than null when the value is
        /// missing, so IsOnDemandPathScanRunning can always call ToLower on this cache.
        /// </summary>
        public string _pathScanStatus { get; set; } = "";
        /// <summary>
        /// Set from IsAvAllNotificationSet, so it is true only when the AV notification value is
        /// exactly 1.
        /// </summary>
        public bool _OnDemandScanEnabled { get; set; }
        public bool _connected { get; set; }
        /// <summary>
        /// Public field that the constructor and the cleaner-timeout watcher overwrite from the
        /// registry.
        /// </summary>
        public int _crTrayDeadIconCleanerTimeout = 300000; // by default is set to 5 minutes

        /// <summary>
        /// Every read, every watcher and the resource scan use this one subkey under
        /// HKEY_LOCAL_MACHINE.
        /// </summary>
        private string CR_REG_KEY { get; } = @"SOFTWARE\Lanviro\ActiveProbe";

        // ********   AV Registry start   ********
        private string AV_RUNNING_STATE { get; } = "am.running_state";
        private string AV_IS_RUNNING { get; } = "am.is_running";
        private string AV_FIRST_TIME_RUNNING { get; } = "am.first_time_running";
        private string AV_ON_DEMAND_RUNNING { get; } = "am.on_demand_running";
        private string AV_LAST_UPDATE_TIME { get; } = "am.last_update_time";
        private string AV_UPDATE_VERSION { get; } = "am.update_version";
        private string AV_NUMBER_OF_SIGNATURES { get; } = "am.number_of_signatures";
        private string AV_VERSION_MAJOR { get; } = "am.sdk_version_major";
        private string AV_VERSION_MINOR { get; } = "am.sdk_version_minor";
        private string AV_ON_DEMAND_LAST_QUICK_SCAN { get; } = "am.on_demand_last_quick_scan";
        private string AV_ON_DEMAND_LAST_FULL_SCAN { get; } = "am.on_demand_last_full_scan";
        private string AV_ON_DEMAND_QUICK_SCAN_RUNNING { get; } = "am.on_demand_quick_scan_running";
        private string AV_ON_DEMAND_FULL_SCAN_RUNNING { get; } = "am.on_demand_full_scan_running";
        // ********   AV Registry end   ********

        // ********   EPUI Registry start   ********
        private string EPUI_SHOW_TRAY_ICON { get; } = "epui.show_tray_icon";
        private string EPUI_SHOW_NOTIFICATIONS { get; } = "epui.show_notifications";

        private string EPUI_SHOW_AV_NOTIFICATIONS { get; } = "epui.av_notifications";
        private string EPUI_SHOW_RW_NOTIFICATIONS { get; } = "epui.rw_notifications";
        private string EPUI_SHOW_PS_NOTIFICATIONS { get; } = "epui.ps_notifications";
        private string EPUI_SHOW_AI_NOTIFICATIONS { get; } = "epui.ai_notifications";
        private string EPUI_SHOW_RA_NOTIFICATIONS { get; } = "epui.ra_notifications";

        /// <summary>
        /// Cache of per-area notification flags, all false until the constructor reads the
        /// registry. The literal keys must equal the EPUI_SHOW_* value names, because the getters
        /// index the dictionary directly and a missing key would throw KeyNotFoundException.
        /// </summary>
        private Dictionary<string, bool> _uiNotificationValues = new Dictionary<string, bool>()
        {
            { "epui.av_notifications", false },
            { "epui.rw_notifications", false },
            { "epui.ps_notifications", false },
            { "epui.ai_notifications", false },
            { "epui.ra_notifications", false }
        };

        /// <summary>
        /// Read by IsButtonActionEnable, where only the value 1 counts as disabled.
        /// </summary>
        private string EPUI_DISABLE_BUTTON_ACTION { get; } = "epui.disable_button_action";
        // ********   EPUI Registry end   ********

        // ********   Isolation Rule start   ********
        public string ISOLATION_RULE_REG { get; } = "Isolation";
        // ********   Isolation Rule end   ********

        private DateTime UNIX_EPOCH { get; } = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Each watcher is set up in its own try block so that one failure does not stop the rest.
        /// The failed field is left null, and the object still works without change notifications
        /// for that value. Watchers are started before the initial reads at the end of the
        /// constructor.
        /// </summary>
        public NotificationRegistry()
        {
            try
            {
                // If CreateRegistryValueWatcher returns null, the subscription inside
                // InitRegWatcher throws, and this catch logs the error and leaves the field null.
                isShowTrayIconWatcher = InitRegWatcher(EPUI_SHOW_TRAY_ICON, IsShowTrayIconWatcher_RegistryValueChangeEvent);
                _logger.Info("tray icon visibility monitor initialized");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed initializing tray icon visibility monitor");
                isShowTrayIconWatcher = null;
            }

            try
            {
                pathScanStatusWatcher = InitRegWatcher(AV_ON_DEMAND_PATH_SCAN_STATUS, PathScanStatusChangedWatcher_RegistryValueChangeEvent);
                _logger.Info("path scan registry monitor initialized");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed initializing path scan monitor");
                pathScanStatusWatcher = null;
            }

            try
            {
                notificationsStatusWatcher = InitRegWatcher(EPUI_SHOW_NOTIFICATIONS, NotificationsStatusChangedWatcher_RegistryValueChangeEvent);
                _logger.Info("Notifications registry monitor initialized");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed initializing notifications scan monitor");
                notificationsStatusWatcher = null;
            }

            try
            {
                avNotificationsStatusWatcher = InitRegWatcher(EPUI_SHOW_AV_NOTIFICATIONS, AvNotificationsStatusChangedWatcher_RegistryValueChangeEvent);
                _logger.Info("Notifications registry monitor initialized");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed initializing notifications scan monitor");
                avNotificationsStatusWatcher = null;
            }

            try
            {
                aiNotificationsStatusWatcher = InitRegWatcher(EPUI_SHOW_AI_NOTIFICATIONS, AiNotificationsStatusChangedWatcher_RegistryValueChangeEvent);
                _logger.Info("AI Notifications registry monitor initialized");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed initializing notifications scan monitor");
                aiNotificationsStatusWatcher = null;
            }

            try
            {
                psNotificationsStatusWatcher = InitRegWatcher(EPUI_SHOW_PS_NOTIFICATIONS, PsNotificationsStatusChangedWatcher_RegistryValueChangeEvent);
                _logger.Info("PS Notifications registry monitor initialized");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed initializing notifications scan monitor");
                psNotificationsStatusWatcher = null;
            }

            try
            {
                raNotificationsStatusWatcher = InitRegWatcher(EPUI_SHOW_RA_NOTIFICATIONS, RaNotificationsStatusChangedWatcher_RegistryValueChangeEvent);
                _logger.Info("RA Notifications registry monitor initialized");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed initializing notifications scan monitor");
                raNotificationsStatusWatcher = null;
            }

            try
            {
                rwNotificationsStatusWatcher = InitRegWatcher(EPUI_SHOW_RW_NOTIFICATIONS, RwNotificationsStatusChangedWatcher_RegistryValueChangeEvent);
                _logger.Info("RW Notifications registry monitor initialized");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed initializing notifications scan monitor");
                rwNotificationsStatusWatcher = null;
            }

            try
            {
                connectionStatusWatcher = InitRegWatcher(EPUI_CONNECTION_STATUS, ConnectionStatusChangedWatcher_RegistryValueChangeEvent);
                _logger.Info("Connection status registry monitor initialized");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Failed initializing connections scan monitor");
                connectionStatusWatcher = null;
            }

            try
            {
                deadIconCleanerTimeoutWatcher = InitRegWatcher(CRTRAY_DEADICON_CLEANUP_THD_TIMEOUT, DeadIconCleanerTimeoutWatcher_RegistryValueChangeEvent);
                _logger.Info("Dead Icon Cleaner Timeout monitor initialized");
            }
            catch(Exception ex)
            {
                _logger.Error(ex, "Failed initializing dead icon timeout monitor");
                deadIconCleanerTimeoutWatcher = null;
            }

            // Initial snapshot of every cached value; from here on the watcher handlers keep each
            // one current.
            _showTrayIcon = IsShowTrayIcon();
            _logger.Debug("_showTrayIcon initialized to {0}", _showTrayIcon);

            // When the value is absent or not a number, the field's default interval stands.
            _crTrayDeadIconCleanerTimeout = GetRegKeyAsInt(CRTRAY_DEADICON_CLEANUP_THD_TIMEOUT, _crTrayDeadIconCleanerTimeout);
            _logger.Debug("_crTrayDeadIconCleanerTimeout initialized to {0}", _crTrayDeadIconCleanerTimeout);
            
            _showNotifications = IsShowNotificationsSet();
            _logger.Debug("_showNotifications initialized to {0}", _showNotifications);

            _connected = IsEndpointConnected();
            _logger.Debug("_connected initialized to {0}", _connected);

            _pathScanStatus = GetOnDemandPathScanStatus();
            _logger.Debug("_pathScanStatus initialized to {0}", _pathScanStatus);

            _uiNotificationValues[EPUI_SHOW_RW_NOTIFICATIONS] = IsRWNotificationSet();
            _logger.Debug("_uiNotificationValues[epui.rw_notifications] initialized to {0}", _uiNotificationValues[EPUI_SHOW_RW_NOTIFICATIONS]);

            _uiNotificationValues[EPUI_SHOW_RA_NOTIFICATIONS] = IsRANotificationSet();
            _logger.Debug("_uiNotificationValues[epui.ra_notifications] initialized to {0}", _uiNotificationValues[EPUI_SHOW_RA_NOTIFICATIONS]);

            _uiNotificationValues[EPUI_SHOW_PS_NOTIFICATIONS] = IsPSNotificationSet();
            _logger.Debug("_uiNotificationValues[epui.ps_notifications] initialized to {0}", _uiNotificationValues[EPUI_SHOW_PS_NOTIFICATIONS]);

            _uiNotificationValues[EPUI_SHOW_AI_NOTIFICATIONS] = IsAINotificationSet();
            _logger.Debug("_uiNotificationValues[epui.ai_notifications] initialized to {0}", _uiNotificationValues[EPUI_SHOW_AI_NOTIFICATIONS]);

            _uiNotificationValues[EPUI_SHOW_AV_NOTIFICATIONS] = IsAvNotificationSet();
            _logger.Debug("_uiNotificationValues[epui.av_notifications] initialized to {0}", _uiNotificationValues[EPUI_SHOW_AV_NOTIFICATIONS]);

            // Reads the same registry value as the AV entry above but requires it to equal 1. A
            // value of 2 therefore gives true above and false here.
            _OnDemandScanEnabled = IsAvAllNotificationSet();
            _logger.Debug("_OnDemandScanEnabled initialized to {0}", _OnDemandScanEnabled);
        }

        /// <summary>
        /// Unlike the constructor, a missing or non-numeric value here sets the interval to 0
        /// rather than back to 300000. The field is written before the event fires, so subscribers
        /// read the new timeout.
        /// </summary>
        private void DeadIconCleanerTimeoutWatcher_RegistryValueChangeEvent(object sender, RegistryValueChangeEventArgs e)
        {
            _crTrayDeadIconCleanerTimeout = GetRegKeyAsInt(CRTRAY_DEADICON_CLEANUP_THD_TIMEOUT, 0);
            OnDeadIconCleanerThreadTimeoutChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// A missing or non-numeric status counts as disconnected because GetRegKeyAsInt returns 0;
        /// any other number, including a negative one, means connected.
        /// </summary>
        private bool IsEndpointConnected()
        {
            return GetRegKeyAsInt(EPUI_CONNECTION_STATUS) != 0;
        }

        /// <summary>
        /// Refreshes the cache before raising OnConnectionStatusChanged, so a handler reading
        /// _connected sees the new state.
        /// </summary>
        private void ConnectionStatusChangedWatcher_RegistryValueChangeEvent(object sender, RegistryValueChangeEventArgs e)
        {
            _connected = IsEndpointConnected();
            _logger.Debug("_connected set to {0}", _connected);
            OnConnectionStatusChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// The RW, RA, PS and AI handlers only refresh their dictionary entry and log it; outside
        /// code sees the change only when it next calls the matching getter.
        /// </summary>
        private void RwNotificationsStatusChangedWatcher_RegistryValueChangeEvent(object sender, RegistryValueChangeEventArgs e)
        {
            _uiNotificationValues[EPUI_SHOW_RW_NOTIFICATIONS] = IsRWNotificationSet();
            _logger.Debug("_uiNotificationValues[epui.rw_notifications] set to {0}", _uiNotificationValues[EPUI_SHOW_RW_NOTIFICATIONS]);
        }

        private void RaNotificationsStatusChangedWatcher_RegistryValueChangeEvent(object sender, RegistryValueChangeEventArgs e)
        {
            _uiNotificationValues[EPUI_SHOW_RA_NOTIFICATIONS] = IsRANotificationSet();
            _logger.Debug("_uiNotificationValues[epui.ra_notifications] set to {0}", _uiNotificationValues[EPUI_SHOW_RA_NOTIFICATIONS]);
        }

        private void PsNotificationsStatusChangedWatcher_RegistryValueChangeEvent(object sender, RegistryValueChangeEventArgs e)
        {
            _uiNotificationValues[EPUI_SHOW_PS_NOTIFICATIONS] = IsPSNotificationSet();
            _logger.Debug("_uiNotificationValues[epui.ps_notifications] set to {0}", _uiNotificationValues[EPUI_SHOW_PS_NOTIFICATIONS]);
        }

        private void AiNotificationsStatusChangedWatcher_RegistryValueChangeEvent(object sender, RegistryValueChangeEventArgs e)
        {
            _uiNotificationValues[EPUI_SHOW_AI_NOTIFICATIONS] = IsAINotificationSet();
            _logger.Debug("_uiNotificationValues[epui.ai_notifications] set to {0}", _uiNotificationValues[EPUI_SHOW_AI_NOTIFICATIONS]);
        }

        /// <summary>
        /// Refreshes both the AV flag and _OnDemandScanEnabled, because both derive from
        /// epui.av_notifications. A value of 2 leaves the flag true and _OnDemandScanEnabled false.
        /// </summary>
        private void AvNotificationsStatusChangedWatcher_RegistryValueChangeEvent(object sender, RegistryValueChangeEventArgs e)
        {
            _uiNotificationValues[EPUI_SHOW_AV_NOTIFICATIONS] = IsAvNotificationSet();
            _logger.Debug("_uiNotificationValues[epui.av_notifications] set to {0}", _uiNotificationValues[EPUI_SHOW_AV_NOTIFICATIONS]);

            _OnDemandScanEnabled = IsAvAllNotificationSet();
            _logger.Debug("_OnDemandScanEnabled set to {0}", _OnDemandScanEnabled);
        }

        /// <summary>
        /// Creates the watcher, attaches the handler before calling Start so the handler is in
        /// place for the first change reported, and returns it. If creation returned null, the
        /// subscription throws a NullReferenceException, which the constructor's try block catches.
        /// </summary>
        private RegistryValueWatcher InitRegWatcher(string regEntryName, EventHandler<RegistryValueChangeEventArgs> eventHandler)
        {
            var watcher = CreateRegistryValueWatcher(regEntryName);
            watcher.RegistryValueChangeEvent += eventHandler;
            watcher.Start();
            return watcher;
        }

        /// <summary>
        /// Releases every watcher field set in the constructor; fields left null by a failed setup
        /// are skipped by DisposeRegWatcher.
        /// </summary>
        public void Dispose()
        {
            _logger.Info("Disposing NotificationRegistry");
            DisposeRegWatcher(isShowTrayIconWatcher);
            DisposeRegWatcher(pathScanStatusWatcher);
            DisposeRegWatcher(notificationsStatusWatcher);

            DisposeRegWatcher(avNotificationsStatusWatcher);
            DisposeRegWatcher(aiNotificationsStatusWatcher);
            DisposeRegWatcher(psNotificationsStatusWatcher);
            DisposeRegWatcher(rwNotificationsStatusWatcher);
            DisposeRegWatcher(raNotificationsStatusWatcher);
            DisposeRegWatcher(connectionStatusWatcher);
            DisposeRegWatcher(deadIconCleanerTimeoutWatcher);
        }

        /// <summary>
        /// Stops the watcher before disposing it; a null argument is ignored.
        /// </summary>
        private void DisposeRegWatcher(RegistryValueWatcher watcherObject)
        {
            if (watcherObject != null)
            {
                watcherObject.Stop();
                watcherObject.Dispose();
            }
        }
        
        /// <summary>
        /// Follows the same order as the other handlers: refresh the cached field first, then raise
        /// the public event.
        /// </summary>
        private void IsShowTrayIconWatcher_RegistryValueChangeEvent(object sender, RegistryValueChangeEventArgs e)
        {
            _showTrayIcon = IsShowTrayIcon();
            OnIsShowTrayIconChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Replaces the cached status with the fresh registry string before raising
        /// OnPathScanStatusChanged, so a call to IsOnDemandPathScanRunning() with no argument
        /// reflects the change.
        /// </summary>
        private void PathScanStatusChangedWatcher_RegistryValueChangeEvent(object sender, RegistryValueChangeEventArgs e)
        {
            _pathScanStatus = GetOnDemandPathScanStatus();
            OnPathScanStatusChanged?.Invoke(sender, e);
        }

        private void NotificationsStatusChangedWatcher_RegistryValueChangeEvent(object sender, RegistryValueChangeEventArgs e)
        {
            _showNotifications = IsShowNotificationsSet();
            OnIsShowNotificationsChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// The checks run in a fixed order: not running wins over everything, then first-time
        /// running, then the running-state code. Each missing value reads as 0, so an empty key
        /// yields NotRunning. For example, is_running 1, first_time_running 0 and running_state 5
        /// give Enabled, while running_state 7 gives Error.
        /// </summary>
        public AvState GetAvStatus()
        {
            int avRunningState   = GetRegKeyAsInt(AV_RUNNING_STATE, 0);
            int avFirstTimeState = GetRegKeyAsInt(AV_FIRST_TIME_RUNNING, 0);
            int avIsRunning      = GetRegKeyAsInt(AV_IS_RUNNING, 0);

            if (avIsRunning == 0)
            {
                return AvState.NotRunning;  // = 2
            }
            // av is in installation mode when first time running is one
            else if (avFirstTimeState == 1)
            {
                return AvState.Installing;  // = 1
            }
            else
            {
                // Codes 3, 5 and 6 all map to Enabled. Code 4, any code above 6 and any negative
                // code fall through to Error.
                switch (avRunningState)
                {
                    case 0:     // value 0 = not installed
                        return AvState.NotInstalled;    // = 0
                    case 1:     // value 1 = disabled
                        return AvState.Disabled;        // = 3
                    case 2:     // value 2 = detect only
                        return AvState.DetectionOnly;   // = 4
                    case 3:     // value 3 = enabled
                    case 5:     // value 5 = performing, which is like enabled
                    case 6:     // value 6 = detection, which is like enabled
                        return AvState.Enabled;
                    default:
                        return AvState.Error;           // = 6
                }
            }
        }

        /// <summary>
        /// Only exactly 1 disables the button action; a missing value, 0 or any other number reads
        /// as enabled.
        /// </summary>
        public bool IsButtonActionEnable()
        {
            return GetRegKeyAsInt(EPUI_DISABLE_BUTTON_ACTION, 0) == 1 ? false : true;
        }

        /// <summary>
        /// These checks read the registry on each call. Missing or non-numeric values read as 0 and
        /// so return false, and any non-zero number returns true.
        /// </summary>
        public bool IsAvRunning()
        {
            return GetRegKeyAsInt(AV_IS_RUNNING, 0) == 0 ? false : true;
        }

        public bool IsOnDemandRunning()
        {
            return GetRegKeyAsInt(AV_ON_DEMAND_RUNNING, 0) == 0 ? false : true;
        }

        public bool IsFirstTimeRunning()
        {
            return GetRegKeyAsInt(AV_FIRST_TIME_RUNNING, 0) == 0 ? false : true;
        }

        public bool IsFullScanRunning()
        {
            return GetRegKeyAsInt(AV_ON_DEMAND_FULL_SCAN_RUNNING, 0) == 0 ? false : true;
        }

        public bool IsQuickScanRunning()
        {
            return GetRegKeyAsInt(AV_ON_DEMAND_QUICK_SCAN_RUNNING, 0) == 0 ? false : true;
        }

        /// <summary>
        /// A null argument means the cached _pathScanStatus is tested; otherwise the given string
        /// is tested. The match ignores case by lowercasing first, so "Scanning 40%" and "SCANNING"
        /// are true, while "idle" and "" are false.
        /// </summary>
        public bool IsOnDemandPathScanRunning(string stringValue = null)
        {
            var checkValue = (stringValue != null) ? stringValue : _pathScanStatus;
            return checkValue.ToLower().StartsWith("scanning") ? true : false;
        }

        /// <summary>
        /// This reads the registry directly and does not update _pathScanStatus. Only the constructor
        /// and the watcher handler refresh the cache.
        /// </summary>
        public string GetOnDemandPathScanStatus()
        {
            return GetRegKey(AV_ON_DEMAND_PATH_SCAN_STATUS);
        }

        /// <summary>
        /// These getters return the cached flags from _uiNotificationValues without touching the
        /// registry.
        /// </summary>
        public bool GetIsAvNotificationSet()
        {
            return _uiNotificationValues[EPUI_SHOW_AV_NOTIFICATIONS];
        }

        public bool GetIsAiNotificationSet()
        {
            return _uiNotificationValues[EPUI_SHOW_AI_NOTIFICATIONS];
        }

        public bool GetIsRwNotificationSet()
        {
            return _uiNotificationValues[EPUI_SHOW_RW_NOTIFICATIONS];
        }

        public bool GetIsRaNotificationSet()
        {
            return _uiNotificationValues[EPUI_SHOW_RA_NOTIFICATIONS];
        }

        public bool GetIsPsNotificationSet()
        {
            return _uiNotificationValues[EPUI_SHOW_PS_NOTIFICATIONS];
        }

        /// <summary>
        /// Treats the value as seconds since the Unix epoch in UTC, converts it to local time and
        /// formats it with the current culture's default DateTime pattern. Zero, negative, missing
        /// or non-numeric values return an empty string. For example, 86400 is 1970-01-02 00:00 UTC
        /// before the local conversion.
        /// </summary>
        public string GetLastUpdate()
        {
            int lastUpdate = GetRegKeyAsInt(AV_LAST_UPDATE_TIME, 0);
            if (lastUpdate > 0)
            {
                var updateTime = UnixTimeToDateTime(lastUpdate);
                updateTime = updateTime.ToLocalTime();
                var s = updateTime.ToString();
                _logger.Info("Last AV Update Time: {0}", s);
                return s;
            }
            else
            {
                _logger.Info("Could not extract Last AV Update Time");
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the registry on every access rather than caching; a missing or empty value falls
        /// back to DEFAULT_TRAY_TITLE.
        /// </summary>
        public string GetTitle
        {
            get
            {
                var title = GetRegKey(CR_AM_DISPLAY_TRAY_TITLE);
                if (string.IsNullOrEmpty(title))
                {
                    _logger.Debug("No customized Tray Title was found, setting to default title '{0}'", DEFAULT_TRAY_TITLE);
                    title = DEFAULT_TRAY_TITLE;
                }
                else
                {
                    _logger.Debug("Customized Tray Title was detected: '{0}'", title);
                }
                return title;
            }
        }

        /// <summary>
        /// Builds "version (signatures)", and either part may be missing. For example, update
        /// version "1234" with signatures "500" gives "1234 (500)". Signatures alone give " (500)"
        /// with a leading space, and neither part gives an empty string.
        /// </summary>
        public string GetSignatureDbVersion()
        {
            string sigDbVerStr = string.Empty;
            string updateVer = GetRegKey(AV_UPDATE_VERSION);
            if (!string.IsNullOrEmpty(updateVer))
            {
                sigDbVerStr += updateVer;
            }
            string signatures = GetRegKey(AV_NUMBER_OF_SIGNATURES);
            if (!string.IsNullOrEmpty(signatures))
            {
                sigDbVerStr += string.Format(" ({0})", signatures);
            }
            _logger.Info("Detected Signature Db Version: {0}", sigDbVerStr);
            return sigDbVerStr;
        }

        /// <summary>
        /// Only the major part is required; the minor part is joined even when empty. Major "4"
        /// with minor "12" gives "4.12", major "4" with no minor gives "4.", and no major gives an
        /// empty string plus an error log entry.
        /// </summary>
        public string GetVersion()
        {
            var major = GetRegKey(AV_VERSION_MAJOR);
            var minor = GetRegKey(AV_VERSION_MINOR);

            if (!string.IsNullOrEmpty(major))
            {
                var version = string.Format("{0}.{1}", major, minor);
                _logger.Info("Detected Version from registry: {0}", version);
                return version;
            }

            _logger.Error("Version could not be detected");
            return string.Empty;
        }

        /// <summary>
        /// Reports the version of the assembly that contains this class, which differs from the
        /// registry-held SDK version returned by GetVersion. On failure it returns an empty string.
        /// </summary>
        public string GetFileVersion()
        {
            string version = string.Empty;

            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                Version ver = assembly.GetName().Version;
                version = ver.ToString();
            }
            catch (Exception)
            {
                _logger.Error("Assembly Version could not be detected");
            }

            return version;
        }

        /// <summary>
        /// Uses the same conversion as GetLastUpdate: a positive count of seconds since the Unix
        /// epoch becomes local-time text, and anything else becomes an empty string.
        /// </summary>
        public string GetLastFullScanTime()
        {
            int lastFullScan = GetRegKeyAsInt(AV_ON_DEMAND_LAST_FULL_SCAN, 0);
            if (lastFullScan > 0)
            {
                var fullScanTime = UnixTimeToDateTime(lastFullScan);
                fullScanTime = fullScanTime.ToLocalTime();
                var s = fullScanTime.ToString();
                _logger.Info("Last AV Full Scan Time: {0}", s);
                return s;
            }
            else
            {
                _logger.Info("Could not extract Last Full Scan Time");
                return string.Empty;
            }
        }

        /// <summary>
        /// Mirrors GetLastFullScanTime for the quick-scan timestamp value.
        /// </summary>
        public string GetLastQuickScanTime()
        {
            int lastQuickScan = GetRegKeyAsInt(AV_ON_DEMAND_LAST_QUICK_SCAN, 0);
            if (lastQuickScan > 0)
            {
                var quickTime = UnixTimeToDateTime(lastQuickScan);
                quickTime = quickTime.ToLocalTime();
                var s = quickTime.ToString();
                _logger.Info("Last AV Quick Scan Time: {0}", s);
                return s;
            }
            else
            {
                _logger.Info("Could not extract Last Quick Scan Time");
                return string.Empty;
            }
        }

        /// <summary>
        /// These read the registry directly on each call, unlike the cached _showTrayIcon and
        /// _showNotifications fields. A missing value or 0 gives false, and any other number gives
        /// true.
        /// </summary>
        public bool IsShowTrayIcon()
        {
            return GetRegKeyAsInt(EPUI_SHOW_TRAY_ICON) == 0 ? false : true;
        }

        public bool IsShowNotificationsSet()
        {
            return GetRegKeyAsInt(EPUI_SHOW_NOTIFICATIONS) == 0 ? false : true;
        }

        /// <summary>
        /// The persistent-popup and isolation-no-close flags have no watcher, so each result is
        /// only as fresh as the call that produced it.
        /// </summary>
        public bool IsPopupPersistent()
        {
            return GetRegKeyAsInt(EPUI_PERSISTENT_POPUP) == 0 ? false : true;
        }

        public bool IsIsolationNoClose()
        {
            return GetRegKeyAsInt(EPUI_ISOLATION_NO_CLOSE) == 0 ? false : true;
        }
        
        /// <summary>
        /// Tests the Isolation value as text. Any non-empty content means isolated, while a missing
        /// value or unreadable key makes GetRegKey return an empty string and so false. A stored 0
        /// still gives true, because its text "0" is non-empty.
        /// </summary>
        public bool IsMachineIsolated()
        {
            return GetRegKey(ISOLATION_RULE_REG).Length == 0 ? false : true;
        }
        
        public bool IsAvNotificationSet()
        {
            return GetRegKeyAsInt(EPUI_SHOW_AV_NOTIFICATIONS) == 0 ? false : true;
        }
        
        /// <summary>
        /// Stricter than IsAvNotificationSet because only exactly 1 counts, so 2 or -1 give false
        /// here but true there.
        /// </summary>
        public bool IsAvAllNotificationSet()
        {
            return GetRegKeyAsInt(EPUI_SHOW_AV_NOTIFICATIONS) == 1 ? true : false;
        }

        public bool IsPSNotificationSet()
        {
            return GetRegKeyAsInt(EPUI_SHOW_PS_NOTIFICATIONS) == 0 ? false : true;
        }

        public bool IsRWNotificationSet()
        {
            return GetRegKeyAsInt(EPUI_SHOW_RW_NOTIFICATIONS) == 0 ? false : true;
        }

        public bool IsRANotificationSet()
        {
            return GetRegKeyAsInt(EPUI_SHOW_RA_NOTIFICATIONS) == 0 ? false : true;
        }

        public bool IsAINotificationSet()
        {
            return GetRegKeyAsInt(EPUI_SHOW_AI_NOTIFICATIONS) == 0 ? false : true;
        }

        /// <summary>
        /// Returns the watcher without the handler subscription and Start call that InitRegWatcher
        /// adds. The caller must attach a handler, start the watcher and dispose it, and must also
        /// allow for a null result.
        /// </summary>
        public RegistryValueWatcher CreateIsShowTrayIconWatcher()
        {
            return CreateRegistryValueWatcher(EPUI_SHOW_TRAY_ICON);
        }

        /// <summary>
        /// Only the two listed exception types become a null return with a log entry; any other
        /// exception from the RegistryValueWatcher constructor reaches the caller.
        /// </summary>
        public RegistryValueWatcher CreateRegistryValueWatcher(string valueName)
        {
            _logger.Info("Attempting to create Registry Value Watcher for value '{0}'", valueName);
            try
            {
                return new RegistryValueWatcher(Registry.LocalMachine, CR_REG_KEY, valueName);
            }
            /* thrown if ValueName is not a value which exists under Path */
            catch (ArgumentException ae)
            {
                _logger.Error(ae, "Missing key monitor");
                return null;
            }
            catch (System.Security.SecurityException se)
            {
                _logger.Error(se, "Current user does not have permission to access the key to monitor");
                return null;
            }
        }

        /// <summary>
        /// Collects values whose names start with "epui.res." into a dictionary keyed by the rest
        /// of the name, e.g. "epui.res.title" becomes "title". Values that convert to null or an
        /// empty string are skipped. On any exception, including a missing subkey, the result is
        /// null, so callers must check for null as well as an empty map.
        /// </summary>
        public Dictionary<string, string> GetUiResources()
        {
            _logger.Info("Creating UI Resources map...");
            var uiResources = new Dictionary<string, string>();
            var resKeyPrefix = EPUI_RESOURCE_PREFIX + ".";
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(CR_REG_KEY))
                {
                    // 1. need to get the list of all UI Resources keys
                    foreach (var resKey in key.GetValueNames())
                    {
                        // 2. iterate only UI Resources keys - they have to start with 'epui.res.'
                        if (resKey.StartsWith(resKeyPrefix))
                        {
                            // 3. get value for the UI Resource key
                            var val = Convert.ToString(key.GetValue(resKey));

                            if (!string.IsNullOrEmpty(val))
                            {
                                // Right now, we need also remove prefix 'epui.res.' - for cleaner key name
                                // 4. add new <key,value> into the Dictionary
                                var k = resKey.Substring(resKeyPrefix.Length);
                                // Value names under one key are distinct, so after stripping the
                                // shared prefix each dictionary key is written once.
                                uiResources[k] = val;
                                _logger.Info("Key-Value pair (name, resource) = ({0}, {1}) was added", k, val);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception during creation of UI Resources map");
                uiResources = null;
            }

            _logger.Info("UI Resources map was successfully created");
            return uiResources;
        }

        /// <summary>
        /// Opens the subkey afresh on every call and returns the value's ToString text, so a DWORD
        /// comes back as decimal text, e.g. 300000 as "300000". A missing subkey, a missing value
        /// and any exception all return an empty string, so callers cannot tell these cases apart.
        /// </summary>
        public string GetRegKey(string name)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(CR_REG_KEY))
                {
                    var regKeyValue = key?.GetValue(name);
                    if (regKeyValue != null)
                    {
                        var val = regKeyValue.ToString();
                        _logger.Debug("Extracted (registry key, value) = ({0}, {1})", name, val);
                        return val;
                    }
                }
                _logger.Debug("Registry key '{0}' does not exist, or non initialized", name);
                return string.Empty;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Exception during attempt to extract Registry key {0}", name);
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds on GetRegKey, returning def for an empty string, for text that is not an
        /// optionally signed integer, and for a number outside the Int32 range. For example, "42"
        /// gives 42, "abc" gives def through FormatException, and "3000000000" gives def through
        /// OverflowException.
        /// </summary>
        public int GetRegKeyAsInt(string name, int def = 0)
        {
            try
            {
                var value = GetRegKey(name);
                // Comparing with string.Empty is enough here because GetRegKey never returns null.
                if (string.Empty == value)
                {
                    _logger.Debug("Registry key {0} does not exist, therefore cannot be converted into number", name);
                    return def;
                }
                return Convert.ToInt32(value);
            }
            catch (FormatException fe)
            {
                // The value parameter does not consist of an optional sign followed by a sequence of digits.
                _logger.Error(fe, "Format Exception during attempt to extract Registry key {0}", name);
                return def;
            }
            catch (OverflowException oe)
            {
                _logger.Error(oe, "Overflow Exception during attempt to extract Registry key {0}", name);
                return def;
            }
        }

        /// <summary>
        /// Adds the seconds to 1970-01-01 UTC, so the result has DateTimeKind.Utc and the callers'
        /// ToLocalTime shifts it to the machine's time zone. For example, 3600 gives 01:00 UTC on 1
        /// January 1970.
        /// </summary>
        private DateTime UnixTimeToDateTime(long unixTime)
        {
            return UNIX_EPOCH.AddSeconds(unixTime);
        }
    }
}
