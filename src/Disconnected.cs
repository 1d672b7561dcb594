using System.Windows.Controls;

namespace MelneVia;

public partial class Disconnected : UserControl
{
    public Disconnected()
    {
        // Applies Disconnected.xaml; the main page fades and hides it by connection state.
        InitializeComponent();
    }
}
