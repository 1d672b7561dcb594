using System.Windows.Controls;

namespace MelneVia;

public partial class Field1 : UserControl
{
    public Field1()
    {
        // Applies Field1.xaml; the login window only toggles the frame's Visibility.
        InitializeComponent();
    }
}
