/*
 * Hosts the cashier web page in WebView2 and shows a retry panel when a load fails. The first
 * finished navigation raises PageReady once. The page's requests to open a window are filtered:
 * only the display path opens, inside a single DisplayWindow that shares this window's browser
 * environment, and every other request is refused. Closing this window also closes the display.
 * F11 toggles the window border, and Ctrl+Shift+F12 opens dev tools.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace TelsaTia.Desktop;

public partial class MainWindow
{
    private readonly Uri _home;
    private CoreWebView2Environment? _env;
    private DisplayWindow? _display;
    /// <summary>
    /// Set on the first completed navigation so that later reloads and retries never raise
    /// PageReady again.
    /// </summary>
    private bool _ready;

    /// <summary>Raised once the cashier screen's first navigation completes — drops the splash.</summary>
    public event EventHandler? PageReady;

    public MainWindow(Uri home)
    {
        _home = home;
        InitializeComponent();
        Title = "TelsaTia Till";
        Loaded += async (_, _) => await InitBrowserAsync();
    }

    private async Task InitBrowserAsync()
    {
        // WebView2 needs a writable user data folder. Per-user keeps the install
        // folder clean.
        var userData = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TelsaTia", "webview");
        // Kept in a field for OnNewWindowRequested, which refuses every pop-up until it is set.
        _env = await CoreWebView2Environment.CreateAsync(null, userData);
        await Browser.EnsureCoreWebView2Async(_env);

        var settings = Browser.CoreWebView2.Settings;
        settings.AreDevToolsEnabled = false;          // flip on only for support sessions
        settings.IsZoomControlEnabled = true;
        settings.AreBrowserAcceleratorKeysEnabled = false; // F5/F12 etc. stay the cashier's

        // The Pos page opens its own Display window for the 2nd monitor / pole
        // display. The till owns that: hosting it here keeps it in-app instead of
        // a loose browser window.
        Browser.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
        Browser.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
        // If a page process fails, reload in place. An exited browser process closes the control
        // for good, so a new control takes its place and is set up again.
        Browser.CoreWebView2.ProcessFailed += async (_, e) =>
        {
            if (e.ProcessFailedKind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                Dispatcher.Invoke(() => Browser.Reload());
                return;
            }
            var grid = (System.Windows.Controls.Grid)Browser.Parent;
            var index = grid.Children.IndexOf(Browser);
            grid.Children.Remove(Browser);
            Browser.Dispose();
            Browser = new Microsoft.Web.WebView2.Wpf.WebView2();
            grid.Children.Insert(index, Browser);
            await InitBrowserAsync();
        };

        Browser.Source = _home;
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // A failed load offers a retry instead of a stranded blank window.
        ErrorPanel.Visibility = e.IsSuccess ? Visibility.Collapsed : Visibility.Visible;
        Browser.Visibility = e.IsSuccess ? Visibility.Visible : Visibility.Hidden;
        // The first navigation raises PageReady whether it succeeded or failed.
        if (!_ready)
        {
            _ready = true;
            PageReady?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnRetry(object sender, RoutedEventArgs e)
    {
        Browser.Visibility = Visibility.Visible;
        ErrorPanel.Visibility = Visibility.Collapsed;
        // Navigating to the home address, rather than reloading, retries the start page whatever
        // address failed.
        Browser.CoreWebView2.Navigate(_home.ToString());
    }

    private async void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // A URI that cannot be parsed yields an empty path, and the prefix test then refuses it.
        // The prefix match is case-insensitive, so "/pos/display?lane=1" passes.
        var path = Uri.TryCreate(e.Uri, UriKind.Absolute, out var u) ? u.AbsolutePath : "";

        // Only the intended Pos Display pops out. Anything else (target _blank etc.)
        // is refused rather than silently opening a loose browser window.
        if (!path.StartsWith("/Pos/Display", StringComparison.OrdinalIgnoreCase) || _env is null)
        {
            // Marking the request handled without setting NewWindow stops any window from opening.
            e.Handled = true;
            return;
        }

        // A deferral holds the request while the display window's CoreWebView2 is
        // prepared; handing it over as NewWindow lets WebView2 navigate and wire it up.
        var deferral = e.GetDeferral();
        try
        {
            // A repeat request while the display is open only brings it forward. After a close,
            // the Closed handler has cleared _display, so a new one is built.
            if (_display is { IsLoaded: true })
            {
                _display.Activate();
                e.Handled = true;
                return;
            }

            _display = new DisplayWindow();
            _display.Closed += (_, _) => _display = null;
            _display.Show();

            await _display.Browser.EnsureCoreWebView2Async(_env);
            e.NewWindow = _display.Browser.CoreWebView2;
            e.Handled = true;
        }
        finally
        {
            // The deferral is completed in finally, so the page's request is released even if
            // setting up the display throws.
            deferral.Complete();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _display?.Close();
        base.OnClosed(e);
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11)                   // toggle the window chrome
        {
            var bordered = WindowStyle != WindowStyle.None;
            WindowStyle = bordered ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            // Dropping to Normal and then maximising again re-applies the maximised size after the
            // border style changes.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            e.Handled = true;
        }
        else if (e.Key == Key.F12 && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
        {
            // Dev tools are switched on at run time here, overriding the off setting chosen at
            // start-up.
            Browser.CoreWebView2.Settings.AreDevToolsEnabled = true;
            Browser.CoreWebView2.OpenDevToolsWindow();
        }
    }
}
