/*
 * Builds the visual template for one attachment entry in code rather than markup: a bordered card
 * with a file-type icon, the file name, the file size and a dropdown button offering Open and
 * Save. Every visual piece binds to the item the template is applied to, so the card shows
 * whatever data context it receives. Both menu items hand that same item to the click handlers as
 * their command parameter.
 */
using Avalonia.Controls;
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;
using LanvaTor.Models;
using LanvaTor.Services;
using TreeksLicensingLibrary2;
using Avalonia.Threading;

namespace LanvaTor.Views;

public partial class MainView : UserControl
{
    /// <summary>
    /// The expression-bodied property returns a new template on each read. The lambda ignores its
    /// item and scope arguments because the built card takes its data through the data context.
    /// </summary>
    private FuncDataTemplate<object> AttachmentCardTemplate => new((item, scope) => BuildAttachmentCard());

    private Control BuildAttachmentCard()
    {
        var card = new Border();
        card.Classes.Add("attachmentCard");

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        card.Child = grid;

        var fileIcon = new PathIcon
        {
            Width = 18,
            Height = 18,
            Margin = new Thickness(0, 0, 8, 0)
        };
        Grid.SetColumn(fileIcon, 0);
        // The icon geometry comes from the Name binding through a converter found by resource key.
        // If the key is not found, the cast gives null and the binding runs without a converter.
        fileIcon.Bind(PathIcon.DataProperty, new Binding("Name")
        {
            Converter = this.FindResource("FileNameToIconConverter") as IValueConverter
        });
        grid.Children.Add(fileIcon);

        var infoPanel = new StackPanel
        {
            Spacing = 2
        };
        Grid.SetColumn(infoPanel, 1);
        grid.Children.Add(infoPanel);

        var nameText = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 150
        };
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        infoPanel.Children.Add(nameText);

        var sizeText = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.6
        };
        // With no path, this binding hands the whole attachment to the converter instead of a
        // single property.
        sizeText.Bind(TextBlock.TextProperty, new Binding
        {
            Converter = this.FindResource("AttachmentToSizeConverter") as IValueConverter
        });
        infoPanel.Children.Add(sizeText);

        // A brush value with an alpha of zero gives the button no visible fill.
        var menuButton = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            Width = 28,
            Height = 28,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetColumn(menuButton, 2);
        grid.Children.Add(menuButton);

        var flyout = new MenuFlyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight
        };

        var openItem = new MenuItem
        {
            Header = "Open",
            Icon = new PathIcon { Data = this.FindResource("OpenRegular") as Geometry }
        };
        // A path-less binding makes the parameter the card's data context, so the handler knows
        // which attachment was chosen.
        openItem.Bind(MenuItem.CommandParameterProperty, new Binding());
        openItem.Click += OpenAttachment_Click;
        flyout.Items.Add(openItem);

        var saveItem = new MenuItem
        {
            Header = "Save",
            Icon = new PathIcon { Data = this.FindResource("SaveRegular") as Geometry }
        };
        saveItem.Bind(MenuItem.CommandParameterProperty, new Binding());
        saveItem.Click += SaveAttachment_Click;
        flyout.Items.Add(saveItem);

        menuButton.Flyout = flyout;
        menuButton.Content = new PathIcon
        {
            Data = this.FindResource("ChevronDownRegular") as Geometry,
            Width = 12
        };

        return card;
    }
}
