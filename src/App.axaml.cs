/*
 * Sets up the application at startup. Initialize points WebView2 at a per-user data folder before
 * loading the XAML. OnFrameworkInitializationCompleted removes binding validators, builds a small
 * dependency container and resolves the main view model, then attaches that model to a window or a
 * single view, depending on the lifetime. The chosen top level and a color dictionary are exposed
 * as static properties, along with two licence flags that default to false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Microsoft.Extensions.DependencyInjection;
using LanvaTor.Services;
using LanvaTor.ViewModels;
using LanvaTor.Views;
using LanvaTor.Helpers;

namespace LanvaTor
{
    public partial class App : Application
    {
        /// <summary>
        /// Set during framework initialization from whichever lifetime is active, and stays null
        /// when the lifetime is neither desktop nor single-view.
        /// </summary>
        public static Avalonia.Controls.TopLevel TopLevel { get; private set; }
        
        public static bool IsDemo { get; set; } = false;

        public static bool IsPersonalLicense { get; set; } = false;
        
        public static Dictionary<string, SolidColorBrush> ColorDictionary { get; private set; }

        public override void Initialize()
        { 
            // Configure WebView2 user data folder to a writable location
            var userDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NordeLix Thunderbird to Outlook Converter",
                "WebView2UserData");
            // CreateDirectory does nothing when the folder already exists, so repeated launches
            // reuse it.
            Directory.CreateDirectory(userDataFolder);

            // A value already present in the environment is kept, so the default folder is used
            // only when none is set; the Process target limits the change to this process and the
            // ones it starts.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")))
            {
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", userDataFolder, EnvironmentVariableTarget.Process);
            }

            // Loading comes last so the data folder setting is already in place for anything the
            // XAML creates.
            AvaloniaXamlLoader.Load(this);
        }
        
        public override void OnFrameworkInitializationCompleted()
        {
            // Removes Avalonia's built-in data validation (which doubles with CommunityToolkit.Mvvm)
            DisableAvaloniaDataAnnotationValidation();
            
            // Removes the first remaining data validator
            BindingPlugins.DataValidators.RemoveAt(0);
            Name = "NordeLix Thunderbird to Outlook Converter";
            
            var services = new ServiceCollection();
            services.AddTransient<MainWindowViewModel>();
            services.AddTransient<MainViewModel>();
            
            // Register singleton settings service
            services.AddSingleton<ISettingsService, SettingsService>();
            // The view model is resolved through the container so any registered dependencies its
            // constructor takes are supplied; the provider itself is not kept.
            MainWindowViewModel mainWindowViewModel=services.BuildServiceProvider().GetRequiredService<MainWindowViewModel>();
            
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Both branches share one view model instance; only the host control differs.
                desktop.MainWindow = new MainWindow
                {
                    DataContext = mainWindowViewModel,
                };
                TopLevel = Avalonia.Controls.TopLevel.GetTopLevel(desktop.MainWindow);
            }
            else if (ApplicationLifetime is ISingleViewApplicationLifetime singleViewPlatform)
            {
                singleViewPlatform.MainView = new MainView
                {
                    DataContext = mainWindowViewModel,
                };
                TopLevel = Avalonia.Controls.TopLevel.GetTopLevel(singleViewPlatform.MainView);
            }

            // Assigned after the view is created, so the dictionary is still null while the window
            // and its view model are being built.
            ColorDictionary = ColorHelper.GetSystemColors();
            
            base.OnFrameworkInitializationCompleted();
        }
        
        /// <summary>
        /// Matches are copied to an array first because removing from the collection while
        /// enumerating it would throw.
        /// </summary>
        private void DisableAvaloniaDataAnnotationValidation()
        {
            // Get an array of plugins to remove
            var dataValidationPluginsToRemove =
                BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();

            // remove each entry found
            foreach (var plugin in dataValidationPluginsToRemove)
            {
                BindingPlugins.DataValidators.Remove(plugin);
            }
        }
    }
}
