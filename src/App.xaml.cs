/*
 * Keeps a single tray instance per user session with a named mutex. A second launch asks the first
 * instance to show its window through a named auto-reset event, then shuts down. If it was started
 * with --minimized, or the signal works, it exits silently; otherwise it shows a message. The
 * first instance waits on that event on a background thread, forwards each signal to the UI
 * dispatcher, logs unhandled UI and task exceptions, and releases the mutex on exit.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LannoLio.Services;

namespace LannoLio;

public partial class App : Application
{
    private const string SingleInstanceMutexName = @"Local\LannoLio.Tray.SingleInstance";
    private const string ShowSignalName = @"Local\LannoLio.Tray.Show";
    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _showSignal;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Passing true asks for ownership, but firstInstance is false when the mutex already
        // existed, and then this process does not hold it.
        _singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out var firstInstance);
        if (!firstInstance)
        {
            // Nulling the field keeps OnExit from releasing a mutex this process never owned.
            _singleInstanceMutex.Dispose();
            _singleInstanceMutex = null;

            if (!e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase) && !SignalRunningInstance())
            {
                MessageBox.Show("LannoLio is already running. Look for its icon in the notification area.", "LannoLio", MessageBoxButton.OK, MessageBoxImage.Information);
            }

            Shutdown();
            return;
        }

        ListenForShowSignal();
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        DispatcherUnhandledException += (_, args) =>
        {
            HostEventLog.Append("tray_unhandled", args.Exception.GetType().Name + ": " + args.Exception.Message);
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            HostEventLog.Append("tray_unobserved_task", args.Exception.GetBaseException().Message);
            args.SetObserved();
        };
        base.OnStartup(e);
        new MainWindow().Show();
    }

    private static bool SignalRunningInstance()
    {
        try
        {
            using var signal = EventWaitHandle.OpenExisting(ShowSignalName);
            return signal.Set();
        }
        catch
        {
            return false;
        }
    }

    private void ListenForShowSignal()
    {
        // Auto-reset means each Set from a later launch wakes the loop once and then re-arms the
        // event.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignalName);
        new Thread(() =>
        {
            while (_showSignal.WaitOne())
            {
                // The wait runs off the UI thread, so the window call is queued on the dispatcher.
                Dispatcher.BeginInvoke(new Action(() => (MainWindow as MainWindow)?.ShowFromTray()));
            }
        })
        {
            // As a background thread it does not keep the process alive after shutdown.
            IsBackground = true,
            Name = "LannoLio show signal"
        }.Start();
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        (MainWindow as MainWindow)?.AllowExit();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // ReleaseMutex throws if the calling thread does not own the mutex; the catch lets
            // disposal still run.
            _singleInstanceMutex?.ReleaseMutex();
        }
        catch
        {
        }

        _singleInstanceMutex?.Dispose();
        _singleInstanceMutex = null;
        base.OnExit(e);
    }
}
