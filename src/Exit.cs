using System.Windows.Controls;

namespace MelneVia;

public partial class Exit : UserControl
{
    public Exit()
    {
        // Applies Exit.xaml; the main page disables it while a connection action runs.
        InitializeComponent();
    }
}
