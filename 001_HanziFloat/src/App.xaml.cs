using System.Threading;
using System.Windows;

namespace HanziFloat;

public partial class App : Application
{
    // A named mutex makes us the single instance; a named event lets a
    // second launch ask the running instance to bring its window forward.
    private static Mutex? _singleInstanceMutex;
    private static EventWaitHandle? _showEvent;

    private static string SingleInstanceName => $"FloatSingleInstance_{AppBuildInfo.AppLine}_{AppBuildInfo.LangCode}";
    private static string ShowEventName => $"FloatShow_{AppBuildInfo.AppLine}_{AppBuildInfo.LangCode}";

    protected override void OnStartup(StartupEventArgs e)
    {
        LanguagePack.Current = LanguagePack.For(AppBuildInfo.LangCode);

        // createdNew is true for the first process to claim the mutex name and
        // false for every later one — that is the whole single-instance check.
        _singleInstanceMutex = new Mutex(true, SingleInstanceName, out bool createdNew);
        if (!createdNew)
        {
            try
            {
                // This opens the running copy's event by name. Auto-reset means one Set wakes one
                // waiting loop once.
                using var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
                show.Set();
            }
            catch
            {
            }
            // The second launch quits whether or not the signal was delivered.
            Shutdown();
            return;
        }

        _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            while (true)
            {
                try
                {
                    // This blocks a pool thread until a later launch sets the event. The window
                    // belongs to the UI thread, so the call is marshalled through the dispatcher.
                    if (_showEvent.WaitOne())
                    {
                        Current?.Dispatcher.Invoke(() =>
                        {
                            if (Current.MainWindow is MainWindow main)
                                main.BringToFront();
                        });
                    }
                }
                catch
                {
                    // Once OnExit disposes the event, WaitOne throws and this loop ends.
                    return;
                }
            }
        });

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Release the mutex only after the window is gone, so the next launch
        // starts cleanly.
        try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        _singleInstanceMutex?.Dispose();
        _showEvent?.Dispose();
        base.OnExit(e);
    }
}
