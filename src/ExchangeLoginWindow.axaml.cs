using Aspose.Email.Clients.Exchange.WebService;
using Avalonia.Controls;
using Avalonia.Interactivity;
using LanvaTor.ViewModels;
using LanvaTor.Views;

namespace LanvaTor;

/// <summary>
/// Signs in to the Exchange server and, on success, uploads the checked folders through
/// ProgressWindow.
/// </summary>
public partial class ExchangeLoginWindow : Window
{
    private readonly ExchangeServerViewModel server;

    public ExchangeLoginWindow()
    {
        InitializeComponent();
        DataContext = new ExchangeLoginViewModel();
    }

    public ExchangeLoginWindow(ExchangeServerViewModel server) : this()
    {
        this.server = server;
    }

    private async void SignInButton_Click(object? sender, RoutedEventArgs e)
    {
        var url = ServerTextBox.Text?.Trim();
        var username = UsernameTextBox.Text?.Trim();
        var password = PasswordTextBox.Text;
        var missing = string.IsNullOrEmpty(url) ? "Please enter the server URL."
            : string.IsNullOrEmpty(username) ? "Please enter the e-mail address or user name."
            : string.IsNullOrEmpty(password) ? "Please enter the password."
            : null;
        if (missing is not null)
        {
            await MessageBox.ShowAsync(this, missing);
            return;
        }

        IEWSClient client;
        try
        {
            client = EWSClient.GetEWSClient(url, username, password);
        }
        catch (Exception ex)
        {
            await MessageBox.ShowAsync(this, "Unable to sign in: " + ex.Message);
            return;
        }

        var progressWindow = new ProgressWindow
        {
            DataContext = new ExportProgressViewModel(server.Nodes, server.LoadType, false, server.ExportFormat, null,
                server.IsDateFilterChecked, server.StartDate, server.EndDate, null)
            {
                Client = client,
                Server = url,
                Email = username,
                Username = username,
                Password = password,
                IsPrimaryChecked = server.IsCreatePrimaryChecked,
                ArchiveName = (server.IsCreatePrimaryChecked ? server.PrimaryMailbox : server.ArchiveMailbox)?.Trim() ?? ""
            }
        };
        await progressWindow.ShowDialog(this);
        Close();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
