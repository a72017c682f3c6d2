/*
 * Starts the till and keeps it alive. It first routes errors from the window thread, the app
 * domain and background tasks into a crash log, then takes a machine-wide named mutex so that only
 * one copy runs. The in-process agent is then built, initialised and started while the splash
 * names each step. After that the main window opens at the agent's localhost port, and the splash
 * closes when the page first reports back or after 30 seconds. On exit the agent gets up to five
 * seconds to stop before the mutex is disposed.
 */
using System.IO;
using System.Windows;

namespace TelsaTia.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a field so the mutex stays alive for the whole session until OnExit disposes it.
    /// </summary>
    private Mutex? _single;
    /// <summary>
    /// Null until Build succeeds, which is why OnExit stops it with a null check.
    /// </summary>
    private Microsoft.AspNetCore.Builder.WebApplication? _agent;
    private SplashWindow? _splash;
    private const string Brand = "TelsaTia";

    /// <summary>
    /// Each await resumes on the UI thread, so the splash can repaint its status between the build,
    /// initialise and start steps.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnDispatcherError;
        AppDomain.CurrentDomain.UnhandledException += (_, args) => Log(args.ExceptionObject as Exception, "unhandled");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log(args.Exception, "background task");
            args.SetObserved();
        };

        // One till per machine: a second launch focuses nothing — it says so and leaves.
        _single = new Mutex(true, @"Global\TelsaTiaTill", out var first);
        // first is false when another process already holds the name, and this copy then exits
        // before any splash or agent exists.
        if (!first)
        {
            MessageBox.Show("TelsaTia Till is already running.", Brand, MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        _splash = new SplashWindow();
        _splash.Show();

        try
        {
            _splash.SetStatus("Preparing the till engine…");
            _agent = TelsaTia.Agent.AgentHost.Build(e.Args, null);
            _splash.SetStatus("Opening the local database…");
            await TelsaTia.Agent.AgentHost.InitialiseAsync(_agent);
            _splash.SetStatus("Starting the till…");
            await _agent.StartAsync();
        }
        catch (Exception ex)
        {
            // The splash is already showing by now, so it is closed before the error box appears
            // and the box is not left behind it.
            _splash?.Close();
            Log(ex, "startup");
            MessageBox.Show(
                "The till engine could not start:\n\n" + ex.Message +
                "\n\nNothing has been lost. The details are in crash.log beside the till's data.",
                Brand, MessageBoxButton.OK, MessageBoxImage.Error);
            // The non-zero exit code marks a failed start, unlike the plain Shutdown used for a
            // second copy.
            Shutdown(1);
            return;
        }

        // The cashier UI points at the same port the service just bound.
        var config = _agent.Services.GetService(typeof(TelsaTia.Agent.AgentConfigStore)) as TelsaTia.Agent.AgentConfigStore;
        // The fixed default is used only when the config store is not registered in the agent's
        // services.
        var port = config?.Current.Port ?? 5005;

        _splash.SetStatus("Loading the cashier screen…");
        var main = new MainWindow(new Uri($"http://localhost:{port}/"));
        MainWindow = main;
        // This fires on the first navigation even when it fails, so the splash also drops when the
        // error panel is shown instead.
        main.PageReady += (_, _) =>
        {
            _splash?.Close();
            _splash = null;
            main.Activate();
        };
        main.Show();

        // If the screen never reports back, drop the splash rather than spinning forever.
        _ = Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => Dispatcher.Invoke(() =>
        {
            // ContinueWith runs off the UI thread, so the close is marshalled through the
            // dispatcher. If PageReady already ran, _splash is null and nothing happens.
            _splash?.Close();
            _splash = null;
        }));
    }

    /// <summary>
    /// A snag on the screen's thread must never end the till with it — the error is
    /// logged and shown, then marked handled so the till keeps running.
    /// </summary>
    private void OnDispatcherError(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception, "window");
        MessageBox.Show(
            "Something went wrong on screen:\n\n" + e.Exception.Message +
            "\n\nThe till is still running and nothing has been lost. If it keeps " +
            "happening, send crash.log to support.",
            Brand, MessageBoxButton.OK, MessageBoxImage.Warning);
        e.Handled = true;
    }

    /// <summary>
    /// It is called from inside error handlers, so every failure here is swallowed. A null
    /// exception, such as a non-Exception object from the app domain, writes nothing.
    /// </summary>
    private static void Log(Exception? ex, string where)
    {
        if (ex is null) return;
        try
        {
            Directory.CreateDirectory(TelsaTia.Agent.AgentHost.DefaultDataDir);
            File.AppendAllText(Path.Combine(TelsaTia.Agent.AgentHost.DefaultDataDir, "crash.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Till {where} failure{Environment.NewLine}{ex}{Environment.NewLine}");
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The stop is awaited for at most five seconds so a stuck agent cannot hold up exit, and
        // any error it raises is ignored.
        try { _agent?.StopAsync().Wait(TimeSpan.FromSeconds(5)); } catch { }
        _single?.Dispose();
        base.OnExit(e);
    }
}
