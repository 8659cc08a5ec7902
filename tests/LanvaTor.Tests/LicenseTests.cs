using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using LanvaTor.Helpers.Enums;
using LanvaTor.ViewModels;
using LanvaTor.Views;
using Xunit;

namespace LanvaTor.Tests;

public class LicenseTests
{
    /// <summary>
    /// The window is created once for the whole test assembly and shared, so each test shows it
    /// again instead of building its own.
    /// </summary>
    private static (MainWindow Window, MainView View) OpenMainWindow()
    {
        var window = (MainWindow)TestApp.MainWindow;
        window.Show();
        return (window, (MainView)window.Content!);
    }

    [AvaloniaFact]
    public async Task Activate_EmptyAndRefusedSerialLeaveTrialMode()
    {
        var (main, view) = OpenMainWindow();
        view.Click("Activate");
        var window = await TestApp.WaitForDialog<ActivateWindow>(main);
        var model = (ActivateWindowViewModel)window.DataContext!;

        // With no serial entered, the dialog only asks for one. The check after the next click
        // reads the on-screen text block, not just the model.
        window.Click("Activate");
        Assert.Equal("Please enter the serial number of your license.", model.ActvationMessage);
        model.SerialNumber = "ABCD-EFGH-1234";
        window.Click("Activate");
        Assert.Contains("refused the serial number \"ABCD-EFGH-1234\"", window.FindControl<TextBlock>("ActivationMessageText")!.Text);

        window.Click("Cancel");
        await TestApp.WaitFor(() => !main.OwnedWindows.Any());
        // Cancelling must neither close the program nor leave trial mode, in the window or in App.
        Assert.NotEqual(DialogResult.Ok, window.Result);
        Assert.False(main.Exit);
        Assert.True(main.IsDemo && App.IsDemo);
    }

    [AvaloniaFact]
    public async Task OfflineActivation_EmptyPathAndLicenseFileAreRefused()
    {
        var (main, view) = OpenMainWindow();
        view.Click("Offline activation");
        var window = await TestApp.WaitForDialog<OfflineLicenseWindow>(main);
        var model = (OfflineLicenseViewModel)window.DataContext!;
        // Eight groups of four uppercase hex digits joined by hyphens: 8 × 4 + 7 = 39 characters.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){7}$", model.HardwareID);

        window.Click("Copy");
        Assert.True(model.IsHardwareIDCopied);
        Assert.Equal(model.HardwareID, await Avalonia.Input.Platform.ClipboardExtensions.TryGetTextAsync(window.Clipboard!));

        Assert.Equal("Please select the license file.", await TestApp.MessageAfterClick(window, "Activate"));
        model.LicenseFilePath = Path.Combine(MailFixtures.NewFolder(), "license.lic");
        File.WriteAllText(model.LicenseFilePath, "LICENSE");
        // The refusal names the file by its name alone, not its full path.
        Assert.Contains("\"license.lic\" is not valid", await TestApp.MessageAfterClick(window, "Activate"));

        window.Click("Cancel");
        await TestApp.WaitFor(() => !main.OwnedWindows.Any());
        Assert.NotEqual(DialogResult.Ok, window.Result);
        Assert.False(main.Exit);
        Assert.True(App.IsDemo);
    }

    [AvaloniaFact]
    public async Task About_ShowsProductVersionAndTiles()
    {
        var (main, view) = OpenMainWindow();
        view.Click("About");
        var window = await TestApp.WaitForDialog<AboutWindow>(main);
        Assert.Equal("Thunderbird to Outlook Converter", window.FindControl<TextBlock>("ProductNameText")!.Text);
        Assert.Equal("Version 6.7.0", window.FindControl<TextBlock>("VersionText")!.Text);
        Assert.NotNull(window.FindControl<Button>("SupportTile")!.Command);
        window.Click("Close");
        await TestApp.WaitFor(() => !main.OwnedWindows.Any());
    }
}
