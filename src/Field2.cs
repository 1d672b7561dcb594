using System.Windows.Controls;

namespace MelneVia;

public partial class Field2 : UserControl
{
    public Field2()
    {
        // Applies Field2.xaml; the login window only toggles the frame's Visibility.
        InitializeComponent();
    }
}
