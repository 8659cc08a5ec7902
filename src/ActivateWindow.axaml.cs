using Avalonia.Controls;
using Avalonia.Interactivity;
using LanvaTor.Helpers.Enums;
using LanvaTor.ViewModels;
using TreeksLicensingLibrary2;

namespace LanvaTor;

/// <summary>
/// Online activation with a serial number. Result is Ok only when the licensing component accepts
/// the serial number; otherwise its answer is shown in the window.
/// </summary>
public partial class ActivateWindow : Window
{
    private readonly TLL tlli;

    public DialogResult Result { get; set; } = DialogResult.None;

    public ActivateWindow()
    {
        InitializeComponent();
        DataContext = new ActivateWindowViewModel();
    }

    public ActivateWindow(TLL tlli) : this()
    {
        this.tlli = tlli;
    }

    private void ActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        var viewModel = (ActivateWindowViewModel)DataContext!;
        var serialNumber = viewModel.SerialNumber?.Trim();
        if (string.IsNullOrEmpty(serialNumber))
        {
            viewModel.ActvationMessage = "Please enter the serial number of your license.";
            return;
        }
        if (tlli.ActivateOnline(serialNumber, out var message))
        {
            Result = DialogResult.Ok;
            Close();
            return;
        }
        viewModel.ActvationMessage = message;
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = DialogResult.Cancel;
        Close();
    }
}
