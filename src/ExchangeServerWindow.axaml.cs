using Avalonia.Controls;
using Avalonia.Interactivity;
using LanvaTor.ViewModels;
using LanvaTor.Views;

namespace LanvaTor;

/// <summary>
/// Chooses the primary or the archive mailbox, and an optional folder in it, then signs in through
/// ExchangeLoginWindow.
/// </summary>
public partial class ExchangeServerWindow : Window
{
    public ExchangeServerWindow()
    {
        InitializeComponent();
    }

    private async void NextButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ExchangeServerViewModel viewModel)
            return;

        if (!viewModel.IsCreatePrimaryChecked && !viewModel.IsCreateArchiveChecked)
        {
            await MessageBox.ShowAsync(this, "Please choose the primary or the archive mailbox.");
            return;
        }

        await new ExchangeLoginWindow(viewModel).ShowDialog(this);
        Close();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
