/*
 * WPF user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace MelneVia;

public partial class InfoUser : UserControl
{
    public InfoUser()
    {
        InitializeComponent();
    }
}
