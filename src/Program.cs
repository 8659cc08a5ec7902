/*
 * Entry point that builds the Avalonia app with platform detection, the Inter font, trace logging
 * and desktop web view support, then runs it under the classic desktop lifetime.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;

namespace LanvaTor
{
    sealed class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        
        public static AppBuilder BuildAvaloniaApp()
        { 
            return AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .WithInterFont()
                .LogToTrace()
                .UseDesktopWebView();
        }
    }
}
