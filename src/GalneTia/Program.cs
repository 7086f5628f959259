/*
 * Starts the notification application as a single instance. It takes a named system mutex and a
 * per-session named event, and only after both succeed does it install message and exception
 * handlers and run the message loop on a NotificationContext. If either check fails, Main returns
 * 1 before any UI exists. Exceptions from UI threads and from the app domain both go to one
 * handler, which writes them to the Windows Application event log and then exits the application.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;

namespace GalneTia
{
    static class Program
    {
        static readonly Logger _logger = LogManager.GetLogger(typeof(Program).FullName);
        static Mutex _mutex = null;
        /// <summary>
        /// Reads the assembly's GuidAttribute again on every access, and indexing [0] throws if the
        /// attribute is absent.
        /// </summary>
        static string AppGuid => ((GuidAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(GuidAttribute), true)[0]).Value;
        /// <summary>
        /// The Local\ prefix puts the event in the current session's namespace, so the instance
        /// check applies per logged-on session.
        /// </summary>
        const string LOCAL_INSTANCE_EVENT_NAME = @"Local\CR-AntiMalware";
        
        [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
        class WmCloseMessageFilter : IMessageFilter
        {
            /// <summary>
            /// Returning true swallows the message so it is never dispatched, and every other
            /// message passes through.
            /// </summary>
            public bool PreFilterMessage(ref Message m)
            {
                // Balloon clicks send WM_CLOSE immediately after WM_LBUTTONDOWN.
                // Because the application has no windows, disposal is premature.
                if (m.Msg == Native.WM_CLOSE)
                {
                    _logger.Error("WM_CLOSE message received. Ignoring ...");
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main()
        {
            
            // Refresh tray area to remove Uninstalled icons.
            NotificationAreaRefresh.RefreshTrayArea(); 
            
            // Try to acquire mutex
            try
            {
                _mutex = new Mutex(true, "{5CD9B3C4-A6C3-43AE-8C3A-5A72AED9C1D7}");
            }
            catch (Exception e)
            {
                _logger.Error("Exception while creating named system mutex: {0}", e.ToString());
                return 1;
            }

            // The constructor asked for initial ownership, so a zero-timeout wait returns false
            // only when another process already holds the mutex.
            if (_mutex?.WaitOne(TimeSpan.Zero, true) == false)
            {
                _logger.Error("Program cannot acquire ownership of the named system mutex");
                return 1;
            }

            // Try to acquire event wait handle for CR-AntiMalware
            EventWaitHandle localAppInstanceExistsEvent;
            bool createdNew;
            // createdNew is false when an event with this name already exists in the session,
            // which means another copy is running there.
            using (localAppInstanceExistsEvent = new EventWaitHandle(false, EventResetMode.ManualReset, 
                $"{LOCAL_INSTANCE_EVENT_NAME}-{AppGuid}", out createdNew))
            {
                if (!createdNew)
                {
                    _logger.Error("Failed creating Event Wait Handle for AppGuid {0}", AppGuid);
                    return 1;
                }

                _logger.Debug("Event Wait Handle was successfully created for AppGuid {0}", AppGuid);

                Application.AddMessageFilter(new WmCloseMessageFilter());
                Application.ThreadException += Application_ThreadException;
                // CatchException sends UI-thread exceptions to the ThreadException handler instead
                // of the default error dialog.
                Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
                AppDomain.CurrentDomain.UnhandledException += Application_UnhandledException;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Blocks until the message loop ends, and the event handle stays open that whole
                // time because the using block disposes it only afterwards.
                Application.Run(new NotificationContext());
            }

            // We had already acquired the mutex
            if (_mutex?.WaitOne(TimeSpan.Zero, true) == false)
            {
                _mutex.ReleaseMutex();
                _logger.Info("Mutex released");
            }

            _logger.Info("GalneTia exited");
            Environment.Exit(0);
            return 0;
        }

        static void Application_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Application_Exception(sender, e.ExceptionObject as Exception);
        }

        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            Application_Exception(sender, e.Exception);
        }

        /// <summary>
        /// Writes the exception text and then its stack trace as two separate Application log
        /// entries, and a null exception gives empty entries. The finally block means
        /// Application.Exit still runs when writing to the log throws.
        /// </summary>
        static void Application_Exception(object sender, Exception e)
        {
            try
            {
                using (var eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry(e?.ToString() ?? string.Empty);
                }

                using (var eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Application";
                    eventLog.WriteEntry(e?.StackTrace ?? string.Empty);
                }
                _logger.Debug("P/Invoke error (if any): {0}", Marshal.GetLastWin32Error());
            }
            finally
            {
                // Exit current application domain
                Application.Exit();
            }   
        }
    }

        
}
