namespace LanvaTor.Views {
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Layout;

    public partial class MainView : Avalonia.Controls.UserControl {

        private static Control BuildFolderItem() {
            var panel = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8d
            };

            var icon = new PathIcon();
            panel.Children.Add(icon);
            icon.Bind(PathIcon.DataProperty, new Binding("Icon"));
            icon.Width = 16d;
            icon.Bind(Visual.IsVisibleProperty, new Binding("IsIconVisible"));

            var name = new TextBlock();
            panel.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            name.VerticalAlignment = VerticalAlignment.Center;

            var detail = new TextBlock();
            panel.Children.Add(detail);
            detail.Bind(TextBlock.TextProperty, new Binding("Count"));
            detail.Opacity = 0.6;
            detail.FontSize = 12d;
            detail.VerticalAlignment = VerticalAlignment.Center;
            detail.Bind(Visual.IsVisibleProperty, new Binding("IsCountVisible"));

            return panel;
        }
    }
}
