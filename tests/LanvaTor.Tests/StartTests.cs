using Avalonia.Headless.XUnit;
using LanvaTor.Services;
using LanvaTor.ViewModels;
using LanvaTor.Views;
using Xunit;

namespace LanvaTor.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task App_StartsWithMainViewInTrialMode()
    {
        var window = Assert.IsType<MainWindow>(TestApp.MainWindow);
        window.Show();

        var view = Assert.IsType<MainView>(window.Content);
        Assert.IsType<MainViewModel>(view.DataContext);
        // A fresh start runs in trial mode.
        Assert.True(window.IsDemo);
        Assert.True(App.IsDemo);
        // The view copies the trial flag from its window once it is loaded.
        await TestApp.WaitFor(() => ((MainViewModel)view.DataContext).IsDemo);
        Assert.True(view.IsDemo);
        window.Hide();
    }

    [Fact]
    public async Task SettingsService_KeepsLastAccountAndFiveRecentAcrossInstances()
    {
        var settings = new SettingsService();
        // Seven saves keep the five newest, newest first. Saving user3 again moves it to the front
        // without a duplicate: 3, 6, 5, 4, 2.
        for (var i = 0; i < 7; i++)
        {
            await settings.SaveLastOpenedAccountAsync(new Account { Username = "user" + i, Host = "mail.example.org", Port = 993 });
        }
        await settings.SaveLastOpenedAccountAsync(new Account { Username = "user3", Host = "mail.example.org", Port = 143, Password = "s3cret-pw" });

        var reopened = new SettingsService();
        Assert.Equal("user3", (await reopened.GetLastOpenedAccountAsync()).Username);
        var recent = await reopened.GetRecentAccountsAsync();
        Assert.Equal(new[] { "user3", "user6", "user5", "user4", "user2" }, recent.Select(a => a.Username));
        // The repeated entry takes its latest port, 143 rather than 993.
        Assert.Equal(143, recent[0].Port);
        // The file sits under the XDG_DATA_HOME that TestApp points at its temporary folder.
        var file = Path.Combine(TestApp.DataFolder, "LanvaTor", "settings.json");
        // The password is not stored as plain text in the settings file.
        Assert.DoesNotContain("s3cret-pw", File.ReadAllText(file));

        // The recent list handed back as it came keeps its accounts.
        await reopened.SaveRecentAccountAsync(recent);
        Assert.Equal(5, (await new SettingsService().GetRecentAccountsAsync()).Count);

        // Eight accounts handed in are cut to five.
        await reopened.SaveRecentAccountAsync(Enumerable.Range(0, 8).Select(i => new Account { Username = "r" + i }).ToList());
        Assert.Equal(5, (await new SettingsService().GetRecentAccountsAsync()).Count);
    }
}
