using System.Windows.Controls;

namespace MelneVia;

public partial class Connecting : UserControl
{
    public Connecting()
    {
        // Loads Connecting.xaml, which creates loadingc for the main page's glow animation.
        InitializeComponent();
    }
}
