using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using LanvaTor.Helpers.Enums;
using LanvaTor.ViewModels;
using LanvaTor.Views;
using TreeksLicensingLibrary2;

namespace LanvaTor;

/// <summary>
/// Offline activation with a license file. Result is Ok only when the licensing component accepts
/// the file; otherwise its answer is shown in a message.
/// </summary>
public partial class OfflineLicenseWindow : Window
{
    private readonly TLL tlli;

    public DialogResult Result { get; set; } = DialogResult.None;

    public OfflineLicenseWindow()
    {
        InitializeComponent();
        DataContext = new OfflineLicenseViewModel();
    }

    public OfflineLicenseWindow(TLL tlli) : this()
    {
        this.tlli = tlli;
        ((OfflineLicenseViewModel)DataContext!).HardwareID = tlli.GetHardwareId();
    }

    private async void CopyHardwareIdButton_Click(object? sender, RoutedEventArgs e)
    {
        var viewModel = (OfflineLicenseViewModel)DataContext!;
        await Clipboard!.SetTextAsync(viewModel.HardwareID);
        viewModel.IsHardwareIDCopied = true;
    }

    private async void CopyActivationEmailButton_Click(object? sender, RoutedEventArgs e)
    {
        var viewModel = (OfflineLicenseViewModel)DataContext!;
        await Clipboard!.SetTextAsync(viewModel.ActivationEmail);
        viewModel.IsActivationEmailCopied = true;
    }

    private async void BrowseLicenseButton_Click(object? sender, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select License File",
            AllowMultiple = false
        });
        if (files.Count > 0)
        {
            ((OfflineLicenseViewModel)DataContext!).LicenseFilePath = files[0].Path.LocalPath;
        }
    }

    private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        var licenseFilePath = ((OfflineLicenseViewModel)DataContext!).LicenseFilePath?.Trim();
        if (string.IsNullOrEmpty(licenseFilePath))
        {
            await MessageBox.ShowAsync(this, "Please select the license file.");
            return;
        }
        if (tlli.ActivateOffline(licenseFilePath, out var message))
        {
            Result = DialogResult.Ok;
            Close();
            return;
        }
        await MessageBox.ShowAsync(this, message);
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = DialogResult.Cancel;
        Close();
    }
}
