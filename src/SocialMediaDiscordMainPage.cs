/*
 * WPF user control whose click handler opens a fixed web address in the user's default browser.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace MelneVia;

public partial class SocialMediaDiscordMainPage : UserControl
{
    public SocialMediaDiscordMainPage()
    {
        InitializeComponent();
    }

    private void DiscordButton_Click(object sender, RoutedEventArgs e)
    {
        // UseShellExecute hands the address to the shell, which picks the registered browser.
        Process.Start(new ProcessStartInfo
        {
            FileName = "https://discord.gaming-network.example",
            UseShellExecute = true
        });
    }
}
