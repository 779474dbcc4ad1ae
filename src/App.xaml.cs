/*
 * Keeps one running copy per session with a named mutex, and a later launch signals the first copy
 * through a named auto-reset event so it brings its window forward before the later copy exits.
 * Only the first copy installs the exception logging handlers, sets up the data folder, loads
 * settings, applies the theme, shows the main window and then starts listening for that signal.
 * OnExit undoes this in reverse: it stops the listener, disposes the event, shuts the theme down
 * and releases the mutex only if this process created it.
 */
using System.Windows;
using System.Windows.Threading;
using System.Threading;

namespace Pelbera;

public partial class App : System.Windows.Application
{
    private const string SingleInstanceMutexName = @"Local\Pelbera.SingleInstance";
    private const string ShowInstanceEventName = @"Local\Pelbera.ShowInstance";

    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// True only when this process created the mutex; OnExit checks it before calling ReleaseMutex.
    /// </summary>
    private bool _ownsMutex;
    private EventWaitHandle? _showInstanceEvent;
    private RegisteredWaitHandle? _showInstanceWait;
    private DateTime _lastErrorDialog = DateTime.MinValue;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Single instance guard.
        bool createdNew;
        try
        {
            // With initiallyOwned true, ownership is granted only when createdNew comes back true,
            // and the mutex is then held until OnExit.
            _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out createdNew);
            _ownsMutex = createdNew;
        }
        catch (Exception ex)
        {
            // _ownsMutex stays false here, so OnExit disposes the mutex without trying to release
            // it.
            createdNew = true; // never block the user over a guard failure
            Log.Error("Creating single-instance mutex", ex);
        }

        if (!createdNew)
        {
            // Fails when no running copy has created the show event yet, for example before it
            // reaches ListenForSecondInstance or when its listener could not be created; the user
            // then gets the message box instead.
            if (!SignalRunningInstance())
            {
                System.Windows.MessageBox.Show("Pelbera is already running. You can open it from the system tray.",
                    "Pelbera", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }

        // These handlers only log errors; the UI handler also marks the error handled so the app
        // keeps running.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Log.Error($"Unhandled exception (process terminating: {args.IsTerminating})",
                args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString()));
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error("Unobserved task exception", args.Exception);
            args.SetObserved();
        };

        // Must run before AppSettings.Load, because SettingsFile is built from the DataFolder
        // chosen here.
        AppPaths.Initialize();
        Log.Info($"{AppInfo.ProductName} {AppInfo.Version} starting. Data folder: {AppPaths.DataFolder}. Migration: {AppPaths.MigrationSummary}.");

        var settings = AppSettings.Load();
        ThemeManager.Initialize(settings.GetThemeMode());
        base.OnStartup(e);

        try
        {
            var window = new MainWindow(settings);
            MainWindow = window;
            window.Show();
        }
        catch (Exception ex)
        {
            Log.Error("Creating main window", ex);
            System.Windows.MessageBox.Show(
                "Pelbera could not start.\n\n" + ex.Message + "\n\nDetails were written to:\n" + AppPaths.LogFile,
                "Pelbera", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
            return;
        }

        // Called only after the main window exists, so the signal callback always has a window to
        // bring forward.
        ListenForSecondInstance();
    }

    private void ListenForSecondInstance()
    {
        try
        {
            _showInstanceEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowInstanceEventName);
            // A timeout of -1 waits forever, and executeOnlyOnce false re-arms the wait, so every
            // Set from a later launch fires the callback once. The callback runs on a thread-pool
            // thread, so the window call is marshalled to the UI thread with BeginInvoke.
            _showInstanceWait = ThreadPool.RegisterWaitForSingleObject(_showInstanceEvent, (_, _) =>
            {
                Dispatcher.BeginInvoke(new Action(() => (MainWindow as MainWindow)?.BringToFront()));
            }, null, -1, false);
        }
        catch (Exception ex)
        {
            Log.Error("Creating second-instance listener", ex);
        }
    }

    private static bool SignalRunningInstance()
    {
        try
        {
            if (EventWaitHandle.TryOpenExisting(ShowInstanceEventName, out var handle))
            {
                // True means only that the event was set, not that the window was actually shown.
                using (handle) handle.Set();
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Signalling running instance", ex);
        }
        return false;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error("Unhandled UI exception", e.Exception);
        // Shows at most one dialog every 30 seconds, while every error is still logged. Because
        // the field starts at MinValue, the first error always shows a dialog. For errors at 0 s,
        // 10 s and 31 s, dialogs appear at 0 s and 31 s.
        if ((DateTime.Now - _lastErrorDialog).TotalSeconds > 30)
        {
            _lastErrorDialog = DateTime.Now;
            System.Windows.MessageBox.Show(
                "Pelbera hit an unexpected error and recovered.\n\n" + e.Exception.Message + "\n\nDetails: " + AppPaths.LogFile,
                "Pelbera", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        e.Handled = true; // keep the widget running
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // The wait is unregistered before the event it watches is disposed.
            _showInstanceWait?.Unregister(null);
            _showInstanceEvent?.Dispose();
            ThemeManager.Shutdown();
            if (_ownsMutex) _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Warn("Releasing single-instance resources", ex);
        }
        base.OnExit(e);
    }
}
