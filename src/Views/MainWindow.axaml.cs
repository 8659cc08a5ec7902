using Avalonia;
using Avalonia.Controls;
using LanvaTor.Helpers;
using TreeksLicensingLibrary2;

namespace LanvaTor.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The licensing object, started with the start-up bytes and shared with the activation
    /// windows.
    /// </summary>
    public TLL tlli;

    /// <summary>
    /// True unless the licensing component says the program is licensed.
    /// </summary>
    public bool IsDemo { get; set; } = true;

    /// <summary>
    /// Set after an activation: closing the window then restarts the program so that the new
    /// licence state is read.
    /// </summary>
    public bool Exit { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        tlli = new TLL(TLLIntegrationHelper.InitChunk);
        IsDemo = !tlli.IsLicensed();
        App.IsDemo = IsDemo;
        Closed += (s, e) =>
        {
            if (Exit)
            {
                Application.Current!.Restart();
            }
        };
    }
}
