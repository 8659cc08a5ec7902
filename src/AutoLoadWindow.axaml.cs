/*
 * Lets the user choose a mail source, can fill in a Thunderbird profile folder automatically, and
 * passes the chosen load type and path to the main view model so it can build its tree.
 * AutoLoadButton_Click reads profiles.ini under the application data folder and writes the
 * resolved folder into the AutoLoadViewModel held as DataContext. NextButton_Click checks that a
 * path is set for the chosen type, copies type and path to MainViewModel, awaits PopulateTree and
 * closes the window. Next uses the MainViewModel property, which only the constructor taking it
 * sets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Threading;
using LanvaTor.ViewModels;
using LanvaTor.Views;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace LanvaTor
{
    public partial class AutoLoadWindow : Window
    {
        /// <summary>
        /// Receives the chosen load type and path when Next passes validation; it is assigned only
        /// in the constructor below.
        /// </summary>
        private MainViewModel MainViewModel { get; set; }

        /// <summary>
        /// The XAML compiler needs a parameterless constructor when bindings are compiled; the
        /// program opens the window through the one below.
        /// </summary>
        public AutoLoadWindow()
        {
            InitializeComponent();
        }

        public AutoLoadWindow(MainViewModel mainViewModel) : this()
        {
            MainViewModel = mainViewModel;
        }

        private void AutoLoadButton_Click(object sender, RoutedEventArgs e)
        {
            // The trailing separator lets "profiles.ini" and the profile path be joined by plain
            // string concatenation.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird") + Path.DirectorySeparatorChar;
            if (Directory.Exists(path))
            {
                using(StreamReader sr = new StreamReader(path + "profiles.ini"))
                {
                    sr.ReadLine();
                    // Skips the first line of profiles.ini and takes the second as
                    // "Default=<relative path>", turning forward slashes into the platform's
                    // separator so it can be appended to the path.
                    string profile = sr.ReadLine()!.Replace("Default=", "").Replace('/', Path.DirectorySeparatorChar);
                    path += profile;
                }

                // Takes the first subfolder of the profile path whose name ends in ".default",
                // ignoring case, and descends into it; if none matches, the path stays at the
                // profile folder.
                foreach (var dir in Directory.EnumerateDirectories(path))
                {
                    if (dir.EndsWith(".default", StringComparison.InvariantCultureIgnoreCase))
                    {
                        path = Path.Combine(path, Path.GetFileName(dir   ));
                        break;
                    }
                }

                // If DataContext is not an AutoLoadViewModel, the resolved path is discarded.
                var viewModel = this.DataContext as AutoLoadViewModel;
                if (viewModel != null)
                    viewModel!.MboxFilePath = path;
            }
            else
            {
                // The message box call is not awaited, so the handler returns while it is still
                // shown.
                MessageBox.ShowAsync(this.VisualRoot as Avalonia.Controls.Window, 
                    "Unable to find a thunderbird profile!. " +
                    "If you have a exported thunderbird profile, please browse the location using browse button and if you have MBOX file(s), please select the MBOX option and click next to add MBOX files.");
            }
        }

        private async void NextButton_Click(object? sender, RoutedEventArgs e)
        {
            if(this.DataContext is AutoLoadViewModel viewModel)
            {
                // Show loading spinner
                await Dispatcher.UIThread.InvokeAsync(() => { viewModel.IsLoading = true; }, DispatcherPriority.Background);

                // Each of the three named load types needs a non-empty MboxFilePath; any other
                // value, including null, passes with no message.
                var errorMessage = viewModel.LoadType switch
                {
                    "Mbox" => string.IsNullOrEmpty(viewModel.MboxFilePath) ? "Please select a folder containing Mbox files." : null,
                    "Thunderbird" => string.IsNullOrEmpty(viewModel.MboxFilePath) ? "Please select a folder containing Thunderbird profiles." : null,
                    "AppleMail" => string.IsNullOrEmpty(viewModel.MboxFilePath) ? "Please select a folder containing Mbox files exported from Apple Mail." : null,
                    _ => null
                };

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    viewModel.IsLoading = false;
                    await MessageBox.ShowAsync(this.VisualRoot as Avalonia.Controls.Window, errorMessage);
                }
                else
                {
                    MainViewModel.LoadType = viewModel.LoadType;
                    MainViewModel.MboxFilePath = viewModel.MboxFilePath;
                    // The wait cursor stays up for the whole PopulateTree await; the arrow cursor
                    // and spinner are reset only after it completes, and then the window closes.
                    Cursor = new Cursor(StandardCursorType.Wait);
                    await MainViewModel.PopulateTree(viewModel.MboxFilePath!, viewModel.LoadType!);
                    Cursor = new Cursor(StandardCursorType.Arrow);
                    viewModel.IsLoading = false;
                    this.Close();
                }
            }
        }

        private void Border_PointerPressed(object sender, Avalonia.Input.PointerPressedEventArgs e)
        {
            // Pressing on the border starts a drag, so the window can be moved by that area.
            BeginMoveDrag(e);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
