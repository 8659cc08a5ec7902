using Avalonia.Controls;
using Avalonia.Interactivity;
using LanvaTor.ViewModels;
using LanvaTor.Views;

namespace LanvaTor;

/// <summary>
/// Exports the checked search results, as a "Search Result" PST or "Search Result" files, through
/// ProgressWindow.
/// </summary>
public partial class SelectedExportWindow : Window
{
    public SelectedExportWindow()
    {
        InitializeComponent();
    }

    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SelectedExportViewModel viewModel)
            return;

        if (string.IsNullOrEmpty(viewModel.DestinationPath))
        {
            await MessageBox.ShowAsync(this, "Please select a destination folder.");
            return;
        }

        await new ProgressWindow
        {
            DataContext = new ExportProgressViewModel(viewModel.Messages, viewModel.ExportFormat, viewModel.DestinationPath, viewModel.SelectedConvention)
        }.ShowDialog(this);
        Close();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
