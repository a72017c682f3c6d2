/*
 * Borderless start-up window with a spinning ring, brand text and one status line that App updates
 * at each step.
 */
namespace TelsaTia.Desktop;

public partial class SplashWindow
{
    public SplashWindow()
    {
        InitializeComponent();
        Title = "TelsaTia";
        ProductText.Text = "TelsaTia";
        ByText.Text = "A product of Daltanex Solutions";
    }

    public void SetStatus(string text) => StatusText.Text = text;
}
