using Avalonia.Controls;
using Avalonia.Interactivity;

namespace LanvaTor;

/// <summary>
/// Tells the user that the mailbox has no archive mailbox to export into.
/// </summary>
public partial class InPlaceArchiveWindow : Window
{
    public InPlaceArchiveWindow()
    {
        InitializeComponent();
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
