/*
 * Runs a Windows Forms tray application that takes notifications from a native consumer library
 * through callbacks, queues them, and shows them as balloon tips or message boxes on the UI
 * thread. The constructor calls Initialize, which creates a named manual-reset stop event, creates
 * and starts the native consumer, builds the tray icon and wires registry-driven events. It then
 * starts a notifier thread and a dead-icon cleaner thread, and both poll the stop event. Notify is
 * the only place that enqueues messages, and every tray change made from a worker thread is posted
 * through the SynchronizationContext captured in Initialize. Tray menu actions signal other
 * processes by setting existing named events, and setting the stop event from anywhere ends the
 * loops and exits the application.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using NLog;
using uiIPC;

namespace GalneTia
{
    /// <summary>
    /// Application context whose message loop keeps the tray icon alive; all setup happens in the
    /// constructor through Initialize, and teardown happens in Dispose.
    /// </summary>
    public class NotificationContext : ApplicationContext
    {
        /// <summary>
        /// One static logger named after the full type name, shared by every instance and thread.
        /// </summary>
        private static Logger _logger = LogManager.GetLogger(typeof(NotificationContext).FullName);

        /// <summary>
        /// Maps scan results to notification kinds; ScanResultTypeToNotificationType returns None
        /// for any result not listed, and both the unknown-malware and in-archive results map to
        /// UnknownMalware.
        /// </summary>
        private static readonly Dictionary<ScanResultType, NotificationType> _scanResultToNotif =
            new Dictionary<ScanResultType, NotificationType>
            {
                { ScanResultType.AV_IGNORED, NotificationType.None },
                { ScanResultType.AV_MALWARE_KNOWN, NotificationType.KnownMalware },
                { ScanResultType.AV_MALWARE_UNKNOWN, NotificationType.UnknownMalware },
                { ScanResultType.AV_MALWARE_IN_ARCHIVE, NotificationType.UnknownMalware }
            };

        /// <summary>
        /// Maps each exploit kind to the string resource key that holds its display text.
        /// </summary>
        private static readonly Dictionary<ExploitType, string> _exploitTypeToResourceKey =
            new Dictionary<ExploitType, string>
            {
                { ExploitType.EXPORT_ADDRESS_FILTERING, "ExploitExportAddress" },
                { ExploitType.IMPORT_ADDRESS_FILTERING, "ExploitImportAddress" },
                { ExploitType.STACK_PIVOT, "ExploitStackIntegrity" },
                { ExploitType.MEM_PROTECT, "ExploitAPIInvocation" },
                { ExploitType.EXEC_FLOW, "ExploitSimulateExecution" },
                { ExploitType.CODE_CAVE, "ExploitDynamicCodeGeneration" },
                { ExploitType.CHILD_PROCESS, "ExploitChildProcessCreation" },
                { ExploitType.ASLR, "ExploitBinaryLoading" },
                { ExploitType.SYSCALL, "ExploitSystemCall" },
                { ExploitType.HEAPSPRAY, "ExploitHeapSpray" }
            };

        /// <summary>
        /// Maps AV states to resource keys for GetAvStatusString; a state not listed here yields an
        /// empty status string instead of a lookup failure.
        /// </summary>
        private static readonly Dictionary<NotificationRegistry.AvState, string> _avStateToResourceKey =
            new Dictionary<NotificationRegistry.AvState, string>
            {
                { NotificationRegistry.AvState.Installing, "FirstTimeUpdateState1" },
                { NotificationRegistry.AvState.NotInstalled, "AVstate0" },
                { NotificationRegistry.AvState.Disabled, "AVstate1" },
                { NotificationRegistry.AvState.DetectionOnly, "AVstate2" },
                { NotificationRegistry.AvState.Enabled, "AVstate3" },
                { NotificationRegistry.AvState.Error, "Error" }
            };

        /// <summary>
        /// Thread-safe queue: Notify fills it from callback, registry and UI threads, the notifier
        /// thread drains it, and it is emptied when policy disables notifications.
        /// </summary>
        private ConcurrentQueue<MessageBoxArgs> _notificationQueue =
            new ConcurrentQueue<MessageBoxArgs>();
        /// <summary>
        /// The Cdecl attribute must match how the native library calls back, or the stack is left
        /// unbalanced after each call.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void MinionHostNotificationCallback(String title, String text, int notificationType);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        public delegate void NotificationConsumerLogCallback(String msg);

        /// <summary>
        /// Kept in fields so the delegates stay reachable for as long as native code holds their
        /// function pointers; a delegate reclaimed by the garbage collector would leave the native
        /// side calling into freed memory.
        /// </summary>
        public MinionHostNotificationCallback _minionHostCallback;
        public NotificationConsumerLogCallback _consumerLogCallback;

        /// <summary>
        /// Opaque handle from CreateNotificationConsumer; zero means no consumer exists, and
        /// Dispose releases it only when nonzero.
        /// </summary>
        private IntPtr _notificationConsumerContext { get; set; }
        private Thread _stopEventWaitThread { get; set; }
        private Thread _notifierThread { get; set; }
        private Thread _deadIconCleanerThread { get; set; }
        private NotifyIcon _trayIcon { get; set; }
        private NotificationRegistry _notificationRegistry { get; set; }
        /// <summary>
        /// Balloon tip display time; the notifier thread also sleeps this plus 500 ms after each
        /// notification, so queued notifications appear at most one every 10.5 seconds.
        /// </summary>
        private int TIP_TIMEOUT_IN_MILLIS { get; } = 10000;

        /// <summary>
        /// Read once in Initialize; when true, queued notifications appear as message boxes instead
        /// of balloon tips, so a later registry change does not switch modes.
        /// </summary>
        private bool _isPopupPersistent;
        /// <summary>
        /// Read once in Initialize; when true, a registry watcher keeps an undismissable isolation
        /// message box in step with the machine's isolation state.
        /// </summary>
        private bool _isIsolationNoClose;
        /// <summary>
        /// Global kernel namespace event shared across sessions; setting it from any process with
        /// access stops this application.
        /// </summary>
        private const string K_CrEpUIExitSignal = "Global\\CrEpUI-ExitSignal";
        /// <summary>
        /// Named events created by another process; this code only opens them with Modify rights
        /// and sets them to request a scan or a stop.
        /// </summary>
        private const string QUICKSCAN_EVENT_NAME = "Global\\Q012322797115795555125216774921175922269170481172427897616759";
        private const string FULLSCAN_EVENT_NAME = "Global\\F449285989592194274913292603043841856517619665491258027484738";
        private const string STOPSCAN_EVENT_NAME = "Global\\S300843823894708074621360348894237684159898595022903417875258";
        /// <summary>
        /// Event that requests a signature database update from its owning process.
        /// </summary>
        private const string EWH_NAME = "Global\\CSAVUPDATE";
        /// <summary>
        /// Combined with the common application data folder to find an optional custom tray icon.
        /// </summary>
        private const string apv2Path = @"\apv2";
        private const string iconFilename = @"\GalneTia.ico";

        /// <summary>
        /// Manual-reset, so once set it stays signaled and every polling loop and the waiting
        /// thread all see it.
        /// </summary>
        private EventWaitHandle stopEvent { get; set; }

        /// <summary>
        /// Returns zero when the process has no console attached.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("kernel32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool FreeConsole();

        /// <summary>
        /// Native consumer lifecycle used here: create with a log callback, register the
        /// notification callback, start, and finally release in Dispose.
        /// </summary>
        [DllImport("EndpointUICommunicator.dll", CallingConvention=CallingConvention.Cdecl)]
        public static extern IntPtr CreateNotificationConsumer(NotificationConsumerLogCallback logCallback);

        [DllImport("EndpointUICommunicator.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void RegisterNotificationCallback(IntPtr context, MinionHostNotificationCallback callback);

        [DllImport("EndpointUICommunicator.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void StartNotificationConsumer(IntPtr context);

        [DllImport("EndpointUICommunicator.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ReleaseNotificationConsumer(IntPtr context);

        private RegistryValueWatcher _isolationWatcher;
        private CustomMessageBox _isolationMessageBox;
        /// <summary>
        /// UI thread context; every tray icon or form change made from a worker thread is posted
        /// through it.
        /// </summary>
        private SynchronizationContext _uiContext;
        private StringResourceResolver _resources;

        /// <summary>
        /// The ApplicationExit handler is attached before Initialize runs, so an exit requested
        /// during or after a failed start still hides the icon and sets the stop event.
        /// </summary>
        public NotificationContext()
        {
            Application.ApplicationExit += new EventHandler(this.OnApplicationExit);

            if(Initialize())
            {
                UpdateTrayTooltip();
                _logger.Info("Welcome CrAmTry version: {0}", _notificationRegistry.GetFileVersion());
            }
            else
            {
                _logger.Error("Cannot start GalneTia");
                // Initialize has already set the stop event on its failure paths, so the stop-wait
                // thread also requests exit.
                Application.Exit();
            }
        }

        /// <summary>
        /// Prefers a custom icon at CommonApplicationData\apv2\GalneTia.ico, for example under
        /// C:\ProgramData. If that file is missing or cannot be loaded as an icon, it falls back to
        /// the icon file next to the executable.
        /// </summary>
        private void LoadIcon()
        {
            string apMetadataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + apv2Path + iconFilename;
            Icon icon = null;
            if (File.Exists(apMetadataPath))
            {
                try
                {
                    icon = new Icon(apMetadataPath);
                    _logger.Info("Valid Customized tray icon file was detected under {0}", apMetadataPath);
                }
                catch (Exception e)
                {
                    // Cleared so that the fallback below loads the default icon.
                    icon = null;
                    _logger.Error(e, "Invalid Customized tray icon file was detected under {0}", apMetadataPath);
                }
            }
            else
            {
                _logger.Info("No customized tray icon file was detected under {0}", apMetadataPath);
            }

            if (icon == null)
            {
                _logger.Info("Setting the default Lanviro tray icon");
                icon = new Icon(Path.GetDirectoryName(Application.ExecutablePath) + iconFilename);
            }
            // Created visible; the notifier thread later sets visibility from the registry's
            // show-tray-icon value.
            _trayIcon = new NotifyIcon
            {
                BalloonTipIcon = ToolTipIcon.Info,
                BalloonTipText = String.Empty,
                BalloonTipTitle = String.Empty,
                Icon = icon,
                ContextMenuStrip = new NotificationMenuStrip(),
                Visible = true
            };
        }

        /// <summary>
        /// Runs on its own thread while the registry timeout is at least 100 ms. Each pass checks
        /// the stop event without blocking, refreshes the notification area if the icon is shown,
        /// then sleeps for the timeout. The timeout is reread every pass, so a value of 5000 gives
        /// a refresh about every 5 seconds, and a later value below 100 ends the loop after the
        /// current sleep.
        /// </summary>
        private void CleanUpDeadIcons()
        {
            while(_notificationRegistry._crTrayDeadIconCleanerTimeout >= 100 )
            {
                var wait = stopEvent?.WaitOne(0);
                if (wait.Value)
                {
                    break;
                }

                if (_notificationRegistry._showTrayIcon)
                {
                    NotificationAreaRefresh.RefreshTrayArea();
                }
                Thread.Sleep(_notificationRegistry._crTrayDeadIconCleanerTimeout);
            }
        }

        /// <summary>
        /// Returns false, after setting the stop event, when the native consumer cannot be created;
        /// otherwise it wires everything and starts both background threads.
        /// </summary>
        private bool Initialize()
        {
            _logger.Info("Initializing...");

            // Detaches any console the process inherited so no console window stays tied to the
            // tray process.
            if (GetConsoleWindow() != IntPtr.Zero)
            {
                _logger.Info("Freeing previously allocated Console Window");
                FreeConsole();
            }

            bool createdNew;
            // Grants Everyone full control so processes running under other accounts can open and
            // set the exit event.
            SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(everyone, EventWaitHandleRights.FullControl, AccessControlType.Allow);
            EventWaitHandleSecurity ews = new EventWaitHandleSecurity();
            ews.AddAccessRule(rule);

            // If another process already created this event, the existing one is opened, and if it
            // is already signaled the stop-wait thread exits the application at once.
            stopEvent = new EventWaitHandle(
                false,
                EventResetMode.ManualReset,
                K_CrEpUIExitSignal,
                out createdNew,
                ews);

            // Shared shutdown path: Stop, OnApplicationExit, a notifier failure or another process
            // sets the event, and this thread then asks the application to exit.
            _stopEventWaitThread = new Thread(() =>
            {
                stopEvent?.WaitOne();
                Application.Exit();
            });
            _stopEventWaitThread.Start();

            // The registry is created first because the resource resolver reads through it.
            _notificationRegistry = new NotificationRegistry();
            _resources = new StringResourceResolver(_notificationRegistry);
            _isPopupPersistent = _notificationRegistry.IsPopupPersistent();
            _isIsolationNoClose = _notificationRegistry.IsIsolationNoClose();
            
            _consumerLogCallback = new NotificationConsumerLogCallback(OnNotificationConsumerLog);
            _minionHostCallback = new MinionHostNotificationCallback(OnMinionHostNotification);
            // A missing native library or entry point surfaces here as an exception rather than a
            // zero handle.
            try
            {
                _notificationConsumerContext = CreateNotificationConsumer(_consumerLogCallback);
            }
            catch (Exception e)
            {
                _logger.Error("Caught exception trying to initialize _notificationConsumerContext: {0}", e.StackTrace); 
                _logger.Debug("_notificationConsumerContext call result: {0}", Marshal.GetLastWin32Error()); 
                stopEvent.Set(); // To stop spinning up the tray
                return false;
            }

            if (_notificationConsumerContext == IntPtr.Zero)
            {
                _logger.Error("_notificationConsumerContext is null. Exit app !");
                stopEvent.Set(); // To stop spinning up the tray
                return false;
            }

            // Registration comes before start, so the callback is in place when the consumer
            // begins delivering notifications.
            RegisterNotificationCallback(_notificationConsumerContext, _minionHostCallback);
            StartNotificationConsumer(_notificationConsumerContext);

            LoadIcon();

            // Captured after LoadIcon because creating the menu strip, a Windows Forms control,
            // installs the Windows Forms synchronization context on this thread when none is
            // present.
            _uiContext = SynchronizationContext.Current;

            if(_isIsolationNoClose)
            {
                _isolationWatcher = _notificationRegistry.CreateRegistryValueWatcher(_notificationRegistry.ISOLATION_RULE_REG);
                _isolationWatcher.RegistryValueChangeEvent += IsolationValueChanged;
                _isolationWatcher.Start();
                // Applies the current isolation state at once instead of waiting for the first
                // registry change.
                HandleIsolationEvent();
            }

            // The tooltip is rebuilt on every mouse move so the AV status it shows is current when
            // the user hovers.
            _trayIcon.MouseMove += new MouseEventHandler(this.TrayIcon_MouseMove);
            _trayIcon.ContextMenuStrip.Opening += new System.ComponentModel.CancelEventHandler(this.ContextMenuStrip_Opening);

            (_trayIcon.ContextMenuStrip as NotificationMenuStrip).OnMenuUpdate += new EventHandler(this.UpdateMenuItem_Click);
            (_trayIcon.ContextMenuStrip as NotificationMenuStrip).OnQuickScan += new EventHandler(this.QuickScanMenuItem_Click);
            (_trayIcon.ContextMenuStrip as NotificationMenuStrip).OnFullScan += new EventHandler(this.FullScanMenuItem_Click);
            (_trayIcon.ContextMenuStrip as NotificationMenuStrip).OnStopScan += new EventHandler(this.StopScanMenuItem_Click);

            // Handlers that touch the tray post to _uiContext; the others only call Notify, which
            // enqueues.
            _notificationRegistry.OnIsShowTrayIconChanged += NotificationRegistry_OnIsShowTrayIconChanged;
            _notificationRegistry.OnPathScanStatusChanged += NotificationRegistry_OnPathScanStatusChanged;
            _notificationRegistry.OnIsShowNotificationsChanged += NotificationRegistry_OnIsShowNotificationsChanged;
            _notificationRegistry.OnConnectionStatusChanged += NotificationRegistry_OnIsConnectionStatusChanged;
            _notificationRegistry.OnDeadIconCleanerThreadTimeoutChanged += NotificationRegistry_OnDeadIconCleanerThreadTimeoutChanged;

            _logger.Info("Starting dead tray icon cleaner thread");
            _deadIconCleanerThread = new Thread(() =>
            {
                CleanUpDeadIcons();
            });
            _deadIconCleanerThread.Start();

            _logger.Info("Starting notification queue thread");
            // Notifier loop: every pass checks the stop event, drains the queue one notification
            // at a time, restores tray visibility from policy, then waits 5 seconds.
            _notifierThread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var wait = stopEvent?.WaitOne(0);
                        if(wait.Value)
                        {
                            break;
                        }

                        while (true)
                        {
                            MessageBoxArgs args;
                            var deqOk = _notificationQueue.TryDequeue(out args);
                            if (!deqOk)
                            { break; }

                            _logger.Debug("Processing Notification from Queue");
                            // Persistent mode shows only the message text in a message box; the
                            // title is not displayed.
                            if (_isPopupPersistent)
                            {
                                _uiContext?.Post(ShowMessageBox, args);
                            }
                            else
                            {
                                // Balloon tips need a visible tray icon, so a policy-hidden icon
                                // is shown for the tip and hidden again after the wait.
                                _uiContext.Post(state =>
                                {
                                    if (!_notificationRegistry._showTrayIcon)
                                    {
                                        _trayIcon.Visible = true;
                                        _logger.Debug("Show Tray Icon");
                                    }
                            
                                    _logger.Debug("Show Balloon Tip for Notification: {0}; {1}", args.Title, args.Message);
                                    _trayIcon.ShowBalloonTip(TIP_TIMEOUT_IN_MILLIS, args.Title, args.Message, ToolTipIcon.None);
                                }, null);
                            }

                            // This wait also applies in persistent mode, so each queued message
                            // takes at least 10.5 seconds before the next one is shown.
                            Thread.Sleep(TIP_TIMEOUT_IN_MILLIS + 500);
                            _uiContext.Post(state =>
                            {
                                if (!_notificationRegistry._showTrayIcon)
                                {
                                    _trayIcon.Visible = false;
                                    _logger.Debug("Hide Tray Icon");
                                }
                            }, null);
                        }

                        // Reapplies policy visibility after each drain, so a changed
                        // show-tray-icon value takes effect even when nothing was queued.
                        _uiContext.Post(state =>
                        {
                            _trayIcon.Visible = _notificationRegistry._showTrayIcon;
                        }, null);

                        Thread.Sleep(5000);
                    }
                    _logger.Info("Stop event received. Terminating notification thread ...");
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Exception while processing notifications from the queue");
                    stopEvent.Set();
                }
            });

            _notifierThread.Start();
            
            _logger.Info("Initialization is done");
            return true;
        }

        /// <summary>
        /// Reacts to a timeout change: with 100 ms or more it starts a new cleaner only if none is
        /// alive; below 100 it aborts a running cleaner. For example, a change to 0 stops the
        /// cleaner, and a later change to 200 starts a fresh one.
        /// </summary>
        private void NotificationRegistry_OnDeadIconCleanerThreadTimeoutChanged(object sender, EventArgs e)
        {
            _logger.Debug("_deadIconCleanerThread state before: {0}", _deadIconCleanerThread.ThreadState.ToString());
            if(_notificationRegistry._crTrayDeadIconCleanerTimeout >= 100)
            {
                if (!_deadIconCleanerThread.IsAlive)
                {
                    _logger.Info("starting new dead icon cleaner thread");
                    _deadIconCleanerThread = new Thread(() =>
                    {
                        CleanUpDeadIcons();
                    });
                    _deadIconCleanerThread.Start();
                }
            }
            else
            {
                if (_deadIconCleanerThread.IsAlive)
                {
                    _deadIconCleanerThread.Abort();
                    _logger.Info("Old icon cleaner thread aborted.");
                }
            }
            _logger.Debug("_deadIconCleanerThread state after: {0}", _deadIconCleanerThread.ThreadState.ToString());

        }

        /// <summary>
        /// Queues a connected or disconnected notice from the registry's current flag.
        /// </summary>
        private void NotificationRegistry_OnIsConnectionStatusChanged(object sender, EventArgs e)
        {
            if (_notificationRegistry._connected)
            {
                Notify(_resources["ConnectionStatusTitle"], _resources["StatusConnectedText"]);
            }
            else
            {
                Notify(_resources["ConnectionStatusTitle"], _resources["StatusDisconnectedText"]);
            }
        }

        /// <summary>
        /// When policy turns notifications off, pending items are discarded, and Notify refuses new
        /// ones while the flag stays off.
        /// </summary>
        private void NotificationRegistry_OnIsShowNotificationsChanged(object sender, EventArgs e)
        {
            if (!_notificationRegistry._showNotifications)
            {
                _logger.Info("Notifications disabled by Policy, clearing notifications queue...");
                while (!_notificationQueue.IsEmpty)
                {
                    try
                    {
                        MessageBoxArgs args;
                        var deqOk = _notificationQueue.TryDequeue(out args);
                        if (deqOk)
                        {
                            _logger.Info("Removing notification from queue: (title, message) = ({0}; {1})", args.Title, args.Message);
                        }
                    }
                    catch (Exception excp)
                    {
                        _logger.Error(excp, "Exception occured trying to clear Notification queue");
                    }                    
                }
            }
        }

        /// <summary>
        /// Disposes the registry and the tray icon in every case, but releases the native consumer
        /// only when disposing is true, then clears the handle so it is released once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            _logger.Info("Disposing Notification Context");
            _notificationRegistry?.Dispose();
            _notificationRegistry = null;

            if (_trayIcon != null)
            {
                _trayIcon.Icon?.Dispose();
                _trayIcon.Icon = null;
                _trayIcon.Dispose();
                _trayIcon = null;
            }

            if (disposing && (_notificationConsumerContext != IntPtr.Zero))
            {
                ReleaseNotificationConsumer(_notificationConsumerContext);
                _notificationConsumerContext = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Only signals; the stop-wait thread performs the exit and the worker loops end at their
        /// next poll.
        /// </summary>
        public void Stop()
        {
            _logger.Info("Stopping Notification Context");
            stopEvent?.Set();
        }

        /// <summary>
        /// Raised off the UI thread, so the visibility change is posted.
        /// </summary>
        private void NotificationRegistry_OnIsShowTrayIconChanged(object sender, EventArgs e)
        {
            _uiContext.Post(state => _trayIcon.Visible = _notificationRegistry._showTrayIcon, null);
        }

        /// <summary>
        /// Middle-truncates text to maxLength characters. For maxLength 44 and a 60-character path:
        /// firstChunk = (44 - 3) / 2 = 20 and lastChunk = 44 - 3 - 20 = 21, so the result is 20
        /// characters, "...", and the last 21 characters, exactly 44 in all. Text at or under the
        /// limit is returned unchanged.
        /// </summary>
        private string ShortStringForUI(string textToTruncate, int maxLength)
        {
            var ellipsis = "...";
            if (textToTruncate.Length > maxLength)
            {
                // maxLength is a defined separately short max length of the  string we pass to the showBaloonTip
                int firstChunk = (maxLength - ellipsis.Length) / 2;
                int lastChunk = maxLength - ellipsis.Length - firstChunk;
                string shorterBegin = textToTruncate.Substring(0, firstChunk);
                // we use 'lastChunk' here since the 1st and last chunk might be of slightly different lenghts due to rounding
                string shorterEnd = textToTruncate.Substring(textToTruncate.Length - lastChunk);                
                return string.Format("{0}{1}{2}", shorterBegin, ellipsis, shorterEnd);
            }

            return textToTruncate;
        }

        /// <summary>
        /// Path scan notices are shown only when on-demand scanning is enabled by policy; any
        /// parsing or resource error is logged instead of thrown to the caller.
        /// </summary>
        private void NotificationRegistry_OnPathScanStatusChanged(object sender, EventArgs e)
        {

            _logger.Info("NotificationRegistry_OnPathScanStatusChanged");
            try
            {
                if( _notificationRegistry._OnDemandScanEnabled)
                {
                    NotifyPathScanStatus();
                }
                else
                {
                    _logger.Info("Filtering scan path notification. All AV alerts are not enabled in Policy.");
                }
            }
            catch(Exception excp)
            {
                _logger.Error(excp, "Exception during reading and notifying path scan status");
            }
        }

        /// <summary>
        /// An empty title or path means the status was not recognized or had fewer than two fields,
        /// and an error notice is shown instead.
        /// </summary>
        private void NotifyPathScanStatus()
        {
            string notificationTitle;
            string path;
            ParseScanPathStatus(out notificationTitle, out path);
            if (!(String.IsNullOrEmpty(notificationTitle) || (String.IsNullOrEmpty(path))))
            {
                
                var truncatedPathString = ShortStringForUI(path, 44);
                Notify(notificationTitle, truncatedPathString);
            }
            else
            {
                _logger.Error("Cannot read on-demand path scanning status");
                Notify(_resources["PathScanErrorTitle"], _resources["PathScanStatusError"]);
            }
        }

        /// <summary>
        /// Expects the registry status as state;path, for example "Scan done;C:\data", which gives
        /// path C:\data and the PathScanDone title. Empty fields are dropped before indexing, only
        /// the second field is used as the path, and a running scan, checked by the registry on the
        /// full string, takes precedence over the text comparisons. An unrecognized state leaves
        /// the title empty.
        /// </summary>
        private void ParseScanPathStatus(out string notificationTitle, out string path)
        {
            notificationTitle = String.Empty;
            path = String.Empty;

            string pathScanStatus = _notificationRegistry._pathScanStatus;

            string[] parsedStatus = pathScanStatus.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (parsedStatus.Length > 1)
            {
                path = parsedStatus[1];

                if (_notificationRegistry.IsOnDemandPathScanRunning(pathScanStatus))
                {
                    notificationTitle = _resources["PathScanStarting"];
                }
                else if (parsedStatus[0].Equals("Scan done", StringComparison.CurrentCultureIgnoreCase))
                {
                    notificationTitle = _resources["PathScanDone"];
                }
                else if (parsedStatus[0].Equals("Scan aborted", StringComparison.CurrentCultureIgnoreCase))
                {
                    notificationTitle = _resources["PathScanAborted"];
                }
                else if (parsedStatus[0].Equals("Path not accessible", StringComparison.CurrentCultureIgnoreCase))
                {
                    notificationTitle = _resources["PathScanNotAccessible"];
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread through Post and creates at most one isolation box at a time,
        /// reusing it while it is not disposed.
        /// </summary>
        private void ShowIsolationMessageBox(object state)
        {
            if (_isolationMessageBox == null || _isolationMessageBox.IsDisposed)
            {
                _logger.Info("Creating Isolation Message Box");
                _isolationMessageBox = new CustomMessageBox(   _resources["RemediationIsolateMachine"], "Lanviro Agent", false, true);

                // Messy hack to bring the message box to front
                _isolationMessageBox.WindowState = FormWindowState.Minimized;
                _isolationMessageBox.Show();
                _isolationMessageBox.WindowState = FormWindowState.Normal;
                _isolationMessageBox.Activate();
            }
        }
        /// <summary>
        /// Does nothing when no box exists or it is already disposed, so repeated non-isolated
        /// events have no effect.
        /// </summary>
        private void CloseIsolationMessageBox(object state)
        {
            if (_isolationMessageBox != null && !_isolationMessageBox.IsDisposed)
            {
                _logger.Info("Closing Isolation Message Box");
                _isolationMessageBox.UnlockClose();
                _isolationMessageBox.Close();
            }
        }
        /// <summary>
        /// Called from the registry watcher thread and once during Initialize; both outcomes are
        /// posted to the UI thread.
        /// </summary>
        private void HandleIsolationEvent()
        {
            if (_notificationRegistry.IsMachineIsolated())
            {
                _logger.Info("Handling Isolation Event on an Isolated machine");
                _uiContext.Post(ShowIsolationMessageBox, null);
            }
            else
            {
                _logger.Info("Handling Isolation Event (non-isolated machine)");
                _uiContext.Post(CloseIsolationMessageBox, null);
            }
        }

        private void IsolationValueChanged(object sender, RegistryValueChangeEventArgs e)
        {
            _logger.Info("Isolation Value changed");
            HandleIsolationEvent();
        }

        private NotificationType ScanResultTypeToNotificationType(ScanResultType scanType)
        {
            NotificationType t;

            if (_scanResultToNotif.TryGetValue(scanType, out t))
            {
                return t;
            }
            return NotificationType.None;
        }

        /// <summary>
        /// Called on a native thread. Each string is turned back into bytes with Encoding.Default
        /// and those bytes are decoded as UTF-8, which recovers text whose UTF-8 bytes were
        /// marshaled through the default code page. Title and message are then each tried as
        /// resource keys, and the raw text is used when no resource matches.
        /// </summary>
        private void OnMinionHostNotification(string title, string text, int notificationType)
        {
            var bytes = System.Text.Encoding.Default.GetBytes(text);
            var message = System.Text.Encoding.UTF8.GetString(bytes);
            bytes = System.Text.Encoding.Default.GetBytes(title);
            var titleStr = System.Text.Encoding.UTF8.GetString(bytes);

            var tempTitle = _resources.NullableGet(titleStr);
            if(tempTitle==null)
            {
                tempTitle = titleStr;
            }
            
            var tempMessage = _resources.NullableGet(message);
            if(tempMessage==null)
            {
                tempMessage = message;
            }
            
            Notify(tempTitle, tempMessage, (NotificationType)notificationType);
        }

        /// <summary>
        /// Forwards native log lines, trimmed of trailing whitespace such as newlines; null
        /// messages are ignored.
        /// </summary>
        private void OnNotificationConsumerLog(String msg)
        {
            if(msg!=null)
            {
                _logger.Info("Unmanaged code Log: "+ msg.TrimEnd());
            }
        }

        /// <summary>
        /// The flag is passed through to the resolver; the menu asks for embedded resources only,
        /// while the tooltip does not.
        /// </summary>
        private string GetAvStatusString(bool embeddedResourcesOnly)
        {
            NotificationRegistry.AvState state = _notificationRegistry.GetAvStatus();
            string resourceKey;

            if (_avStateToResourceKey.TryGetValue(state, out resourceKey))
            {
                return _resources.Get(resourceKey, embeddedResourcesOnly);
            }
            return String.Empty;
        }

        /// <summary>
        /// When the registry title equals the built-in default name, the localized tooltip line
        /// replaces it; the menu title and the two-line tooltip text both use the result.
        /// </summary>
        private void UpdateTrayTooltip()
        {
            if (_trayIcon != null)
            {
                var title = _notificationRegistry.GetTitle;
                if(title == "Lanviro")
                {
                    title = _resources["TrayTooltipLine1"];
                }
                (_trayIcon.ContextMenuStrip as NotificationMenuStrip).Title = title;
                _trayIcon.Text = String.Format("{0}\n{1}", title, GetAvStatusString(false));
            }

        }

        /// <summary>
        /// Menu items are addressed by position, so this depends on the order in which
        /// NotificationMenuStrip builds them; items 0 to 2, 7 and 8 are never changed here.
        /// </summary>
        private void ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            _logger.Debug ("Opening Context Menu Strip");
            foreach( object item in _trayIcon.ContextMenuStrip.Items)
            {
                _logger.Debug("Menu Strip Item Type, Name = {0}, {1}",item.GetType(), item.ToString());
            }
            
            if (_notificationRegistry.IsAvRunning())
            {
                bool enableItems = _notificationRegistry.IsButtonActionEnable();
                _trayIcon.ContextMenuStrip.Items[4].Visible = enableItems;
                _trayIcon.ContextMenuStrip.Items[5].Visible = enableItems;
                // Item 6 is shown only when actions are enabled and a scan is running.
                _trayIcon.ContextMenuStrip.Items[6].Visible = enableItems && isScanning();

                (_trayIcon.ContextMenuStrip as NotificationMenuStrip).InfoStatus = GetAvStatusString(true);
                (_trayIcon.ContextMenuStrip as NotificationMenuStrip).IsOnDemandRunning = _notificationRegistry.IsOnDemandRunning();
                (_trayIcon.ContextMenuStrip as NotificationMenuStrip).InfoLastUpdate = _notificationRegistry.GetLastUpdate();
                (_trayIcon.ContextMenuStrip as NotificationMenuStrip).InfoLastFullScan = _notificationRegistry.GetLastFullScanTime();
                (_trayIcon.ContextMenuStrip as NotificationMenuStrip).InfoLastQuickScan = _notificationRegistry.GetLastQuickScanTime();
                (_trayIcon.ContextMenuStrip as NotificationMenuStrip).InfoSignatureDbVersion = _notificationRegistry.GetSignatureDbVersion();

                _trayIcon.ContextMenuStrip.Items[3].Visible = true;
                _trayIcon.ContextMenuStrip.Items[9].Visible = true;
                _trayIcon.ContextMenuStrip.Items[10].Visible = true;
                _trayIcon.ContextMenuStrip.Items[11].Visible = true;
                _trayIcon.ContextMenuStrip.Items[12].Visible = true;
                _trayIcon.ContextMenuStrip.Items[13].Visible = true;
                _trayIcon.ContextMenuStrip.Items[14].Visible = true;
            }
            else
            {
                _trayIcon.ContextMenuStrip.Items[3].Visible = false;
                _trayIcon.ContextMenuStrip.Items[4].Visible = false;
                _trayIcon.ContextMenuStrip.Items[5].Visible = false;
                _trayIcon.ContextMenuStrip.Items[6].Visible = false;
                _trayIcon.ContextMenuStrip.Items[9].Visible = false;
                _trayIcon.ContextMenuStrip.Items[10].Visible = false;
                _trayIcon.ContextMenuStrip.Items[11].Visible = false;
                _trayIcon.ContextMenuStrip.Items[12].Visible = false;
                _trayIcon.ContextMenuStrip.Items[13].Visible = false;
                _trayIcon.ContextMenuStrip.Items[14].Visible = false;
            }

            (_trayIcon.ContextMenuStrip as NotificationMenuStrip).ConnectionStatus = GetConnectStatusString(true);
            (_trayIcon.ContextMenuStrip as NotificationMenuStrip).InfoVersion = _notificationRegistry.GetFileVersion();
        }

        /// <summary>
        /// Picks the connected or disconnected menu text from the registry's connection flag.
        /// </summary>
        private string GetConnectStatusString(bool embeddedResourcesOnly)
        {
            if (_notificationRegistry._connected)
            {
                return _resources.Get("MenuConnectedToServer", embeddedResourcesOnly);
            }

            return _resources.Get("MenuDisconnectedToServer", embeddedResourcesOnly);
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
            _logger.Info("Exiting application");
            // A start that failed before LoadIcon has no tray icon to hide.
            if (_trayIcon != null)
            {
                _trayIcon.Visible = false;
            }
            this.Stop();
        }

        /// <summary>
        /// Each call creates a new box, so in persistent mode several notifications can leave
        /// several boxes open.
        /// </summary>
        private void ShowMessageBox(object state)
        {
            var args = (MessageBoxArgs)state;
            var mb = new CustomMessageBox(args.Message, "Lanviro", true, false);

            // Messy hack to bring the message box to front
            mb.WindowState = FormWindowState.Minimized;
            mb.Show();
            mb.WindowState = FormWindowState.Normal;
            mb.Activate();
        }

        private struct MessageBoxArgs
        {
            public String Title;
            public String Message;
        }

        /// <summary>
        /// Callable from any thread; the policy check happens when the message is enqueued, and the
        /// notifier thread shows it later.
        /// </summary>
        public void Notify(String title, String text, NotificationType type = NotificationType.None)
        {
            _logger.Info("Notify (title, text) = ({0}, {1})", title, text);
            if (_notificationRegistry._showNotifications)
            {
                _notificationQueue.Enqueue(new MessageBoxArgs { Title = title, Message = text });
            }
            else
            {
                _logger.Info("Notification (title, text) = ({0}, {1}) won't be displayed because It was not enabled by Policy", title, text);
            }
        }

        private void TrayIcon_MouseMove(object sender, MouseEventArgs e)
        {
            UpdateTrayTooltip();
        }
        private void UpdateMenuItem_Click(object sender, EventArgs e)
        {
            UpdateSignatureDB();
        }
        private void QuickScanMenuItem_Click(object sender, EventArgs e)
        {
            QuickScanEvent();
        }
        private void FullScanMenuItem_Click(object sender, EventArgs e)
        {
            FullScanEvent();
        }
        private void StopScanMenuItem_Click(object sender, EventArgs e)
        {
            StopScanEvent();
        }

        /// <summary>
        /// The three strings are resource keys. Opening fails, and the failure notice is shown,
        /// when the named event does not exist or access is denied; on success the event is set and
        /// the handle disposed. The success notice only confirms that the signal was sent.
        /// </summary>
        private void StartCommandEvent(String cmdName, String notification, String notificationValue, String errorMsg)
        {
            _logger.Info("Starting command event, corresponding (name, notification, value, error) = ({0}, {1}, {2}, {3})", cmdName, notification, notificationValue, errorMsg);
            EventWaitHandle ewh = null;
            try
            {
                ewh = EventWaitHandle.OpenExisting(cmdName, EventWaitHandleRights.Modify);
            }
            catch (Exception e)
            {
                _logger.Error(e, "StartCommandEvent exception");
                ewh = null;
            }

            if (ewh != null)
            {
                ewh.Set();
                ewh.Dispose();
                Notify(_resources[notification], _resources[notificationValue]);
            }
            else
            {
                Notify(_resources[errorMsg], _resources["Failed"]);
            }
        }
        /// <summary>
        /// Checks full, quick, then path scans; the first match wins, so at most one busy notice is
        /// queued.
        /// </summary>
        private bool isScanning(bool notify = false)
        {
            if (_notificationRegistry.IsFullScanRunning())
            {
                if (notify)
                {
                    Notify(_resources["FullScanIsRunning"], _resources["Busy"]);
                }
                return true;
            }
            else if (_notificationRegistry.IsQuickScanRunning())
            {
                if (notify)
                {
                    Notify(_resources["QuickScanIsRunning"], _resources["Busy"]);
                }
                return true;
            }
            else if (_notificationRegistry.IsOnDemandPathScanRunning(null))
            {
                if (notify)
                {
                    Notify(_resources["PathScanIsRunning"], _resources["Busy"]);
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Refused while any scan runs, so a second scan is never requested on top of one already
        /// running.
        /// </summary>
        private void QuickScanEvent()
        {
            if(isScanning(notify: true))
            {
                _logger.Info("Ignoring Quick Scan event, as other scan already running");
                return;
            }

            _logger.Info("Quick Scan event");
            StartCommandEvent(QUICKSCAN_EVENT_NAME, "QuickScanOnTheWay", "MenuQuickScan", "QuickScanFailed");
        }
        private void FullScanEvent()
        {
            if(isScanning(notify: true))
            {
                _logger.Info("Ignoring Full Scan event, as other scan already running");
                return;
            }

            _logger.Info("Full Scan event");
            StartCommandEvent(FULLSCAN_EVENT_NAME, "FullScanOnTheWay", "MenuFullScan", "FullScanFailed");
        }
        /// <summary>
        /// The stop signal is sent only when a scan is running; otherwise an informational notice
        /// is queued.
        /// </summary>
        private void StopScanEvent()
        {
            _logger.Info("Stop Scan Event");
            if(isScanning())
            {
                StartCommandEvent(STOPSCAN_EVENT_NAME, "StopScanOnTheWay", "MenuStopScan", "StopScanFailed");
            }
            else
            {
                Notify(_resources["StopScanEmpty"], _resources["MenuInfoStatus"]);
            }
        }

        /// <summary>
        /// During the first-time run an update is refused outright; otherwise the update event is
        /// opened and set in the same way as StartCommandEvent.
        /// </summary>
        private void UpdateSignatureDB()
        {
            _logger.Info("Updating Signature DB");
            if (_notificationRegistry.IsFirstTimeRunning())
            {
                Notify(_resources["UpdateFailedFirstTimeUpdate"], _resources["Failed"]);
            }
            else
            {
                EventWaitHandle ewh = null;
                try
                {
                    ewh = EventWaitHandle.OpenExisting(EWH_NAME, EventWaitHandleRights.Modify);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Exception during UpdateSignatureDB");
                    ewh = null;
                }

                if (ewh != null)
                {
                    ewh.Set();
                    ewh.Dispose();
                    Notify(_resources["UpdateOnTheWay"], _resources["MenuUpdate"]);
                }
                else
                {
                    Notify(_resources["UpdateFailed"], _resources["Failed"]);
                }

            }
        }

    }
}
