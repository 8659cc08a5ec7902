using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using LanvaTor.Models;
using LanvaTor.ViewModels;
using LanvaTor.Views;

namespace LanvaTor;

/// <summary>
/// Searches the checked folders; a result opens in MessagePreviewWindow, and the checked results
/// are exported through SelectedExportWindow.
/// </summary>
public partial class SearchMailWindow : Window
{
    public SearchMailWindow()
    {
        InitializeComponent();
        Closed += (s, e) => (DataContext as SearchMailViewModel)?.StopCommand();
    }

    private async void SearchButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SearchMailViewModel viewModel)
            return;

        if (!viewModel.IsAnyNodeChecked(viewModel.Nodes))
        {
            await MessageBox.ShowAsync(this, "Please select at least one folder to search.");
            return;
        }

        try
        {
            await viewModel.SearchCommand();
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(this, "Unable to search: " + ex.Message);
        }
    }

    private async void ResultList_DoubleTapped(object? sender, TappedEventArgs e)
    {
        await OpenSelectedResult();
    }

    private async void OpenButton_Click(object? sender, RoutedEventArgs e)
    {
        await OpenSelectedResult();
    }

    private async Task OpenSelectedResult()
    {
        if (DataContext is SearchMailViewModel viewModel && ResultList.SelectedItem is SearchMessageInfo result)
        {
            await new MessagePreviewWindow(new MessagePreviewViewModel(result, viewModel.ColorMapper)).ShowDialog(this);
        }
    }

    private async void ExportButton_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SearchMailViewModel viewModel)
            return;

        var messages = viewModel.FilteredMessages.Where(m => m.IsChecked).Select(m => m.Message).ToList();
        if (messages.Count == 0)
        {
            await MessageBox.ShowAsync(this, "Please select at least one message to export.");
            return;
        }

        await new SelectedExportWindow { DataContext = new SelectedExportViewModel(messages) }.ShowDialog(this);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
