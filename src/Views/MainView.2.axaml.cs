/*
 * Builds the visual tree for one message row and a horizontal items panel in code, as part of
 * MainView. BuildMessageRow lays out three grid columns: an initials avatar, a stretching stack of
 * sender, subject and preview, and a right-aligned stack of attachment marker, date and size.
 * Every displayed value is a binding, so the row shows data only once a message object becomes its
 * DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace LanvaTor.Views;

public partial class MainView : UserControl
{
    private Control BuildMessageRow()
    {
        // Both converters are looked up once per call and shared by all bindings below; a missing
        // or wrong-typed resource yields null through the as cast.
        var fontWeightConverter = this.FindResource("BoolToFontWeightConverter") as IValueConverter;
        var accentColorConverter = this.FindResource("BoolToAccentColorConverter") as IValueConverter;

        // With Auto,*,Auto the middle column gets only the width left by the avatar and metadata,
        // so long text is clipped with ellipses instead of pushing the date aside.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 4, 0, 4)
        };

        // Avatar circle with the sender's initials
        var avatar = new Border
        {
            Width = 42,
            Height = 42,
            CornerRadius = new CornerRadius(21)
        };
        // A corner radius of 21 is half the 42-pixel side, which rounds the square border into a
        // circle.
        Grid.SetColumn(avatar, 0);
        avatar.Bind(Border.BackgroundProperty, new Binding("RandomColor"));
        var initials = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
        avatar.Child = initials;
        row.Children.Add(avatar);

        // Sender, subject and preview
        var details = new StackPanel
        {
            Margin = new Thickness(12, 0, 8, 0),
            Spacing = 4
        };
        Grid.SetColumn(details, 1);

        var sender = new TextBlock { Opacity = 0.9 };
        sender.Classes.Add("NoWrapEllipses");
        sender.Bind(TextBlock.TextProperty, new Binding("SenderName"));
        // The leading ! negates IsRead before the converter runs, so an unread message passes
        // true.
        sender.Bind(TextBlock.FontWeightProperty, new Binding("!IsRead") { Converter = fontWeightConverter });
        details.Children.Add(sender);

        var subject = new TextBlock { FontSize = 13 };
        subject.Classes.Add("NoWrapEllipses");
        subject.Bind(TextBlock.TextProperty, new Binding("Subject"));
        subject.Bind(TextBlock.FontWeightProperty, new Binding("!IsRead") { Converter = fontWeightConverter });
        // The accent colour uses the same negated flag, so only unread subjects are coloured.
        subject.Bind(TextBlock.ForegroundProperty, new Binding("!IsRead") { Converter = accentColorConverter });
        details.Children.Add(subject);

        var preview = new TextBlock { FontSize = 12, Opacity = 0.65 };
        preview.Classes.Add("NoWrapEllipses");
        preview.Bind(TextBlock.TextProperty, new Binding("TrimmedBody"));
        details.Children.Add(preview);

        row.Children.Add(details);

        // Attachment marker, date and size
        var meta = new StackPanel
        {
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(meta, 2);

        var attachmentIcon = new PathIcon
        {
            Data = this.FindResource("AttachRegular") as Geometry,
            Width = 14,
            HorizontalAlignment = HorizontalAlignment.Right,
            Opacity = 0.7
        };
        // When HasAttachment is false the icon takes no layout space, so date and size move up.
        attachmentIcon.Bind(Visual.IsVisibleProperty, new Binding("HasAttachment"));
        meta.Children.Add(attachmentIcon);

        var date = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.65,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        date.Bind(TextBlock.TextProperty, new Binding("Date"));
        meta.Children.Add(date);

        var size = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.65,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        size.Bind(TextBlock.TextProperty, new Binding("SizeText"));
        meta.Children.Add(size);

        row.Children.Add(meta);

        return row;
    }

    private static Panel BuildItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a local value still override this orientation.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
        return panel;
    }
}
