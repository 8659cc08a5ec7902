using Avalonia.Controls;
using Avalonia.Interactivity;

namespace LanvaTor.Views;

public enum MessageBoxResult
{
    None,
    Ok,
    Cancel
}

/// <summary>
/// A modal message window. Its result is Ok only when the main button is pressed; closing it any
/// other way gives Cancel.
/// </summary>
public partial class MessageBox : Window
{
    public MessageBoxResult Result { get; private set; } = MessageBoxResult.Cancel;

    public MessageBox()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the text modally over the owner; with no owner window the message box opens on its
    /// own and the call still waits until it is closed.
    /// </summary>
    public static async Task<MessageBoxResult> ShowAsync(Window? owner, string text, string title = "Message", bool showCancel = false, string okText = "OK")
    {
        var box = new MessageBox { Title = title };
        box.MessageText.Text = text;
        box.OkButton.Content = okText;
        box.CancelButton.IsVisible = showCancel;
        if (owner is not null)
        {
            await box.ShowDialog(owner);
        }
        else
        {
            var closed = new TaskCompletionSource();
            box.Closed += (s, e) => closed.TrySetResult();
            box.Show();
            await closed.Task;
        }
        return box.Result;
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        Result = MessageBoxResult.Ok;
        Close();
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
