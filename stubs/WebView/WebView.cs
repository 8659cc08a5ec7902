// Stand-in for the embedded browser (a renderer, not rebuilt here): UseDesktopWebView() hands the
// builder back, and the WebView control shows the text of the HTML page it is given.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Avalonia
{
    public static class WebViewAppBuilderExtensions
    {
        public static AppBuilder UseDesktopWebView(this AppBuilder builder) => builder;
    }
}

namespace WebViewCore.Events
{
    public class WebViewUrlLoadingEventArg : EventArgs
    {
        public Uri Url { get; set; }
        public object RawArgs { get; set; }
        public bool Cancel { get; set; }
    }
}

namespace AvaloniaWebView
{
    public class WebView : Decorator
    {
        public static readonly StyledProperty<string> HtmlContentProperty =
            AvaloniaProperty.Register<WebView, string>(nameof(HtmlContent));

        private readonly SelectableTextBlock text = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(8) };

        public WebView() => Child = new ScrollViewer { Content = text };

        public string HtmlContent
        {
            get => GetValue(HtmlContentProperty);
            set => SetValue(HtmlContentProperty, value);
        }

        /// <summary>The text of the page, as the control shows it.</summary>
        public string Text => text.Text;

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == HtmlContentProperty)
            {
                text.Text = Aspose.Email.MailMessage.HtmlToText(HtmlContent);
            }
        }
    }
}
