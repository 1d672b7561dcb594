using System.Windows.Controls;

namespace MelneVia;

public partial class ConsoleRouteIcon : UserControl
{
    public ConsoleRouteIcon()
    {
        // Loads ConsoleRouteIcon.xaml, whose transparent background lets the whole control take clicks.
        InitializeComponent();
    }
}
