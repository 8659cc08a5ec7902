using Avalonia.Controls;
using Avalonia.Interactivity;
using LanvaTor.ViewModels;
using LanvaTor.Views;

namespace LanvaTor;

/// <summary>
/// Picks the folders, format, naming convention, destination and date filter of an export, then
/// hands them to ProgressWindow, or for an Exchange mailbox to ExchangeServerWindow.
/// </summary>
public partial class ExportWindow : Window
{
    public ExportWindow()
    {
        InitializeComponent();
    }

    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ExportWindowViewModel viewModel)
            return;

        if (!viewModel.IsAnyNodeChecked(viewModel.Nodes))
        {
            await MessageBox.ShowAsync(this, "Please select at least one folder to export.");
            return;
        }

        if (viewModel.ExportFormat == "liveserver")
        {
            var serverWindow = new ExchangeServerWindow
            {
                DataContext = new ExchangeServerViewModel(viewModel.Nodes, viewModel.LoadType, viewModel.ExportFormat,
                    viewModel.IsDateFilterChecked, viewModel.StartDate, viewModel.EndDate)
            };
            await serverWindow.ShowDialog(this);
            return;
        }

        if (string.IsNullOrEmpty(viewModel.DestinationPath))
        {
            await MessageBox.ShowAsync(this, "Please select a destination folder.");
            return;
        }

        var progressWindow = new ProgressWindow
        {
            DataContext = new ExportProgressViewModel(viewModel.Nodes, viewModel.LoadType, viewModel.IsSeparatePSTChecked,
                viewModel.ExportFormat, viewModel.DestinationPath, viewModel.IsDateFilterChecked, viewModel.StartDate,
                viewModel.EndDate, viewModel.SelectedConvention)
        };
        await progressWindow.ShowDialog(this);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
