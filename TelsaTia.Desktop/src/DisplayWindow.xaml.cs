/*
 * Positions the customer display window on a second monitor and maximises it there when the
 * desktop is wider than the primary screen; otherwise it opens as an ordinary bordered window.
 * Escape closes it.
 */
using System.Windows;
using System.Windows.Input;

namespace TelsaTia.Desktop;

public partial class DisplayWindow
{
    public DisplayWindow()
    {
        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.Manual;

        // The customer pole display is a second monitor: open there, maximised,
        // so nobody needs to drag it anywhere. With one screen, fall back to a
        // normal bordered window.
        var left = SystemParameters.PrimaryScreenWidth;
        if (SystemParameters.VirtualScreenWidth > left)
        {
            // With a 1920-wide primary screen and a desktop spanning 0 to 3840, Left is 1920. With
            // a monitor placed to the left at -1280, Left is -1280.
            Left = SystemParameters.VirtualScreenLeft < 0 ? SystemParameters.VirtualScreenLeft : left;
            Top = SystemParameters.VirtualScreenTop;
            // Maximising waits until Loaded so the window fills the monitor it was placed on.
            Loaded += (_, _) => WindowState = WindowState.Maximized;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            ShowInTaskbar = true;
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
