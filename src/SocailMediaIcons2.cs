/*
 * WPF user control whose constructor only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace MelneVia;

public partial class SocailMediaIcons2 : UserControl
{
    public SocailMediaIcons2()
    {
        InitializeComponent();
    }
}
