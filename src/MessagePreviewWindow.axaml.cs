using Avalonia.Controls;
using LanvaTor.ViewModels;

namespace LanvaTor;

/// <summary>
/// Shows one search result: its header, its body and its attachments.
/// </summary>
public partial class MessagePreviewWindow : Window
{
    public MessagePreviewWindow()
    {
        InitializeComponent();
    }

    public MessagePreviewWindow(MessagePreviewViewModel viewModel) : this()
    {
        DataContext = viewModel;
        // Attachments is a field, which bindings cannot read, so the list gets it from here.
        AttachmentList.ItemsSource = viewModel.Attachments;
    }
}
