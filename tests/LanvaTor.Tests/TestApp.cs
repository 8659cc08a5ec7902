using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Threading;
using LanvaTor.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LanvaTor.Tests;

/// <summary>
/// Starts the program's own App headless, with a desktop lifetime so that App builds its main
/// window as it does at a real start. Settings, the Exchange stand-in's mailboxes and the upload
/// logs that the program writes on the desktop go to a temporary folder.
/// </summary>
public static class TestApp
{
    public static readonly string DataFolder = Directory.CreateTempSubdirectory("lanvator-tests").FullName;

    [System.Runtime.CompilerServices.ModuleInitializer]
    public static void UseTemporaryDataFolder()
    {
        Environment.SetEnvironmentVariable("HOME", DataFolder);
        Directory.CreateDirectory(Path.Combine(DataFolder, "Desktop"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
        Environment.SetEnvironmentVariable("LANVATOR_EXCHANGE_DIR", Path.Combine(DataFolder, "Exchange"));
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // The headless session sets the builder up itself, so the desktop lifetime that
        // SetupWithLifetime would hand over goes into the builder's own field.
        typeof(AppBuilder).GetField("_lifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(builder, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown });
        return builder;
    }

    public static Window MainWindow =>
        ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!;

    /// <summary>Runs the UI thread's queue until the condition holds, failing after the timeout.</summary>
    public static async Task WaitFor(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The condition did not hold in time.");
            await Task.Delay(10);
            Dispatcher.UIThread.RunJobs();
        }
    }

    /// <summary>Clicks the window's button and returns the text of the message it shows, once closed.</summary>
    public static async Task<string> MessageAfterClick(Window window, string button)
    {
        window.Click(button);
        var box = await WaitForDialog<LanvaTor.Views.MessageBox>(window);
        var text = box.FindControl<TextBlock>("MessageText")!.Text!;
        box.Close();
        await WaitFor(() => !window.OwnedWindows.Any());
        return text;
    }

    /// <summary>The window that this owner shows modally, once it is open.</summary>
    public static async Task<T> WaitForDialog<T>(Window owner) where T : Window
    {
        await WaitFor(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().First();
    }
}
