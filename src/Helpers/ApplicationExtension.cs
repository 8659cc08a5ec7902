/*
 * Restarts the app: it starts the executable path found for the current OS through the shell, then
 * shuts down the running instance only when it uses the classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using System.Diagnostics;

namespace LanvaTor.Helpers
{
    public static class ApplicationExtension
    {
        //for restarting the application
        public static void Restart(this Application App)
        {
            // The new process is started before the shutdown call, so both instances exist at the
            // same time for a moment.
            var pathToExe = App.GetExecutablePath();
            Process.Start(new ProcessStartInfo { FileName = pathToExe, UseShellExecute = true });
            // Shutdown the current application instance

            if (Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        }

        //for getting path of main application executable
        public static string GetExecutablePath(this Application App)
        {
            // Platforms other than Windows, Linux and macOS fall through both branches and get
            // string.Empty back.
            var exePath = string.Empty;

            
            if (OperatingSystem.IsWindows()) // Windows
            {
                exePath = Process.GetCurrentProcess().MainModule.FileName;
            }
            else if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) // Linux and macOS
            {
                exePath = Environment.ProcessPath;
            }
                

            return exePath;

        }


    }

}
