/*
 * WPF user control whose Text property reads and writes its ButtonText element's text directly,
 * with no backing field.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelneVia;

public partial class PurpleButtonSelectGameAndServer : UserControl
{
    public PurpleButtonSelectGameAndServer()
    {
        InitializeComponent();
    }

    public string Text
    {
        get => ButtonText.Text;
        set => ButtonText.Text = value;
    }
}
