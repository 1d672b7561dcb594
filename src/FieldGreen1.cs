using System.Windows.Controls;

namespace MelneVia;

public partial class FieldGreen1 : UserControl
{
    public FieldGreen1()
    {
        // Applies FieldGreen1.xaml; the login window only toggles the frame's Visibility.
        InitializeComponent();
    }
}
